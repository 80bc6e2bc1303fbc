/*
 * Spawns a short-lived text label anchored to a world point, showing an item's value before a
 * change and the signed amount gained or lost, styled by tier. Spawn builds the TextMeshPro object
 * under the game's world-space UI parent and attaches this component. Update then raises the
 * anchor point and re-projects it to canvas coordinates each frame. It also animates a pop-in and
 * a fade-out, then destroys the object when its lifetime ends.
 */
using UnityEngine;
using TMPro;

namespace GambleCartPack
{
    // 价值浮动动画
    internal class GambleFloatingValuePopup : MonoBehaviour
    {
        private RectTransform _rect;
        private TextMeshProUGUI _tmp;
        private Vector3 _worldPos;
        private float _age;
        /// <summary>
        /// Lifetime in seconds; the last 0.45 s of it are the shrink and fade.
        /// </summary>
        private float _duration = 3.2f;
        /// <summary>
        /// Tier-dependent size multiplier set by Spawn and applied on top of the animated scale.
        /// </summary>
        private float _baseScale = 1f;

        internal static void Spawn(Vector3 worldPos, float oldCurrent, float newCurrent, float mult, int tier)
        {
            // Does nothing unless the world-space UI parent exists and a font source is found. The
            // value-lost prefab is tried first, then HaulUI.
            if (WorldSpaceUIParent.instance == null) return;

            TextMeshProUGUI source = null;
            if (WorldSpaceUIParent.instance.valueLostPrefab != null)
                source = WorldSpaceUIParent.instance.valueLostPrefab.GetComponent<TextMeshProUGUI>();
            if (source == null && HaulUI.instance != null)
                source = HaulUI.instance.GetComponent<TextMeshProUGUI>();
            if (source == null) return;

            GameObject go = new GameObject("GambleFloatingValuePopup");
            go.transform.SetParent(WorldSpaceUIParent.instance.transform, false);
            RectTransform rect = go.AddComponent<RectTransform>();

            rect.sizeDelta = new Vector2(420f, 80f);

            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = source.font;
            tmp.fontSharedMaterial = source.fontSharedMaterial;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;

            // Both values are rounded separately before subtracting. Example: old 1000.4 and new
            // 850.6 give a before value of 1000 and a delta of 851 - 1000 = -149, shown as " - "
            // followed by the dollar string for 149.
            int valueBefore = Mathf.RoundToInt(oldCurrent);
            int valueDelta = Mathf.RoundToInt(newCurrent) - valueBefore;
            string valueStr = SemiFunc.DollarGetString(valueBefore);
            string deltaStr = SemiFunc.DollarGetString(Mathf.Abs(valueDelta));

            string deltaColor;
            float fontSize = 26f;
            // Tiers 3 to 5 get their own colour and size whatever the sign. Below that, a
            // non-negative delta is green, a tier 0 loss is a larger red, and any other loss is a
            // smaller orange; tier 1 with a drop, for example, gets 25 pt at 0.95 scale.
            float scale = 1f;
            if (tier == 5) { deltaColor = "#FFD54F"; fontSize = 36f; scale = 1.45f; }
            else if (tier == 4) { deltaColor = "#E040FB"; fontSize = 32f; scale = 1.25f; }
            else if (tier == 3) { deltaColor = "#40C4FF"; fontSize = 29f;  scale = 1.15f; }
            else if (valueDelta >= 0) { deltaColor = "#69F0AE"; fontSize = 26f; scale = 1f; }
            else if (tier == 0) { deltaColor = "#FF1744"; fontSize = 30f; scale = 1.2f; }
            else { deltaColor = "#FF6E40"; fontSize = 25f; scale = 0.95f; }

            string deltaSign = valueDelta >= 0 ? " + " : " - ";
            // The multiplier appears only for tier 4 and above or tier 0, trimmed to at most three
            // decimals: 2.3456 becomes "2.346x".
            string multStr = (tier >= 4 || tier == 0) ? " <size=75%>(" + mult.ToString("0.###") + "x)</size>" : "";

            tmp.fontSize = fontSize;
            tmp.text = "<color=#FFFFFF>" + valueStr + "</color>" +
                       "<color=" + deltaColor + "><b>" + deltaSign + deltaStr + "</b>" + multStr + "</color>";

            GambleFloatingValuePopup pop = go.AddComponent<GambleFloatingValuePopup>();
            pop._rect = rect;
            pop._tmp = tmp;
            pop._worldPos = worldPos;
            pop._baseScale = scale;
            // Positions the label immediately, so it does not sit at the canvas origin for a frame
            // before Update runs.
            pop.UpdateScreenPosition();
        }

        private void Update()
        {
            // Age advances with scaled Time.deltaTime, so the animation follows the game's time
            // scale.
            _age += Time.deltaTime;
            if (_age >= _duration)
            {
                Destroy(gameObject);
                return;
            }

            // The label rises 0.2 world units per second. Projecting the moving world point each
            // frame keeps it attached to the spot as the camera moves.
            _worldPos += Vector3.up * (0.2f * Time.deltaTime);
            UpdateScreenPosition();

            float s;
            // Scale curve: 0.2 to 1.18 over the first 0.16 s, settling to 1.0 by 0.30 s, then
            // holding. Over the last 0.45 s it shrinks to 0 alongside the alpha fade below.
            if (_age < 0.16f) s = Mathf.Lerp(0.2f, 1.18f, _age / 0.16f);
            else if (_age < 0.30f) s = Mathf.Lerp(1.18f, 1.0f, (_age - 0.16f) / 0.14f);
            else if (_age > _duration - 0.45f) s = Mathf.Clamp01((_duration - _age) / 0.45f);
            else s = 1f;
            _rect.localScale = Vector3.one * (_baseScale * s);

            if (_age > _duration - 0.45f)
            {
                Color c = _tmp.color;
                c.a = Mathf.Clamp01((_duration - _age) / 0.45f);
                _tmp.color = c;
            }
        }

        private void UpdateScreenPosition()
        {
            if (_rect == null) return;
            Vector3 pos = SemiFunc.UIWorldToCanvasPosition(_worldPos);
            _rect.anchoredPosition = new Vector2(pos.x, pos.y);
        }
    }
}
