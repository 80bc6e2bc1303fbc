/*
 * Stand-in for Unity's textures, render textures, materials, renderers, particle systems and audio
 * clips. Nothing is drawn or heard: pixels, material properties, particle counts and samples are
 * kept so a run can read them back. Graphics.Blit resamples pixels (nearest neighbour), and
 * ImageConversion.LoadImage decodes 8-bit RGB/RGBA PNG data with System.IO.Compression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public bool isReadable { get; private set; } = true;
        public bool mipmaps { get; }

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            Resize(width, height);
            mipmaps = mipChain;
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            // No readability check is made here, so pixels can still be written after
            // Apply(makeNoLongerReadable: true); Unity throws for a texture that is not readable.
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            Array.Copy(colors, pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Copies from RenderTexture.active; rows count from the bottom, as in Unity.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active ?? throw new InvalidOperationException("No active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Only width and height are used: depthBuffer, format and readWrite are ignored, and each
        /// call builds a new texture, whereas Unity may return one from its pool of temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>
        /// Pixels are read straight from the source array, so pixels set on a Texture2D show up
        /// without calling Apply, which Unity needs before the GPU copy changes. Unlike Unity,
        /// RenderTexture.active is also left as it was rather than set to dest. Example: with a
        /// source 4 wide and a dest 2 wide, dest x = 1 reads source x = 1 * 4 / 2 = 2.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (data == null || data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int w = 0, h = 0, colorType = 0;
                MemoryStream idat = new MemoryStream();
                for (int pos = 8; pos + 8 <= data.Length;)
                {
                    int len = ReadInt(data, pos);
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (type == "IHDR")
                    {
                        w = ReadInt(data, pos + 8);
                        h = ReadInt(data, pos + 12);
                        colorType = data[pos + 17];
                        if (data[pos + 16] != 8 || (colorType != 2 && colorType != 6) || data[pos + 20] != 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, pos + 8, len);
                    else if (type == "IEND") break;
                    pos += 12 + len;
                }
                int bpp = colorType == 6 ? 4 : 3;
                int stride = w * bpp;
                byte[] raw;
                using (ZLibStream z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream())
                {
                    z.CopyTo(outMs);
                    raw = outMs.ToArray();
                }
                byte[] prev = new byte[stride];
                byte[] cur = new byte[stride];
                tex.Resize(w, h);
                for (int row = 0; row < h; row++)
                {
                    int filter = raw[row * (stride + 1)];
                    Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int y = h - 1 - row;
                    for (int x = 0; x < w; x++)
                        tex.pixels[y * w + x] = new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255);
                    byte[] swap = prev; prev = cur; cur = swap;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties = new HashSet<string>();

        /// <summary>Only the built-in "Standard" shader exists here, with its colour, texture and emission properties.</summary>
        public static Shader Find(string name)
        {
            if (name != "Standard") return null;
            Shader s = new Shader { name = name };
            s.properties.UnionWith(new[] { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap" });
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; }
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        public readonly HashSet<string> enabledKeywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            enabledKeywords.UnionWith(source.enabledKeywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string prop) => shader.properties.Contains(prop);
        public Color GetColor(string prop) => _colors.TryGetValue(prop, out Color c) ? c : Color.white;
        public void SetColor(string prop, Color c) { if (HasProperty(prop)) _colors[prop] = c; }
        public Texture GetTexture(string prop) => _textures.TryGetValue(prop, out Texture t) ? t : null;
        public void SetTexture(string prop, Texture t) { if (HasProperty(prop)) _textures[prop] = t; }
        public void EnableKeyword(string keyword) => enabledKeywords.Add(keyword);
    }

    public class Renderer : Component
    {
        private Material _material;
        public Material sharedMaterial;

        /// <summary>As in Unity, the first read makes a copy that belongs to this renderer.</summary>
        public Material material
        {
            get
            {
                // The copy keeps the source material's name, whereas Unity appends " (Instance)"
                // to the name of the copy it makes.
                if (_material == null && sharedMaterial != null) sharedMaterial = _material = new Material(sharedMaterial);
                return _material;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class AudioClip : Object
    {
        private float[] _samples;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _samples, offsetSamples * channels, Math.Min(data.Length, _samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public float volume = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true once set, because there is no playback clock; in Unity it turns
        /// false when a clip that does not loop reaches its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
