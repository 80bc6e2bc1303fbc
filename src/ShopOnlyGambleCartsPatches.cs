/*
 * Keeps vanilla carts out of the shop and gives the two gamble carts fixed values, matching items
 * by asset name against the registry constants.
 */
using HarmonyLib;

namespace GambleCartPack
{
    internal static class ShopOnlyGambleCartsPatches
    {
        private static readonly AccessTools.FieldRef<ItemAttributes, int> ItemAttrValueRef =
            AccessTools.FieldRefAccess<ItemAttributes, int>("value");

        /// <summary>
        /// After the shop gathers its items, this removes every cart-type item and both vanilla
        /// carts by name, but keeps the two gamble carts, which are cart clones. Null entries are
        /// not removed.
        /// </summary>
        [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
        [HarmonyPostfix]
        private static void FilterOutVanillaCarts(ShopManager __instance)
        {
            if (__instance == null || __instance.potentialItems == null) return;

            __instance.potentialItems.RemoveAll(it =>
                it != null
                && it.name != GambleCartRegistry.BigGambleCartName
                && it.name != GambleCartRegistry.SmallGambleCartName
                && (it.itemType == SemiFunc.itemType.cart
                    || it.name == GambleCartRegistry.VanillaMediumCartName
                    || it.name == GambleCartRegistry.VanillaSmallCartName));
        }

        /// <summary>
        /// Runs after GetValue and overwrites the private value field with 60 for the big cart and
        /// 125 for the small one, whatever GetValue computed. All other items are left alone.
        /// </summary>
        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValue))]
        [HarmonyPostfix]
        private static void EnforceGambleCartPrices(ItemAttributes __instance)
        {
            if (__instance == null || __instance.item == null) return;

            if (__instance.item.name == GambleCartRegistry.BigGambleCartName)
            {
                ItemAttrValueRef(__instance) = 60;
                return;
            }

            if (__instance.item.name == GambleCartRegistry.SmallGambleCartName)
            {
                ItemAttrValueRef(__instance) = 125;
            }
        }
    }
}
