/*
 * Checks debug helpers. A save can be granted one big gamble cart and a minimum upgrade level, and
 * both flags are written back off in the config file so the grant runs once. Players added later
 * receive the level a single time, and the granted cart appears only after level generation
 * finishes. An F8 hotkey spawns a gamble cart next to the host, and only the master client can
 * trigger it.
 */
using System.IO;
using BepInEx;
using GambleCartPack;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class DebugTests
    {
        [Fact]
        public void TestSaveGrantsCartAndUpgradesOnceAndSpawnsTheCartInTheLevel()
        {
            TestHost.Start(() => TestHost.Level());
            StatsManager stats = StatsManager.instance;
            // Alice is saved with stamina 5 before the debug flags are turned on, so the load has
            // an existing player to raise.
            stats.playerNames["alice"] = "Alice";
            stats.playerUpgradeStamina["alice"] = 5;
            stats.SaveGame("run1");
            Plugin.AutoGrantTestCartOnce.Value = true;
            Plugin.TestSaveUpgradeLevel.Value = 3;

            stats.LoadGame("run1");
            Assert.Equal(1, stats.itemsPurchased[GambleCartRegistry.BigGambleCartName]);
            // Stamina stays at 5, while strength, range and speed are raised to 3.
            Assert.Equal((5, 3, 3, 3), (stats.playerUpgradeStamina["alice"], stats.playerUpgradeStrength["alice"],
                stats.playerUpgradeRange["alice"], stats.playerUpgradeSpeed["alice"]));
            // The flags are written back as false and 0, and a second load still shows speed 3.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg"));
            Assert.Contains("Auto Grant Test Cart Once = false", cfg);
            Assert.Contains("Test Save Upgrade Level = 0", cfg);
            stats.LoadGame("run1");
            Assert.Equal(3, stats.playerUpgradeSpeed["alice"]);

            PlayerAvatar bob = TestHost.Player("bob", true);
            // A newly added player gets level 3 once; after it is reset to 0, a second
            // PlayersAddAll leaves it at 0.
            stats.PlayersAddAll();
            Assert.Equal(3, stats.playerUpgradeRange["bob"]);
            stats.playerUpgradeRange["bob"] = 0;
            stats.PlayersAddAll();
            Assert.Equal(0, stats.playerUpgradeRange["bob"]);

            new GameObject("Items").AddComponent<ItemManager>().GetPurchasedItems();
            LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            // Six seconds of frames before GenerateDone spawn no cart; after it, two seconds are
            // enough.
            EngineLoop.Run(60, 0.1f);
            Assert.Null(Object.FindFirstObjectByType<GambleCartBehaviour>());
            generator.GenerateDone();
            EngineLoop.Run(20, 0.1f);
            Assert.NotNull(Object.FindFirstObjectByType<GambleCartBehaviour>());
        }

        [Fact]
        public void F8SpawnsAGambleCartNearTheHostOnly()
        {
            // In a room as a non-master client, pressing F8 spawns nothing.
            TestHost.Start(() => { PhotonNetwork.InRoom = true; PhotonNetwork.IsMasterClient = false; TestHost.Level(); });
            TestHost.Player("Host", true).transform.position = new Vector3(3f, 0f, 0f);
            Plugin.EnableTestSpawnHotkey.Value = true;
            EngineLoop.Tick(0.1f, KeyCode.F8);
            Assert.Null(Object.FindFirstObjectByType<GambleCartBehaviour>());

            PhotonNetwork.IsMasterClient = true;
            EngineLoop.Tick(0.1f, KeyCode.F8);
            GambleCartBehaviour cart = Object.FindFirstObjectByType<GambleCartBehaviour>();
            // The cart appears at the host's position offset by (0, 0.6, 2).
            Assert.Equal(new Vector3(3f, 0.6f, 2f), cart.transform.position);
        }
    }
}
