/*
 * Tracks a luck weight and gamble-roll tallies for the current level and turns them into cosmetic
 * reward tokens when the level is extracted. The host keeps the authoritative copies (the Host*
 * fields) and updates them through HostRecordRoll, while a HUD mirror is overwritten by
 * SyncHudDisplay from whatever totals it is given. When a level completes,
 * HostProcessExtractionRewards converts the host tallies into a list of rarity bytes, biasing each
 * random draw by the luck weight through GetRarityProbabilities, and hands the list to Plugin for
 * broadcast. ApplyExtractedTokensLocal then appends those bytes to the result screen's cosmetic
 * list on the receiving side. ResetLocal returns all of this state to defaults between levels.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GambleCartPack
{
    internal static class GambleLuckManager
    {
        /// <summary>
        /// Host-side luck weight; HostRecordRoll changes it during a level, always clamped to
        /// MinLuck..MaxLuck, and it biases token rarity at extraction.
        /// </summary>
        internal static int HostLuckWeight = 100;
        /// <summary>
        /// HUD copy of the luck weight, written only by SyncHudDisplay and ResetLocal.
        /// </summary>
        internal static int LuckWeight = 100;
        /// <summary>
        /// Time.unscaledTime of the last HUD luck change; starting at -10 places it well before any
        /// real timestamp.
        /// </summary>
        internal static float LastLuckChangeTime = -10f;

        internal const int DefaultLuck = 100;
        internal const int MinLuck = 0;
        /// <summary>
        /// Upper clamp for both luck copies; GetRarityProbabilities stops changing at 300, so
        /// weights from 300 to 500 give identical odds.
        /// </summary>
        internal const int MaxLuck = 500;

        // Host tallies (authoritative rewards)
        internal static int HostRolledCount = 0;
        /// <summary>
        /// Counts only tier-5 rolls (the x100 result of RollMultiplier); each one later adds four
        /// gold tokens.
        /// </summary>
        internal static int HostJackpot100xCount = 0;

        // HUD display mirror (synced from host)
        internal static int RolledCount = 0;
        internal static int Jackpot100xCount = 0;

        /// <summary>
        /// Set once the host awards tokens, so a second extraction call in the same level returns
        /// early; cleared by ResetLocal.
        /// </summary>
        internal static bool TokensAwardedThisLevel;
        /// <summary>
        /// Signed HUD luck change, e.g. luck going from 100 to 135 stores +35.
        /// </summary>
        internal static int LastLuckChangeDelta;

        // RESET ON LEVEL RESTART / DEATH
        internal static void ResetLocal()
        {
            // Host and mirror copies are both reset, because on the host or in singleplayer the
            // same process holds both.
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

        /// <summary>
        /// Applies one roll on the host and returns the new totals through the out parameters, so
        /// the caller can pass them on to the HUD mirrors.
        /// </summary>
        internal static void HostRecordRoll(int tier, int luckDelta, out int newLuck, out int newRolled, out int newJackpots)
        {
            // Clamp example: luck 30 with a -100 bust ends at 0, and 450 with +150 stops at 500.
            HostLuckWeight = Mathf.Clamp(HostLuckWeight + luckDelta, MinLuck, MaxLuck);
            HostRolledCount += 1;
            // Only tier 5 counts as a jackpot; every other tier raises just the roll count.
            if (tier == 5)
            {
                HostJackpot100xCount += 1;
            }

            newLuck = HostLuckWeight;
            newRolled = HostRolledCount;
            newJackpots = HostJackpot100xCount;
        }

        internal static void SyncHudDisplay(int newLuck, int newRolled, int newJackpots)
        {
            // The previous value is kept so the delta and timestamp are updated only when the
            // synced luck actually differs.
            int oldLuck = LuckWeight;

            LuckWeight = Mathf.Clamp(newLuck, MinLuck, MaxLuck);
            // Negative incoming counts are floored to 0.
            RolledCount = Mathf.Max(0, newRolled);
            Jackpot100xCount = Mathf.Max(0, newJackpots);

            if (LuckWeight != oldLuck)
            {
                LastLuckChangeDelta = LuckWeight - oldLuck;
                LastLuckChangeTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Interpolates linearly between fixed anchor sets at weights 50, 80, 100, 200 and 300;
        /// each anchor's four values sum to 1, so every interpolated set does too.
        /// </summary>
        internal static void GetRarityProbabilities(int weight, out float pGreen, out float pBlue, out float pPurple, out float pGold)
        {
            int w = Mathf.Clamp(weight, MinLuck, MaxLuck);

            // Weights 0 through 50 share one fixed floor with no purple or gold chance.
            if (w <= 50)
            {
                pGreen = 0.99f;
                pBlue = 0.01f;
                pPurple = 0.00f;
                pGold = 0.00f;
            }
            else if (w <= 80)
            {
                float t = (w - 50f) / 30f;
                pGreen = Mathf.Lerp(0.99f, 0.90f, t);
                pBlue = Mathf.Lerp(0.01f, 0.09f, t);
                pPurple = Mathf.Lerp(0.00f, 0.01f, t);
                pGold = 0.00f;
            }
            else if (w <= 100)
            {
                // Example: w=90 gives t=0.5 and odds 0.79 / 0.165 / 0.04 / 0.005.
                float t = (w - 80f) / 20f;
                pGreen = Mathf.Lerp(0.90f, 0.68f, t);
                pBlue = Mathf.Lerp(0.09f, 0.24f, t);
                pPurple = Mathf.Lerp(0.01f, 0.07f, t);
                pGold = Mathf.Lerp(0.00f, 0.01f, t);
            }
            else if (w <= 200)
            {
                // Example: w=150 gives t=0.5 and odds 0.44 / 0.295 / 0.21 / 0.055.
                float t = (w - 100f) / 100f;
                pGreen = Mathf.Lerp(0.68f, 0.20f, t);
                pBlue = Mathf.Lerp(0.24f, 0.35f, t);
                pPurple = Mathf.Lerp(0.07f, 0.35f, t);
                pGold = Mathf.Lerp(0.01f, 0.10f, t);
            }
            else
            {
                // Clamp01 caps t at 1, so every weight from 300 to 500 returns 0.05 / 0.25 / 0.45
                // / 0.25.
                float t = Mathf.Clamp01((w - 200f) / 100f);
                pGreen = Mathf.Lerp(0.20f, 0.05f, t);
                pBlue = Mathf.Lerp(0.35f, 0.25f, t);
                pPurple = Mathf.Lerp(0.35f, 0.45f, t);
                pGold = Mathf.Lerp(0.10f, 0.25f, t);
            }
        }

        /// <summary>
        /// Returns a rarity byte 0..3 by comparing one uniform draw against the cumulative
        /// probabilities.
        /// </summary>
        private static byte RollRarityFromWeight(int weight)
        {
            float pGreen;
            float pBlue;
            float pPurple;
            float pGold;
            GetRarityProbabilities(weight, out pGreen, out pBlue, out pPurple, out pGold);

            // Example at w=90: r=0.85 is past 0.79 but below 0.955, so it returns 1; any r at or
            // above the three-way sum falls through to 3.
            float r = UnityEngine.Random.value;
            if (r < pGreen) return (byte)0;
            if (r < pGreen + pBlue) return (byte)1;
            if (r < pGreen + pBlue + pPurple) return (byte)2;
            return (byte)3;
        }

        internal static void HostProcessExtractionRewards()
        {
            if (!Plugin.EnableLuckTokenSystem.Value)
            {
                return;
            }

            if (TokensAwardedThisLevel)
            {
                return;
            }

            // A level with no rolls awards nothing and leaves TokensAwardedThisLevel unset.
            if (HostRolledCount <= 0 && HostJackpot100xCount <= 0)
            {
                Plugin.Log.LogInfo("[GambleLuck] Truck extraction: 0 gambled items this level, skipping bonus tokens.");
                return;
            }

            // Marked before the tokens are built, so any later call this level stops at the check
            // above.
            TokensAwardedThisLevel = true;

            System.Collections.Generic.List<byte> tokens = new System.Collections.Generic.List<byte>();

            // At least 5 items are needed per guaranteed token, whatever the config says.
            int itemsPerToken = Mathf.Max(5, Plugin.ItemsPerBonusTokenRoll.Value);

            // Example with 5 items per token and 12 rolls: 2 guaranteed tokens and a remainder of
            // 2.
            int fullChunks = HostRolledCount / itemsPerToken;
            int remainder = HostRolledCount % itemsPerToken;
            float fixedMaxChance = 0f;
            if (remainder > 0)
            {
                // Dividing by itemsPerToken-1 lets the largest remainder reach 1.0 and thus the
                // 50% cap; a remainder of 2 out of 5 gives 0.5 * 0.5^1.35, about 20%.
                float normalizedProgress = (float)remainder / Mathf.Max(1, itemsPerToken - 1);
                fixedMaxChance = 0.5f * Mathf.Pow(normalizedProgress, 1.35f);
            }
            // At most one extra token comes from the partial chunk.
            int curveHit = (fixedMaxChance > 0f && Random.value < fixedMaxChance) ? 1 : 0;

            int totalRolls = fullChunks + curveHit;
            for (int i = 0; i < totalRolls; i++)
            {
                // Each guaranteed or curve token is drawn separately against the same host luck
                // weight.
                tokens.Add(RollRarityFromWeight(HostLuckWeight));
            }

            // Jackpots add gold tokens directly, four per jackpot, independent of luck.
            int fixedGoldCount = HostJackpot100xCount * 4;
            for (int i = 0; i < fixedGoldCount; i++)
            {
                tokens.Add((byte)3);
            }

            // Whole-number percent, used in the log line and passed along with the tokens.
            int curveChancePct = Mathf.RoundToInt(fixedMaxChance * 100f);

            Plugin.Log.LogInfo(string.Concat(
                "[GambleLuck] Extraction settlement: Luck=", HostLuckWeight,
                ", Rolled=", HostRolledCount,
                ", GuaranteedByCount=", fullChunks,
                ", CurveChance=", curveChancePct, "% (Hit=", curveHit, ")",
                ", Jackpot100x=", HostJackpot100xCount,
                " -> Awarding ", tokens.Count, " tokens."));

            Plugin.BroadcastExtractedTokens(tokens.ToArray(), HostLuckWeight, HostRolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
        }

        /// <summary>
        /// Receiver-side handling of a settlement: appends the given rarities to the round's
        /// cosmetic list and arms the banner.
        /// </summary>
        internal static void ApplyExtractedTokensLocal(byte[] rarities, int finalLuck, int rolledCount, int fullChunks, int curveChancePct, int curveHit, int fixedGoldCount)
        {
            // Null is turned into an empty array so the length checks below and the banner always
            // get an array.
            if (rarities == null) { rarities = new byte[0]; }

            if (rarities.Length > 0)
            {
                if (RunManager.instance != null && Plugin.RunCosmeticCooldownField != null)
                {
                    // Reflection fields may be null, in which case that step is skipped without
                    // error.
                    Plugin.RunCosmeticCooldownField.SetValue(RunManager.instance, 0f);
                }

                if (RoundDirector.instance != null && Plugin.RoundCosmeticListField != null)
                {
                    // The `as` cast yields null for an unexpected type, which skips the injection;
                    // new entries are appended after whatever the list already held.
                    System.Collections.Generic.List<SemiFunc.Rarity> rarityList = Plugin.RoundCosmeticListField.GetValue(RoundDirector.instance) as System.Collections.Generic.List<SemiFunc.Rarity>;
                    if (rarityList != null)
                    {
                        for (int i = 0; i < rarities.Length; i++)
                        {
                            // The byte is used directly as the enum value: 0..3 from
                            // RollRarityFromWeight, 3 for jackpot golds.
                            SemiFunc.Rarity truthfulRarity = (SemiFunc.Rarity)rarities[i];
                            rarityList.Add(truthfulRarity);
                        }
                        Plugin.Log.LogInfo("[GambleLuck] Injected " + rarities.Length + " cosmetic tokens (Luck=" + finalLuck + ", Rolled=" + rolledCount + "). Total ResultScreen tokens=" + rarityList.Count);
                    }
                }
            }
            else
            {
                Plugin.Log.LogInfo("[GambleLuck] Settlement finished with 0 bonus tokens (Luck=" + finalLuck + ", Rolled=" + rolledCount + ").");
            }

            // The banner also shows for a settlement that had rolls but produced zero tokens.
            if (Plugin.ShowExtractionSettlementBanner.Value && rolledCount > 0)
            {
                GambleSettlementBannerUI.PreparePreArmSequence(rarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
            }
        }
    }
}
