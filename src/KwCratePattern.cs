/*
 * Builds one patterned albedo texture per bundle and seed, and counts the crates holding it. Take
 * returns the cached texture and raises its count. On a miss it has Ready read the bundle's clean
 * albedo, marks mask and shared pattern, once per bundle, and weaves a new texture through
 * KwCrateMarks. Release lowers the count and destroys the texture once it has been released as
 * often as it was taken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>One shared paint per seed, held by the crates that wear it, and
/// gone once none do.</summary>
public static class KwCratePattern
{
    public const string PatternName = "bs_crate_marks"; // the same pattern for every size
    private static readonly Dictionary<string, Sources> read = new Dictionary<string, Sources>();
    /// <summary>
    /// Keyed by bundle and seed, with the number of holders alongside. Two crates with seed 5 bring
    /// the count to 2; the first Release drops it to 1, and the second removes and destroys the
    /// texture.
    /// </summary>
    private static readonly Dictionary<(string, int), (Texture2D, int)> made = new Dictionary<(string, int), (Texture2D, int)>();

    private sealed class Sources
    {
        public Color32[] Clean;
        public byte[] Mask;
        public byte[] Pattern;
        public int Width, Height;
    }

    public static Texture2D Take(string bundle, int seed, Texture like)
    {
        // A cached texture that Unity has already destroyed compares as null, so it is woven again
        // and its count starts over at 1.
        if (made.TryGetValue((bundle, seed), out (Texture2D woven, int seen) held) && held.woven != null)
        {
            made[(bundle, seed)] = (held.woven, held.seen + 1);
            return held.woven;
        }
        Sources sources = Ready(bundle);
        if (sources == null)
        {
            return null;
        }
        Texture2D coat = Make(sources, seed, like);
        coat.name = bundle + "_albedo_" + seed;
        made[(bundle, seed)] = (coat, 1);
        return coat;
    }

    public static void Release(string bundle, int seed)
    {
        if (!made.TryGetValue((bundle, seed), out (Texture2D woven, int seen) held))
        {
            return;
        }
        if (held.seen > 1)
        {
            made[(bundle, seed)] = (held.woven, held.seen - 1);
            return;
        }
        made.Remove((bundle, seed));
        if (held.woven != null)
        {
            UnityEngine.Object.Destroy(held.woven);
        }
    }

    private static Texture2D Make(Sources sources, int seed, Texture like)
    {
        // An sRGB RGBA32 texture with a mip chain, sized like the clean albedo. Sampling settings
        // come from the texture the crate already wears, so the new one filters and wraps the same
        // way.
        var coat = new Texture2D(sources.Width, sources.Height, TextureFormat.RGBA32, true, false);
        if (like != null)
        {
            coat.filterMode = like.filterMode;
            coat.wrapMode = like.wrapMode;
            coat.anisoLevel = like.anisoLevel;
        }
        else
        {
            coat.filterMode = FilterMode.Point;
            coat.wrapMode = TextureWrapMode.Clamp;
            coat.anisoLevel = 1;
        }
        coat.SetPixels32(KwCrateMarks.Albedo(sources.Clean, sources.Mask, sources.Pattern,
            sources.Width, seed));
        // Mipmaps are built from the uncompressed pixels; the last Apply uploads the compressed
        // texture and drops its CPU-side copy.
        coat.Apply(updateMipmaps: true, makeNoLongerReadable: false); // mipmaps first
        coat.Compress(highQuality: false); // then compressed
        coat.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return coat;
    }

    private static Sources Ready(string bundle)
    {
        if (read.TryGetValue(bundle, out Sources sources))
        {
            return sources;
        }
        try
        {
            AssetBundle source = BundlePrefabs.EmbeddedBundle.Load(typeof(KwCratePattern).Assembly, bundle);
            sources = Read(source, bundle);
        }
        catch (Exception e)
        {
            Log.Warn("Broadside: the " + bundle + " crate marks could not be read;"
                + " those crates all look alike: " + e.Message);
        }
        // A failed read is stored as null too, so the bundle is not loaded again and its crates
        // stay plain.
        return read[bundle] = sources;
    }

    private static Sources Read(AssetBundle source, string bundle)
    {
        Texture2D clean = Texture(source, bundle + "_clean");
        Texture2D mask = Texture(source, bundle + "_marksmask");
        Texture2D pattern = Texture(source, PatternName);
        // The mask must match the clean albedo texel for texel, and the pattern must be one
        // 1024-square tile, because Albedo indexes them with shared offsets. Ready catches this
        // exception.
        if (mask.width != clean.width || mask.height != clean.height
            || pattern.width != KwCrateMarks.Tile || pattern.height != KwCrateMarks.Tile)
        {
            throw new InvalidOperationException("sizes " + clean.width + "x" + clean.height
                + ", mask " + mask.width + "x" + mask.height + ", pattern "
                + pattern.width + "x" + pattern.height);
        }
        return new Sources
        {
            Clean = clean.GetPixels32(),
            Mask = Channel(mask),
            Pattern = Channel(pattern),
            Width = clean.width,
            Height = clean.height,
        };
    }

    private static Texture2D Texture(AssetBundle source, string name)
    {
        return source.LoadAsset<Texture2D>(name)
            ?? throw new InvalidOperationException("no texture " + name);
    }

    private static byte[] Channel(Texture2D texture)
    {
        int n = texture.width * texture.height;
        // Single-channel textures are read as raw bytes, one per texel, cut to the first width
        // times height bytes; other formats keep only each texel's red channel.
        if (texture.format != TextureFormat.R8 && texture.format != TextureFormat.Alpha8)
        {
            return Array.ConvertAll(texture.GetPixels32(), c => c.r);
        }
        byte[] raw = texture.GetRawTextureData();
        if (raw.Length < n)
        {
            throw new InvalidOperationException(texture.name + " holds " + raw.Length + " bytes, not " + n);
        }
        Array.Resize(ref raw, n);
        return raw;
    }
}
