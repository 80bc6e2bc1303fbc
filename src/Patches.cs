/*
 * Harmony hooks that attach the cart components, mute bump impacts for items inside carts, reset
 * luck state when a level starts, pay out luck tokens when a level changes, and apply one-time
 * test-save grants. Cart Awake attaches shrinking to every cart, and gambling plus a rim animator
 * to carts whose object name contains "Multiplier". Level start clears the per-level roll and luck
 * state on every client. On the host, a normal completed level pays out tokens at the level
 * change. Test grants set flags in OnLoadGame that later hooks consume: the first item-loading
 * hook to fire spawns the cart once the level is generated, and the pending upgrade level is
 * applied again when players are added.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(PhysGrabCart), "Awake")]
        [HarmonyPostfix]
        private static void OnCartAwake(PhysGrabCart __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Guarded so a second Awake on the same object never stacks another shrink component;
            // every cart, gambling or not, gets one.
            if (__instance.GetComponent<UniversalShrinkCartBehaviour>() == null)
            {
                __instance.gameObject.AddComponent<UniversalShrinkCartBehaviour>();
            }

            // Only carts whose GameObject name contains "Multiplier", in any case, become gamble
            // carts; the second check keeps them from getting a second gamble behaviour.
            if (__instance.gameObject.name.IndexOf("Multiplier", StringComparison.OrdinalIgnoreCase) >= 0
                && __instance.GetComponent<GambleCartBehaviour>() == null)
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

            // Only gamble carts carry a rim animator, so plain carts skip this call after a state
            // switch.
            GambleRimAnimator rim = __instance.GetComponent<GambleRimAnimator>();
            if (rim != null)
            {
                rim.EnsureCartMeshEmissionNeutral();
            }
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactLight")]
        [HarmonyPrefix]
        private static bool SuppressInCartLightImpact(PhysGrabObjectImpactDetector __instance)
        {
            // Returning false from this prefix skips the game's own light-impact handling for the
            // item.
            return ShouldAllowCartImpact(__instance);
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactMedium")]
        [HarmonyPrefix]
        private static bool SuppressInCartMediumImpact(PhysGrabObjectImpactDetector __instance)
        {
            return ShouldAllowCartImpact(__instance);
        }

        /// <summary>
        /// True lets the impact run when the config toggle is off, the object is outside a cart,
        /// the object is itself a cart, or a player is holding it; false mutes loose items resting
        /// in a cart.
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

            // The detector's physics object is read by reflection; if the field was not found, obj
            // stays null and the impact is muted.
            PhysGrabObject obj = Plugin.ImpactPhysObjField != null
                ? Plugin.ImpactPhysObjField.GetValue(detector) as PhysGrabObject
                : null;

            if (obj != null && obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)
            {
                return true;
            }

            return false;
        }

        // --- RunManager Hooks ---
        [HarmonyPatch(typeof(ValuableObject), "Start")]
        [HarmonyPostfix]
        private static void OnValuableStartClearReset()
        {
            // Caps the rolled-ID set: once it passes 2048 entries, the whole set is emptied as the
            // next valuable starts, so those earlier valuables can roll again.
            if (Plugin.RolledValuables.Count > 2048)
            {
                Plugin.RolledValuables.Clear();
            }
        }

        [HarmonyPatch(typeof(RunManager), "GameDirectorStart")]
        [HarmonyPostfix]
        private static void OnGameDirectorStartResetLuck()
        {
            // Runs on every client, so roll history, host and local luck counters, and the
            // last-stand state all start fresh each level.
            Plugin.RolledValuables.Clear();
            GambleLuckManager.ResetLocal();
            SoloWinLastStandManager.ResetForNewLevel();

            // Only the host normalizes save carts and tells clients to reset.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                GambleCartRegistry.NormalizeSaveCarts(StatsManager.instance);
                Plugin.BroadcastLevelReset();
            }
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPrefix]
        private static void OnBeforeChangeLevel(RunManager __instance, bool _completedLevel, bool _levelFailed, RunManager.ChangeLevelType _changeLevelType)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // A run restart also goes through ChangeLevel; it is skipped entirely, so neither
                // cart normalization nor rewards happen.
                if (Plugin.RunRestartingField != null && (bool)Plugin.RunRestartingField.GetValue(__instance))
                {
                    return;
                }

                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                // Runs on the host for every level change, failed ones included, before the reward
                // checks below can return.
                GambleCartRegistry.NormalizeSaveCarts(StatsManager.instance);
                // Tokens are paid only when all three checks pass: the level was completed and not
                // failed, the change type is Normal, and the current scene is a level.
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

                // HostProcessExtractionRewards has its own once-per-level guard, so a repeated
                // ChangeLevel call pays nothing more.
                GambleLuckManager.HostProcessExtractionRewards();
            }
            catch (Exception ex)
            {
                // The prefix returns void, so the original ChangeLevel still runs after a logged
                // error.
                Plugin.Log.LogWarning("OnBeforeChangeLevel luck/token error: " + ex);
            }
        }

        // --- StatsManager / 测试存档 ---
        [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
        [HarmonyPostfix]
        private static void OnAfterLoadItemsOverrideGuard()
        {
            Plugin.OverrideLateJoinPlusGuard();
        }

        [HarmonyPatch(typeof(ResultScreenUI), "StateCloseDoor")]
        [HarmonyPrefix]
        private static bool OnResultStateCloseDoor(ResultScreenUI __instance)
        {
            // The banner UI's return value decides whether the game's close-door step runs now.
            return GambleSettlementBannerUI.InterceptCloseDoor(__instance);
        }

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
                GambleCartRegistry.NormalizeSaveCarts(__instance);

                // Both test options are read once; when neither is set, nothing below changes the
                // save.
                bool wantCart = Plugin.AutoGrantTestCartOnce.Value;
                int wantUpgrade = Plugin.TestSaveUpgradeLevel.Value;
                if (!wantCart && wantUpgrade <= 0)
                {
                    return;
                }

                if (wantCart)
                {
                    if (__instance.itemsPurchased != null)
                    {
                        int current;
                        // TryGetValue leaves current at 0 when the key is missing, so a missing
                        // entry becomes one and an existing count of one or more is kept.
                        __instance.itemsPurchased.TryGetValue(GambleCartRegistry.BigGambleCartName, out current);
                        if (current < 1)
                        {
                            __instance.itemsPurchased[GambleCartRegistry.BigGambleCartName] = 1;
                        }
                    }

                    if (__instance.itemsPurchasedTotal != null)
                    {
                        int currentTotal;
                        __instance.itemsPurchasedTotal.TryGetValue(GambleCartRegistry.BigGambleCartName, out currentTotal);
                        if (currentTotal < 1)
                        {
                            __instance.itemsPurchasedTotal[GambleCartRegistry.BigGambleCartName] = 1;
                        }
                    }

                    // Flags a cart spawn for the next item-loading hook and clears the config
                    // option, so the grant happens once.
                    Plugin.PendingTestCartSpawn = true;
                    Plugin.AutoGrantTestCartOnce.Value = false;
                }

                if (wantUpgrade > 0)
                {
                    // Applies to players already in the save, and keeps the level pending so
                    // OnPlayersAddAll can raise players added later.
                    ApplyUpgradesToKnownPlayers(__instance, wantUpgrade);
                    Plugin.PendingTestUpgradeLevel = wantUpgrade;
                    Plugin.TestSaveUpgradeLevel.Value = 0;
                }

                // Writes the overridden counts back into the save file that was just loaded.
                if (!string.IsNullOrEmpty(fileName))
                {
                    __instance.SaveGame(fileName);
                }

                // Persists the cleared config options so the grants are not repeated on the next
                // load.
                Plugin.Instance.Config.Save();
                Plugin.Log.LogInfo("Applied local test save overrides (cart=" + wantCart + ", upgrades=" + wantUpgrade + ") to " + fileName);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("OnLoadGame test grant failed: " + ex);
            }
        }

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

                // Zero means the last OnLoadGame requested no test upgrade, or it has already been
                // applied.
                if (Plugin.PendingTestUpgradeLevel <= 0)
                {
                    return;
                }

                ApplyUpgradesToKnownPlayers(__instance, Plugin.PendingTestUpgradeLevel);
                // The current save file name comes from a private field; if it cannot be read, the
                // raised upgrades stay in memory and are not saved.
                FieldInfo saveFileField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                string fn = saveFileField != null ? saveFileField.GetValue(__instance) as string : null;
                if (!string.IsNullOrEmpty(fn))
                {
                    __instance.SaveGame(fn);
                }

                // Cleared after one application, so later PlayersAddAll calls leave upgrades
                // alone.
                Plugin.PendingTestUpgradeLevel = 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("OnPlayersAddAll upgrade boost failed: " + ex);
            }
        }

        /// <summary>
        /// Raises stamina, strength, range and speed to at least the given level for each named
        /// player in the save; empty names are skipped.
        /// </summary>
        private static void ApplyUpgradesToKnownPlayers(StatsManager sm, int level)
        {
            if (sm == null || sm.playerNames == null)
            {
                return;
            }

            foreach (string key in sm.playerNames.Keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                SetMinUpgrade(sm.playerUpgradeStamina, key, level);
                SetMinUpgrade(sm.playerUpgradeStrength, key, level);
                SetMinUpgrade(sm.playerUpgradeRange, key, level);
                SetMinUpgrade(sm.playerUpgradeSpeed, key, level);
            }
        }

        /// <summary>
        /// Raises an entry to minVal but never lowers it; a missing key reads as 0, so minVal 3
        /// adds the key with value 3.
        /// </summary>
        private static void SetMinUpgrade(System.Collections.Generic.Dictionary<string, int> dict, string key, int minVal)
        {
            if (dict == null)
            {
                return;
            }

            int existing;
            dict.TryGetValue(key, out existing);
            if (existing < minVal)
            {
                dict[key] = minVal;
            }
        }

        [HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
        [HarmonyPostfix]
        private static void OnItemsGetPurchased()
        {
            if (!Plugin.PendingTestCartSpawn)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            // Cleared before the coroutine starts, so whichever of the two item-loading hooks
            // fires first starts the spawn and the other returns early.
            Plugin.PendingTestCartSpawn = false;
            Plugin.Instance.StartCoroutine(EnsureTestCartSpawnedInLevel());
        }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPostfix]
        private static void OnShopGetAllItems()
        {
            if (!Plugin.PendingTestCartSpawn)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            Plugin.PendingTestCartSpawn = false;
            Plugin.Instance.StartCoroutine(EnsureTestCartSpawnedInLevel());
        }

        /// <summary>
        /// Polls every 0.25 s for up to 15 s (60 waits) until the level is generated and the local
        /// avatar exists, and carries on after the timeout even if they are not ready.
        /// </summary>
        private static IEnumerator EnsureTestCartSpawnedInLevel()
        {
            float waited = 0f;
            while (waited < 15f)
            {
                if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && PlayerAvatar.instance != null)
                {
                    break;
                }
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }

            // Waits a further 0.75 s, then spawns only when no gamble cart exists yet in the
            // scene.
            yield return new WaitForSeconds(0.75f);
            if (UnityEngine.Object.FindFirstObjectByType<GambleCartBehaviour>() == null)
            {
                Plugin.TrySpawnGambleCartNearPlayer();
            }
        }
    }
}
