/*
 * Scales health pack heal amounts and the numbers in their names. It spreads a used pack's heal to
 * teammates and heals players when an extraction completes, on revive, shortly after a level is
 * generated and on a timer. Private game fields are read through reflection handles that are
 * resolved once, and the helpers fall back to defaults when a handle is missing. Most healing runs
 * only on the master client or in singleplayer and goes through PlayerHealth.HealOther, while
 * revive healing runs on the client that owns the revived avatar. Level generation starts the
 * delayed full heal and attaches a BetterHealsRegenRunner, whose Update calls
 * TickRegenForAllAlivePlayers on an interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    internal static class BetterHealsPatches
    {
        /// <summary>
        /// AccessTools.Field returns null when a field cannot be found, so every use below checks
        /// its handle before reading.
        /// </summary>
        private static readonly FieldInfo ItemToggleField = AccessTools.Field(typeof(ItemHealthPack), "itemToggle");
        private static readonly FieldInfo TogglePhotonIdField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo AvatarDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo PunShopManagerField = AccessTools.Field(typeof(PunManager), "shopManager");
        private static readonly Dictionary<Item, string> OriginalHealthPackNames = new Dictionary<Item, string>();

        /// <summary>
        /// A null avatar counts as disabled so callers skip it, while a missing field handle counts
        /// as enabled.
        /// </summary>
        private static bool IsDisabled(PlayerAvatar pa)
        {
            if (pa == null) return true;
            if (AvatarDisabledField == null) return false;
            return (bool)AvatarDisabledField.GetValue(pa);
        }

        /// <summary>
        /// Returns 0 when health cannot be read, so callers that skip hp &lt;= 0 treat that player
        /// as dead.
        /// </summary>
        private static int GetHp(PlayerHealth ph)
        {
            if (ph == null || HealthField == null) return 0;
            return (int)HealthField.GetValue(ph);
        }

        /// <summary>
        /// Falls back to 100 when max health cannot be read.
        /// </summary>
        private static int GetMaxHp(PlayerHealth ph)
        {
            if (ph == null || MaxHealthField == null) return 100;
            return (int)MaxHealthField.GetValue(ph);
        }

        /// <summary>
        /// Runs before the shop fills its item volumes and multiplies every digit run in each
        /// health pack's name by the configured multiplier, rounding up, so "(25)" with 1.5 becomes
        /// "(38)". The name is written back onto the Item itself, scaled from the name it had on
        /// the first call, so later shop visits do not scale it again.
        /// </summary>
        [HarmonyPatch(typeof(PunManager), nameof(PunManager.ShopPopulateItemVolumes), new Type[] { })]
        [HarmonyPrefix]
        private static void OnShopPopulateItemVolumesPrefix(PunManager __instance)
        {
            if (__instance == null || PunShopManagerField == null) return;
            ShopManager sm = PunShopManagerField.GetValue(__instance) as ShopManager;
            if (sm == null || sm.potentialItemHealthPacks == null) return;

            // Distinct makes an Item that is listed more than once get rewritten only once per
            // call.
            List<Item> list = sm.potentialItemHealthPacks.Distinct().ToList();
            for (int i = 0; i < list.Count; i++)
            {
                Item item = list[i];
                if (item != null && !string.IsNullOrEmpty(item.itemName))
                {
                    string name;
                    if (!OriginalHealthPackNames.TryGetValue(item, out name)) OriginalHealthPackNames[item] = name = item.itemName;
                    item.itemName = Regex.Replace(name, @"\d+", m =>
                    {
                        int v;
                        // A digit run that does not fit in an int fails TryParse and is left as it
                        // was.
                        return int.TryParse(m.Value, out v) ? Mathf.CeilToInt(v * Plugin.BhHealthPackMultiplier.Value).ToString() : m.Value;
                    });
                }
            }
        }

        [HarmonyPatch(typeof(ItemHealthPack), "Start")]
        [HarmonyPostfix]
        private static void OnHealthPackStart(ItemHealthPack __instance)
        {
            if (__instance == null) return;
            float v = Plugin.BhHealthPackMultiplier.Value;
            // The multiplier is rounded to two decimals first, so a value such as 1.004 counts as
            // 1 and leaves healAmount untouched. Otherwise 25 × 1.5 rounds up to 38, and any
            // result below 1 becomes 1.
            if (Math.Abs(Math.Round(v, 2) - 1.0) > 0.001)
                __instance.healAmount = Mathf.Max(1, Mathf.CeilToInt(__instance.healAmount * v));
        }

        /// <summary>
        /// For health pack items, swaps the "(number)" in the name for this instance's current
        /// healAmount, so the label shows the scaled value rather than whatever the name held
        /// before.
        /// </summary>
        [HarmonyPatch(typeof(ItemAttributes), "Start")]
        [HarmonyPostfix]
        private static void OnItemAttributesStart(ItemAttributes __instance)
        {
            if (__instance == null || __instance.item == null) return;
            if (__instance.item.itemType != SemiFunc.itemType.healthPack) return;
            ItemHealthPack hp = __instance.GetComponent<ItemHealthPack>();
            if (hp == null || string.IsNullOrEmpty(__instance.item.itemName)) return;
            __instance.item.itemName = Regex.Replace(
                __instance.item.itemName,
                @"\(\d+\)",
                "(" + hp.healAmount.ToString() + ")");
        }

        /// <summary>
        /// After a pack is used, the host heals every other enabled player. The user is found from
        /// the toggling player's Photon ID and excluded by comparing view IDs.
        /// </summary>
        [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
        [HarmonyPostfix]
        private static void OnHealthPackUsed(ItemHealthPack __instance)
        {
            if (!Plugin.BhEnableTeamHealthPack.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance == null) return;

            ItemToggle toggle = ItemToggleField != null ? ItemToggleField.GetValue(__instance) as ItemToggle : null;
            if (toggle == null || TogglePhotonIdField == null) return;

            PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID((int)TogglePhotonIdField.GetValue(toggle));
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0) return;

            // With equal split on, the amount is divided by the count of every listed player,
            // including the user and disabled players, then rounded up with a minimum of 1: 50
            // across 4 players gives 13 each.
            int healAmount = Plugin.BhEqualSplitTeamHealth.Value
                ? Mathf.Max(1, Mathf.CeilToInt((float)__instance.healAmount / players.Count))
                : __instance.healAmount;

            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar pa = players[i];
                if (pa == null || pa.playerHealth == null || IsDisabled(pa)) continue;
                // When the user cannot be resolved, nobody is excluded.
                if (user != null && user.photonView != null && pa.photonView != null && pa.photonView.ViewID == user.photonView.ViewID) continue;
                pa.playerHealth.HealOther(healAmount, effect: true);
            }
        }

        /// <summary>
        /// Acts only on the host, outside the shop, when an extraction point enters Complete,
        /// healing each living, enabled player.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
        [HarmonyPostfix]
        private static void OnExtractionStateSet(ExtractionPoint.State newState)
        {
            if (!Plugin.BhEnableExtractionHeal.Value) return;
            if (SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (newState != ExtractionPoint.State.Complete) return;
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) return;

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar pa = players[i];
                if (pa == null || pa.playerHealth == null || IsDisabled(pa)) continue;
                int hp = GetHp(pa.playerHealth);
                // Players at 0 hp are left dead rather than healed.
                if (hp <= 0) continue;
                int maxHp = GetMaxHp(pa.playerHealth);

                // A full heal fills the gap, so 35 of 100 heals 65. The fixed amount is passed
                // through as it is, without being capped to the gap here.
                int amount = Plugin.BhExtractionFullHeal.Value
                    ? Mathf.Max(0, maxHp - hp)
                    : Plugin.BhExtractionHealAmount.Value;
                if (amount <= 0) continue;
                pa.playerHealth.HealOther(amount, effect: true);
            }
        }

        /// <summary>
        /// Runs on every client after a revive, but only the client that owns the avatar's view
        /// acts. The target is max health or the configured amount clamped to 1..maxHp, so 150 with
        /// max 100 gives 100. Only the shortfall is healed, and no heal is made if health is
        /// already at or above the target.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        [HarmonyPostfix]
        private static void OnPlayerRevive(PlayerAvatar __instance)
        {
            if (!Plugin.BhEnableCustomReviveHealth.Value) return;
            if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine) return;
            if (__instance.playerHealth == null) return;

            int hp = GetHp(__instance.playerHealth);
            int maxHp = GetMaxHp(__instance.playerHealth);
            int target = Plugin.BhFullReviveHealth.Value ? maxHp : Mathf.Clamp(Plugin.BhCustomReviveHealthAmount.Value, 1, maxHp);
            int healAmount = target - hp;
            if (healAmount > 0) __instance.playerHealth.HealOther(healAmount, effect: false);
        }

        /// <summary>
        /// On the host inside a level, this optionally schedules the delayed full heal on the
        /// plugin's coroutine runner and makes sure the generator's object carries a regen runner.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        [HarmonyPostfix]
        private static void OnLevelGenerateDone(LevelGenerator __instance)
        {
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer() || __instance == null) return;

            if (Plugin.BhFullHealthAtStart.Value && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(HealAllPlayersToFullDelayed());

            // The GetComponent check stops a repeated call from adding a second runner, which
            // would double the regen ticks.
            if (__instance.gameObject.GetComponent<BetterHealsRegenRunner>() == null)
                __instance.gameObject.AddComponent<BetterHealsRegenRunner>();
        }

        /// <summary>
        /// Waits 1.2 seconds, then checks again that a level is still running before topping every
        /// enabled player up to max.
        /// </summary>
        private static IEnumerator HealAllPlayersToFullDelayed()
        {
            yield return new WaitForSeconds(1.2f);
            if (!SemiFunc.RunIsLevel() || GameDirector.instance == null || GameDirector.instance.PlayerList == null)
                yield break;

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar pa = players[i];
                if (pa == null || pa.playerHealth == null || IsDisabled(pa)) continue;
                int diff = GetMaxHp(pa.playerHealth) - GetHp(pa.playerHealth);
                if (diff > 0) pa.playerHealth.HealOther(diff, effect: true);
            }
        }

        /// <summary>
        /// Adds the configured amount to each living, enabled player below max, capped at the gap:
        /// amount 5 at 98/100 heals 2. A setting of zero or less turns regen off.
        /// </summary>
        internal static void TickRegenForAllAlivePlayers()
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) return;
            int amount = Plugin.BhHealthRegenAmount.Value;
            if (amount <= 0) return;

            List<PlayerAvatar> players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar pa = players[i];
                if (pa == null || pa.playerHealth == null || IsDisabled(pa)) continue;
                int hp = GetHp(pa.playerHealth);
                int maxHp = GetMaxHp(pa.playerHealth);
                if (hp <= 0 || hp >= maxHp) continue;
                pa.playerHealth.HealOther(Mathf.Min(amount, maxHp - hp), effect: true);
            }
        }
    }

    /// <summary>
    /// Counts frame time only while regen is enabled, the host is in a level and a level is
    /// running, so the timer pauses otherwise. The interval is at least 1 second. When it is
    /// reached the timer resets to zero, dropping any overshoot, so with a 3 s interval a frame at
    /// 3.02 s ticks once and starts again from 0.
    /// </summary>
    public class BetterHealsRegenRunner : MonoBehaviour
    {
        private float _timer;

        private void Update()
        {
            if (!Plugin.BhEnableHealthRegen.Value) return;
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            _timer += Time.deltaTime;
            float interval = Mathf.Max(1f, Plugin.BhRegenIntervalSeconds.Value);
            if (_timer >= interval)
            {
                _timer = 0f;
                BetterHealsPatches.TickRegenForAllAlivePlayers();
            }
        }
    }
}
