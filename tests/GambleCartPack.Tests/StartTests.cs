/*
 * Starts the plug-in once and checks what start-up leaves behind. The config file under the test
 * folder has all eight sections, and StatsManager loads both gamble carts. Every Harmony patch
 * belongs to the mod's GUID, and the patch classes include the five named ones. Every tier clip is
 * loaded, and the last log line reports a clean start.
 */
using System.IO;
using System.Linq;
using BepInEx;
using GambleCartPack;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartingBindsConfigRegistersBothCartsAndAppliesPatches()
        {
            TestHost.Start();

            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg"));
            foreach (string section in new[] { "2_ScaleInCart", "3_GambleCart", "3_LuckAndTokens", "4_Debug",
                         "5_BetterHeals_General", "6_BetterHeals_Team", "7_StaminaRegen", "8_LastStand_SoloWin" })
                Assert.Contains("[" + section + "]", cfg);

            StatsManager stats = new GameObject("Stats").AddComponent<StatsManager>();
            stats.LoadItemsFromFolder();
            Assert.True(stats.itemDictionary.ContainsKey(GambleCartRegistry.BigGambleCartName));
            Assert.True(stats.itemDictionary.ContainsKey(GambleCartRegistry.SmallGambleCartName));

            // Owners are gathered across all patched methods, so a patch left by any other Harmony
            // owner would make this list differ.
            var owners = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList();
            Assert.Equal(new[] { Plugin.ModGuid }, owners);
            var patchClasses = Harmony.GetAllPatchedMethods()
                .SelectMany(m => { var p = Harmony.GetPatchInfo(m); return p.Prefixes.Concat(p.Postfixes); })
                .Select(p => p.PatchMethod.DeclaringType.Name).Distinct().ToList();
            foreach (string cls in new[] { "Patches", "ShopOnlyGambleCartsPatches", "StaminaRegenPatch",
                         "SoloWinLastStandPatches", "BetterHealsPatches" })
                Assert.Contains(cls, patchClasses);

            Assert.All(Plugin.TierClips, clip => Assert.NotNull(clip));
            Assert.Contains("GambleCartPack 2.0.0 initialized cleanly.",
                BepInEx.Logging.ManualLogSource.Lines.Last());
        }
    }
}
