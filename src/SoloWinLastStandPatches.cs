/*
 * Cuts the damage the local player takes while solo win is on, by
 * LastStandDamageReductionPercent, rounding up so a hit still hurts.
 */
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    internal static class SoloWinLastStandPatches
    {
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        [HarmonyPrefix]
        private static void ReduceLastStandDamage(PlayerHealth __instance, ref int damage)
        {
            if (!SoloWinLastStandManager.Active || PlayerAvatar.instance == null || __instance != PlayerAvatar.instance.playerHealth) return;
            float keep = 1f - Mathf.Clamp(Plugin.LastStandDamageReductionPercent.Value, 0, 90) / 100f;
            damage = Mathf.CeilToInt(damage * keep);
        }
    }
}
