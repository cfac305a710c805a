using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Broadside;

// The pictures a sail can carry: the game's own shield banners, picked by
// their prefab name, and PNG files the player drops into
// BepInEx/config/Broadside.Sails, picked by "img/" and the file name.
public static class KwSailEmblems {
    // The sign a word carries when it names a picture instead of a banner.
    public const string ImagePrefix = "img/";

    // The longest side, in pixels, an imported picture is read at.
    private const int Largest = 512;
    // The biggest file an imported picture may be.
    private const long MostBytes = 8388608L;
    // Width over height of a banner drawn whole.
    private const float BannerAspect = 0.40273035f;
    // How high the notch in a banner's foot reaches.
    private const float BannerFoot = 0.14f;

    /// <summary>
    /// Keyed by name and stamp together, so an old entry for a changed file stays until Clear and
    /// is never served again.
    /// </summary>
    private static readonly Dictionary<string, KwEmblemArt> loaded = new();

    // The folder the player's pictures are read from.
    public static string Folder => Path.Combine(Paths.ConfigPath, "Broadside.Sails");

    // The pictures a sail can carry: the banners the game ships, named as the
    // piece calls itself in the player's language, then the folder's files.
    // A banner prefab that is not there is left out.
    public static List<(string id, string label)> Choices()
    {
        List<(string, string)> picked = [];
        for (int n = 1; n <= Banners; n++)
        {
            GameObject banner = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(BannerId(n))
                : null;
            if (banner != null)
                picked.Add((BannerId(n), Label(banner, n)));
        }
        foreach (string file in Images())
            picked.Add((ImagePrefix + file,
                $"Picture: {Path.GetFileNameWithoutExtension(file)}"));
        return picked;
    }

    /// <summary>
    /// Two digits always: 1 gives "piece_banner01", 11 gives "piece_banner11".
    /// </summary>
    private static string BannerId(int n) => "piece_banner" + n.ToString("00");

    // The banner piece's localized name, or a numbered fallback when it has none.
    private static string Label(GameObject prefab, int n)
    {
        Piece piece = prefab.GetComponent<Piece>();
        string name = piece != null && Localization.instance != null
            ? Localization.instance.Localize(piece.m_name)
            : "";
        // A name still in brackets came back unlocalized, so the numbered fallback is shown
        // instead.
        return name.Length <= 0 || name.StartsWith("[") ? $"Banner {n}" : name;
    }

    // The PNG file names the folder offers, sorted; when the folder cannot be
    // read, the error is logged and none are offered.
    public static List<string> Images()
    {
        try
        {
            // Creating the folder first means a fresh install lists nothing rather than throwing.
            Directory.CreateDirectory(Folder);
            // Each name is run through PathOf, so a file the picker offers is one Art can also
            // read.
            return [.. Directory.GetFiles(Folder, "*.png")
                .Select(Path.GetFileName)
                .Where(n => PathOf(ImagePrefix + n) != null)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception error)
        {
            Log.Warn($"Broadside: the sail pictures in {Folder} could not be "
                + $"listed: {error.Message}");
            return [];
        }
    }

    public static bool IsPicture(string id)
        => id.StartsWith(ImagePrefix, StringComparison.Ordinal);

    // The file a picture's name asks for: only the folder's direct children
    // with a '.png' name, so the word cannot reach past it.
    private static string PathOf(string id)
    {
        string file = IsPicture(id) ? id.Substring(ImagePrefix.Length) : "";
        // Nothing but a bare file name with a real stem and a '.png' ending passes; "img/.png" is
        // too short and "img/a/b.png" is not its own file name.
        if (file.Length <= ".png".Length || Path.GetFileName(file) != file
                || file.Contains("..") || !KwSailPattern.Safe(id)
                || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return null;
        return Path.Combine(Folder, file);
    }

    // What tells the cache that a picture changed: its size and write time.
    // A banner has no stamp; a picture whose file is gone gives "none".
    public static string Stamp(string id)
    {
        string path = IsPicture(id) ? PathOf(id) : null;
        // Banners and refused names share the empty stamp, so their cache key is just the name and
        // a bar.
        if (path == null) return "";
        FileInfo file = new(path);
        // Size and ticks both go in, so a rewrite of the same length still changes the stamp.
        return file.Exists ? $"{file.Length}@{file.LastWriteTimeUtc.Ticks}" : "none";
    }

    // The art for a banner or a picture, cached by name and stamp, so a file
    // changed after its first reading is read again.
    public static KwEmblemArt Art(string id)
    {
        string key = $"{id}|{Stamp(id)}";
        // A null from a failed read is cached too, so a broken file is not read again until its
        // stamp changes.
        return loaded.TryGetValue(key, out KwEmblemArt art)
            ? art : loaded[key] = IsPicture(id) ? Picture(id) : Banner(id);
    }

    // Drops every cached art.
    public static void Clear() => loaded.Clear();

    // An imported file: at most MostBytes, a PNG the game reads, shrunk so
    // its longer side is at most Largest pixels.
    private static KwEmblemArt Picture(string id)
    {
        string path = PathOf(id);
        FileInfo file = path != null ? new(path) : null;
        // The size is checked before the bytes are read, so a file over 8 MB is never loaded.
        if (file == null || !file.Exists || file.Length > MostBytes) return null;
        Texture2D picked = KwSailPixels.Decode(File.ReadAllBytes(file.FullName), file.Name);
        if (picked == null)
        {
            Log.Warn($"Broadside: the sail picture {file.Name} is not a PNG the game can read.");
            return null;
        }
        // Aspect is width / height.
        float shrink = Mathf.Min(1f, (float)Largest
            / Mathf.Max(picked.width, picked.height));
        int width = Mathf.Max(1, Mathf.RoundToInt(picked.width * shrink));
        int height = Mathf.Max(1, Mathf.RoundToInt(picked.height * shrink));
        KwEmblemArt art = new(KwSailPixels.Read(picked, width, height),
            width, height, (float)picked.width / picked.height);
        // The decoded texture is only needed for the read above and is destroyed once its pixels
        // are copied.
        UnityEngine.Object.Destroy(picked);
        return art;
    }

    // How many shield banners the game ships.
    private const int Banners = 11;

    // A shield banner's cloth, drawn whole.
    private static KwEmblemArt Banner(string id)
    {
        GameObject prefab = id.StartsWith("piece_banner", StringComparison.Ordinal)
            && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(id)
                : null;
        Texture cloth = prefab != null ? Cloth(prefab) : null;
        if (cloth == null) return null;
        return Whole(KwSailPixels.Read(cloth, cloth.width, cloth.height),
            cloth.width, cloth.height);
    }

    // The first texture on a material whose name holds "banner".
    private static Texture Cloth(GameObject prefab)
    {
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.mainTexture != null
                    && material.name.IndexOf("banner",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    return material.mainTexture;
        return null;
    }

    // The banner drawn whole: its two edge strips put side by side, and
    // transparent in a notch at the foot that points up into the middle.
    public static KwEmblemArt Whole(Color32[] pixels, int width, int height)
    {
        int strip = Strip(pixels, width, height);
        int kept = 2 * strip;
        Color32[] drawn = new Color32[kept * height];
        for (int y = 0; y < height; y++)
            for (int column = 0; column < kept; column++)
            {
                // The right half reads the left strip backwards, mirroring it: with strip 30,
                // column 59 reads source column 0.
                Color32 pixel = pixels[y * width + (column < strip
                    ? column : kept - 1 - column)];
                // Across runs 0 at the middle to about 1 at either edge.
                float across = Mathf.Abs(2f * (column + 0.5f) / kept - 1f);
                // A row is cleared while its height fraction is under 0.14 times across, so the
                // notch is highest at the edges and meets the foot at the middle.
                pixel.a = (y + 0.5f) / height < BannerFoot * across ? (byte)0 : pixel.a;
                drawn[y * kept + column] = pixel;
            }
        return new KwEmblemArt(drawn, kept, height, BannerAspect);
    }

    // How far the opaque columns reach in from the left at mid-height.
    // Falls back to a quarter of the width when fewer than four are opaque.
    private static int Strip(Color32[] pixels, int width, int height)
    {
        int row = (height / 2) * width;
        int column = 0;
        // Only columns with alpha 200 or more count, and the scan stops at half the width.
        for (; column < width / 2 && pixels[row + column].a >= 200; column++) { }
        return column >= 4 ? column : Mathf.Max(1, width / 4);
    }
}
