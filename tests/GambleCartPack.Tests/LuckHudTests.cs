/*
 * Checks the luck HUD. It shows the synced luck and count at the bottom right while the game HUD
 * is visible. It is removed when the HUD is hidden or the shop level is current.
 */
using System.Linq;
using GambleCartPack;
using TMPro;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class LuckHudTests
    {
        /// <summary>
        /// Finds the HUD text by its object name, giving null once it has been removed.
        /// </summary>
        private static TextMeshProUGUI Hud() =>
            Object.FindAll<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == "GambleLuckHUD");

        [Fact]
        public void HudShowsLootAndLuckAtBottomRightOnlyWithTheGameHud()
        {
            TestHost.Start(() => TestHost.Level());
            GambleLuckManager.SyncHudDisplay(135, 7, 0);
            EngineLoop.Run(60);
            TextMeshProUGUI hud = Hud();
            // The count 7 is shown in bold and the luck 135 in bold green.
            Assert.Contains("<b>7</b>", hud.text);
            Assert.Contains("<color=#81C784><b>135</b>", hud.text);
            RectTransform rect = hud.GetComponent<RectTransform>();
            Assert.Equal(new Vector2(1f, 0f), rect.anchorMin);
            // Anchored to the bottom-right corner and offset 42 left and 34 up.
            Assert.Equal(new Vector2(-42f, 34f), rect.anchoredPosition);

            // Hiding the HUD removes the text within one frame, and so does switching to the shop
            // level.
            HUD.instance.hidden = true;
            EngineLoop.Run(1);
            Assert.Null(Hud());
            HUD.instance.hidden = false;
            RunManager.instance.levelCurrent = RunManager.instance.levelShop;
            EngineLoop.Run(1);
            Assert.Null(Hud());
        }
    }
}
