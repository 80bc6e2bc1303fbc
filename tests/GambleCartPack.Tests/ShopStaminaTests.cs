/*
 * Covers the shop and stamina patches. The shop offers only the two gamble carts, their prices are
 * fixed, vanilla cart purchases are cleared on a real level change, and sprint recharge is scaled
 * from captured base values. Each test starts a fresh host, so counts set in StatsManager do not
 * carry between tests.
 */
using System.Linq;
using GambleCartPack;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class ShopStaminaTests
    {
        [Fact]
        public void ShopOffersOnlyGambleCartsAtFixedValuesAndSavesOwnOne()
        {
            TestHost.Start(() => TestHost.Level());
            StatsManager stats = StatsManager.instance;
            stats.itemsPurchased[GambleCartRegistry.VanillaMediumCartName] = 2;
            stats.SaveGame("run1");
            stats.LoadGame("run1");
            ItemManager items = new GameObject("Items").AddComponent<ItemManager>();
            items.GetPurchasedItems();
            // Only the vanilla medium count was set, yet after the save and load round trip the
            // purchased items hold just the big gamble cart.
            Assert.Equal(new[] { GambleCartRegistry.BigGambleCartName }, items.purchasedItems.Select(i => i.name));

            ShopManager shop = new GameObject("Shop").AddComponent<ShopManager>();
            shop.GetAllItemsFromStatsManager();
            // The actual names are sorted before comparing, so this expected array has to list
            // them in sorted order.
            Assert.Equal(new[] { GambleCartRegistry.BigGambleCartName, GambleCartRegistry.SmallGambleCartName },
                shop.potentialItems.Select(i => i.name).OrderBy(n => n));

            PhysGrabCart big = TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            PhysGrabCart small = TestHost.SpawnCart(GambleCartRegistry.SmallGambleCartName, new Vector3(5f, 0f, 0f));
            PhysGrabCart vanilla = Object.Instantiate(Resources.Load<GameObject>("Items/Item Cart Medium")).GetComponent<PhysGrabCart>();
            EngineLoop.Run(1);
            Assert.Equal(60, big.GetComponent<ItemAttributes>().value);
            Assert.Equal(125, small.GetComponent<ItemAttributes>().value);
            Assert.Equal(15, vanilla.GetComponent<ItemAttributes>().value);
        }

        [Fact]
        public void LevelChangesZeroVanillaCartsButKeepOwnedGambleCartsAndSkipRestarts()
        {
            TestHost.Start(() => TestHost.Level());
            StatsManager stats = StatsManager.instance;
            stats.itemsPurchased[GambleCartRegistry.VanillaSmallCartName] = 1;
            stats.itemsPurchasedTotal[GambleCartRegistry.VanillaSmallCartName] = 4;
            stats.itemsPurchased[GambleCartRegistry.SmallGambleCartName] = 2;
            // With restarting set, the level change leaves the vanilla count at 1. Only the later
            // non-restart change, with the second flag true, zeroes that count and its total,
            // while the small gamble cart keeps 2 and no big gamble cart entry is added.
            RunManager.instance.restarting = true;
            RunManager.instance.ChangeLevel(false, false);
            Assert.Equal(1, stats.itemsPurchased[GambleCartRegistry.VanillaSmallCartName]);

            RunManager.instance.restarting = false;
            RunManager.instance.ChangeLevel(false, true);
            Assert.Equal((0, 0, 2), (stats.itemsPurchased[GambleCartRegistry.VanillaSmallCartName],
                stats.itemsPurchasedTotal[GambleCartRegistry.VanillaSmallCartName], stats.itemsPurchased[GambleCartRegistry.SmallGambleCartName]));
            Assert.False(stats.itemsPurchased.ContainsKey(GambleCartRegistry.BigGambleCartName));
        }

        [Fact]
        public void StaminaRechargesFromCapturedBasesWithoutCompounding()
        {
            TestHost.Start();
            PlayerController pc = new GameObject("Player").AddComponent<PlayerController>();
            pc.EnergyCurrent = 0f;
            EngineLoop.Run(10, 0.1f);
            // Ten 0.1 s frames make one second. The amount still reads 2 × 2.8 = 5.6 rather than
            // growing each frame, which shows the scale is applied to a captured base.
            Assert.Equal(2f * 2.8f, pc.sprintRechargeAmount, 3);
            Assert.Equal(0.35f, pc.sprintRechargeTime, 3);
            Assert.Equal(5.6f, pc.EnergyCurrent, 2);

            // Turning the setting off restores the captured bases, 2 and 1, after a single frame.
            Plugin.StaminaRegenEnabled.Value = false;
            EngineLoop.Run(1);
            Assert.Equal((2f, 1f), (pc.sprintRechargeAmount, pc.sprintRechargeTime));
        }
    }
}
