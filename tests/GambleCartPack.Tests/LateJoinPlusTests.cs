/*
 * Checks how the pack treats LateJoinPlus. When that plugin is loaded, the pack turns its lobby
 * guard and hold-back options off, allows call requests and writes the guard as disabled to the
 * plugin's config file. It also forces IsCallRequestAllowed to return true. Without LateJoinPlus,
 * the method keeps no postfix and returns false.
 */
using System.IO;
using BepInEx;
using GambleCartPack;
using HarmonyLib;
using LateJoinPlus;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class LateJoinPlusTests
    {
        /// <summary>
        /// Gives the run manager a current level so the call-request check runs during a level.
        /// </summary>
        private static void LevelRunning()
        {
            RunManager run = new GameObject("Run").AddComponent<RunManager>();
            run.levels.Add(new Level());
            run.levelCurrent = run.levels[0];
        }

        [Fact]
        public void LoadedLateJoinPlusHasGuardOffAndCallsAllowed()
        {
            // The LateJoinPlus component is added in the before-start hook so it exists when the
            // pack starts.
            TestHost.Start(before: () => new GameObject("LateJoinPlus").AddComponent<LateJoinPlusPlugin>());
            LevelRunning();
            new GameObject("Stats").AddComponent<StatsManager>().LoadItemsFromFolder();

            Assert.False(LateJoinPlusPlugin.LobbyGuardEnabled.Value);
            Assert.False(LateJoinPlusPlugin.HoldBackModOnlyObjects.Value);
            Assert.True(LateJoinPlusPlugin.AllowCallRequests.Value);
            Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, "sampledev.repo.latejoinplus.cfg")));
            // Even with the option set back to false, the call still returns true.
            LateJoinPlusPlugin.AllowCallRequests.Value = false;
            Assert.True(CallRequests.IsCallRequestAllowed());
        }

        [Fact]
        public void WithoutLateJoinPlusInstallChangesNothing()
        {
            TestHost.Start();
            LevelRunning();
            // The null-coalescing covers a method with no patch info at all.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(CallRequests), "IsCallRequestAllowed"))?.Postfixes ?? (System.Collections.Generic.IEnumerable<Patch>)new Patch[0]);
            Assert.False(CallRequests.IsCallRequestAllowed());
        }
    }
}
