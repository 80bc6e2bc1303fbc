/*
 * Harmony hooks that wire the gamble-cart features into the game's own classes. They switch off
 * the Update of ShrinkCartBehaviour and MultiplierCartBehaviour, attach the shrink and gamble
 * components when a PhysGrabCart wakes, and skip light and medium impact handling for loose items
 * riding in a cart. On the level lifecycle they reset luck state when the game director starts
 * and, on the host, trigger extraction rewards just before a completed level changes, while the
 * result screen's door close is routed through the settlement banner. A separate path applies
 * config-driven test overrides after a save loads: it grants a multiplier cart purchase and
 * minimum upgrade levels, then spawns a gamble cart in the level once purchased items are fetched.
 */
using System;
using System.Collections;
using HarmonyLib;
using Patpack.ShrinkCart;
using Patpack.MultiplierCart;
using UnityEngine;

namespace GambleCartPack
{
    internal static class Patches
    {
        // Completely disable Patpack's shrink implementation.
        [HarmonyPatch(typeof(ShrinkCartBehaviour), "Update")]
        [HarmonyPrefix]
        private static bool SkipPatpackShrinkCart()
        {
            // Returning false from a Harmony prefix skips the original method, so
            // ShrinkCartBehaviour.Update never runs; carts shrink through
            // UniversalShrinkCartBehaviour instead.
            return false;
        }

        // Completely disable Patpack's multiplier implementation while our mod is active.
        [HarmonyPatch(typeof(MultiplierCartBehaviour), "Update")]
        [HarmonyPrefix]
        private static bool SkipPatpackMultiplierCart()
        {
            // Same skip for MultiplierCartBehaviour.Update; on those carts GambleCartBehaviour
            // performs the roll.
            return false;
        }

        /// <summary>
        /// Carries no patch attribute; whenever it is registered as a prefix, returning false skips
        /// the target method.
        /// </summary>
        internal static bool Prefix_SkipPatpackOpenButton()
        {
            return false;
        }

        // Attach our gamble cart behavior only to carts that are Patpack multiplier carts.
        [HarmonyPatch(typeof(PhysGrabCart), "Awake")]
        [HarmonyPostfix]
        private static void OnCartAwake(PhysGrabCart __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Universal cart shrink behavior for every cart.
            if (__instance.GetComponent<UniversalShrinkCartBehaviour>() == null)
            {
                __instance.gameObject.AddComponent<UniversalShrinkCartBehaviour>();
            }

            // A cart counts as a multiplier cart if it has the component or its object name
            // contains "Multiplier" in any case, e.g. "cart multiplier(Clone)".
            bool isMultiplierCart =
                __instance.GetComponent<MultiplierCartBehaviour>() != null
                || (__instance.gameObject.name.IndexOf("Multiplier", StringComparison.OrdinalIgnoreCase) >= 0);

            if (!isMultiplierCart)
            {
                return;
            }

            // Checking only GambleCartBehaviour guards both additions, since this code always adds
            // the two components together.
            if (__instance.GetComponent<GambleCartBehaviour>() == null)
            {
                __instance.gameObject.AddComponent<GambleCartBehaviour>();
                __instance.gameObject.AddComponent<GambleRimAnimator>();
            }
        }

        [HarmonyPatch(typeof(PhysGrabCart), "StateSwitchRPC")]
        [HarmonyPostfix]
        private static void OnCartStateSwitch(PhysGrabCart __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Carts without a rim animator are left alone; the rest get their emission reset after
            // every state switch RPC.
            GambleRimAnimator animator = __instance.GetComponent<GambleRimAnimator>();
            if (animator != null)
            {
                animator.EnsureCartMeshEmissionNeutral();
            }
        }

        // Silence in-cart impact spam (light + medium). Heavy impacts still use ImpactHeavy.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactLight")]
        [HarmonyPrefix]
        private static bool SuppressInCartLightImpact(PhysGrabObjectImpactDetector __instance)
        {
            // The prefix result passes straight through: true lets ImpactLight run, false skips
            // it.
            return ShouldAllowCartImpact(__instance);
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactMedium")]
        [HarmonyPrefix]
        private static bool SuppressInCartMediumImpact(PhysGrabObjectImpactDetector __instance)
        {
            return ShouldAllowCartImpact(__instance);
        }

        /// <summary>
        /// Returns false (skip the impact) only when the setting is on, the item is in a cart, the
        /// item is not itself a cart, and no player holds it.
        /// </summary>
        private static bool ShouldAllowCartImpact(PhysGrabObjectImpactDetector detector)
        {
            if (detector == null || !Plugin.SilenceInCartBumpImpacts.Value)
            {
                return true;
            }

            if (!detector.inCart || detector.isCart)
            {
                return true;
            }

            // If the reflection field is missing, physObj stays null and the impact is suppressed.
            PhysGrabObject physObj = Plugin.ImpactPhysObjField != null
                ? Plugin.ImpactPhysObjField.GetValue(detector) as PhysGrabObject
                : null;
            if (physObj != null && physObj.playerGrabbing != null && physObj.playerGrabbing.Count > 0)
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(ValuableObject), "Start")]
        [HarmonyPostfix]
        private static void OnValuableStartClearReset()
        {
            // Keep bounded growth (brand-new ValuableObjects appear every level).
            if (Plugin.RolledValuables.Count > 2048)
            {
                // When the set passes 2048 entries it is emptied whole rather than trimmed, so
                // GambleCartBehaviour treats every valuable present at that moment as not yet
                // rolled.
                Plugin.RolledValuables.Clear();
            }
        }

        [HarmonyPatch(typeof(RunManager), "GameDirectorStart")]
        [HarmonyPostfix]
        private static void OnGameDirectorStartResetLuck()
        {
            // Every client clears its own rolled set and luck state; only the host also broadcasts
            // the reset.
            Plugin.RolledValuables.Clear();
            GambleLuckManager.ResetLocal();

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.BroadcastLevelReset();
            }
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPrefix]
        private static void OnBeforeChangeLevel(RunManager __instance, bool _completedLevel, bool _levelFailed, RunManager.ChangeLevelType _changeLevelType)
        {
            // The try/catch keeps any error here, such as a failed bool cast from the reflection
            // field, from propagating out of the prefix; being void, the prefix never blocks
            // ChangeLevel.
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // If a restart is in progress, do NOT claim rewards here.
                bool isRestarting = Plugin.RunRestartingField != null && (bool)Plugin.RunRestartingField.GetValue(__instance);
                if (isRestarting)
                {
                    return;
                }

                // Rewards are settled on the host or in singleplayer only.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                // Only a completed, non-failed level with a Normal change type inside a run level
                // pays out.
                if (!_completedLevel || _levelFailed)
                {
                    return;
                }

                if (_changeLevelType != RunManager.ChangeLevelType.Normal)
                {
                    return;
                }

                if (!SemiFunc.RunIsLevel())
                {
                    return;
                }

                // A repeat call in the same level is stopped by TokensAwardedThisLevel.
                GambleLuckManager.HostProcessExtractionRewards();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("OnBeforeChangeLevel luck/token error: " + ex);
            }
        }

        [HarmonyPatch(typeof(ResultScreenUI), "StateCloseDoor")]
        [HarmonyPrefix]
        private static bool OnResultStateCloseDoor(ResultScreenUI __instance)
        {
            // The banner decides whether the original StateCloseDoor runs.
            return GambleSettlementBannerUI.InterceptCloseDoor(__instance);
        }

        // After the save is loaded, apply the configured test overrides and save them.
        [HarmonyPatch(typeof(StatsManager), "LoadGame")]
        [HarmonyPostfix]
        private static void OnLoadGame(StatsManager __instance, string fileName)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                bool autoGrant = Plugin.AutoGrantTestCartOnce.Value;
                int upgradeLevel = Plugin.TestSaveUpgradeLevel.Value;

                // Nothing happens unless at least one test override is enabled.
                if (!autoGrant && upgradeLevel <= 0)
                {
                    return;
                }

                if (autoGrant)
                {
                    if (__instance.itemsPurchased != null)
                    {
                        int purchased = 0;
                        // TryGetValue leaves 0 for a missing key, so a missing entry counts as not
                        // purchased; counts already above 1 are untouched.
                        __instance.itemsPurchased.TryGetValue("Item Cart Multiplier", out purchased);
                        if (purchased < 1)
                        {
                            __instance.itemsPurchased["Item Cart Multiplier"] = 1;
                        }
                    }
                    if (__instance.itemsPurchasedTotal != null)
                    {
                        int totalP = 0;
                        __instance.itemsPurchasedTotal.TryGetValue("Item Cart Multiplier", out totalP);
                        if (totalP < 1)
                        {
                            __instance.itemsPurchasedTotal["Item Cart Multiplier"] = 1;
                        }
                    }
                    // The pending spawn is consumed by whichever of OnItemsGetPurchased or
                    // OnShopGetAllItems runs first.
                    Plugin.PendingTestCartSpawn = true;
                    // The option is switched off so the grant happens once; Config.Save below
                    // persists that.
                    Plugin.AutoGrantTestCartOnce.Value = false;
                }

                if (upgradeLevel > 0)
                {
                    // Raises upgrades for players already in the save and keeps the level pending
                    // for OnPlayersAddAll.
                    ApplyUpgradesToKnownPlayers(__instance, upgradeLevel);
                    Plugin.PendingTestUpgradeLevel = upgradeLevel;
                    Plugin.TestSaveUpgradeLevel.Value = 0;
                }
                if (!string.IsNullOrEmpty(fileName))
                {
                    // The save is rewritten only when a file name was given.
                    __instance.SaveGame(fileName);
                }
                Plugin.Instance.Config.Save();
                Plugin.Log.LogInfo("Applied local test save overrides (cart=" + autoGrant + ", upgrades=" + upgradeLevel + ") to " + fileName);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("OnLoadGame test grant failed: " + ex);
            }
        }

        // When players are added, stats already exist — set tiers if we're waiting on a test boost.
        [HarmonyPatch(typeof(StatsManager), "PlayersAddAll")]
        [HarmonyPostfix]
        private static void OnPlayersAddAll(StatsManager __instance)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                if (Plugin.PendingTestUpgradeLevel <= 0)
                {
                    return;
                }

                // Reapplies the pending level, since players added after loading have their own
                // stat entries.
                ApplyUpgradesToKnownPlayers(__instance, Plugin.PendingTestUpgradeLevel);
                // saveFileCurrent is read through reflection; if it is missing or empty, no save
                // is written.
                var currentField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                string saveFile = currentField != null ? currentField.GetValue(__instance) as string : null;
                if (!string.IsNullOrEmpty(saveFile))
                {
                    __instance.SaveGame(saveFile);
                }
                // Cleared so the boost is applied only once.
                Plugin.PendingTestUpgradeLevel = 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("OnPlayersAddAll upgrade boost failed: " + ex);
            }
        }

        private static void ApplyUpgradesToKnownPlayers(StatsManager sm, int level)
        {
            if (sm == null || sm.playerNames == null)
            {
                return;
            }

            // Every key of playerNames gets all four upgrades raised; empty keys are skipped.
            foreach (string steamId in sm.playerNames.Keys)
            {
                if (string.IsNullOrEmpty(steamId))
                {
                    continue;
                }

                SetMinUpgrade(sm.playerUpgradeStamina, steamId, level);
                SetMinUpgrade(sm.playerUpgradeStrength, steamId, level);
                SetMinUpgrade(sm.playerUpgradeRange, steamId, level);
                SetMinUpgrade(sm.playerUpgradeSpeed, steamId, level);
            }
        }

        /// <summary>
        /// Only raises a value, never lowers it: current 3 with minimum 5 becomes 5, current 7
        /// stays 7, and a missing key counts as 0 and is set.
        /// </summary>
        private static void SetMinUpgrade(System.Collections.Generic.Dictionary<string, int> dict, string key, int minVal)
        {
            if (dict == null)
            {
                return;
            }

            int current = 0;
            dict.TryGetValue(key, out current);
            if (current < minVal)
            {
                dict[key] = minVal;
            }
        }

        [HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
        [HarmonyPostfix]
        private static void OnItemsGetPurchased()
        {
            // The flag is cleared before the coroutine starts, so the other hook later sees false
            // and does not start a second one.
            if (!Plugin.PendingTestCartSpawn) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Plugin.PendingTestCartSpawn = false;
            Plugin.Instance.StartCoroutine(EnsureTestCartSpawnedInLevel());
        }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPostfix]
        private static void OnShopGetAllItems()
        {
            if (!Plugin.PendingTestCartSpawn) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Plugin.PendingTestCartSpawn = false;
            Plugin.Instance.StartCoroutine(EnsureTestCartSpawnedInLevel());
        }

        /// <summary>
        /// Waits for a generated level and a local player avatar, then spawns a gamble cart if none
        /// exists.
        /// </summary>
        private static IEnumerator EnsureTestCartSpawnedInLevel()
        {
            float waited = 0f;
            // At most 60 polls of 0.25 s; after 15 s it continues even if the level is not ready.
            while (waited < 15f &&
                   (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || PlayerAvatar.instance == null))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }

            yield return new WaitForSeconds(0.75f);

            // A multiplier cart already loaded from the save gets its GambleCartBehaviour in
            // OnCartAwake, which prevents a second spawn here.
            GambleCartBehaviour existing = UnityEngine.Object.FindFirstObjectByType<GambleCartBehaviour>();
            if (existing == null)
            {
                Plugin.TrySpawnGambleCartNearPlayer();
            }
        }
    }
}
