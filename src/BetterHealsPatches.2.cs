/*
 * Harmony patches that change health pack strength and add extra player healing, each part
 * switched by settings on Plugin. Shop population rescales the numbers in health pack names,
 * health pack Start scales healAmount, and ItemAttributes Start writes the pack's real heal amount
 * into the "(n)" of its name. On the master client or in singleplayer, using a pack heals the
 * other players, a completed extraction heals everyone, and level generation schedules a delayed
 * full heal and attaches BetterHealsRegenRunner, whose Update calls TickRegenForAllAlivePlayers on
 * a timer. Private game fields are read through cached reflection handles, with fallback values
 * when a handle is missing.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GambleCartPack
{
    internal static class BetterHealsPatches
    {
        /// <summary>
        /// These handles are resolved once, when the class is first used; AccessTools.Field yields
        /// null for a field name it cannot find, which is why every use checks the handle before
        /// reading.
        /// </summary>
        private static readonly FieldInfo ItemToggleField = AccessTools.Field(typeof(ItemHealthPack), "itemToggle");
        private static readonly FieldInfo TogglePhotonIdField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo AvatarDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo PunShopManagerField = AccessTools.Field(typeof(PunManager), "shopManager");
        /// <summary>
        /// Holds each shop health pack Item's name as first seen by the shop prefix, so every later
        /// rescale starts from that name rather than from an already scaled one.
        /// </summary>
        private static readonly Dictionary<Item, string> OriginalHealthPackNames = new Dictionary<Item, string>();

        [HarmonyPatch(typeof(PunManager), nameof(PunManager.ShopPopulateItemVolumes), new Type[] { })]
        [HarmonyPrefix]
        private static void OnShopPopulateItemVolumesPrefix(PunManager __instance)
        {
            if (__instance == null || PunShopManagerField == null) 
            {
                return;
            }

            var shopManager = PunShopManagerField.GetValue(__instance) as ShopManager;
            if (shopManager == null || shopManager.potentialItemHealthPacks == null) 
            {
                return;
            }

            // Distinct only avoids repeated work for an Item listed more than once, since the
            // cached name gives the same result on each pass.
            var uniquePacks = shopManager.potentialItemHealthPacks.Distinct().ToList();

            for (int i = 0; i < uniquePacks.Count; i++)
            {
                Item item = uniquePacks[i];
                if (item == null || string.IsNullOrEmpty(item.itemName)) 
                {
                    continue;
                }

                // Every digit run in the name is scaled, rounding up: with a multiplier of 1.5,
                // "25" becomes "38". Text without digits is left as is. The name it had on the
                // first call is scaled, so later shop visits do not scale it again.
                if (!OriginalHealthPackNames.TryGetValue(item, out string originalName))
                {
                    OriginalHealthPackNames[item] = originalName = item.itemName;
                }
                // The name is rewritten on every call, so after the multiplier changes back to 1
                // the cached name is restored unchanged.
                item.itemName = Regex.Replace(originalName, @"\d+", (Match m) =>
                {
                    if (int.TryParse(m.Value, out int baseVal))
                    {
                        return Mathf.CeilToInt(baseVal * Plugin.BhHealthPackMultiplier.Value).ToString();
                    }
                    return m.Value;
                });
            }
        }

        [HarmonyPatch(typeof(ItemHealthPack), "Start")]
        [HarmonyPostfix]
        private static void OnHealthPackStart(ItemHealthPack __instance)
        {
            if (__instance == null)
            {
                return;
            }

            float multiplier = Plugin.BhHealthPackMultiplier.Value;
            // The multiplier is rounded to two decimals before comparing with 1, so 1.004 counts
            // as 1 and leaves healAmount alone; with 1.5 and healAmount 25 the result is
            // ceil(37.5) = 38. Max(1, ...) keeps the heal at least 1 when the multiplier is zero
            // or negative.
            if (Math.Abs(Math.Round((double)multiplier, 2) - 1d) > 0.001)
            {
                __instance.healAmount = Mathf.Max(1, Mathf.CeilToInt(__instance.healAmount * multiplier));
            }
        }

        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.Start))]
        [HarmonyPostfix]
        private static void OnItemAttributesStart(ItemAttributes __instance)
        {
            if (__instance == null || __instance.item == null) 
            {
                return;
            }
         
            if (__instance.item.itemType != SemiFunc.itemType.healthPack) 
            {
                  return;
            }

            ItemHealthPack pack = __instance.GetComponent<ItemHealthPack>();
            if (pack == null || string.IsNullOrEmpty(__instance.item.itemName)) 
            {
               return; 
            }

           // Only a parenthesised number is replaced, with whatever healAmount holds when this
           // postfix runs: "Health Pack (25)" with healAmount 38 becomes "Health Pack (38)". Names
           // without such a number stay as they are.
           __instance.item.itemName = Regex.Replace(__instance.item.itemName, @"\(\d+\)", $"({pack.healAmount})");
        }

        [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
        [HarmonyPostfix]
        private static void OnHealthPackUsed(ItemHealthPack __instance)
        {
            if (!Plugin.BhEnableTeamHealthPack.Value) 
            {
                 return;
            }
           
            // The team heal is applied only where the master client or singleplayer check passes.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance == null) 
            {
                return;
            }

            ItemToggle itemToggle = ItemToggleField?.GetValue(__instance) as ItemToggle;
            if (itemToggle == null || TogglePhotonIdField == null) 
            {
                return;
            }
           
            // The toggle's stored photon ID identifies the player who used the pack; that player
            // is skipped in the loop below.
            int photonId = (int)TogglePhotonIdField.GetValue(itemToggle);
            PlayerAvatar playerInPossession = SemiFunc.PlayerAvatarGetFromPhotonID(photonId);

            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0) 
            {
               return; 
            }

            // With equal split, 50 health over 3 players gives ceil(16.67) = 17 each. The divisor
            // counts every player returned, including the user and disabled players, even though
            // those receive nothing here.
            int healAmount = Plugin.BhEqualSplitTeamHealth.Value 
                ? Mathf.Max(1, Mathf.CeilToInt(__instance.healAmount / (float)players.Count)) 
                : __instance.healAmount;

            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (player == null || player.playerHealth == null || IsDisabled(player)) 
                {
                    continue;
                }

                // The user is matched by photon view ID; if no avatar is found for the stored ID,
                // nobody is skipped.
                if (playerInPossession != null && playerInPossession.photonView != null && player.photonView != null && 
                    player.photonView.ViewID == playerInPossession.photonView.ViewID)
                {
                    continue;
                }

                player.playerHealth.HealOther(healAmount, effect: true);
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
        [HarmonyPostfix]
        private static void OnExtractionStateSet(ExtractionPoint.State newState) 
        {
            if (!Plugin.BhEnableExtractionHeal.Value) 
            {
                 return;
            }

            if (SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer()) 
            {
                return;
            }

            // Only the transition into Complete heals; every other state change is ignored.
            if (newState != ExtractionPoint.State.Complete) 
            {
                return;
            }

            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) 
            {
                return;
            }

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (player == null || player.playerHealth == null || IsDisabled(player)) 
                {
                   continue; 
                }

                int health = GetHp(player.playerHealth);
                // Players at zero health or below are skipped, so this heal never brings anyone
                // back.
                if (health <= 0) 
                {
                    continue;
                }

                int maxHealth = GetMaxHp(player.playerHealth);
                // Full heal fills the gap to max, e.g. 40 of 100 gives 60; otherwise the fixed
                // configured amount is passed on without capping it at the missing health.
                int healAmount = Plugin.BhExtractionFullHeal.Value ? Mathf.Max(0, maxHealth - health) : Plugin.BhExtractionHealAmount.Value;
                    
                if (healAmount <= 0) 
                { 
                    continue;
                }

                player.playerHealth.HealOther(healAmount, effect: true);
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        [HarmonyPostfix]
        private static void OnPlayerRevive(PlayerAvatar __instance) 
        {
            if (!Plugin.BhEnableCustomReviveHealth.Value) 
            { 
              return;
            }

            // IsMine limits this to the client that owns the revived avatar, so each client sets
            // only its own player's health.
            if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine) 
            { 
                return;
            }

            if (__instance.playerHealth == null) 
            {
                return;
            }

            int health = GetHp(__instance.playerHealth);
            int maxHealth = GetMaxHp(__instance.playerHealth);
            // The custom target is clamped to 1..max: a setting of 150 with max 100 gives 100, and
            // a revived player at 1 health is then healed by 99. A player already at or above the
            // target gets no heal.
            int targetHealth = Plugin.BhFullReviveHealth.Value ? maxHealth : Mathf.Clamp(Plugin.BhCustomReviveHealthAmount.Value, 1, maxHealth);
                
            int toHeal = targetHealth - health;
            if (toHeal > 0) 
            {
               __instance.playerHealth.HealOther(toHeal, false);
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        [HarmonyPostfix]
        private static void OnLevelGenerateDone(LevelGenerator __instance)
        {
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer() || __instance == null) 
            {
                return;
            }

            if (Plugin.BhFullHealthAtStart.Value && Plugin.Instance != null) 
            {
                // The coroutine runs on the plugin's MonoBehaviour because this static class
                // cannot host one itself.
                Plugin.Instance.StartCoroutine(HealAllPlayersToFullDelayed());
            }

            // The check keeps a second runner from being added if GenerateDone runs again on the
            // same generator.
            if (__instance.gameObject.GetComponent<BetterHealsRegenRunner>() == null) 
            {
                __instance.gameObject.AddComponent<BetterHealsRegenRunner>();
            }
        }

        private static IEnumerator HealAllPlayersToFullDelayed() 
        {
            // After the 1.2 second wait the level check is repeated, because the run may no longer
            // be in a level by then.
            yield return new WaitForSeconds(1.2f);
            if (!SemiFunc.RunIsLevel() || GameDirector.instance == null || GameDirector.instance.PlayerList == null) 
            {
               yield break; 
            }

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (player == null || player.playerHealth == null || IsDisabled(player)) 
                {
                    continue;
                }

                int current = GetHp(player.playerHealth);
                int max = GetMaxHp(player.playerHealth);
                int toHeal = max - current;

                if (toHeal > 0) 
                {
                    player.playerHealth.HealOther(toHeal, effect: true);
                }
            }
        }

        /// <summary>
        /// Called from BetterHealsRegenRunner; each living, enabled player below max gains the
        /// regen amount capped at the missing health, e.g. regen 5 at 97 of 100 heals 3.
        /// </summary>
        internal static void TickRegenForAllAlivePlayers() 
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) 
            {
                return;
            }

            int regen = Plugin.BhHealthRegenAmount.Value;
            if (regen <= 0) 
            {
               return; 
            }

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (player == null || player.playerHealth == null || IsDisabled(player)) 
                {
                   continue; 
                }

                int current = GetHp(player.playerHealth);
                int max = GetMaxHp(player.playerHealth);
                if (current <= 0 || current >= max) 
                { 
                    continue;
                }
                player.playerHealth.HealOther(Mathf.Min(regen, max - current), effect: true);
            }
        }

        /// <summary>
        /// A null avatar counts as disabled; if the isDisabled field could not be found, every
        /// avatar counts as enabled.
        /// </summary>
        private static bool IsDisabled(PlayerAvatar pa) 
        {
            if (pa == null) 
            {
                return true;
            }
            
            return AvatarDisabledField != null && (bool)AvatarDisabledField.GetValue(pa);
        }

        /// <summary>
        /// Falling back to 0 makes callers treat the player as dead and skip them.
        /// </summary>
        private static int GetHp(PlayerHealth ph) 
        { 
            return ph != null && HealthField != null ? (int)HealthField.GetValue(ph) : 0;
        }

        private static int GetMaxHp(PlayerHealth ph) 
        {
            // Without the maxHealth field, 100 is assumed as the maximum.
            return ph != null && MaxHealthField != null ? (int)MaxHealthField.GetValue(ph) : 100;
        }
    }

    /// <summary>
    /// One is attached per level generator; it counts frame time and triggers a regen tick once
    /// each interval.
    /// </summary>
    public class BetterHealsRegenRunner : MonoBehaviour
    {
        private float _timer = 0f;

        private void Update()
        {
            if (!Plugin.BhEnableHealthRegen.Value) 
            {
                return;
            }

            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) 
            {
                return;
            }

            _timer += UnityEngine.Time.deltaTime;
            // The interval is floored at 1 second. Resetting the timer to 0 drops the overshoot,
            // so ticks land slightly later than the interval, and the timer does not advance while
            // regen is off or the run is outside a level.
            if (_timer >= Mathf.Max(1f, Plugin.BhRegenIntervalSeconds.Value)) 
            {
               _timer = 0f; 
               BetterHealsPatches.TickRegenForAllAlivePlayers();
            }
        }
    }
}
