using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class VisualTests
    {
        [Fact]
        public void TheBodyWearsItsSkinPlaysGesturesShowsRigsAndFallsAsARagdoll()
        {
            CharacterBody player = Game.Stage(skin: 2);
            CharVisual visual = CharVisual.Find(player);
            Assert.NotNull(visual);
            Assert.True(visual.outfits[2].activeSelf);
            Assert.False(visual.outfits[0].activeSelf);
            Assert.Equal(visual.Rig, visual.Presentation.Find("Rig"));
            GameHost.SpawnEnemy(new Vector3(0f, 1.25f, 8f), false);
            GameHost.AimAt(new Vector3(0f, 1f, 8f));
            // The chain position is process-wide; an earlier test's swing window runs out first.
            GameHost.Wait(1f);
            // The first combo swing plays its gesture over the base clip.
            Game.Press("primary");
            GameHost.Wait(0.05f);
            Assert.True(visual.Anim["cmb00"].enabled && visual.Anim["cmb00"].weight > 0f);
            Assert.Equal(1, visual.Anim["cmb00"].layer);
            GameHost.Wait(1f);
            // Spiders carry their creature rigs.
            Game.Press("secondary");
            GameHost.Wait(0.3f);
            ClayCharge spider = ClayCharge.All.First(c => c);
            Assert.NotNull(spider.GetComponentInChildren<Animation>());
            // Karura's statue is a stripped copy of his rig holding the select pose.
            Game.Press("special");
            for (int i = 0; i < 60 && !Object.FindObjectOfType<Karura>(); i++) GameHost.Wait(0.05f);
            Transform statue = Object.FindObjectOfType<Karura>().transform.Find("DeidaraKaruraStatue");
            Animation pose = statue.GetComponentInChildren<Animation>(true);
            Assert.NotNull(pose["charsel11"]);
            Assert.DoesNotContain(statue.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("outfit"));
            int logAt = Game.Log.Count;
            GameHost.Kill(player);
            GameHost.Wait(0.1f);
            Assert.True(visual.Dying);
            Assert.Contains(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_RAGDOLL spawned"));
            Assert.True(visual.Bone("pelvis").GetComponent<Rigidbody>());
        }
    }
}
