/*
 * Bakes animated pastel frames once per cart size and once for the value screen, then cycles them
 * on each cart's materials. PreloadStripFromResources must run first: it fills the static strip
 * pixels, and without them the bake methods return early. Start finds the cart body and screen
 * renderers, bakes into static arrays shared by every animator of the same kind, and sets emission
 * colours. Baking blits the source texture to a fixed size, keeps saturated orange-red pixels as
 * rim, and blends them toward strip colours sampled with a mirrored offset that shifts each frame.
 * Update turns game time and the configured FPS into one of 24 frames, swaps textures when the
 * index changes, and reapplies glow colours.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    /// <summary>
    /// Expects to sit on a GameObject with a PhysGrabCart; without one, Start sets nothing up and
    /// Update returns at once.
    /// </summary>
    public class GambleRimAnimator : MonoBehaviour
    {
        /// <summary>
        /// Null when the field can't be found, in which case Start looks for a child named "Cart
        /// Mesh" instead.
        /// </summary>
        private static readonly FieldInfo? CartMeshField = AccessTools.Field(typeof(PhysGrabCart), "cartMesh");
        /// <summary>
        /// SamplePingPong reads tile columns up to 23 × 64 + 63 = 1535 and rows up to 63, so the
        /// strip is laid out as FrameCount tiles of TileSize pixels side by side.
        /// </summary>
        private const int FrameCount = 24;
        private const int TileSize = 64;
        /// <summary>
        /// The cart textures are blitted to 512 × 512 whatever their real size, so rim indices and
        /// frame arrays all use this grid.
        /// </summary>
        private const int TexSize = 512;
        private const int ScreenTexW = 256;
        private const int ScreenTexH = 128;
        /// <summary>
        /// Starts at -1 so the first Update always applies a frame, since frame indices are 0 to
        /// 23.
        /// </summary>
        private int _lastFrame = -1;

        /// <summary>
        /// These statics are shared by all animators, so each set of frames is baked once and
        /// reused by every cart of that size.
        /// </summary>
        private static Texture2D? _stripTex;
        private static Color32[]? _stripPixels;
        private static Texture2D[]? _albedoFrames;
        private static Texture2D[]? _emissiveFrames;
        private static bool _framesReady;

        // Frames for the Small Gamble Cart, baked separately from the big cart.
        private static Texture2D[]? _smallAlbedoFrames;
        private static Texture2D[]? _smallEmissiveFrames;
        private static bool _smallFramesReady;

        private static Texture2D[]? _screenFrames;
        private static bool _screenFramesReady;

        private MeshRenderer? _cartMesh;
        private Material? _cartMat;
        private Material? _screenMat;
        private bool _isSmallCart;

        // Streams the embedded pastel_strip.png out of the plugin assembly into a
        // Texture2D the first time the rim animator is used. Subsequent calls
        // are no-ops because the cached texture is held in a static field.
        internal static void PreloadStripFromResources()
        {
            if (_stripTex != null) return;
            var pngBytes = Plugin.ReadEmbeddedResource("pastel_strip.png");
            if (pngBytes == null || pngBytes.Length == 0)
            {
                Plugin.Log.LogWarning("Embedded pastel_strip.png not found.");
                return;
            }
            // The 2 × 2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            _stripTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (ImageConversion.LoadImage(_stripTex, pngBytes))
            {
                // The cached pixel array is what SamplePingPong indexes; the bake methods return
                // early while it is null.
                _stripPixels = _stripTex.GetPixels32();
                Plugin.Log.LogInfo($"Loaded pastel infinity strip ({_stripTex.width}x{_stripTex.height}).");
            }
        }

        private void Start()
        {
            var cart = GetComponent<PhysGrabCart>();
            if (cart == null) return;

            // Detect small vs large by the GameObject name.
            _isSmallCart = gameObject.name.IndexOf("Small", StringComparison.OrdinalIgnoreCase) >= 0;

            if (Plugin.EnablePastelRimEffect.Value)
            {
                // The reflected private field is tried first, and the child lookup runs only if it
                // yields nothing.
                _cartMesh = CartMeshField != null ? CartMeshField.GetValue(cart) as MeshRenderer : null;
                if (_cartMesh == null)
                {
                    var cartMeshTransform = transform.Find("Cart Mesh");
                    if (cartMeshTransform != null)
                        _cartMesh = cartMeshTransform.GetComponent<MeshRenderer>();
                }

                if (_cartMesh != null)
                {
                    // Renderer.material returns a per-renderer instance, so the texture and colour
                    // changes below don't alter the shared material.
                    _cartMat = _cartMesh.material;
                    // Only the first cart of each size supplies the source texture; later carts of
                    // that size reuse its baked frames.
                    EnsureFramesBaked(_cartMat!, _isSmallCart);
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
            // Searches from the screen's parent so sibling meshes next to the value display are
            // found too, including inactive ones.
            var screenRoot = cart.valueScreen.transform.parent != null ? cart.valueScreen.transform.parent : cart.valueScreen.transform;
            var renderers = screenRoot.GetComponentsInChildren<MeshRenderer>(true);
            var textGo = cart.valueScreen.displayText != null ? cart.valueScreen.displayText.gameObject : null;
            MeshRenderer? screenRenderer = null;

            // The first renderer that passes any test wins, so the order GetComponentsInChildren
            // returns decides between several matches.
            for (int i = 0; i < renderers.Length; i++)
            {
                var candidate = renderers[i];
                if (candidate == null || candidate == _cartMesh || candidate.gameObject == textGo)
                    continue;
                if (IsGrabMesh(cart, candidate))
                    continue;

                var mf = candidate.GetComponent<MeshFilter>();
                var meshName = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : string.Empty;
                var goName = candidate.gameObject.name;

                if (meshName.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    meshName.IndexOf("plane", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("plane", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    screenRenderer = candidate;
                    break;
                }

                var mat = candidate.sharedMaterial;
                if (mat != null)
                {
                    var texName = mat.mainTexture != null ? mat.mainTexture.name : string.Empty;
                    if (texName.IndexOf("tvscreen", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        screenRenderer = candidate;
                        break;
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        var col = mat.GetColor("_Color");
                        // Picks bluish tints: e.g. _Color (0.2, 0.3, 0.5) passes because 0.5 >
                        // 0.28 and 0.5 > 0.34.
                        if (col.b > col.r + 0.08f && col.b > col.g + 0.04f)
                        {
                            screenRenderer = candidate;
                            break;
                        }
                    }
                }
            }

            if (screenRenderer != null)
            {
                _screenMat = screenRenderer.material;
                EnsureScreenFramesBaked(_screenMat);
                ApplyScreenMaterialColors();
                Plugin.Log.LogInfo($"Hooked Gamble Cart screen background: {screenRenderer.gameObject.name}");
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

        internal void EnsureCartMeshEmissionNeutral()
        {
            // Keep emission neutral on the cart body.
            if (_cartMat != null && Plugin.EnablePastelRimEffect.Value)
            {
                // The glow setting is clamped to 0.05–6 and used as a grey emission colour, e.g.
                // 10 becomes (6, 6, 6).
                float a = Mathf.Clamp(Plugin.RimGlowIntensity.Value, 0.05f, 6f);
                var neutral = new Color(a, a, a, 1f);
                _cartMat.EnableKeyword("_EMISSION");
                if (_cartMat.HasProperty("_EmissionColor"))
                    _cartMat.SetColor("_EmissionColor", neutral);
            }
            // Screen keeps its own glow after mat refresh.
            ApplyScreenMaterialColors();
        }

        private void ApplyScreenMaterialColors()
        {
            if (_screenMat != null && Plugin.EnablePastelScreenEffect.Value)
            {
                // The screen glow is clamped to a lower ceiling of 4, so it is set separately from
                // the body.
                float scale = Mathf.Clamp(Plugin.ScreenGlowIntensity.Value, 0.05f, 4f);
                // White tint lets the baked pastel + blue TMP text show through.
                if (_screenMat.HasProperty("_Color"))
                    _screenMat.SetColor("_Color", Color.white);

                _screenMat.EnableKeyword("_EMISSION");
                if (_screenMat.HasProperty("_EmissionColor"))
                    _screenMat.SetColor("_EmissionColor", new Color(scale, scale, scale, 1f));
            }
        }

        private void Update()
        {
            if (_cartMat == null && _screenMat == null) return;

            float fps = Mathf.Max(1f, Plugin.RimAnimationFps.Value);
            // For example, at 12 fps and Time.time 5.3, FloorToInt(63.6) = 63 and 63 % 24 = 15; an
            // fps below 1 is raised to 1.
            int frameIdx = Mathf.FloorToInt(Time.time * fps) % FrameCount;

            if (frameIdx != _lastFrame)
            {
                _lastFrame = frameIdx;

                if (_cartMat != null && Plugin.EnablePastelRimEffect.Value)
                {
                    // A small cart whose small frames failed to bake keeps its current texture and
                    // does not fall back to the big cart's frames.
                    if (_isSmallCart && _smallFramesReady)
                    {
                        _cartMat.mainTexture = _smallAlbedoFrames![frameIdx];
                        if (_cartMat.HasProperty("_EmissionMap"))
                            _cartMat.SetTexture("_EmissionMap", _smallEmissiveFrames![frameIdx]);
                    }
                    else if (!_isSmallCart && _framesReady)
                    {
                        _cartMat.mainTexture = _albedoFrames![frameIdx];
                        if (_cartMat.HasProperty("_EmissionMap"))
                            _cartMat.SetTexture("_EmissionMap", _emissiveFrames![frameIdx]);
                    }
                }

                if (_screenMat != null && _screenFramesReady && Plugin.EnablePastelScreenEffect.Value)
                {
                    // The same frame texture is used as both albedo and emission map, so the
                    // screen glows with the pastel pattern.
                    _screenMat.mainTexture = _screenFrames![frameIdx];
                    if (_screenMat.HasProperty("_EmissionMap"))
                        _screenMat.SetTexture("_EmissionMap", _screenFrames[frameIdx]);
                }

                // Re-apply the neutral emission color after each frame change.
                EnsureCartMeshEmissionNeutral();
            }
        }

        private static void EnsureFramesBaked(Material mat, bool isSmallCart)
        {
            // Each size class has its own ready flag, so the small and big bakes happen
            // independently.
            if (isSmallCart ? _smallFramesReady : _framesReady) return;
            if (mat == null || _stripPixels == null || _stripTex == null) return;

            try
            {
                // Returns null only if the material has no main texture, which then aborts the
                // bake at the check below.
                var albedo = ReadTexturePixels(mat.mainTexture, TexSize, TexSize);
                var emissionTex = mat.HasProperty("_EmissionMap") ? mat.GetTexture("_EmissionMap") : null;
                // Without an emission map, the emissive base is all black, so only rim pixels will
                // glow.
                var emissive = emissionTex != null
                    ? ReadTexturePixels(emissionTex, TexSize, TexSize)!
                    : new Color32[TexSize * TexSize];

                if (albedo == null) return;

                var rimIndices = new List<int>(16000);
                var rimWeights = new List<float>(16000);
                var rimContrast = new List<float>(16000);
                for (int i = 0; i < albedo.Length; i++)
                {
                    var px = albedo[i];
                    // A weight of zero means the pixel is not rim and keeps its original albedo
                    // and emission in every frame.
                    float w = GetRimWeight(px);
                    if (w <= 0f) continue;
                    float luma = (px.r * 0.299f + px.g * 0.587f + px.b * 0.114f) / 255f;
                    // Darker rim pixels are dimmed more: luma 0 gives 0.80, and luma 0.55 or above
                    // gives the maximum of 1.08.
                    float contrast = 0.80f + 0.28f * Mathf.Min(1f, luma / 0.55f);
                    rimIndices.Add(i);
                    rimWeights.Add(w);
                    rimContrast.Add(contrast);
                }

                int stripW = _stripTex.width;

                var albedoFrames = new Texture2D[FrameCount];
                var emissiveFrames = new Texture2D[FrameCount];

                // These two buffers are reused for every frame; SetPixels32 copies them into each
                // texture.
                var frameAlbedo = new Color32[albedo.Length];
                var frameEmissive = new Color32[emissive.Length];

                for (int frame = 0; frame < FrameCount; frame++)
                {
                    // Restores the untouched source before every frame so one frame's rim edits
                    // don't carry into the next.
                    Array.Copy(albedo, frameAlbedo, albedo.Length);
                    Array.Copy(emissive, frameEmissive, emissive.Length);

                    // 5.3333335 × 24 ≈ 128, one ping-pong period, so the offset sweeps about one
                    // period across the frame loop; e.g. frame 3 gives 16 and frame 23 gives 123.
                    int phaseOffset = Mathf.RoundToInt(frame * 5.3333335f);

                    for (int ri = 0; ri < rimIndices.Count; ri++)
                    {
                        int pxIdx = rimIndices[ri];
                        // Converts the flat index back to column and row in the 512-wide grid.
                        int px = pxIdx % TexSize;
                        int py = pxIdx / TexSize;

                        // Halving x stretches the pattern horizontally, e.g. px 300 on frame 3
                        // gives 150 + 16 = 166, which mirrors to column 38 of tile 3.
                        var stripColor = SamplePingPong(frame, (px / 2) + phaseOffset, py, stripW);
                        float w = rimWeights[ri];
                        float contrast = rimContrast[ri];
                        var orig = albedo[pxIdx];

                        byte blendR = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.r * contrast), 0, 255);
                        byte blendG = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.g * contrast), 0, 255);
                        byte blendB = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.b * contrast), 0, 255);

                        // A lerp by the rim weight: weight 1 takes the strip colour fully and
                        // weight 0.2 keeps 80% of the original, with alpha forced opaque.
                        frameAlbedo[pxIdx] = new Color32(
                            (byte)Mathf.RoundToInt(orig.r * (1f - w) + blendR * w),
                            (byte)Mathf.RoundToInt(orig.g * (1f - w) + blendG * w),
                            (byte)Mathf.RoundToInt(orig.b * (1f - w) + blendB * w),
                            255
                        );

                        // The small cart's rim emits less strongly than the big cart's, scaled
                        // again by the rim weight.
                        float rimEmitMul = isSmallCart ? 0.55f : 0.72f;
                        byte emR = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.r * rimEmitMul * w), 0, 255);
                        byte emG = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.g * rimEmitMul * w), 0, 255);
                        byte emB = (byte)Mathf.Clamp(Mathf.RoundToInt(stripColor.b * rimEmitMul * w), 0, 255);
                        frameEmissive[pxIdx] = new Color32(emR, emG, emB, 255);
                    }

                    var albedoTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
                    albedoTex.SetPixels32(frameAlbedo);
                    // Builds mipmaps and drops the CPU copy, so these frame textures cannot be
                    // read back with GetPixels later.
                    albedoTex.Apply(true, true);
                    albedoFrames[frame] = albedoTex;

                    var emissiveTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
                    emissiveTex.SetPixels32(frameEmissive);
                    emissiveTex.Apply(true, true);
                    emissiveFrames[frame] = emissiveTex;
                }

                // The arrays and flag are published only after all 24 frames succeed; an exception
                // leaves the flag false, so a later cart of that size tries again.
                if (isSmallCart)
                {
                    _smallAlbedoFrames = albedoFrames;
                    _smallEmissiveFrames = emissiveFrames;
                    _smallFramesReady = true;
                }
                else
                {
                    _albedoFrames = albedoFrames;
                    _emissiveFrames = emissiveFrames;
                    _framesReady = true;
                }

                Plugin.Log.LogInfo($"Baked {FrameCount} pastel frames for " +
                    (isSmallCart ? "Small Gamble Cart" : "Big Gamble Cart") +
                    $" ({rimIndices.Count} px).");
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
                // Without a main texture, the screen frames show only the vignetted strip colours,
                // with no bright overlay from the original screen.
                var baseTex = mat.mainTexture != null
                    ? ReadTexturePixels(mat.mainTexture, ScreenTexW, ScreenTexH)
                    : null;
                int stripW = _stripTex.width;
                _screenFrames = new Texture2D[FrameCount];
                var frameOut = new Color32[ScreenTexW * ScreenTexH];

                for (int frame = 0; frame < FrameCount; frame++)
                {
                    int phaseOffset = Mathf.RoundToInt(frame * 5.3333335f);

                    for (int y = 0; y < ScreenTexH; y++)
                    {
                        float ny = (y / (float)ScreenTexH) - 0.5f;
                        for (int x = 0; x < ScreenTexW; x++)
                        {
                            float nx = (x / (float)ScreenTexW) - 0.5f;
                            // Darkens toward the edges: 1 at the centre and 1 − 0.5 × 0.55 = 0.725
                            // at the corners.
                            float vignette = Mathf.Clamp01(1f - (nx * nx + ny * ny) * 0.55f);
                            int idx = y * ScreenTexW + x;

                            // Unlike the cart bake, y is halved too, so the screen pattern is
                            // stretched in both directions.
                            var stripColor = SamplePingPong(frame, (x / 2) + phaseOffset, y / 2, stripW);

                            // These scales dim the strip heavily and keep a slight blue bias for
                            // the screen background.
                            const float baseR = 0.34f;
                            const float baseG = 0.34f;
                            const float baseB = 0.42f;
                            float r = stripColor.r * baseR * vignette;
                            float g = stripColor.g * baseG * vignette;
                            float b = stripColor.b * baseB * vignette;

                            if (baseTex != null)
                            {
                                var baseCol = baseTex[idx];
                                float baseLum = Mathf.Max(baseCol.r, Mathf.Max(baseCol.g, baseCol.b)) / 255f;
                                // Bright parts of the original screen texture are added back as a
                                // white boost: a channel maximum of 0.5 adds (0.5 − 0.14) × 90 =
                                // 32.4 to each channel.
                                if (baseLum > 0.14f)
                                {
                                    float boost = (baseLum - 0.14f) * 90f;
                                    r += boost;
                                    g += boost;
                                    b += boost;
                                }
                            }

                            // The boost can push a channel past 255, so every channel is clamped
                            // before it is stored.
                            byte rb = (byte)Mathf.Clamp(Mathf.RoundToInt(r), 0, 255);
                            byte gb = (byte)Mathf.Clamp(Mathf.RoundToInt(g), 0, 255);
                            byte bb = (byte)Mathf.Clamp(Mathf.RoundToInt(b), 0, 255);
                            frameOut[idx] = new Color32(rb, gb, bb, 255);
                        }
                    }

                    var tex = new Texture2D(ScreenTexW, ScreenTexH, TextureFormat.RGBA32, true);
                    tex.SetPixels32(frameOut);
                    tex.Apply(true, true);
                    _screenFrames[frame] = tex;
                }

                _screenFramesReady = true;
                Plugin.Log.LogInfo($"Baked {FrameCount} pastel infinity ValueScreen frames.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"EnsureScreenFramesBaked failed: {ex}");
            }
        }

        private static Color32 SamplePingPong(int frameIdx, int x, int y, int stripW)
        {
            int period = TileSize * 2;
            // Folds any x, including negatives, into 0–63 by mirroring: 70 becomes 127 − 70 = 57,
            // and −5 becomes 123, then 4.
            int mx = ((x % period) + period) % period;
            if (mx >= TileSize) mx = period - 1 - mx;
            int my = ((y % period) + period) % period;
            if (my >= TileSize) my = period - 1 - my;
            // Each frame reads its own 64-pixel-wide tile of the strip, selected by the frame
            // index.
            int stripX = frameIdx * TileSize + mx;
            return _stripPixels![my * stripW + stripX];
        }

        private static float GetRimWeight(Color32 c)
        {
            // Mostly transparent pixels are never treated as rim.
            if (c.a < 128) return 0f;

            float r = c.r / 255f;
            float g = c.g / 255f;
            float b = c.b / 255f;

            float max = Mathf.Max(r, Mathf.Max(g, b));
            float min = Mathf.Min(r, Mathf.Min(g, b));
            float chroma = max - min;
            // Dark or nearly grey pixels are rejected before saturation and hue are worked out.
            if (max < 0.25f || chroma < 0.16f) return 0f;

            float sat = chroma / max;
            if (sat < 0.45f) return 0f;

            float hue;
            // Standard RGB-to-hue: the result is in sixths of the circle, with negative values
            // wrapped to 0–360 below.
            if (r >= g && r >= b) hue = (g - b) / chroma;
            else if (g >= b) hue = 2f + (b - r) / chroma;
            else hue = 4f + (r - g) / chroma;

            hue *= 60f;
            if (hue < 0f) hue += 360f;
            // Only reds leaning toward orange (hue 2–35°) count as rim; e.g. (200, 100, 50) has
            // hue 20° and saturation 0.75.
            if (hue < 2f || hue > 35f) return 0f;

            // Saturation 0.45 gives weight 0 and 0.70 or more gives 1, so (200, 100, 50) weighs 1
            // while (200, 150, 100), at saturation 0.5 and hue 30°, weighs 0.2.
            return Mathf.Min(1f, (sat - 0.45f) / 0.25f);
        }

        // GPU-blit the source texture to a target-size RGBA32 RenderTexture and
        // read back.
        private static Color32[]? ReadTexturePixels(Texture src, int targetW, int targetH)
        {
            if (src == null) return null;
            // The blit rescales the source to the target size, so callers get exactly targetW ×
            // targetH pixels.
            var tmp = RenderTexture.GetTemporary(targetW, targetH, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved and restored afterwards so ReadPixels doesn't
            // leave other rendering pointed at the temporary texture.
            var prev = RenderTexture.active;
            Graphics.Blit(src, tmp);
            RenderTexture.active = tmp;
            var t = new Texture2D(targetW, targetH, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, targetW, targetH), 0, 0);
            t.Apply(false, false);
            var pixels = t.GetPixels32();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            // Only the pixel array is kept; the readback texture and temporary render texture are
            // both released before returning.
            UnityEngine.Object.Destroy(t);
            return pixels;
        }
    }
}
