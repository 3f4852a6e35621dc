/*
 * Build creates the dust effect and subscribes OnDeath to the global death event. After that, each
 * server-side death whose victim carries the mark, or is the HealthComponent in Crushing, emits
 * one dust effect at the body. A flag tells the effect which case applied. Ash lazily creates a
 * shared pooled particle system, and Prewarm forces that creation early.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace DeidaraMod
{
    // Dust effect emitted on the server when a body dies while carrying the Karura mark or while being crushed.
    public static class Disintegrate
    {
        public static GameObject Effect;
        /// <summary>
        /// Emitted counts emissions made by OnDeath.
        /// </summary>
        public static int Emitted, Started, Fallbacks;
        public static int Live;
        /// <summary>
        /// A death of exactly this HealthComponent counts as a crush even without the mark.
        /// </summary>
        public static HealthComponent Crushing;
        public static int MaxLive = 24;

        public static void Build()
        {
            Effect = Fx.MakeEffect("DeidaraC4Dust", go => go.AddComponent<DustFx>());
            // Each call to Build adds another handler.
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        static void OnDeath(DamageReport r)
        {
            // Exceptions are logged as warnings so they never propagate out of the death event.
            try
            {
                if (!NetworkServer.active || r == null) return;
                var body = r.victimBody;
                // Does nothing until the mark buff exists.
                if (!body || !Karura.Armed) return;
                bool crush = Crushing && r.victim == Crushing;
                bool marked = body.HasBuff(Karura.Armed);
                if (!crush && !marked) return;
                // Small bodies still get a radius of at least 0.5.
                float radius = Mathf.Max(0.5f, body.radius);
                // The fifth argument is 1 for a crush and 0 for a marked death.
                Fx.EmitRoot(Effect, body.corePosition, radius, body.footPosition, crush ? 1f : 0f, body.gameObject);
                Emitted++;
                if (Tuning.Verbose.Value)
                    Plugin.Log.LogInfo("DEIDARA_C4DUST emit victim=" + body.name + " crush=" + crush + " marked=" + marked);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("DEIDARA_C4DUST " + e); }
        }

        public static float BaseDuration = 1.6f, MaxDuration = 2f;
        public static float CrushDelay = 0.24f;
        public static float ParticleBudget = 520f;
        public static ParticleSystem Ash
        {
            get
            {
                // The Unity null check also rebuilds the system if it has been destroyed.
                if (!ash)
                {
                    ash = Fx.Pool("DeidaraAsh",
                        Fx.Soft3D(Fx.AlphaTex(ClayFx.Puff), 0.6f, 3000, true), 6000, -0.035f, 1.4f,
                        AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.5f),
                        Fx.Grad(0f, new Color(0.5f, 0.48f, 0.45f, 0f), 0.1f, new Color(0.48f, 0.46f, 0.43f, 0.95f),
                                0.55f, new Color(0.55f, 0.53f, 0.5f, 0.6f), 1f, new Color(0.62f, 0.6f, 0.58f, 0f)));
                    // The renderer's maximum particle size is a fraction of the viewport, so ash
                    // stays small on screen at any distance.
                    ash.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.08f;
                }
                return ash;
            }
        }

        // Emits a short-lived burst far below the level so the ash pool is set up before first use.
        public static void Prewarm()
        {
            var o = new Vector3(0f, -5000f, 0f);
            var a = Ash;
            // Emits 2000 tiny particles that live 0.05 s, and skips the burst if no system was
            // created.
            if (a) a.Emit(new ParticleSystem.EmitParams { position = o, startLifetime = 0.05f, startSize = 0.01f,
                velocity = Vector3.zero }, 2000);
        }

        static ParticleSystem ash;
    }
}
