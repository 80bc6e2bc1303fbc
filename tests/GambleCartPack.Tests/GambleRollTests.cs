/*
 * Checks the gamble roll. A valuable resting in a gamble cart is rolled once by the host, which
 * then plays a tier sound, shows a value popup and a particle effect. After a delay, the
 * valuable's current and original value become the old value times one of the fixed multipliers.
 * In a room the host sends each roll to the others as an event, and a client applies that event
 * instead of rolling itself. Only released valuables at rest in the cart's inner zone qualify. The
 * multiplier table keeps its odds, tiers and luck deltas.
 */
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
        /// <summary>
        /// Every multiplier a roll can pick; a value of 1000 maps to max(1, round(1000 × m)), so
        /// 0.001 gives 1.
        /// </summary>
        private static readonly float[] Multipliers = { 0.001f, 0.35f, 0.7f, 1.2f, 1.75f, 2.6f, 10f, 100f };

        /// <summary>
        /// Counts the roll and jackpot log lines, so a second roll on the same valuable would raise
        /// the count.
        /// </summary>
        private static int RollLines() => ManualLogSource.Lines.Count(l => l.Contains("[GambleCart] Rolled") || l.Contains("JACKPOT"));

        [Fact]
        public void ValuableRestingInGambleCartIsRolledOnceWithSoundPopupAndEffect()
        {
            TestHost.Start(() => TestHost.Level());
            TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            ValuableObject vase = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));

            // Within 30 frames the host has recorded the roll and its tier sound is playing. The
            // value itself changes only later, which the next 120 frames cover.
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
            // Another 120 frames add no second roll line and leave the value unchanged.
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
            // Exactly one event with the value code goes out. Its payload starts with the
            // valuable's view ID, and data[2] and data[9] are later checked as the new value and
            // the rolled count.
            EventData sent = Assert.Single(PhotonNetwork.SentToOthers, e => e.Code == Plugin.GambleValueEventCode);
            object[] data = (object[])sent.CustomData;
            Assert.Equal(vase.GetComponent<PhotonView>().ViewID, (int)data[0]);

            // The same event arriving on a client, whose cart does not roll on its own.
            TestHost.Start(() => { PhotonNetwork.InRoom = true; PhotonNetwork.IsMasterClient = false; TestHost.Level(); });
            TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            ValuableObject clientVase = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));
            clientVase.GetComponent<PhotonView>().ViewID = (int)data[0];
            EngineLoop.Run(30);
            // The client's cart sends nothing and leaves the value at 1000 on its own.
            Assert.Empty(PhotonNetwork.SentToOthers);
            Assert.Equal(1000f, clientVase.dollarValueCurrent);

            PhotonNetwork.NetworkingClient.OnEvent(sent);
            EngineLoop.Run(120);
            Assert.Equal((float)data[2], clientVase.dollarValueCurrent);
            Assert.Equal((int)data[9], GambleLuckManager.RolledCount);
            Assert.Contains(clientVase.GetInstanceID(), Plugin.RolledValuables);
        }
    
        /// <summary>
        /// Four valuables are set up so that each is kept out for its own reason. One is grabbed,
        /// one sits at x = 0.55 outside the inner zone, one is named "Surplus Valuable", and one is
        /// moved between heights 5 and 0.5 every 10 frames so it never rests.
        /// </summary>
        [Fact]
        public void OnlyValuablesResting0Point25sReleasedInTheInnerZoneRoll()
        {
            TestHost.Start(() => TestHost.Level());
            TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            ValuableObject held = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0f));
            held.GetComponent<PhysGrabObject>().grabbed = true;
            ValuableObject edge = TestHost.Valuable(1000f, new Vector3(0.55f, 0.5f, 0f));
            ValuableObject surplus = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, 0.1f));
            surplus.name = "Surplus Valuable";
            ValuableObject hopping = TestHost.Valuable(1000f, new Vector3(0f, 0.5f, -0.1f));

            for (int i = 0; i < 5; i++)
            {
                EngineLoop.Run(10);
                hopping.transform.position = new Vector3(0f, i % 2 == 0 ? 5f : 0.5f, -0.1f);
            }
            Assert.Empty(Plugin.RolledValuables);

            // Once released, the held valuable is still not rolled 14 frames later but is after
            // 16, so its rest time counts from the release.
            held.GetComponent<PhysGrabObject>().grabbed = false;
            EngineLoop.Run(14);
            Assert.Empty(Plugin.RolledValuables);
            EngineLoop.Run(2);
            Assert.Equal(new[] { held.GetInstanceID() }, Plugin.RolledValuables);
        }

        [Fact]
        public void RollBandsKeepTheirOddsTiersAndLuck()
        {
            // RollMultiplier is private and static and is called through reflection; its two out
            // arguments come back as tier and luck change.
            var roll = HarmonyLib.AccessTools.Method(typeof(GambleCartBehaviour), "RollMultiplier");
            // A fixed seed and 200000 draws make the observed shares stable enough for a ±20%
            // window.
            Random.InitState(7);
            var counts = new System.Collections.Generic.Dictionary<(float, int, int), int>();
            for (int i = 0; i < 200000; i++)
            {
                object[] args = { 0, 0 };
                var key = ((float)roll.Invoke(null, args), (int)args[0], (int)args[1]);
                counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            // The shares add up to exactly 1, so every draw falls into one of these eight bands.
            var expected = new (float mult, int tier, int luck, double share)[]
            {
                (0.001f, 0, -100, 0.02), (0.35f, 1, -15, 0.18), (0.7f, 1, -5, 0.30), (1.2f, 2, 8, 0.25),
                (1.75f, 2, 15, 0.19), (2.6f, 3, 35, 0.05), (10f, 4, 100, 0.009), (100f, 5, 150, 0.001),
            };
            // Matching the count rules out any (multiplier, tier, luck) triple outside the table.
            Assert.Equal(expected.Length, counts.Count);
            foreach (var e in expected)
                Assert.InRange(counts[(e.mult, e.tier, e.luck)] / 200000.0, e.share * 0.8, e.share * 1.2);
        }
    }
}
