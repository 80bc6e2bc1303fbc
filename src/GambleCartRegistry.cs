/*
 * Creates two shop carts by cloning the vanilla medium and small cart prefabs. Each clone gets its
 * own copied Item and Value, has the gamble components added and is registered through REPOLib,
 * and all clones sit under a hidden, inactive root that is kept across scene loads. It also
 * rewrites a save's purchase counts so vanilla carts are zeroed and at least one big gamble cart
 * is owned. The name constants are shared keys: the shop patches match Item.name against them, and
 * the save dictionaries are indexed by them.
 */
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace GambleCartPack
{
    internal static class GambleCartRegistry
    {
        internal const string BigGambleCartName = "Item Cart Multiplier";
        internal const string SmallGambleCartName = "Item Cart Multiplier Small";
        internal const string VanillaMediumCartName = "Item Cart Medium";
        internal const string VanillaSmallCartName = "Item Cart Small";

        private static GameObject _templateRoot;
        private static bool _registered;

        /// <summary>
        /// The flag is set before any work, so later calls do nothing even if a variant was
        /// skipped.
        /// </summary>
        internal static void RegisterBothCarts()
        {
            if (_registered) return;
            _registered = true;

            _templateRoot = new GameObject("GambleCartPack_Templates");
            // The root is made inactive so that clones parented under it stay inactive and their
            // Awake or Start does not run on the templates.
            _templateRoot.SetActive(false);
            _templateRoot.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_templateRoot);

            RegisterCartVariant(
                "Items/Item Cart Medium",
                BigGambleCartName,
                "Gamble C.A.R.T.",
                "50/50 gamble cart! First entry rolls 0.001x to 100x value permanently " +
                "(0.1% 100x jackpot). Items shrink permanently.",
                isSmall: false);

            RegisterCartVariant(
                "Items/Item Cart Small",
                SmallGambleCartName,
                "Small Gamble C.A.R.T.",
                "Compact 125K gamble cart with stronger item shrinking and full gamble multiplier.",
                isSmall: true);
        }

        private static void RegisterCartVariant(
            string resourcePath,
            string internalName,
            string displayName,
            string description,
            bool isSmall)
        {
            GameObject vanillaRoot = Resources.Load<GameObject>(resourcePath);
            if (vanillaRoot == null)
            {
                Plugin.Log.LogWarning(
                    $"Could not find vanilla cart prefab at Resources/{resourcePath}; {internalName} skipped.");
                return;
            }

            // The clone sits under the inactive root, so it does not run in the scene while being
            // edited.
            GameObject cartRoot = Object.Instantiate(vanillaRoot, _templateRoot.transform);
            cartRoot.name = internalName;

            ItemAttributes attrs = cartRoot.GetComponent<ItemAttributes>();
            if (attrs == null || attrs.item == null)
            {
                Plugin.Log.LogWarning(
                    $"Vanilla cart {resourcePath} has no ItemAttributes/Item; {internalName} skipped.");
                return;
            }

            // The cloned prefab still refers to the same Item asset as the vanilla cart, so a copy
            // is edited instead and the vanilla item keeps its name and value.
            Item cartItem = Object.Instantiate(attrs.item);
            cartItem.name = internalName;
            cartItem.itemName = displayName;
            cartItem.itemNameLocalized = null;
            cartItem.description = description;
            cartItem.disabled = false;

            if (cartItem.value != null)
            {
                // Value is copied for the same reason. Min and max are set equal, so each cart
                // gets one fixed value instead of a random range.
                Value newValue = Object.Instantiate(cartItem.value);
                if (isSmall)
                {
                    newValue.valueMin = 31250f;
                    newValue.valueMax = 31250f;
                }
                else
                {
                    newValue.valueMin = 15000f;
                    newValue.valueMax = 15000f;
                }
                cartItem.value = newValue;
            }

            // The copied Item is attached before registration, so the registered prefab carries
            // the new name and value.
            attrs.item = cartItem;

            if (cartRoot.GetComponent<GambleCartBehaviour>() == null)
                cartRoot.AddComponent<GambleCartBehaviour>();
            if (cartRoot.GetComponent<GambleRimAnimator>() == null)
                cartRoot.AddComponent<GambleRimAnimator>();

            Items.RegisterItem(attrs);
            Plugin.Log.LogInfo($"Registered standalone gamble cart '{displayName}' ({internalName}).");
        }

        /// <summary>
        /// Host only. If vanilla carts are owned, their counts are set to zero in both
        /// dictionaries, and one big gamble cart is granted only when no gamble cart is owned; 2
        /// medium, 1 small and no gamble carts logs "Replaced 3" and sets the big cart to 1. With
        /// no vanilla carts, a save holding no gamble cart is granted one. Counts are zeroed, not
        /// removed.
        /// </summary>
        internal static void NormalizeSaveCarts(StatsManager sm)
        {
            if (sm == null) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (sm.itemsPurchased == null) return;

            int vanillaMedium = GetCount(sm.itemsPurchased, VanillaMediumCartName);
            int vanillaSmall = GetCount(sm.itemsPurchased, VanillaSmallCartName);
            int vanillaTotal = vanillaMedium + vanillaSmall;

            int bigGamble = GetCount(sm.itemsPurchased, BigGambleCartName);
            int smallGamble = GetCount(sm.itemsPurchased, SmallGambleCartName);
            int gambleCartTotal = bigGamble + smallGamble;

            if (vanillaTotal > 0)
            {
                if (vanillaMedium > 0) sm.itemsPurchased[VanillaMediumCartName] = 0;
                if (vanillaSmall > 0) sm.itemsPurchased[VanillaSmallCartName] = 0;

                if (sm.itemsPurchasedTotal != null)
                {
                    if (GetCount(sm.itemsPurchasedTotal, VanillaMediumCartName) > 0)
                        sm.itemsPurchasedTotal[VanillaMediumCartName] = 0;
                    if (GetCount(sm.itemsPurchasedTotal, VanillaSmallCartName) > 0)
                        sm.itemsPurchasedTotal[VanillaSmallCartName] = 0;
                }

                if (gambleCartTotal == 0)
                {
                    sm.itemsPurchased[BigGambleCartName] = 1;
                    // The total is only raised to 1 when lower, so a larger recorded total is
                    // kept.
                    if (sm.itemsPurchasedTotal != null &&
                        GetCount(sm.itemsPurchasedTotal, BigGambleCartName) < 1)
                        sm.itemsPurchasedTotal[BigGambleCartName] = 1;

                    Plugin.Log.LogInfo(
                        $"Replaced {vanillaTotal} vanilla cart(s) in save with 1 {BigGambleCartName}.");
                }
                else
                {
                    Plugin.Log.LogInfo(
                        $"Removed {vanillaTotal} vanilla cart(s) from save; kept {gambleCartTotal} existing gamble cart(s).");
                }
                return;
            }

            if (gambleCartTotal == 0)
            {
                sm.itemsPurchased[BigGambleCartName] = 1;
                if (sm.itemsPurchasedTotal != null &&
                    GetCount(sm.itemsPurchasedTotal, BigGambleCartName) < 1)
                    sm.itemsPurchasedTotal[BigGambleCartName] = 1;

                Plugin.Log.LogInfo("New save / no carts found: granted 1 default Item Cart Multiplier.");
            }
        }

        /// <summary>
        /// A null dictionary, empty key or missing key reads as 0.
        /// </summary>
        private static int GetCount(Dictionary<string, int> dict, string key)
        {
            if (dict == null || string.IsNullOrEmpty(key)) return 0;
            return dict.TryGetValue(key, out int v) ? v : 0;
        }
    }
}
