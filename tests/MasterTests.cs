using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class MasterTests
    {
        [Fact]
        public void MonsterMasterSpawnsADeidaraBody()
        {
            Game.Stage();
            // As the director does: a copy of the master prefab spawns its body.
            var master = Object.Instantiate(Plugin.Master).GetComponent<CharacterMaster>();
            CharacterBody body = master.SpawnBody(new Vector3(10f, 1f, 10f), Quaternion.identity);
            GameHost.Wait(0.2f);
            Assert.Equal(BodyCatalog.FindBodyIndex(Plugin.Body), body.bodyIndex);
            Assert.Equal("DeidaraMain", Game.State(body, "Body"));
        }
    }
}
