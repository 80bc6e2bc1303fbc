/*
 * Rewrites a PlayerController's sprint recharge fields before each of its updates. The base values
 * are captured the first time an instance is seen, so the multiplier always applies to those bases
 * and does not compound from frame to frame. Disabling the feature writes the bases back. Only the
 * last controller seen is remembered, and a new instance captures new bases.
 */
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    internal static class StaminaRegenPatch
    {
        private static readonly AccessTools.FieldRef<PlayerController, float> SprintRechargeAmountRef =
            AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");

        private static readonly AccessTools.FieldRef<PlayerController, float> SprintRechargeTimeRef =
            AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeTime");

        private static PlayerController _seenController;
        private static float _baseRechargeAmount;
        private static float _baseRechargeTime;

        [HarmonyPatch(typeof(PlayerController), "Update")]
        [HarmonyPrefix]
        private static void Prefix(PlayerController __instance)
        {
            if (__instance == null) return;

            // The comparison is by reference, so a different controller instance triggers a fresh
            // capture.
            if (!ReferenceEquals(__instance, _seenController))
            {
                _seenController = __instance;
                _baseRechargeAmount = SprintRechargeAmountRef(__instance);
                _baseRechargeTime = SprintRechargeTimeRef(__instance);
            }

            if (!Plugin.StaminaRegenEnabled.Value)
            {
                SprintRechargeAmountRef(__instance) = _baseRechargeAmount;
                SprintRechargeTimeRef(__instance) = _baseRechargeTime;
                return;
            }

            // The multiplier is clamped to 1..10, so a setting of 20 on a base of 2 gives 20. The
            // delay is clamped to 0.05..5 s and replaces the base recharge time outright rather
            // than scaling it.
            float mult = Mathf.Clamp(Plugin.StaminaRegenMultiplier.Value, 1f, 10f);
            float delay = Mathf.Clamp(Plugin.StaminaRegenDelay.Value, 0.05f, 5f);

            SprintRechargeAmountRef(__instance) = _baseRechargeAmount * mult;
            SprintRechargeTimeRef(__instance) = delay;
        }
    }
}
