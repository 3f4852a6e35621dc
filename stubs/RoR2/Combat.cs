// Stand-in for RoR2's damage model: health with armor, shield and barrier, hurt boxes, teams and friendly fire, damage and death events, and the game's layers.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, BypassBlock = 4, FallDamage = 8 }
    public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum DamageColorIndex { Default }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public HealthComponent victim;
        public CharacterBody victimBody;
    }

    public class DamageDealtMessage
    {
        public GameObject attacker, victim;
        public float damage;
    }

    public sealed class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        // Item procs run from these; the stand-in game has no items.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void Dealt(DamageDealtMessage m) => onClientDamageNotified?.Invoke(m);
        internal static void Died(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier;
        CharacterBody cached;

        public CharacterBody body => cached ? cached : (cached = GetComponent<CharacterBody>());
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 100f;
        /// <summary>
        /// Shield is left out here, so this equals fullHealth, unlike RoR2, where the full combined
        /// value adds full shield to full health.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health + shield + barrier;

        void FixedUpdate()
        {
            if (alive && body && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        // Server only. Crits double; armor scales by 1 - armor / (100 + |armor|); barrier, then shield, then health take it.
        public void TakeDamage(DamageInfo info)
        {
            if (!NetworkServer.active || info == null || !alive) return;
            var type = info.damageType.damageType;
            float dmg = info.damage * (info.crit ? 2f : 1f);
            if ((type & DamageType.BypassArmor) == 0 && body) dmg *= 1f - body.armor / (100f + Mathf.Abs(body.armor));
            float left = Mathf.Max(0f, dmg), b = Mathf.Min(barrier, left);
            barrier -= b; left -= b;
            float s = Mathf.Min(shield, left);
            shield -= s; left -= s;
            if ((type & DamageType.NonLethal) != 0) left = Mathf.Max(0f, Mathf.Min(left, health - 1f));
            health = Mathf.Max(0f, health - left);
            if (info.force != Vector3.zero) TakeDamageForce(info.force);
            GlobalEventManager.Dealt(new DamageDealtMessage { attacker = info.attacker, victim = gameObject, damage = dmg });
            if (alive) return;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (body && body.master) body.master.OnBodyDeath(body);
            GlobalEventManager.Died(new DamageReport { victim = this, victimBody = body });
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var m = body ? body.characterMotor : null;
            if (m) m.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
            else if (body && body.rigidbody) body.rigidbody.velocity += force / Mathf.Max(0.01f, body.rigidbody.mass);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;
        public short indexInGroup;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex
        {
            get { var b = healthComponent ? healthComponent.body : null; return b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None; }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
    }

    public static class FriendlyFireManager
    {
        // Friendly fire is off: a hit goes through only against another team.
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var b = victim ? victim.body : null;
            return !b || !b.teamComponent || b.teamComponent.teamIndex != attackerTeamIndex;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex body = new LayerIndex { intVal = 8 },
            world = new LayerIndex { intVal = 11 }, debris = new LayerIndex { intVal = 13 }, entityPrecise = new LayerIndex { intVal = 22 };
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }
}
