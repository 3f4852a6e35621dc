/*
 * Checks the clay effects. The punch effect object carries the expected EffectData and adds its
 * particles to the shared fire pool. Katsu's blast spawns shards that shrink and are then
 * destroyed. Both tests tick the game loop frame by frame until the effect appears, rather than
 * waiting a fixed time.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class FxTests
    {
        [Fact]
        public void ThePunchEffectReachesItsScriptWithItsDataAndEmitsThroughThePool()
        {
            CharacterBody me = Game.Stage();
            CharacterBody foe = GameHost.SpawnEnemy(new Vector3(0f, 4f, 3f), true);
            GameHost.AimAt(foe.corePosition);
            GameHost.Wait(1f);
            // The punch lands on the foe's point nearest his core, at scale 1 for the first swing.
            Vector3 point = foe.GetComponentInChildren<HurtBox>().collider.ClosestPoint(me.corePosition);
            ParticleSystem fire = ClayFx.Fire;
            int before = fire.particleCount;
            GameHost.Hold("primary", true);
            // Ticks at most 30 frames and stops at the first frame the pool grows, so the pool is
            // read right after the first punch.
            for (int i = 0; i < 30 && fire.particleCount == before; i++) GameLoop.Tick();
            GameHost.Hold("primary", false);

            PunchFx fx = Assert.Single(Object.FindObjectsOfType<PunchFx>());
            EffectData data = fx.GetComponent<EffectComponent>().effectData;
            Assert.Equal(point, data.origin);
            // A scale of 1 and a generic float of 0 are what the first swing is expected to carry.
            Assert.Equal(1f, data.scale);
            Assert.Equal(0f, data.genericFloat);
            // Begin puts its first flash into the pool at the origin, 0.9 x the scale across.
            Assert.Equal(before + 2, fire.particleCount);
            var ps = new ParticleSystem.Particle[fire.particleCount];
            fire.GetParticles(ps);
            // At least one particle must start 0.9 across and sit within a centimetre of the
            // origin.
            Assert.Contains(ps, p => p.startSize == 0.9f && (p.position - point).magnitude < 0.01f);
        }

        [Fact]
        public void AKatsuBlastThrowsShardsThatShrinkAway()
        {
            Game.Stage();
            GameHost.SpawnEnemy(new Vector3(0f, 1.25f, 8f), false);
            Game.Press("secondary");
            GameHost.Wait(3f);
            Game.Press("extra1");
            ShrinkAway[] shards = { };
            // Up to 60 frames are ticked until any shard exists.
            for (int i = 0; i < 60 && shards.Length == 0; i++) { GameLoop.Tick(); shards = Object.FindObjectsOfType<ShrinkAway>(); }
            Assert.NotEmpty(shards);
            ShrinkAway shard = shards[0];
            float size = shard.transform.localScale.x;
            GameHost.Wait(0.4f);
            // After 0.4 s the shard is under 80 % of its first scale, and a second later Unity
            // reports it destroyed.
            Assert.True(shard.transform.localScale.x < size * 0.8f);
            // Each lives at most 1.3 s.
            GameHost.Wait(1f);
            Assert.False(shard);
        }
    }
}
