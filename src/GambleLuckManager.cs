/*
 * Keeps the gamble cart's luck score and pays out bonus cosmetic tokens. The host keeps its own
 * counters, updated through HostRecordRoll, while the plain fields mirror values pushed through
 * SyncHudDisplay for display. At a completed extraction, the host turns the rolled count into
 * normal tokens whose rarity depends on luck, adds four gold tokens per 100x jackpot, and
 * broadcasts the list. ApplyExtractedTokensLocal then appends those tokens to the round's cosmetic
 * list and can arm the settlement banner. ResetLocal clears both sets of counters when a level
 * starts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    internal static class GambleLuckManager
    {
        internal const int DefaultLuck = 100;
        internal const int MinLuck = 0;
        internal const int MaxLuck = 500;

        /// <summary>
        /// Host-side totals that decide the payout; luck starts at 100 each level.
        /// </summary>
        internal static int HostLuckWeight = DefaultLuck;
        internal static int HostRolledCount;
        internal static int HostJackpot100xCount;

        /// <summary>
        /// Display copies set through SyncHudDisplay; the LastLuckChange fields hold the latest
        /// change and its unscaled time, and the time starts at -10 before any change.
        /// </summary>
        internal static int LuckWeight = DefaultLuck;
        internal static int RolledCount;
        internal static int Jackpot100xCount;
        internal static bool TokensAwardedThisLevel;
        internal static int LastLuckChangeDelta;
        internal static float LastLuckChangeTime = -10f;

        internal static void ResetLocal()
        {
            HostLuckWeight = DefaultLuck;
            HostRolledCount = 0;
            HostJackpot100xCount = 0;
            LuckWeight = DefaultLuck;
            RolledCount = 0;
            Jackpot100xCount = 0;
            TokensAwardedThisLevel = false;
            LastLuckChangeDelta = 0;
            LastLuckChangeTime = -10f;
            GambleSettlementBannerUI.Hide();
        }

        internal static void HostRecordRoll(int tier, int luckDelta, out int newLuck, out int newRolled, out int newJackpots)
        {
            // Luck is clamped to 0..500: luck 100 with a -100 roll lands at 0, and further bad
            // rolls keep it at 0.
            HostLuckWeight = Mathf.Clamp(HostLuckWeight + luckDelta, MinLuck, MaxLuck);
            HostRolledCount++;
            if (tier == 5)
            {
                HostJackpot100xCount++;
            }

            newLuck = HostLuckWeight;
            newRolled = HostRolledCount;
            newJackpots = HostJackpot100xCount;
        }

        internal static void SyncHudDisplay(int newLuck, int newRolled, int newJackpots)
        {
            int prevLuck = LuckWeight;
            // The delta is taken between clamped values, so an incoming value past a bound that
            // clamps to the current value records no change.
            LuckWeight = Mathf.Clamp(newLuck, MinLuck, MaxLuck);
            RolledCount = Mathf.Max(0, newRolled);
            Jackpot100xCount = Mathf.Max(0, newJackpots);

            if (LuckWeight != prevLuck)
            {
                LastLuckChangeDelta = LuckWeight - prevLuck;
                LastLuckChangeTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Rarity chances are piecewise-linear in luck: flat at or below 50, interpolated across
        /// 50–80, 80–100, 100–200 and 200–300, and flat from 300 up. Luck 150 gives green 0.44,
        /// blue 0.295, purple 0.21 and gold 0.055; every band's endpoints sum to 1.
        /// </summary>
        internal static void GetRarityProbabilities(int weight, out float pGreen, out float pBlue, out float pPurple, out float pGold)
        {
            int w = Mathf.Clamp(weight, 0, MaxLuck);

            if (w <= 50)
            {
                pGreen = 0.99f; pBlue = 0.01f; pPurple = 0f; pGold = 0f;
                return;
            }

            if (w <= 80)
            {
                float t = (w - 50f) / (80f - 50f);
                pGreen = Mathf.Lerp(0.99f, 0.90f, t);
                pBlue = Mathf.Lerp(0.01f, 0.09f, t);
                pPurple = Mathf.Lerp(0.00f, 0.01f, t);
                pGold = 0f;
                return;
            }

            if (w <= 100)
            {
                float t = (w - 80f) / (100f - 80f);
                pGreen = Mathf.Lerp(0.90f, 0.68f, t);
                pBlue = Mathf.Lerp(0.09f, 0.24f, t);
                pPurple = Mathf.Lerp(0.01f, 0.07f, t);
                pGold = Mathf.Lerp(0.00f, 0.01f, t);
                return;
            }

            if (w <= 200)
            {
                float t = (w - 100f) / (200f - 100f);
                pGreen = Mathf.Lerp(0.68f, 0.20f, t);
                pBlue = Mathf.Lerp(0.24f, 0.35f, t);
                pPurple = Mathf.Lerp(0.07f, 0.35f, t);
                pGold = Mathf.Lerp(0.01f, 0.10f, t);
                return;
            }

            float t3 = Mathf.Clamp01((w - 200f) / 100f);
            pGreen = Mathf.Lerp(0.20f, 0.05f, t3);
            pBlue = Mathf.Lerp(0.35f, 0.25f, t3);
            pPurple = Mathf.Lerp(0.35f, 0.45f, t3);
            pGold = Mathf.Lerp(0.10f, 0.25f, t3);
        }

        /// <summary>
        /// One uniform draw is walked through the cumulative chances and returns 0 green, 1 blue, 2
        /// purple or 3 gold.
        /// </summary>
        private static byte RollRarityFromWeight(int weight)
        {
            float pGreen, pBlue, pPurple, pGold;
            GetRarityProbabilities(weight, out pGreen, out pBlue, out pPurple, out pGold);

            float r = UnityEngine.Random.value;
            if (r < pGreen)
            {
                return 0;
            }
            if (r < pGreen + pBlue)
            {
                return 1;
            }
            if (r < pGreen + pBlue + pPurple)
            {
                return 2;
            }
            return 3;
        }

        internal static void HostProcessExtractionRewards()
        {
            if (!Plugin.EnableLuckTokenSystem.Value)
            {
                return;
            }

            // Blocks a second payout in the same level; ResetLocal clears the flag.
            if (TokensAwardedThisLevel)
            {
                return;
            }

            if (HostRolledCount <= 0 && HostJackpot100xCount <= 0)
            {
                Plugin.Log.LogInfo("[GambleLuck] Truck extraction: 0 gambled items this level, skipping bonus tokens.");
                return;
            }

            // Set before the tokens are built, so this level pays out once even if more rolls
            // happen afterwards.
            TokensAwardedThisLevel = true;
            List<byte> rarities = new List<byte>();

            // Batch size is at least 5. With 12 rolls and a batch of 5, that gives two guaranteed
            // tokens and a remainder of 2; p = 2/4 = 0.5, so the chance is 0.5 × 0.5^1.35 ≈ 0.196.
            // A remainder of 4 gives p = 1 and the 50% maximum.
            int batchSize = Mathf.Max(5, Plugin.ItemsPerBonusTokenRoll.Value);
            int fullChunks = HostRolledCount / batchSize;
            int remainder = HostRolledCount % batchSize;

            float curveChance = 0f;
            if (remainder > 0)
            {
                float p = (float)remainder / Mathf.Max(1, batchSize - 1);
                curveChance = 0.5f * Mathf.Pow(p, 1.35f);
            }

            // The remainder can add at most one extra normal token.
            int curveHit = (curveChance > 0f && UnityEngine.Random.value < curveChance) ? 1 : 0;

            int totalNormalTokens = fullChunks + curveHit;
            for (int i = 0; i < totalNormalTokens; i++)
            {
                rarities.Add(RollRarityFromWeight(HostLuckWeight));
            }

            // Each 100x jackpot adds four rarity-3 tokens, whatever the luck.
            int fixedGoldCount = HostJackpot100xCount * 4;
            for (int i = 0; i < fixedGoldCount; i++)
            {
                rarities.Add(3);
            }

            // This rounded percent is only for the log and the broadcast; the hit was already
            // decided with the unrounded chance.
            int curveChancePct = Mathf.RoundToInt(curveChance * 100f);

            Plugin.Log.LogInfo(
                "[GambleLuck] Extraction settlement: Luck=" + HostLuckWeight +
                ", Rolled=" + HostRolledCount +
                ", GuaranteedByCount=" + fullChunks +
                ", CurveChance=" + curveChancePct + "% (Hit=" + curveHit +
                "), Jackpot100x=" + HostJackpot100xCount +
                " -> Awarding " + rarities.Count + " tokens.");

            Plugin.BroadcastExtractedTokens(rarities.ToArray(), HostLuckWeight, HostRolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
        }

        internal static void ApplyExtractedTokensLocal(byte[] rarities, int finalLuck, int rolledCount, int fullChunks, int curveChancePct, int curveHit, int fixedGoldCount)
        {
            // A null list is treated as no tokens, so the banner step below still gets an array.
            if (rarities == null)
            {
                rarities = new byte[0];
            }

            if (rarities.Length > 0)
            {
                if (RunManager.instance != null && Plugin.RunCosmeticCooldownField != null)
                {
                    // Zeroes the run's cosmetic cooldown by reflection whenever tokens are
                    // granted; this is skipped if the field was not found.
                    Plugin.RunCosmeticCooldownField.SetValue(RunManager.instance, 0f);
                }

                if (RoundDirector.instance != null && Plugin.RoundCosmeticListField != null)
                {
                    List<SemiFunc.Rarity> list = Plugin.RoundCosmeticListField.GetValue(RoundDirector.instance) as List<SemiFunc.Rarity>;
                    if (list != null)
                    {
                        for (int i = 0; i < rarities.Length; i++)
                        {
                            // Byte codes map onto SemiFunc.Rarity by number, so codes 0–3 must
                            // follow that enum's order.
                            SemiFunc.Rarity rar = (SemiFunc.Rarity)rarities[i];
                            list.Add(rar);
                        }
                        Plugin.Log.LogInfo("[GambleLuck] Injected " + rarities.Length + " cosmetic tokens (Luck=" + finalLuck + ", Rolled=" + rolledCount + "). Total ResultScreen tokens=" + list.Count);
                    }
                }
            }
            else
            {
                Plugin.Log.LogInfo("[GambleLuck] Settlement finished with 0 bonus tokens (Luck=" + finalLuck + ", Rolled=" + rolledCount + ").");
            }

            // The banner is armed only when the config is on and at least one item was rolled this
            // level, even if zero tokens were won.
            if (Plugin.ShowExtractionSettlementBanner.Value && rolledCount > 0)
            {
                GambleSettlementBannerUI.PreparePreArmSequence(rarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
            }
        }
    }
}
