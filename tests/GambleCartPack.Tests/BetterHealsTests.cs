/*
 * Checks the heal features the pack builds in: health packs that heal the whole living team, extra
 * healing on completed extractions, on revive and at level start, slow regeneration, and an
 * equal-split mode. Each test begins with TestHost.Start and then changes Plugin config values
 * between steps, so later asserts rely on the values set earlier in the same test. The last test
 * registers a standalone BetterHeals plugin before start and expects the integrated UsedRPC patch
 * to be left out.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GambleCartPack;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class BetterHealsTests
    {
        /// <summary>
        /// Builds a level with the local user and a teammate at 10 health, plus a third player hurt
        /// by 100; every later assert expects that third player to stay at 0 whatever heals run.
        /// </summary>
        private static (PlayerAvatar user, PlayerAvatar mate, PlayerAvatar dead) Team()
        {
            TestHost.Level();
            PlayerAvatar user = TestHost.Player("User", true);
            PlayerAvatar mate = TestHost.Player("Mate", false);
            PlayerAvatar dead = TestHost.Player("Dead", false);
            user.playerHealth.health = 10;
            mate.playerHealth.health = 10;
            dead.playerHealth.Hurt(100, false);
            return (user, mate, dead);
        }

        [Fact]
        public void PacksHealTheTeamAndLevelsHealOnExtractionReviveStartAndRegen()
        {
            TestHost.Start();
            // With the multiplier at 2, the small pack reads 50 both in the shop volume label and
            // in healAmount.
            Plugin.BhHealthPackMultiplier.Value = 2f;
            var (user, mate, dead) = Team();
            ShopManager shop = new GameObject("Shop").AddComponent<ShopManager>();
            shop.GetAllItemsFromStatsManager();
            PunManager pun = new GameObject("Pun").AddComponent<PunManager>();
            pun.ShopPopulateItemVolumes();
            Assert.Contains("Small Health Pack (50)", pun.shopVolumeNames);
            // Populating the shop volumes a second time must still produce the same label.
            pun.ShopPopulateItemVolumes();
            Assert.Contains("Small Health Pack (50)", pun.shopVolumeNames);

            GameObject pack = Object.Instantiate(Resources.Load<GameObject>("Items/Item Health Pack Small"));
            // One frame lets the spawned pack's heal amount be adjusted before it is read.
            EngineLoop.Run(1);
            Assert.Equal(50, pack.GetComponent<ItemHealthPack>().healAmount);
            pack.GetComponent<ItemToggle>().playerTogglePhotonID = user.photonView.ViewID;
            pack.GetComponent<ItemHealthPack>().UsedRPC();
            // Both living players go from 10 to 60 (10 + 50), and the dead player gets nothing.
            Assert.Equal((60, 60, 0), (user.playerHealth.health, mate.playerHealth.health, dead.playerHealth.health));

            new GameObject("Extraction").AddComponent<ExtractionPoint>().StateSet(ExtractionPoint.State.Complete);
            // A completed extraction adds 20 to each living player: 60 becomes 80.
            Assert.Equal((80, 80, 0), (user.playerHealth.health, mate.playerHealth.health, dead.playerHealth.health));

            user.playerHealth.Hurt(100, false);
            // Reviving from 0 leaves the user at 20.
            user.ReviveRPC();
            Assert.Equal(20, user.playerHealth.health);

            Plugin.BhFullHealthAtStart.Value = true;
            new GameObject("Level Generator").AddComponent<LevelGenerator>().GenerateDone();
            // After 10 frames of 0.1 s (1 s) the level-start heal has not landed yet. After 5 more
            // frames (1.5 s in all), both living players are at 100.
            EngineLoop.Run(10, 0.1f);
            Assert.Equal(20, user.playerHealth.health);
            EngineLoop.Run(5, 0.1f);
            Assert.Equal((100, 100, 0), (user.playerHealth.health, mate.playerHealth.health, dead.playerHealth.health));

            Plugin.BhEnableHealthRegen.Value = true;
            mate.playerHealth.health = 50;
            // With regen on, 59 one-second frames leave 50 unchanged, and the 60th adds 10.
            EngineLoop.Run(59, 1f);
            Assert.Equal(50, mate.playerHealth.health);
            EngineLoop.Run(1, 1f);
            Assert.Equal(60, mate.playerHealth.health);
        }

        [Fact]
        public void EqualSplitDividesAmongAllListedPlayersAndClientsDoNotHeal()
        {
            TestHost.Start();
            Plugin.BhEqualSplitTeamHealth.Value = true;
            var (user, mate, _) = Team();
            GameObject pack = Object.Instantiate(Resources.Load<GameObject>("Items/Item Health Pack Small"));
            EngineLoop.Run(1);
            pack.GetComponent<ItemToggle>().playerTogglePhotonID = user.photonView.ViewID;
            pack.GetComponent<ItemHealthPack>().UsedRPC();
            // In split mode the mate rises only from 10 to 19, not by the whole pack.
            Assert.Equal(19, mate.playerHealth.health);

            // As a non-master client in a room, neither a used pack nor a completed extraction
            // heals.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = false;
            pack.GetComponent<ItemHealthPack>().UsedRPC();
            new GameObject("Extraction").AddComponent<ExtractionPoint>().StateSet(ExtractionPoint.State.Complete);
            Assert.Equal(19, mate.playerHealth.health);
        }

        [Fact]
        public void StandaloneBetterHealsSkipsTheIntegratedPatches()
        {
            // The standalone plugin is registered in the before-start hook so it is present when
            // the pack starts. The null-coalescing covers the case where the method has no patches
            // at all.
            TestHost.Start(before: () => Chainloader.PluginInfos["SampleAuthor.REPO.BetterHeals"] =
                new PluginInfo(new BepInPlugin("SampleAuthor.REPO.BetterHeals", "BetterHeals", "1.0.0"), null));
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemHealthPack), "UsedRPC"));
            Assert.Empty(patched?.Postfixes ?? Enumerable.Empty<Patch>());
        }
    }
}
