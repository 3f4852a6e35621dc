/*
 * Checks the HUD elements added for the skills. A fill ring on the reticle and one on the
 * secondary's icon both follow the ClayCast hold progress, and they change once the hold turns
 * into a throw. A count on the Katsu icon shows the number of armed charges. Images are found by
 * name across the whole scene.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeidaraMod.Tests
{
    public class HudTests
    {
        static Image Found(string name)
        {
            // Single throws unless exactly one image has the name, so a duplicate ring fails the
            // test.
            return Object.FindObjectsOfType<Image>().Single(i => i.name == name);
        }

        [Fact]
        public void HoldRingFillsWhileTheSecondaryCharges()
        {
            CharacterBody body = Game.Stage();
            GameHost.Hold("secondary", true);
            GameHost.Wait(0.1f);
            var cast = (ClayCast)EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state;
            Image reticle = Found("DeidaraHoldRing"), onIcon = Found("DeidaraHoldIconRing");
            // The ring sits on the secondary's HUD icon.
            Assert.Equal(GameHost.Hud.skillIcons[1].iconImage.transform, onIcon.transform.parent);
            // A tenth of a second into the hold, progress must lie between 0.3 and 0.7, and both
            // rings must show that same value.
            Assert.InRange(cast.HoldProgress, 0.3f, 0.7f);
            Assert.True(reticle.enabled && onIcon.enabled);
            Assert.Equal(cast.HoldProgress, reticle.fillAmount);
            Assert.Equal(cast.HoldProgress, onIcon.fillAmount);

            // Still held at the threshold: birds; the reticle ring goes, the icon ring is full.
            GameHost.Wait(0.15f);
            // At 0.25 s the Weapon state has moved on to ClayThrow.
            Assert.Equal("ClayThrow", Game.State(body, "Weapon"));
            Assert.False(reticle.enabled);
            Assert.True(onIcon.enabled);
            Assert.Equal(1f, onIcon.fillAmount);
            GameHost.Hold("secondary", false);
        }

        [Fact]
        public void KatsuIconShowsTheArmedCount()
        {
            CharacterBody body = Game.Stage();
            GameHost.SpawnEnemy(new Vector3(0f, 0f, 8f), false);
            GameHost.AimAt(new Vector3(0f, 1f, 8f));
            GameHost.Wait(1f);
            // The Katsu icon is the one whose target skill uses SkillSetup.Katsu, and its count
            // text is searched including inactive children.
            SkillIcon katsu = GameHost.Hud.skillIcons.Single(i => i.targetSkill && i.targetSkill.skillDef == SkillSetup.Katsu);
            var text = katsu.GetComponentsInChildren<HGTextMeshProUGUI>(true).Single(t => t.name == "DeidaraArmedCount");
            Assert.Equal("0", text.text);

            Game.Press("secondary");
            GameHost.Wait(3f);
            int armed = ClayOwner.ArmedCount(body);
            Assert.Equal(Tuning.C1PerVolley.Value, armed);
            // Once the volley has landed, the text matches the armed count.
            Assert.Equal(armed.ToString(), text.text);
        }
    }
}
