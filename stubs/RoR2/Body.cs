// Stand-in for RoR2's character bodies: stats, buffs, teams, the character motor and facing, input banks, masters, death and model parts, and R2API's stat hook.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ExtraSkillSlots;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack, isDebuff, isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Nullified = Make("bdNullified");
            static BuffDef Make(string n) { var d = ScriptableObject.CreateInstance<BuffDef>(); d.name = n; d.isDebuff = true; return d; }
        }
    }

    [DefaultExecutionOrder(-50)]
    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1 }

        static readonly List<CharacterBody> list = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = list.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseDamage = 12f, levelDamage = 2.4f, baseArmor, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f, baseAttackSpeed = 1f, baseCrit = 1f, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float level = 1f;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public CharacterMaster master { get; set; }

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public int maxJumpCount { get; private set; }

        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        bool statsDirty, sprinting;
        float aimTimer;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();

        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }
        public bool isBoss => master && master.isBoss;
        public bool isElite { get; internal set; }
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        /// <summary>
        /// The server always counts as the authority here; in RoR2 it is whoever holds authority
        /// over the object, which is the owning client for a player body.
        /// </summary>
        public bool hasEffectiveAuthority => NetworkServer.active;
        public bool shouldAim => aimTimer > 0f;

        CapsuleCollider capsule => GetComponent<CapsuleCollider>();
        public float radius => capsule ? capsule.radius : 1f;
        public Vector3 corePosition => capsule ? transform.TransformPoint(capsule.center) : transform.position;
        public Vector3 footPosition => capsule ? corePosition - transform.up * capsule.height * 0.5f : transform.position;

        void Awake()
        {
            RecalculateStats();
            var hc = healthComponent;
            if (hc) hc.health = hc.fullHealth;
        }

        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);

        void FixedUpdate()
        {
            aimTimer -= Time.fixedDeltaTime;
            if (statsDirty) RecalculateStats();
        }

        public void SetAimTimer(float duration) => aimTimer = duration;
        public void MarkAllStatsDirty() => statsDirty = true;

        // Base plus per-level values, then the R2API hook's coefficients; a raised max health adds the same to current health.
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = level - 1f, oldMax = maxHealth;
            // Buffs feed no stat here, and of the hook's arguments only moveSpeedReductionMultAdd
            // is read. In RoR2, items, buffs and every hook field go into these stats.
            var a = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Raise(this, a);
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            damage = baseDamage + levelDamage * lv;
            armor = baseArmor;
            regen = baseRegen + levelRegen * lv;
            moveSpeed = baseMoveSpeed / (1f + a.moveSpeedReductionMultAdd);
            if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseAcceleration * moveSpeed / Mathf.Max(0.01f, baseMoveSpeed);
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            var hc = healthComponent;
            if (hc && hc.alive) hc.health = Mathf.Min(hc.health + Mathf.Max(0f, maxHealth - oldMax), hc.fullHealth);
        }

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        // A buff that cannot stack holds at most one stack.
        public void AddBuff(BuffDef d)
        {
            if (!d) return;
            int n = GetBuffCount(d);
            if (n > 0 && !d.canStack) return;
            buffs[d] = n + 1;
            statsDirty = true;
        }

        public void RemoveBuff(BuffDef d)
        {
            int n = GetBuffCount(d);
            if (n == 0) return;
            if (n == 1) buffs.Remove(d); else buffs[d] = n - 1;
            statsDirty = true;
        }

        // Nothing here adds timed buffs, so there are none to clear.
        public void ClearTimedBuffs(BuffDef d) { }

        public bool HasBuff(BuffDef d) => GetBuffCount(d) > 0;
        public int GetBuffCount(BuffDef d) => d && buffs.TryGetValue(d, out int n) ? n : 0;
    }

    // Moves the body by its velocity: walking toward moveDirection, gravity in the air, landing on and
    // sliding along world-layer colliders, and fall damage on hard landings.
    [DefaultExecutionOrder(100)]
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public int jumpCount;
        public float airControl = 0.25f, mass = 100f;
        public bool disableAirControlUntilCollision, isFlying;
        public bool isGrounded { get; private set; }
        public bool hasEffectiveAuthority => NetworkServer.active;

        Mover mover;
        /// <summary>
        /// Motor is this stub's own small Mover. In RoR2 it is the Kinematic Character Controller's
        /// motor, which handles the collision and grounding that Move does here with raycasts.
        /// </summary>
        public Mover Motor => mover ??= new Mover { m = this };

        public sealed class Mover
        {
            internal CharacterMotor m;
            internal float ungroundUntil;
            // No ground contact for the given time, so a jump or a launch leaves the ground.
            public void ForceUnground(float time = 0.1f) { ungroundUntil = Time.fixedTime + time; m.isGrounded = false; }
        }

        // A push of force / mass; an upward push leaves the ground.
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            Vector3 dv = force / Mathf.Max(1f, mass);
            velocity += dv;
            if (dv.y > 0f) Motor.ForceUnground();
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            float speed = body ? body.moveSpeed : 7f, accel = body ? body.acceleration : 80f;
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            Vector3 want = moveDirection * speed, h = new Vector3(velocity.x, 0f, velocity.z);
            h = Vector3.MoveTowards(h, new Vector3(want.x, 0f, want.z), accel * control * dt);
            velocity = new Vector3(h.x, velocity.y, h.z);
            if (!isGrounded && !isFlying) velocity += Physics.gravity * dt;
            Move(velocity * dt, body);
        }

        void Move(Vector3 delta, CharacterBody body)
        {
            var cap = GetComponent<CapsuleCollider>();
            float r = cap ? cap.radius : 0.5f, half = cap ? cap.height * 0.5f : 1f;
            int world = LayerIndex.world.mask;
            Vector3 pos = transform.position + (cap ? cap.center : Vector3.zero);
            Vector3 d = new Vector3(delta.x, 0f, delta.z);
            float len = d.magnitude;
            if (len > 1e-5f)
            {
                // Walls are probed at three heights from knee to head; a ledge below the lowest probe is stepped onto.
                Vector3 dir = d / len;
                foreach (float y in Heights(half))
                {
                    if (!Physics.Raycast(pos + Vector3.up * y, dir, out RaycastHit hit, len + r, world, QueryTriggerInteraction.Ignore) || hit.normal.y > 0.7f) continue;
                    len = Mathf.Min(len, Mathf.Max(0f, hit.distance - r));
                    Wall(hit.normal);
                }
                pos += dir * len;
            }
            // Then pushed out sideways from any wall closer than the radius (a glancing move slips past the probes).
            foreach (float y in Heights(half))
            {
                Vector3 c = pos + Vector3.up * y;
                int n = Physics.OverlapSphereNonAlloc(c, r, near, world, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Vector3 away = c - near[i].ClosestPoint(c);
                    away.y = 0f;
                    float dist = away.magnitude;
                    if (dist < 1e-4f || dist >= r) continue;
                    pos += away / dist * (r - dist);
                    c = pos + Vector3.up * y;
                    Wall(away);
                }
            }
            bool was = isGrounded;
            isGrounded = false;
            bool mayLand = Time.fixedTime >= Motor.ungroundUntil && velocity.y <= 0.01f;
            float reach = 0.6f + Mathf.Max(0f, -delta.y) + (was ? 0.3f : 0.05f);
            // Cast from the capsule centre, so a body spawned partly sunk into the ground is lifted onto it.
            if (mayLand && Physics.Raycast(pos, Vector3.down, out RaycastHit g, half - 0.6f + reach, world, QueryTriggerInteraction.Ignore) && g.normal.y > 0.5f)
            {
                pos.y = g.point.y + half;
                if (!was) Land(-velocity.y, body);
                velocity.y = 0f;
                isGrounded = true;
            }
            else
            {
                if (delta.y > 0f && Physics.Raycast(pos + Vector3.up * (half - 0.1f), Vector3.up, out RaycastHit c, delta.y + 0.1f, world, QueryTriggerInteraction.Ignore))
                {
                    delta.y = Mathf.Max(0f, c.distance - 0.1f);
                    velocity.y = 0f;
                }
                pos.y += delta.y;
            }
            transform.position = pos - (cap ? cap.center : Vector3.zero);
        }

        static readonly Collider[] near = new Collider[16];
        static float[] Heights(float half) => new[] { -half + 0.7f, 0f, half - 0.1f };

        // A wall takes the velocity into it and gives back air control.
        void Wall(Vector3 normal)
        {
            Vector3 n = new Vector3(normal.x, 0f, normal.z).normalized;
            float into = Vector3.Dot(velocity, n);
            if (into < 0f) velocity -= n * into;
            disableAirControlUntilCollision = false;
        }

        // Landing faster than jump power + 20 hurts, up to full health at 60 more; never lethal.
        void Land(float fallSpeed, CharacterBody body)
        {
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            var hc = body ? body.healthComponent : null;
            float excess = fallSpeed - (body ? body.jumpPower : 15f) - 20f;
            if (!hc || excess <= 0f || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0 || !NetworkServer.active) return;
            hc.TakeDamage(new DamageInfo
            {
                damage = Mathf.Clamp01(excess / 60f) * hc.fullHealth, position = body.footPosition, procCoefficient = 0f,
                damageType = DamageType.NonLethal | DamageType.FallDamage | DamageType.BypassArmor
            });
        }
    }

    // Turns the body toward moveVector at turnSpeed degrees per second; forward turns at once.
    [DefaultExecutionOrder(110)]
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        float yaw;

        void Awake() => yaw = transform.eulerAngles.y;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { if (Yaw(value, out float y)) { yaw = y; Apply(); } }
        }

        static bool Yaw(Vector3 v, out float y)
        {
            y = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            return v.x * v.x + v.z * v.z > 1e-6f;
        }

        void Apply() => transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        void FixedUpdate()
        {
            if (!Yaw(moveVector, out float target)) return;
            float step = turnSpeed * Time.fixedDeltaTime;
            yaw += Mathf.Clamp(Mathf.DeltaAngle(yaw, target), -step, step);
            Apply();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }

        // sprint is the game's sprint; rawSprintInput carries the sprint key itself.
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, rawSprintInput;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        // Eye height: half a metre above the body's centre.
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return (b ? b.corePosition : transform.position) + Vector3.up * 0.5f; } }
        /// <summary>
        /// The ray starts at the fixed eye height above; RoR2 takes the aim origin from the body's
        /// aim-origin transform.
        /// </summary>
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // Pushes the local player's held buttons, movement and aim into the body's input banks every fixed step.
    [DefaultExecutionOrder(-100)]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        /// <summary>
        /// The host fills these values by name; RoR2's controller reads the local user's Rewired
        /// input instead.
        /// </summary>
        public Dictionary<string, bool> held = new Dictionary<string, bool>();
        public Vector3 move;
        public Vector3? aimAt;

        bool H(string k) => held.TryGetValue(k, out bool v) && v;

        void FixedUpdate()
        {
            var m = GetComponent<CharacterMaster>();
            var body = m ? m.GetBody() : null;
            var ib = body ? body.inputBank : null;
            if (!ib) return;
            ib.skill1.PushState(H("primary")); ib.skill2.PushState(H("secondary"));
            ib.skill3.PushState(H("utility")); ib.skill4.PushState(H("special"));
            ib.jump.PushState(H("jump"));
            Vector3 mv = new Vector3(move.x, 0f, move.z);
            // A key press starts the game's sprint; it goes on while the body moves, until something stops the body sprinting.
            ib.rawSprintInput.PushState(H("sprint"));
            ib.sprint.PushState((ib.rawSprintInput.justPressed || body.isSprinting) && mv.sqrMagnitude > 0.01f);
            ib.moveVector = mv.sqrMagnitude > 1f ? mv.normalized : mv;
            if (aimAt.HasValue) ib.aimDirection = aimAt.Value - ib.aimOrigin;
            var xb = body.GetComponent<ExtraInputBankTest>();
            if (xb) { xb.extraSkill1.PushState(H("extra1")); xb.extraSkill2.PushState(H("extra2")); }
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isBoss;
        public readonly Loadout loadout = new Loadout();
        GameObject bodyInstance;
        // Extra lives: a body lost with one left comes back where it fell, ReviveDelay seconds later.
        public int extraLives;
        public static float ReviveDelay = 2f;
        float reviveAt = -1f;
        Vector3 revivePos;

        public bool IsExtraLifePendingServer() => reviveAt >= 0f;

        /// <summary>
        /// An extra life is a plain counter here; in RoR2 it is an item in the master's inventory
        /// that is used up on death.
        /// </summary>
        internal void OnBodyDeath(CharacterBody body)
        {
            if (extraLives <= 0) return;
            extraLives--; reviveAt = Time.fixedTime + ReviveDelay; revivePos = body.transform.position;
        }

        void FixedUpdate()
        {
            if (reviveAt < 0f || Time.fixedTime < reviveAt) return;
            reviveAt = -1f;
            SpawnBody(revivePos, Quaternion.identity);
        }

        public GameObject GetBodyObject() => bodyInstance;
        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;

        // The body joins the master's team and takes the loadout's skin and its variant for each skill slot, in component order.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            bodyInstance = Instantiate(bodyPrefab, position, rotation);
            var body = bodyInstance.GetComponent<CharacterBody>();
            body.master = this;
            var team = body.teamComponent;
            if (team && teamIndex != TeamIndex.None) team.teamIndex = teamIndex;
            body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            var slots = bodyInstance.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var fam = slots[i].skillFamily;
                uint v = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
                if (fam && v < fam.variants.Length) slots[i].SetBaseSkill(fam.variants[v].skillDef);
            }
            NetworkServer.Spawn(bodyInstance);
            return body;
        }
    }

    // On death the body's "Body" machine takes the death state and the listed machines go idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            var m = EntityStateMachine.FindByCustomName(gameObject, "Body");
            var s = deathState.Instantiate();
            if (m && s != null) m.SetNextState(s);
            foreach (var i in idleStateMachine) if (i) i.SetNextState(new EntityStates.Idle());
        }
    }

    /// <summary>
    /// This only holds its machine list; RoR2's component also puts the body into hurt, stun or
    /// freeze states when it is hit.
    /// </summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount;
    }
}

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float moveSpeedReductionMultAdd;
        }

        public delegate void StatHookEventHandler(RoR2.CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static void Raise(RoR2.CharacterBody b, StatHookEventArgs a) => GetStatCoefficients?.Invoke(b, a);
    }
}
