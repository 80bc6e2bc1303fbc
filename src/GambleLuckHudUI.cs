/*
 * Builds and refreshes a screen-corner overlay that shows the current round's loot count and luck
 * value, read from GambleLuckManager on each TickHud call. The canvas is created on the first tick
 * that passes the visibility checks, borrowing the font from HaulUI. After that it is only hidden
 * or shown, never rebuilt while it exists. Cached last-shown values let TickHud skip rebuilding
 * the text when nothing changed. A recent luck change adds a short delta label and a scale pulse.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GambleCartPack
{
    // ==============================================
    //  主局内HUD：本局幸运值（运行时生成Canvas）
    // ==============================================
    internal static class GambleLuckHudUI
    {
        /// <summary>
        /// Kept across scenes by DontDestroyOnLoad. Unity's null check on it decides whether
        /// TickHud must build the element again.
        /// </summary>
        private static GameObject _canvasObj;
        private static GameObject _rootObj;
        private static TextMeshProUGUI _tmp;
        private static RectTransform _rect;
        /// <summary>
        /// Seeded with int.MinValue so the first comparison against a real count or luck always
        /// differs and forces a redraw.
        /// </summary>
        private static int _lastShownLuck = int.MinValue;
        private static int _lastShownRolled = int.MinValue;
        /// <summary>
        /// Last offsets written to the rect. They are compared each tick so anchoredPosition is
        /// only rewritten when the configured offset changes.
        /// </summary>
        private static float _lastOffsetX = float.NaN;
        private static float _lastOffsetY = float.NaN;
        /// <summary>
        /// Whether the previous tick was inside the flash window. The first tick after the flash
        /// ends then redraws once, which drops the delta label and resets the scale.
        /// </summary>
        private static bool _lastWasFlashing;

        internal static void TickHud()
        {
            // Every condition must hold: the feature and HUD options are enabled, a level is
            // running, and the game's own HUD is present, not hidden and active. This overlay
            // therefore disappears whenever the game's HUD does.
            bool shouldShow = Plugin.EnableLuckTokenSystem.Value
                && Plugin.ShowLuckHud.Value
                && SemiFunc.RunIsLevel()
                && HUD.instance != null
                && !HUD.instance.hidden
                && HUD.instance.hideParent != null
                && HUD.instance.hideParent.activeInHierarchy;

            if (!shouldShow)
            {
                if (_canvasObj != null && _canvasObj.activeSelf)
                    _canvasObj.SetActive(false);
                return;
            }

            // Creation fails while HaulUI is not ready; nothing is built and the next tick tries
            // again. After a successful build the cached values are reset so the new text is
            // filled in immediately.
            if (_canvasObj == null)
            {
                if (!TryCreateHudElement()) return;
                _lastShownLuck = int.MinValue;
                _lastShownRolled = int.MinValue;
            }

            if (!_canvasObj.activeSelf) _canvasObj.SetActive(true);

            float newX = Plugin.LuckHudOffsetX.Value;
            float newY = Plugin.LuckHudOffsetY.Value;
            if (!Mathf.Approximately(_lastOffsetX, newX) || !Mathf.Approximately(_lastOffsetY, newY))
            {
                // Offsets are only recorded as applied once a rect exists, so a change keeps being
                // retried until it can be written.
                if (_rect != null)
                {
                    _rect.anchoredPosition = new Vector2(newX, newY);
                    _lastOffsetX = newX;
                    _lastOffsetY = newY;
                }
            }

            int luck = GambleLuckManager.LuckWeight;
            int rolled = GambleLuckManager.RolledCount;
            // Unscaled time keeps the flash timing independent of Time.timeScale. A flash lasts
            // 0.65 s after the last change and needs a non-zero delta; a negative age does not
            // flash.
            float age = Time.unscaledTime - GambleLuckManager.LastLuckChangeTime;
            bool flashing = age >= 0f && age < 0.65f && GambleLuckManager.LastLuckChangeDelta != 0;
            bool wasFlashing = _lastWasFlashing;
            _lastWasFlashing = flashing;

            // While flashing, the text is rebuilt every tick because the scale pulse changes each
            // frame.
            if (luck != _lastShownLuck || rolled != _lastShownRolled || flashing || wasFlashing)
            {
                _lastShownLuck = luck;
                _lastShownRolled = rolled;

                string luckColor = GetLuckColorHex(luck);
                string delta = "";
                if (flashing)
                {
                    // Example: d = 5 gives " (+5)" in green. d = -3 gives " (-3)" in red, with the
                    // minus coming from the integer itself.
                    int d = GambleLuckManager.LastLuckChangeDelta;
                    string dColor = d > 0 ? "#80FF80" : "#FF6E6E";
                    delta = " <size=20><color=" + dColor + ">(" + (d > 0 ? "+" : "") + d + ")</color></size>";
                }

                string top = "<size=22><color=#B0BEC5>本局战利品：</color><color=#FFFFFF><b>" + rolled + "</b></color></size>";
                string bottom = "<size=26><color=#B0BEC5>幸运值：</color><color=" + luckColor + "><b>" + luck + "</b></color>" + delta + "</size>";
                _tmp.text = top + "\n" + bottom;

                if (flashing)
                {
                    // p runs from 0 to 1 across the flash, so scale rises from 1 to 1.12 at p =
                    // 0.5 (age 0.325 s) and falls back to 1. The bottom-right pivot keeps that
                    // corner fixed while the text grows.
                    float p = age / 0.65f;
                    float scale = 1f + Mathf.Sin(p * Mathf.PI) * 0.12f;
                    _rect.localScale = new Vector3(scale, scale, 1f);
                }
                else
                {
                    _rect.localScale = Vector3.one;
                }
            }
        }

        /// <summary>
        /// Maps luck to a text colour by thresholds: 50 or less is grey, then bands below 100, 150,
        /// 200 and 260. For example, 100 lands in the green band and 260 or more is gold.
        /// </summary>
        private static string GetLuckColorHex(int weight)
        {
            if (weight <= 50) return "#90A4AE";   // low
            if (weight < 100) return "#FFF176";   // base, warm yellow
            if (weight < 150) return "#81C784";   // good, jade green
            if (weight < 200) return "#4FC3F7";   // great, sky blue
            if (weight < 260) return "#CE93D8";   // epic, purple
            return "#FFD54F";                     // cap, gold
        }

        /// <summary>
        /// Returns false without creating anything if HaulUI or its TextMeshProUGUI is missing.
        /// Otherwise it builds an overlay canvas scaled against 1920x1080 and a text child anchored
        /// to the bottom-right corner. The configured offsets are therefore reference pixels
        /// measured from that corner.
        /// </summary>
        private static bool TryCreateHudElement()
        {
            // Borrow font settings from HaulUI TMP component
            if (HaulUI.instance == null) return false;
            TextMeshProUGUI sourceTmp = HaulUI.instance.GetComponent<TextMeshProUGUI>();
            if (sourceTmp == null) return false;

            // Create our own overlay canvas
            _canvasObj = new GameObject("GambleLuckHudCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_canvasObj);
            
            Canvas canvas = _canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            
            CanvasScaler scaler = _canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            _rootObj = new GameObject("GambleLuckHUD");
            _rootObj.transform.SetParent(_canvasObj.transform, false);
            
            _rect = _rootObj.AddComponent<RectTransform>();
            _rect.anchorMin = new Vector2(1f, 0f);
            _rect.anchorMax = new Vector2(1f, 0f);
            _rect.pivot = new Vector2(1f, 0f);
            _rect.sizeDelta = new Vector2(460f, 84f);
            float initX = Plugin.LuckHudOffsetX.Value;
            float initY = Plugin.LuckHudOffsetY.Value;
            _rect.anchoredPosition = new Vector2(initX, initY);
            _rect.localScale = Vector3.one;
            // Recording the initial offsets stops TickHud from rewriting the same position on its
            // next call.
            _lastOffsetX = initX;
            _lastOffsetY = initY;

            _tmp = _rootObj.AddComponent<TextMeshProUGUI>();
            _tmp.font = sourceTmp.font;
            _tmp.fontSharedMaterial = sourceTmp.fontSharedMaterial;
            _tmp.alignment = TextAlignmentOptions.BottomRight;
            // The text is not a raycast target, so it does not block clicks on UI underneath.
            // Overflow without wrapping lets a long line extend past the 460x84 box instead of
            // breaking.
            _tmp.raycastTarget = false;
            _tmp.textWrappingMode = TextWrappingModes.NoWrap;
            _tmp.overflowMode = TextOverflowModes.Overflow;
            _tmp.lineSpacing = 4f;
            _tmp.color = Color.white;

            return true;
        }
    }
}
