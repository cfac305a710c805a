using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside;

/// <summary>The sail's holes written into a copy of its own texture: alpha where the cloth is gone and shaded where it is thin. One copy per sail per set of holes, and none for a sail without holes.</summary>
public static class KwSailDamageHoles
{
    /// Where a kit point at this hoist fraction sits on the sail's texture, and whether it is on the sail at all.
    public static bool Uv(KwSailLayout s, Vector3 kit, float f, out Vector2 uv)
    {
        Vector3 at = kit - s.ClothOrigin;
        // Kept above zero so a fully lowered sail still maps onto the texture.
        f = Mathf.Clamp(f, 0.05f, 1f);
        if (s.Square)
        {
            float fore = -at.z;
            uv = new Vector2(at.y / s.Width + 0.5f, 1f - Mathf.Min(fore, f * s.Height) / s.Height);
            // A little slack past each edge so points on the cloth's border count as on the sail.
            return uv.x >= 0f && uv.x <= 1f && fore >= -0.1f && fore <= f * s.Height + 0.5f;
        }
        float across = -at.x / Mathf.Max(s.Width, 0.1f), depth = at.z - s.Bundle(f), gaff = s.Spec.Shape == (int)KwSailShape.GaffTriangle ? KwSailCanvas.Gaff(Mathf.Clamp01(across)) : 1f;
        uv = new Vector2(across, gaff * (1f - f) + depth / s.Height);
        return across >= 0f && across <= 1f && depth >= -0.1f && Inside(s, uv);
    }

    /// Whether a point on a sail's texture is inside the sail's own outline.
    private static bool Inside(KwSailLayout s, Vector2 uv)
    {
        return uv.y <= (s.Spec.Shape == (int)KwSailShape.GaffTriangle ? KwSailCanvas.Gaff(uv.x) : s.Spec.Shape == (int)KwSailShape.RightTriangle ? 1f - uv.x : 1f) + 0.02f;
    }

    /// A copy of a sail texture's pixels with every hole torn into it.
    public static Color32[] Cut(Color32[] pixels, int size, KwSailFrame frame, float height, List<KwRigMark> holes)
    {
        float sailHeight = Mathf.Max(height, 0.1f);
        // Hole size is taken in fractions of the sail's height so it scales with the texture; the
        // seed sets both a turn under 180 and the tear's shape.
        List<KwWearHole> wearHoles = holes.ConvertAll(h => new KwWearHole(frame.On(h.A, h.B), h.C / sailHeight, 1.15f, h.Seed % 180, h.Seed));
        Color32[] copy = (Color32[])pixels.Clone();
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Neighbour samples come from the untouched pixels, so holes already cut do not
                // spread into one another.
                KwWearTexel t = new KwWearTexel(pixels, size, x, y, frame.On((x + 0.5f) / size, (y + 0.5f) / size));
                copy[y * size + x] = Texel(copy[y * size + x], t, wearHoles);
            }
        return copy;
    }

    private static Color32 Texel(Color32 c, KwWearTexel t, List<KwWearHole> holes)
    {
        float left = 1f;
        bool gone = false;
        foreach (KwWearHole h in holes) gone |= h.Cut(t, ref left);
        // A texel inside a hole goes fully transparent; one only thinned keeps its alpha and is
        // darkened.
        return left < 1f || gone ? KwWearNoise.Shade(c, new Vector3(left, left, left), gone ? (byte)0 : c.a) : c;
    }

    /// A copy of the worn material with the holes cut into its texture, or null where the texture cannot be read.
    public static Material Holed(Material worn, KwSailSpec spec, List<KwRigMark> holes)
    {
        Color32[] pixels = Pixels(worn);
        KwSailFrame frame = KwSailFrame.Of(spec.Shape, spec.Width, spec.Height, 90f, 0f);
        return pixels == null ? null : Made(worn, Cut(pixels, KwSailHide.Size, frame, spec.Height, holes));
    }

    /// The worn texture's pixels, always Size square whatever size the source is; null where it cannot be read.
    public static Color32[] Pixels(Material worn)
    {
        Texture source = worn.mainTexture;
        return source == null || !KwSailPixels.Drawn ? null : KwSailPixels.Read(source, KwSailHide.Size, KwSailHide.Size);
    }

    /// A copy of the worn material wearing the cut pixels.
    public static Material Made(Material worn, Color32[] pixels)
    {
        Texture source = worn.mainTexture;
        const int size = KwSailHide.Size;
        Texture2D map = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "broadside_sail_holed" };
        map.wrapMode = TextureWrapMode.Clamp;
        map.filterMode = source.filterMode;
        map.anisoLevel = source.anisoLevel;
        map.SetPixels32(pixels);
        // Mipmaps are built and the pixels dropped from memory, so the texture cannot be read back
        // afterwards.
        map.Apply(true, true);
        return new Material(worn) { name = worn.name + " (holed)", mainTexture = map };
    }
}
