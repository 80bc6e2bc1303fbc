/*
 * Checks how luck gathered from rolls turns into tokens. A normal, successful level change pays
 * cosmetic tokens once, sends one luck event, and a client appends the same tokens on receiving
 * it. Failed, run-level or shop changes pay nothing, and GameDirectorStart resets the luck state.
 * Luck is bounded, and each rarity split sums to one.
 */
using System.Linq;
using ExitGames.Client.Photon;
using GambleCartPack;
using Photon.Pun;
using Xunit;

namespace GambleCartPack.Tests
{
    public class LuckTokenTests
    {
        [Fact]
        public void CompletedExtractionPaysTokensOnceAndClientsAppendThem()
        {
            RunManager run = null;
            TestHost.Start(() => { PhotonNetwork.InRoom = true; run = TestHost.Level(); });
            Plugin.ItemsPerBonusTokenRoll.Value = 5;
            // Five tier-2 rolls at +8 and one jackpot at +150 give 100 + 40 + 150 = 290, with 6
            // rolls and 1 jackpot.
            for (int i = 0; i < 5; i++) GambleLuckManager.HostRecordRoll(2, 8, out _, out _, out _);
            GambleLuckManager.HostRecordRoll(5, 150, out int luck, out int rolled, out int jackpots);
            Assert.Equal((290, 6, 1), (luck, rolled, jackpots));

            run.ChangeLevel(true, false);
            var tokens = RoundDirector.instance.cosmeticWorldObjectsExtracted;
            // Six rolls with five items per bonus roll yield 5 or 6 tokens, at least four of them
            // ultra rare.
            Assert.InRange(tokens.Count, 5, 6);
            Assert.True(tokens.Count(t => t == SemiFunc.Rarity.UltraRare) >= 4);
            EventData sent = Assert.Single(PhotonNetwork.SentToOthers, e => e.Code == Plugin.GambleLuckEventCode);
            int paid = tokens.Count;

            run.levelCurrent = run.levels[0];
            // A second change on the same level pays no more tokens.
            run.ChangeLevel(true, false);
            Assert.Equal(paid, tokens.Count);

            run.GameDirectorStart();
            // GameDirectorStart puts luck back to 100, the count to 0 and the paid flag to false.
            Assert.Equal((100, 0, false), (GambleLuckManager.HostLuckWeight, GambleLuckManager.HostRolledCount, GambleLuckManager.TokensAwardedThisLevel));

            TestHost.Start(() => { PhotonNetwork.InRoom = true; PhotonNetwork.IsMasterClient = false; TestHost.Level(); });
            PhotonNetwork.NetworkingClient.OnEvent(sent);
            Assert.Equal(paid, RoundDirector.instance.cosmeticWorldObjectsExtracted.Count);
        }

        [Fact]
        public void FailedOrNonNormalLevelChangesPayNothing()
        {
            RunManager run = null;
            TestHost.Start(() => run = TestHost.Level());
            GambleLuckManager.HostRecordRoll(2, 8, out _, out _, out _);
            // A failed change, a RunLevel-type change and a change from the shop all leave the
            // flag unset.
            run.ChangeLevel(true, true);
            run.levelCurrent = run.levels[0];
            run.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
            run.levelCurrent = run.levelShop;
            run.ChangeLevel(true, false);
            Assert.False(GambleLuckManager.TokensAwardedThisLevel);
        }

        [Fact]
        public void LuckStaysWithinBoundsAndRarityChancesSumToOne()
        {
            TestHost.Start();
            // Three -100 rolls from 100 stop at the floor of 0. Five +150 rolls from there stop at
            // the ceiling of 500.
            for (int i = 0; i < 3; i++) GambleLuckManager.HostRecordRoll(0, -100, out _, out _, out _);
            Assert.Equal(0, GambleLuckManager.HostLuckWeight);
            for (int i = 0; i < 5; i++) GambleLuckManager.HostRecordRoll(5, 150, out _, out _, out _);
            Assert.Equal(500, GambleLuckManager.HostLuckWeight);

            // Weights below 0 and above 500 are included, and each split must still sum to 1.
            foreach (int w in new[] { -5, 50, 65, 80, 90, 100, 150, 200, 250, 300, 600 })
            {
                GambleLuckManager.GetRarityProbabilities(w, out float g, out float b, out float p, out float gold);
                Assert.Equal(1f, g + b + p + gold, 3);
            }
            GambleLuckManager.GetRarityProbabilities(150, out float g150, out float b150, out float p150, out float gold150);
            Assert.Equal((0.44f, 0.295f, 0.21f, 0.055f), (g150, b150, p150, gold150), new Approx());
        }

        /// <summary>
        /// Compares the four probabilities within 1e-4. The constant hash sends every tuple to
        /// Equals.
        /// </summary>
        private class Approx : System.Collections.Generic.IEqualityComparer<(float, float, float, float)>
        {
            public bool Equals((float, float, float, float) a, (float, float, float, float) b) =>
                System.Math.Abs(a.Item1 - b.Item1) < 1e-4 && System.Math.Abs(a.Item2 - b.Item2) < 1e-4
                && System.Math.Abs(a.Item3 - b.Item3) < 1e-4 && System.Math.Abs(a.Item4 - b.Item4) < 1e-4;
            public int GetHashCode((float, float, float, float) v) => 0;
        }
    }
}
