/*
 * Animates a pastel strip over the cart's red-orange rim pixels and over its value screen by
 * baking texture frames once and swapping them as time passes. First an embedded PNG strip is
 * loaded into static pixel data. Then Start on each cart finds the cart mesh and a screen
 * renderer, takes per-renderer material copies, and bakes FrameCount albedo, emission and screen
 * textures into static arrays that every instance shares. Update turns the clock into a frame
 * index, assigns the matching baked textures and reapplies config emission colours when the index
 * changes. If the strip was never loaded, materials are still captured but nothing is baked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack;

public class GambleRimAnimator : MonoBehaviour
{
    /// <summary>
    /// Number of baked frames; the strip must hold this many TileSize-wide tiles side by side,
    /// because SamplePingPong picks tile frameIdx by horizontal offset.
    /// </summary>
    private const int FrameCount = 24;
    private const int TileSize = 64;
    /// <summary>
    /// The cart's albedo and emission textures are resampled to this square size before baking, so
    /// pixel indices in EnsureFramesBaked are taken modulo 512.
    /// </summary>
    private const int TexSize = 512;
    private const int ScreenTexW = 256;
    private const int ScreenTexH = 128;

    /// <summary>
    /// Strip data and baked frames are static, so they are built once by whichever cart bakes
    /// successfully first and reused by all later carts; the ready flags stop rebaking.
    /// </summary>
    private static Texture2D _stripTex;
    private static Color32[] _stripPixels;
    private static Texture2D[] _albedoFrames;
    private static Texture2D[] _emissiveFrames;
    private static bool _framesReady;

    private static Texture2D[] _screenFrames;
    private static bool _screenFramesReady;

    private MeshRenderer _cartMesh;
    private Material _cartMat;
    private Material _screenMat;

    /// <summary>
    /// Starts at -1 so the first Update always applies textures, since no real index is negative.
    /// </summary>
    private int _lastFrame = -1;

    /// <summary>
    /// Reads the cart's non-public cartMesh field through reflection; when it is absent or unset,
    /// Start falls back to a child named "Cart Mesh".
    /// </summary>
    private static readonly FieldInfo CartMeshField = AccessTools.Field(typeof(PhysGrabCart), "cartMesh");

    /// <summary>
    /// Must run before any Start that should bake, because both bake methods return early while
    /// _stripPixels or _stripTex is null.
    /// </summary>
    internal static void PreloadStripFromResources()
    {
        if (_stripTex != null) return;
        byte[] bytes = Plugin.ReadEmbeddedResource("pastel_strip.png");
        if (bytes == null || bytes.Length == 0)
        {
            Plugin.Log.LogWarning("Embedded pastel_strip.png not found.");
            return;
        }
        // LoadImage replaces the 2x2 placeholder size with the PNG's real dimensions, so the strip
        // width read later comes from the image.
        _stripTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (_stripTex.LoadImage(bytes))
        {
            _stripPixels = _stripTex.GetPixels32();
            Plugin.Log.LogInfo($"Loaded pastel infinity strip ({_stripTex.width}x{_stripTex.height}).");
        }
    }

    private void Start()
    {
        PhysGrabCart cart = GetComponent<PhysGrabCart>();
        if (cart == null) return;

        if (Plugin.EnablePastelRimEffect.Value)
        {
            // The screen setup below still runs when no cart mesh is found or the rim effect is
            // off.
            _cartMesh = CartMeshField != null ? CartMeshField.GetValue(cart) as MeshRenderer : null;
            if (_cartMesh == null)
            {
                Transform cartMeshT = transform.Find("Cart Mesh");
                if (cartMeshT != null) _cartMesh = cartMeshT.GetComponent<MeshRenderer>();
            }

            if (_cartMesh != null)
            {
                // Renderer.material gives this renderer its own material copy, so changing
                // textures and emission here does not touch other carts sharing the asset.
                _cartMat = _cartMesh.material;
                EnsureFramesBaked(_cartMat);
                EnsureCartMeshEmissionNeutral();
            }
        }

        if (Plugin.EnablePastelScreenEffect.Value && cart.valueScreen != null)
        {
            SetupValueScreenMaterial(cart);
        }
    }

    private void SetupValueScreenMaterial(PhysGrabCart cart)
    {
        // Searches from the screen's parent so sibling renderers next to the value screen,
        // including inactive ones, are candidates.
        Transform screenParent = cart.valueScreen.transform.parent != null
            ? cart.valueScreen.transform.parent
            : cart.valueScreen.transform;

        MeshRenderer[] all = screenParent.GetComponentsInChildren<MeshRenderer>(true);
        GameObject displayTextObj = cart.valueScreen.displayText != null ? cart.valueScreen.displayText.gameObject : null;
        MeshRenderer pick = null;

        // First match wins, in GetComponentsInChildren order; a renderer qualifies by "screen" or
        // "plane" in its mesh or object name, else by a "tvscreen" main texture, else by a bluish
        // _Color. The cart mesh, display text and grab meshes are skipped.
        for (int i = 0; i < all.Length; i++)
        {
            MeshRenderer r = all[i];
            if (r == null || r == _cartMesh) continue;
            if (r.gameObject == displayTextObj) continue;
            if (IsGrabMesh(cart, r)) continue;

            MeshFilter mf = r.GetComponent<MeshFilter>();
            string meshName = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "";
            string goName = r.gameObject.name;
            if (meshName.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                meshName.IndexOf("plane", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("plane", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pick = r;
                break;
            }

            Material sm = r.sharedMaterial;
            if (sm != null)
            {
                string texName = sm.mainTexture != null ? sm.mainTexture.name : "";
                if (texName.IndexOf("tvscreen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    pick = r;
                    break;
                }
                if (sm.HasProperty("_Color"))
                {
                    Color c = sm.GetColor("_Color");
                    // Example: colour (0.2, 0.3, 0.5) passes, since 0.5 > 0.28 and 0.5 > 0.34; a
                    // neutral grey never does.
                    if (c.b > c.r + 0.08f && c.b > c.g + 0.04f)
                    {
                        pick = r;
                        break;
                    }
                }
            }
        }

        if (pick != null)
        {
            _screenMat = pick.material;
            EnsureScreenFramesBaked(_screenMat);
            ApplyScreenMaterialColors();
            Plugin.Log.LogInfo($"Hooked Gamble Cart screen background: {pick.gameObject.name}");
        }
    }

    private static bool IsGrabMesh(PhysGrabCart cart, MeshRenderer r)
    {
        if (cart.grabMesh == null) return false;
        for (int i = 0; i < cart.grabMesh.Length; i++)
        {
            if (cart.grabMesh[i] == r) return true;
        }
        return false;
    }

    /// <summary>
    /// Sets the emission colour to a grey scaled by config intensity, clamped to 0.05–6, and then
    /// refreshes the screen material too. Update calls this on every frame change, so config edits
    /// take effect without a restart.
    /// </summary>
    internal void EnsureCartMeshEmissionNeutral()
    {
        if (_cartMat != null && Plugin.EnablePastelRimEffect.Value)
        {
            float intensity = Mathf.Clamp(Plugin.RimGlowIntensity.Value, 0.05f, 6f);
            _cartMat.EnableKeyword("_EMISSION");
            if (_cartMat.HasProperty("_EmissionColor"))
                _cartMat.SetColor("_EmissionColor", new Color(intensity, intensity, intensity, 1f));
        }
        ApplyScreenMaterialColors();
    }

    private void ApplyScreenMaterialColors()
    {
        if (_screenMat != null && Plugin.EnablePastelScreenEffect.Value)
        {
            // The screen clamps intensity to 0.05–4. _Color is forced to white so the baked frame
            // shows untinted.
            float intensity = Mathf.Clamp(Plugin.ScreenGlowIntensity.Value, 0.05f, 4f);
            if (_screenMat.HasProperty("_Color"))
                _screenMat.SetColor("_Color", Color.white);
            _screenMat.EnableKeyword("_EMISSION");
            if (_screenMat.HasProperty("_EmissionColor"))
                _screenMat.SetColor("_EmissionColor", new Color(intensity, intensity, intensity, 1f));
        }
    }

    private void Update()
    {
        if (_cartMat == null && _screenMat == null) return;

        float fps = Mathf.Max(1f, Plugin.RimAnimationFps.Value);
        // Example: at 12 fps and Time.time 2.5, floor(30) % 24 gives frame 6. Fps is held at 1 or
        // more so the product never stalls at zero.
        int idx = Mathf.FloorToInt(Time.time * fps) % FrameCount;
        // Skips texture assignment and emission refresh while the index is unchanged, so work is
        // done only when the frame changes.
        if (idx == _lastFrame) return;
        _lastFrame = idx;

        if (_cartMat != null && _framesReady && Plugin.EnablePastelRimEffect.Value)
        {
            _cartMat.mainTexture = _albedoFrames[idx];
            if (_cartMat.HasProperty("_EmissionMap"))
                _cartMat.SetTexture("_EmissionMap", _emissiveFrames[idx]);
        }

        if (_screenMat != null && _screenFramesReady && Plugin.EnablePastelScreenEffect.Value)
        {
            _screenMat.mainTexture = _screenFrames[idx];
            // The same baked screen frame serves as both main texture and emission map.
            if (_screenMat.HasProperty("_EmissionMap"))
                _screenMat.SetTexture("_EmissionMap", _screenFrames[idx]);
        }

        EnsureCartMeshEmissionNeutral();
    }

    private static void EnsureFramesBaked(Material mat)
    {
        // Any missing input, or an earlier success, makes this a no-op; a failed bake leaves
        // _framesReady false, so a later cart tries again.
        if (_framesReady || mat == null || _stripPixels == null || _stripTex == null) return;

        try
        {
            Color32[] albedoBasePx = ReadTexturePixels(mat.mainTexture, TexSize, TexSize);
            Texture emisTex = mat.HasProperty("_EmissionMap") ? mat.GetTexture("_EmissionMap") : null;
            // Without an emission map the base emission is an all-zero array, so non-rim pixels
            // emit nothing.
            Color32[] emisBasePx = emisTex != null
                ? ReadTexturePixels(emisTex, TexSize, TexSize)
                : new Color32[TexSize * TexSize];
            if (albedoBasePx == null) return;

            var idxList = new List<int>(16000);
            var coverageList = new List<float>(16000);
            var edgeBoostList = new List<float>(16000);

            // A single pass collects only rim pixels with their coverage and brightness boost, so
            // each frame loop touches just those indices. Example: luminance 0.275 gives boost 0.8
            // + 0.28 * 0.5 = 0.94; the range is 0.8 to 1.08.
            for (int i = 0; i < albedoBasePx.Length; i++)
            {
                Color32 c = albedoBasePx[i];
                float coverage = GetRimWeight(c);
                if (coverage <= 0f) continue;
                float lum = (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f;
                float boost = 0.8f + 0.28f * Mathf.Min(1f, lum / 0.55f);
                idxList.Add(i);
                coverageList.Add(coverage);
                edgeBoostList.Add(boost);
            }

            int stripW = _stripTex.width;
            _albedoFrames = new Texture2D[FrameCount];
            _emissiveFrames = new Texture2D[FrameCount];
            Color32[] albedoPx = new Color32[albedoBasePx.Length];
            Color32[] emisPx = new Color32[emisBasePx.Length];
            int tilePitch = 12;

            for (int frame = 0; frame < FrameCount; frame++)
            {
                // Each frame starts from fresh copies of the base pixels, so only rim pixels
                // differ between frames.
                Array.Copy(albedoBasePx, albedoPx, albedoBasePx.Length);
                Array.Copy(emisBasePx, emisPx, emisBasePx.Length);
                // The strip scrolls 64/12 pixels per frame, rounded: frame 3 shifts by 16 and
                // frame 23 by 123. The ping-pong sampling keeps the large offsets in range.
                int texOffset = Mathf.RoundToInt(frame * (TileSize / (float)tilePitch));

                for (int i = 0; i < idxList.Count; i++)
                {
                    int pixIdx = idxList[i];
                    int x = pixIdx % TexSize;
                    int y = pixIdx / TexSize;
                    // Halving x stretches the strip twice as wide across the 512 texture. Coverage
                    // then blends the boosted strip colour over the base colour, and rim alpha is
                    // forced to 255.
                    Color32 strip = SamplePingPong(frame, x / 2 + texOffset, y, stripW);
                    float coverage = coverageList[i];
                    float boost = edgeBoostList[i];

                    Color32 baseA = albedoBasePx[pixIdx];

                    byte rimR = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.r * boost), 0, 255);
                    byte rimG = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.g * boost), 0, 255);
                    byte rimB = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.b * boost), 0, 255);
                    albedoPx[pixIdx] = new Color32(
                        (byte)Mathf.RoundToInt(baseA.r * (1f - coverage) + rimR * coverage),
                        (byte)Mathf.RoundToInt(baseA.g * (1f - coverage) + rimG * coverage),
                        (byte)Mathf.RoundToInt(baseA.b * (1f - coverage) + rimB * coverage),
                        255);

                    // Emission is the unboosted strip colour at 72% times coverage, so partly
                    // covered pixels glow less.
                    byte em = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.r * 0.72f * coverage), 0, 255);
                    byte eg = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.g * 0.72f * coverage), 0, 255);
                    byte eb = (byte)Mathf.Clamp(Mathf.RoundToInt(strip.b * 0.72f * coverage), 0, 255);
                    emisPx[pixIdx] = new Color32(em, eg, eb, 255);
                }

                Texture2D albT = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
                albT.SetPixels32(albedoPx);
                // Apply(true, true) builds mipmaps and drops the CPU-side copy, so baked frames
                // cannot be read back later.
                albT.Apply(true, true);
                _albedoFrames[frame] = albT;

                Texture2D emiT = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
                emiT.SetPixels32(emisPx);
                emiT.Apply(true, true);
                _emissiveFrames[frame] = emiT;
            }

            _framesReady = true;
            Plugin.Log.LogInfo($"Baked {FrameCount} bright seamless pastel rim frames ({idxList.Count} rim px).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"EnsureFramesBaked failed: {ex}");
        }
    }

    private static void EnsureScreenFramesBaked(Material mat)
    {
        if (_screenFramesReady || mat == null || _stripPixels == null || _stripTex == null) return;

        try
        {
            Color32[] baseScreen = ReadTexturePixels(mat.mainTexture, ScreenTexW, ScreenTexH);
            int stripW = _stripTex.width;
            _screenFrames = new Texture2D[FrameCount];
            Color32[] outPx = new Color32[ScreenTexW * ScreenTexH];
            int tilePitch = 12;

            for (int frame = 0; frame < FrameCount; frame++)
            {
                int texOffset = Mathf.RoundToInt(frame * (TileSize / (float)tilePitch));
                for (int y = 0; y < ScreenTexH; y++)
                {
                    // u and v run from -0.5 to just under 0.5, centred on the screen. The vignette
                    // is 1 at the centre and 1 - 0.5 * 0.55 = 0.725 at a corner.
                    float v = y / (float)ScreenTexH - 0.5f;
                    for (int x = 0; x < ScreenTexW; x++)
                    {
                        float u = x / (float)ScreenTexW - 0.5f;
                        float vig = Mathf.Clamp01(1f - (u * u + v * v) * 0.55f);

                        Color32 strip = SamplePingPong(frame, x / 2 + texOffset, y / 2, stripW);
                        float tintR = strip.r * 0.34f * vig;
                        float tintG = strip.g * 0.34f * vig;
                        float tintB = strip.b * 0.42f * vig;

                        if (baseScreen != null)
                        {
                            Color32 bp = baseScreen[y * ScreenTexW + x];
                            float lum = Mathf.Max(bp.r, Mathf.Max(bp.g, bp.b)) / 255f;
                            // Bright base pixels such as digits or icons stay visible above the
                            // tint. Example: a max channel of 0.5 adds (0.5 - 0.14) * 90 = 32.4 to
                            // each channel.
                            if (lum > 0.14f)
                            {
                                float boost = (lum - 0.14f) * 90f;
                                tintR += boost;
                                tintG += boost;
                                tintB += boost;
                            }
                        }

                        outPx[y * ScreenTexW + x] = new Color32(
                            (byte)Mathf.Clamp(Mathf.RoundToInt(tintR), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(tintG), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(tintB), 0, 255),
                            255);
                    }
                }

                Texture2D sc = new Texture2D(ScreenTexW, ScreenTexH, TextureFormat.RGBA32, true);
                sc.SetPixels32(outPx);
                sc.Apply(true, true);
                _screenFrames[frame] = sc;
            }

            _screenFramesReady = true;
            Plugin.Log.LogInfo($"Baked {FrameCount} pastel infinity ValueScreen frames.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"EnsureScreenFramesBaked failed: {ex}");
        }
    }

    /// <summary>
    /// Mirrors coordinates with period 128, so tiles join without seams. Example: x = 70 maps to
    /// 127 - 70 = 57, and x = -1 wraps to 127 and then mirrors to 0. The strip must be at least
    /// FrameCount * TileSize wide and TileSize tall for the index to stay inside _stripPixels.
    /// </summary>
    private static Color32 SamplePingPong(int frameIdx, int x, int y, int stripW)
    {
        int period = TileSize * 2;
        x = ((x % period) + period) % period;
        if (x >= TileSize) x = (period - 1) - x;
        y = ((y % period) + period) % period;
        if (y >= TileSize) y = (period - 1) - y;
        int sx = frameIdx * TileSize + x;
        return _stripPixels[y * stripW + sx];
    }

    /// <summary>
    /// Treats a pixel as rim only if alpha is at least 128 (ScreenTexH's value), brightness is at
    /// least 0.25, chroma is at least 0.16, saturation is at least 0.45 and hue lies between 2° and
    /// 35°. Weight ramps from 0 at saturation 0.45 to 1 at 0.70.
    /// </summary>
    private static float GetRimWeight(Color32 c)
    {
        if (c.a < ScreenTexH) return 0f;
        float r = c.r / 255f;
        float g = c.g / 255f;
        float b = c.b / 255f;
        float max = Mathf.Max(r, Mathf.Max(g, b));
        float min = Mathf.Min(r, Mathf.Min(g, b));
        float delta = max - min;
        if (max < 0.25f || delta < 0.16f) return 0f;
        float sat = delta / max;
        if (sat < 0.45f) return 0f;

        float hue;
        // Standard RGB-to-hue sextants. Example: (200, 100, 40) gives delta 0.627, saturation 0.8
        // and hue 22.5°, so its weight clamps to 1.
        if (r >= g && r >= b) hue = (g - b) / delta;
        else if (g >= b) hue = 2f + (b - r) / delta;
        else hue = 4f + (r - g) / delta;
        hue *= 60f;
        if (hue < 0f) hue += 360f;

        if (hue < 2f || hue > 35f) return 0f;
        return Mathf.Min(1f, (sat - 0.45f) / 0.25f);
    }

    /// <summary>Decodes any source texture to RGBA32 (handles DXT/BC7 when CPU API refuses).</summary>
    private static Color32[] ReadTexturePixels(Texture src, int targetW, int targetH)
    {
        if (src == null) return null;

        // Blitting into a temporary render target at the requested size both decodes compressed
        // formats on the GPU and resamples the image to targetW by targetH.
        RenderTexture rt = RenderTexture.GetTemporary(targetW, targetH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        Texture2D readback = new Texture2D(targetW, targetH, TextureFormat.RGBA32, false);
        readback.ReadPixels(new Rect(0f, 0f, targetW, targetH), 0, 0);
        readback.Apply(false, false);
        Color32[] pixels = readback.GetPixels32();
        // Restores the previously active render target and frees the temporaries, so the caller's
        // rendering state is left as it was.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        UnityEngine.Object.Destroy(readback);
        return pixels;
    }
}
