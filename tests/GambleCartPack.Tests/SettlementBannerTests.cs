/*
 * Drives the truck result screen after an extraction with one recorded roll and checks, by frame
 * count, when the banner's Title text appears, changes stage, plays its sounds and goes away.
 * Extract builds the level, records the roll as host, changes level and creates a ResultScreenUI
 * with one second on its state timer. The tests then step the engine at 60 frames per second. The
 * E key skips the banner, and a level with no recorded roll never shows one.
 */
using System.Linq;
using GambleCartPack;
using TMPro;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class SettlementBannerTests
    {
        /// <summary>
        /// Returns null when no Title text object exists, which is how the tests detect that no
        /// banner is shown.
        /// </summary>
        private static string Title() =>
            Object.FindAll<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == "Title")?.text;

        /// <summary>A completed extraction with one jackpot roll, then the truck result screen.</summary>
        private static ResultScreenUI Extract()
        {
            RunManager run = null;
            TestHost.Start(() => run = TestHost.Level());
            GambleLuckManager.HostRecordRoll(5, 150, out _, out _, out _);
            run.ChangeLevel(true, false);
            ResultScreenUI ui = new GameObject("Result").AddComponent<ResultScreenUI>();
            ui.stateTimer = 1f;
            return ui;
        }

        [Fact]
        public void BannerHoldsCloseDoorThroughItsStagesForTheDelay()
        {
            ResultScreenUI ui = Extract();
            // 55 frames is about 0.92 s, still short of the 1 s timer, so there is no banner yet;
            // 30 more, about 1.42 s in total, show the first stage.
            EngineLoop.Run(55, 1f / 60f);
            Assert.Null(Title());
            EngineLoop.Run(30, 1f / 60f);
            Assert.Contains("统计中", Title());
            EngineLoop.Run(60, 1f / 60f);
            Assert.Contains("概率抽取中", Title());
            Assert.Equal(1, ui.soundBoxImpactCommon.playCount);
            EngineLoop.Run(120, 1f / 60f);
            Assert.Contains("抽中 4 枚", Title());
            Assert.Equal(1, ui.soundTokenFlickUltraRare.playCount);
            // At about 5.58 s the screen is still held in CloseDoor with the banner up; by about
            // 6.75 s the banner is gone and the state has moved on to Coins.
            EngineLoop.Run(70, 1f / 60f);
            Assert.Equal(ResultScreenUI.State.CloseDoor, ui.state);
            Assert.NotNull(Title());

            EngineLoop.Run(70, 1f / 60f);
            Assert.Null(Title());
            Assert.Equal(ResultScreenUI.State.Coins, ui.state);
        }

        [Fact]
        public void UseSkipsTheBannerAndNoRollsMeansNoBanner()
        {
            ResultScreenUI ui = Extract();
            EngineLoop.Run(90, 1f / 60f);
            EngineLoop.Tick(1f / 60f, KeyCode.E);
            EngineLoop.Run(2, 1f / 60f);
            Assert.Equal(ResultScreenUI.State.Coins, ui.state);

            TestHost.Start(() => TestHost.Level());
            RunManager.instance.ChangeLevel(true, false);
            ui = new GameObject("Result").AddComponent<ResultScreenUI>();
            ui.stateTimer = 1f;
            // 62 frames is just over the 1 s timer, and without a roll the screen reaches Coins
            // with no Title.
            EngineLoop.Run(62, 1f / 60f);
            Assert.Equal(ResultScreenUI.State.Coins, ui.state);
            Assert.Null(Title());
        }
    }
}
