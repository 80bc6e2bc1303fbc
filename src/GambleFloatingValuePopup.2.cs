/*
 * Spawns a short-lived text label anchored to a world point that shows a rounded old value
 * followed by a signed change colored by tier. Spawn copies the font and material of an existing
 * HUD text, builds the object under the world-space UI parent, and picks color, size and scale
 * from the tier and the sign of the change. Each frame, Update ages the label, drifts its world
 * point upward and re-projects it onto the canvas. It then pops the label in, fades and shrinks
 * it, and destroys it at 3.2 seconds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GambleCartPack;

internal class GambleFloatingValuePopup : MonoBehaviour
{
    private RectTransform _rect;
    private TextMeshProUGUI _tmp;
    private Vector3 _worldPos;
    private float _age;
    private float _duration = 3.2f;
    private float _baseScale = 1f;

    /// <summary>
    /// Returns without creating anything if there is no world-space UI parent or no text component
    /// to copy a font from; the value-lost prefab is tried before the haul counter.
    /// </summary>
    internal static void Spawn(Vector3 worldPos, float oldCurrent, float newCurrent, float mult, int tier)
    {
        if (WorldSpaceUIParent.instance == null) return;

        TextMeshProUGUI template = null;
        if (WorldSpaceUIParent.instance.valueLostPrefab != null)
        {
            template = WorldSpaceUIParent.instance.valueLostPrefab.GetComponent<TextMeshProUGUI>();
        }
        if (template == null && HaulUI.instance != null)
        {
            template = HaulUI.instance.GetComponent<TextMeshProUGUI>();
        }
        if (template == null) return;

        GameObject go = new GameObject("GambleFloatingValuePopup");
        go.transform.SetParent(WorldSpaceUIParent.instance.transform, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(420f, 80f);

        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.font = template.font;
        tmp.fontSharedMaterial = template.fontSharedMaterial;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;

        // Both values are rounded before subtracting, so the shown change matches the rounded
        // totals; for example 99.6 to 150.4 gives 100 and 150, a change of 50.
        int oldInt = Mathf.RoundToInt(oldCurrent);
        int newInt = Mathf.RoundToInt(newCurrent);
        int diffInt = newInt - oldInt;

        string total = SemiFunc.DollarGetString(oldInt);
        string change = SemiFunc.DollarGetString(Mathf.Abs(diffInt));

        string signColor;
        float fontSize = 26f;
        float scaleMul = 1.0f;

        // Tiers 5, 4 and 3 take their style whatever the sign; below that, any non-negative change
        // gets the 26-point style, a negative change at tier 0 the larger 30-point style, and
        // other negative changes the 25-point one.
        if (tier == 5)
        {
            signColor = "#FFD54F"; // 传世金
            fontSize = 36f;
            scaleMul = 1.45f;
        }
        else if (tier == 4)
        {
            signColor = "#E040FB";
            fontSize = 32f;
            scaleMul = 1.25f;
        }
        else if (tier == 3)
        {
            signColor = "#40C4FF";
            fontSize = 29f;
            scaleMul = 1.15f;
        }
        else if (diffInt >= 0)
        {
            signColor = "#69F0AE";
            fontSize = 26f;
            scaleMul = 1.0f;
        }
        else if (tier == 0)
        {
            signColor = "#FF1744";
            fontSize = 30f;
            scaleMul = 1.2f;
        }
        else
        {
            signColor = "#FF6E40";
            fontSize = 25f;
            scaleMul = 0.95f;
        }

        string sign = diffInt >= 0 ? " + " : " - ";
        // The multiplier is appended only for tier 4 and above and for tier 0, with up to three
        // decimals, so 1.5 shows as (1.5x).
        string multText = (tier >= 4 || tier == 0) ? " <size=75%>(" + mult.ToString("0.###") + "x)</size>" : "";

        tmp.fontSize = fontSize;
        tmp.text = "<color=#FFFFFF>" + total + "</color>" + "<color=" + signColor + "><b>" + sign + change + "</b>" + multText + "</color>";

        GambleFloatingValuePopup popup = go.AddComponent<GambleFloatingValuePopup>();
        popup._rect = rt;
        popup._tmp = tmp;
        popup._worldPos = worldPos;
        popup._baseScale = scaleMul;
        // Positioning once here places the label at its world point before its first Update runs.
        popup.UpdateScreenPosition();
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _duration)
        {
            Destroy(gameObject);
            return;
        }

        _worldPos += Vector3.up * (0.20f * Time.deltaTime);
        UpdateScreenPosition();

        // Pop & scale animation
        float scalePop;
        // Scale grows from 0.2 to 1.18 in the first 0.16 seconds and settles to 1 by 0.30 seconds;
        // in the last 0.45 seconds it follows the same ramp as the alpha, so at age 3.0 both are
        // (3.2 - 3.0) / 0.45, about 0.44.
        if (_age < 0.16f)
        {
            scalePop = Mathf.Lerp(0.2f, 1.18f, _age / 0.16f);
        }
        else if (_age < 0.30f)
        {
            scalePop = Mathf.Lerp(1.18f, 1.0f, (_age - 0.16f) / 0.14f);
        }
        else if (_age > _duration - 0.45f)
        {
            scalePop = Mathf.Clamp01((_duration - _age) / 0.45f);
        }
        else
        {
            scalePop = 1.0f;
        }

        _rect.localScale = Vector3.one * (_baseScale * scalePop);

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
        Vector3 canvasPos = SemiFunc.UIWorldToCanvasPosition(_worldPos);
        _rect.anchoredPosition = new Vector2(canvasPos.x, canvasPos.y);
    }
}
