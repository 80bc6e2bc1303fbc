/*
 * Keeps one screen-space text panel in the bottom-right corner that shows the loot count and luck
 * value read from GambleLuckManager. Each TickHud call hides the panel unless the config flags, a
 * level run and a visible game HUD all allow it, and builds the panel when it is first needed by
 * copying the haul counter's font. It then applies changed offsets and rewrites the text only when
 * the numbers change or a luck change is being animated. The static fields hold the panel objects
 * and the last values drawn, which together decide when a redraw happens.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GambleCartPack;

internal static class GambleLuckHudUI
{
    private static GameObject _canvasObj;
    private static GameObject _rootObj;
    private static TextMeshProUGUI _tmp;
    private static RectTransform _rect;

    /// <summary>
    /// Sentinel starting values make the first comparison after creation see a change; NaN offsets
    /// never compare approximately equal to any value.
    /// </summary>
    private static int _lastShownLuck = int.MinValue;
    private static int _lastShownRolled = int.MinValue;
    private static float _lastOffsetX = float.NaN;
    private static float _lastOffsetY = float.NaN;
    private static bool _lastWasAnimating;

    internal static void TickHud()
    {
        bool shouldShow = Plugin.EnableLuckTokenSystem.Value &&
                          Plugin.ShowLuckHud.Value &&
                          SemiFunc.RunIsLevel() &&
                          HUD.instance != null &&
                          !HUD.instance.hidden &&
                          HUD.instance.hideParent != null &&
                          HUD.instance.hideParent.activeInHierarchy;

        if (!shouldShow)
        {
            // Hiding deactivates rather than destroys the panel, so showing it again reuses the
            // same objects.
            if (_canvasObj != null && _canvasObj.activeSelf)
                _canvasObj.SetActive(false);
            return;
        }

        if (_canvasObj == null)
        {
            // A panel destroyed elsewhere compares equal to null under Unity's object check, so
            // this path also rebuilds it; the cached numbers are reset so the new text is filled
            // on this same tick.
            if (!TryCreateHudElement()) return;
            _lastShownLuck = int.MinValue;
            _lastShownRolled = int.MinValue;
        }

        if (!_canvasObj.activeSelf)
            _canvasObj.SetActive(true);

        float offsetX = Plugin.LuckHudOffsetX.Value;
        float offsetY = Plugin.LuckHudOffsetY.Value;
        if (!Mathf.Approximately(_lastOffsetX, offsetX) || !Mathf.Approximately(_lastOffsetY, offsetY))
        {
            if (_rect != null)
            {
                _rect.anchoredPosition = new Vector2(offsetX, offsetY);
                _lastOffsetX = offsetX;
                _lastOffsetY = offsetY;
            }
        }

        int luck = GambleLuckManager.LuckWeight;
        int rolled = GambleLuckManager.RolledCount;

        float elapsed = Time.unscaledTime - GambleLuckManager.LastLuckChangeTime;
        // A change counts as animating for 0.65 seconds after it was recorded; a negative elapsed
        // time or a zero delta never animates.
        bool animatingChange = elapsed >= 0f && elapsed < 0.65f && GambleLuckManager.LastLuckChangeDelta != 0;
        // The first tick after the animation ends redraws once, which resets the scale to one.
        bool wasAnimating = _lastWasAnimating;
        _lastWasAnimating = animatingChange;

        if (luck != _lastShownLuck || rolled != _lastShownRolled || animatingChange || wasAnimating)
        {
            _lastShownLuck = luck;
            _lastShownRolled = rolled;

            string luckColorHex = GetLuckColorHex(luck);
            string deltaStr = "";
            if (animatingChange)
            {
                int delta = GambleLuckManager.LastLuckChangeDelta;
                string dColor = delta > 0 ? "#80FF80" : "#FF6E6E";
                deltaStr = $" <size=20><color={dColor}>({(delta > 0 ? "+" : "")}{delta})</color></size>";
            }

            string rolledLine = $"<size=22><color=#B0BEC5>本局战利品：</color><color=#FFFFFF><b>{rolled}</b></color></size>";
            string luckLine = $"<size=26><color=#B0BEC5>幸运值：</color><color={luckColorHex}><b>{luck}</b></color>{deltaStr}</size>";
            _tmp.text = rolledLine + "\n" + luckLine;

            if (animatingChange)
            {
                // The scale follows half a sine wave and peaks at 1.12 halfway through; at 0.1625
                // seconds elapsed it is 1 + sin(0.25π) × 0.12, about 1.085.
                float pop = 1f + Mathf.Sin(elapsed / 0.65f * Mathf.PI) * 0.12f;
                _rect.localScale = new Vector3(pop, pop, 1f);
            }
            else
            {
                _rect.localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Maps luck to a color in ascending bands; 50 and below falls in the first band, and 150 lands
    /// in the fourth because each later check is a strict less-than.
    /// </summary>
    private static string GetLuckColorHex(int w)
    {
        if (w <= 50) return "#90A4AE";      // Poor
        if (w < 100) return "#FFF176";      // Common
        if (w < 150) return "#81C784";      // Nice
        if (w < 200) return "#4FC3F7";      // Great
        if (w < 260) return "#CE93D8";      // Excellent
        return "#FFD54F";                   // God
    }

    /// <summary>
    /// Returns false and creates nothing while the haul counter or its text component is absent, so
    /// TickHud tries again on a later call.
    /// </summary>
    private static bool TryCreateHudElement()
    {
        if (HaulUI.instance == null) return false;
        TextMeshProUGUI template = HaulUI.instance.GetComponent<TextMeshProUGUI>();
        if (template == null) return false;

        // Independent root canvas prevents being hidden when vanilla HUD (haul counter) is toggled off
        _canvasObj = new GameObject("GambleLuckHudCanvas");
        // Marked to survive scene loads, so the panel and the static references to it persist
        // between levels instead of being rebuilt.
        UnityEngine.Object.DontDestroyOnLoad(_canvasObj);

        Canvas canvas = _canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 60;
        CanvasScaler scaler = _canvasObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout scales from a 1920 by 1080 reference, so the size and offsets keep their
        // proportion at other resolutions.
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        // Fixed to right-bottom corner (Bottom-right corner: X negative, Y positive)
        _rootObj = new GameObject("GambleLuckHUD");
        _rootObj.transform.SetParent(_canvasObj.transform, false);

        _rect = _rootObj.AddComponent<RectTransform>();
        _rect.anchorMin = new Vector2(1f, 0f);
        _rect.anchorMax = new Vector2(1f, 0f);
        // Anchor and pivot both at the bottom-right corner make the configured offsets measure
        // from that corner.
        _rect.pivot = new Vector2(1f, 0f);
        _rect.sizeDelta = new Vector2(460f, 84f);

        float offsetX = Plugin.LuckHudOffsetX.Value;
        float offsetY = Plugin.LuckHudOffsetY.Value;
        _rect.anchoredPosition = new Vector2(offsetX, offsetY);
        _rect.localScale = Vector3.one;

        _lastOffsetX = offsetX;
        _lastOffsetY = offsetY;

        _tmp = _rootObj.AddComponent<TextMeshProUGUI>();
        _tmp.font = template.font;
        _tmp.fontSharedMaterial = template.fontSharedMaterial;
        _tmp.alignment = TextAlignmentOptions.BottomRight;
        _tmp.raycastTarget = false;
        _tmp.textWrappingMode = TextWrappingModes.NoWrap;
        _tmp.overflowMode = TextOverflowModes.Overflow;
        _tmp.lineSpacing = 4f;
        _tmp.color = Color.white;

        return true;
    }
}
