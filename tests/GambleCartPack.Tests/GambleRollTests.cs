using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using GambleCartPack;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class GambleRollTests
    {
        private static readonly float[] Multipliers = { 0.001f, 0.35f, 0.7f, 1.2f, 1.75f, 2.6f, 10f, 100f };

        private static int RollLines() => ManualLogSource.Lines.Count(l => l.Contains("[GambleCart] Rolled") || l.Contains("JACKPOT"));

        [Fact]
        public void ValuableRestingInGambleCartIsRolledOnceWithSoundPopupAndEffect()
        {
            TestHost.Start(() => TestHost.Level());
            TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            ValuableObject vase = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));

            EngineLoop.Run(30);
            Assert.Contains(vase.GetInstanceID(), Plugin.RolledValuables);
            Assert.Equal(1, GambleLuckManager.HostRolledCount);
            Assert.Contains(Object.FindAll<AudioSource>(), s => s.isPlaying && s.clip.name.StartsWith("GambleCart_Tier"));
            EngineLoop.Run(120);
            Assert.Contains(Multipliers, m => Mathf.Max(1f, Mathf.Round(1000f * m)) == vase.dollarValueCurrent);
            Assert.Equal(vase.dollarValueCurrent, vase.dollarValueOriginal);
            Assert.Equal(1, GambleLuckManager.RolledCount);
            Assert.NotNull(Object.FindFirstObjectByType<GambleFloatingValuePopup>());
            Assert.NotEmpty(Object.FindAll<ParticleSystem>());

            float rolled = vase.dollarValueCurrent;
            EngineLoop.Run(120);
            Assert.Equal(1, RollLines());
            Assert.Equal(rolled, vase.dollarValueCurrent);
        }

        [Fact]
        public void HostSendsRollOnEvent178AndClientAppliesIt()
        {
            TestHost.Start(() => { PhotonNetwork.InRoom = true; TestHost.Level(); });
            TestHost.SpawnCart(GambleCartRegistry.SmallGambleCartName, Vector3.zero);
            ValuableObject vase = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));
            EngineLoop.Run(30);
            EventData sent = Assert.Single(PhotonNetwork.SentToOthers, e => e.Code == Plugin.GambleValueEventCode);
            object[] data = (object[])sent.CustomData;
            Assert.Equal(vase.GetComponent<PhotonView>().ViewID, (int)data[0]);

            // The same event arriving on a client, whose cart does not roll on its own.
            TestHost.Start(() => { PhotonNetwork.InRoom = true; PhotonNetwork.IsMasterClient = false; TestHost.Level(); });
            TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            ValuableObject clientVase = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));
            clientVase.GetComponent<PhotonView>().ViewID = (int)data[0];
            EngineLoop.Run(30);
            Assert.Empty(PhotonNetwork.SentToOthers);
            Assert.Equal(1000f, clientVase.dollarValueCurrent);

            PhotonNetwork.NetworkingClient.OnEvent(sent);
            EngineLoop.Run(120);
            Assert.Equal((float)data[2], clientVase.dollarValueCurrent);
            Assert.Equal((int)data[9], GambleLuckManager.RolledCount);
            Assert.Contains(clientVase.GetInstanceID(), Plugin.RolledValuables);
        }
    }
}
