using UnityEngine;

namespace Broadside;

/// The raft's own hide, from which a hide sail may be dressed: its albedo and normal map
/// cut to a window in the middle of the raft's texture and resampled to a square.
public static class KwSailHide
{
    /// The part of the raft's hide texture the sail takes, in UV.
    public static readonly Rect Window = Rect.MinMaxRect(0.125f, 0.2890625f, 0.8828125f, 0.921875f);

    public const string Game = "game:sail_hide";

    /// The size of the square the hide is resampled to.
    public const int Size = 256;

    /// The name the raft's hide texture starts with, and the prefab that carries it.
    private const string Hide = "sail_hide", Ship = "Raft";

    /// <summary>
    /// Read once and shared by every hide sail. A failed read leaves albedo null, so the next Dress
    /// tries again.
    /// </summary>
    private static Texture2D albedo, relief;

    /// The raft's hide material, the one its leather parts carry, or null until the raft is in the game.
    public static Material Raft(ZNetScene scene)
    {
        GameObject ship = scene.GetPrefab(Ship);
        // Inactive children are searched too; with no raft prefab there are no renderers and the
        // answer is null.
        foreach (Renderer renderer in ship != null ? ship.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.mainTexture != null && material.mainTexture.name.StartsWith(Hide)) return material;
        return null;
    }

    /// Dresses a sail material with the hide; false if the hide could not be read.
    public static bool Dress(Material made, Material raft)
    {
        if (!Copied(raft)) return false;
        made.mainTexture = albedo;
        // White, so the sail's own tint does not colour the hide.
        made.color = Color.white;
        if (relief != null && made.HasProperty("_BumpMap"))
        {
            made.SetTexture("_BumpMap", relief);
            // The raft's own bump and gloss, or 1 and 0.1 where it has none.
            made.SetFloat("_BumpScale", Number(raft, "_BumpScale", 1f));
        }
        if (made.HasProperty("_Glossiness")) made.SetFloat("_Glossiness", Number(raft, "_Glossiness", .1f));
        return true;
    }

    private static bool Copied(Material raft)
    {
        if (albedo != null) return true;
        try
        {
            albedo = Copy(raft.mainTexture, false);
            // The normal map is only read once the albedo has been.
            relief = albedo != null && raft.HasProperty("_BumpMap") ? Copy(raft.GetTexture("_BumpMap"), true) : null;
        }
        catch (System.Exception e)
        {
            Log.Warn("Broadside: the raft's hide could not be read (" + e.Message + "); the raw hide sail is tinted linen.");
            albedo = null;
        }
        return albedo != null;
    }

    /// The raft's own map inside the window, resampled to a square texture. A normal map is read
    /// linear and keeps its alpha.
    private static Texture2D Copy(Texture source, bool normal)
    {
        if (source == null) return null;
        var pixels = normal ? BundlePrefabs.TexturePixels.ReadLinear(source, out int width, out int height) : BundlePrefabs.TexturePixels.Read(source, out width, out height);
        if (pixels == null) return null;
        // A normal map is made linear and the albedo sRGB; both have mipmaps.
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true, normal) { name = "broadside_sail_rawhide" + (normal ? "_n" : "") };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        // Only the albedo is forced opaque; a normal map keeps its alpha.
        texture.SetPixels32(Middle(pixels, width, height, !normal));
        // Mipmaps are rebuilt and the pixels stay readable.
        texture.Apply(true, false);
        return texture;
    }

    /// Resamples the window of the hide to a square of Size, under a bilinear read clamped to the window.
    public static Color32[] Middle(Color32[] pixels, int width, int height, bool opaque)
    {
        var result = new Color32[Size * Size];
        // The window in texels. On a 1024 square: x from 128 to 904, width 776; y from 296 to 944,
        // height 648.
        var inside = new RectInt(Mathf.RoundToInt(Window.xMin * width), Mathf.RoundToInt(Window.yMin * height),
            Mathf.RoundToInt(Window.xMax * width) - Mathf.RoundToInt(Window.xMin * width), Mathf.RoundToInt(Window.yMax * height) - Mathf.RoundToInt(Window.yMin * height));
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Samples at each output pixel's centre, moved half a texel into index space: x =
                // 0 reads at 128 + 0.5/256·776 − 0.5 ≈ 129.02.
                float tx = inside.xMin + (x + .5f) / Size * inside.width - .5f;
                float ty = inside.yMin + (y + .5f) / Size * inside.height - .5f;
                Color32 color = Between(pixels, width, inside, tx, ty);
                result[y * Size + x] = opaque ? new Color32(color.r, color.g, color.b, 255) : color;
            }
        return result;
    }

    private static Color32 Between(Color32[] pixels, int width, RectInt inside, float x, float y)
    {
        // Clamping keeps every read, neighbours included, inside the window, so nothing from
        // outside it bleeds in at the edges.
        x = Mathf.Clamp(x, inside.xMin, inside.xMax - 1);
        y = Mathf.Clamp(y, inside.yMin, inside.yMax - 1);
        int x0 = (int)x, y0 = (int)y, x1 = Mathf.Min(x0 + 1, inside.xMax - 1), y1 = Mathf.Min(y0 + 1, inside.yMax - 1);
        float fx = x - x0, fy = y - y0;
        Color low = Color.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], fx);
        Color high = Color.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], fx);
        return Color.Lerp(low, high, fy);
    }

    private static float Number(Material material, string name, float otherwise) => material.HasProperty(name) ? material.GetFloat(name) : otherwise;
}
