// Stand-in for the Unity engine's textures, sprites and blits: pixels kept in memory, no graphics device.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        /// <summary>The pixels, bottom row first.</summary>
        internal Color32[] texels = new Color32[0];
        int w, h;

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Size(int width, int height)
        {
            w = width; h = height;
            texels = new Color32[Math.Max(0, width * height)];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Size(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; Array.Fill(white.texels, new Color32(255, 255, 255, 255)); }
                return white;
            }
        }

        /// <summary>
        /// Reads still succeed after Apply has marked the texture non-readable, whereas Unity
        /// throws for a texture that is not readable.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])texels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, texels, Math.Min(colors.Length, texels.Length));
        public void SetPixel(int x, int y, Color color) => texels[y * width + x] = color;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Does nothing, so format stays as it was, unlike Unity, which compresses the texture and
        /// changes its format.
        /// </summary>
        public void Compress(bool highQuality) { }

        /// <summary>Bytes of the top level in the texture's own channel order.</summary>
        public byte[] GetRawTextureData()
        {
            int n = texels.Length;
            switch (format)
            {
                case TextureFormat.R8: return Array.ConvertAll(texels, c => c.r);
                case TextureFormat.Alpha8: return Array.ConvertAll(texels, c => c.a);
            }
            var raw = new byte[n * 4];
            for (int i = 0; i < n; i++)
            {
                var c = texels[i];
                if (format == TextureFormat.ARGB32) { raw[i * 4] = c.a; raw[i * 4 + 1] = c.r; raw[i * 4 + 2] = c.g; raw[i * 4 + 3] = c.b; }
                else { raw[i * 4] = c.r; raw[i * 4 + 1] = c.g; raw[i * 4 + 2] = c.b; raw[i * 4 + 3] = c.a; }
            }
            return raw;
        }

        /// <summary>Copies a block of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    texels[dy * width + dx] = from.texels[sy * from.width + sx];
                }
        }
    }

    public static class ImageConversion
    {
        // The engine ships ImageConversion in its own module assembly; here every engine module is this one.
        [ModuleInitializer]
        internal static void Modules() => AppDomain.CurrentDomain.AssemblyResolve +=
            (_, e) => new AssemblyName(e.Name).Name.StartsWith("UnityEngine.", StringComparison.Ordinal) ? typeof(ImageConversion).Assembly : null;

        /// <summary>Takes a PNG's size from its IHDR; the pixels are left a plain grey, as nothing decodes them.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG headers are accepted here; a JPG, which Unity's LoadImage also decodes,
            // returns false.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Size(w, h);
            Array.Fill(tex.texels, new Color32(128, 128, 128, 255));
            tex.Apply(true, markNonReadable);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            sRGB = false; msaaSamples = 1;
        }

        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public bool sRGB;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => Size(width, height);
        public RenderTexture(RenderTextureDescriptor desc) => Size(desc.width, desc.height);

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a fresh texture and ReleaseTemporary does nothing, whereas Unity reuses
        /// pooled textures between these two calls.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format, readWrite);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled by nearest sample.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This Blit leaves RenderTexture.active unchanged, unlike Unity's Blit, which makes
            // the target the active render texture.
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.texels[y * dest.width + x] = source.texels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }
}
