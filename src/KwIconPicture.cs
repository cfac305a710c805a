using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Builds an icon sprite from two pictures of a subject, one drawn on black and one on white.
/// <para>
/// The pictures are the subject on a black background and on a white one.  Where the subject
/// covers a pixel, both show its colour.  Where nothing covers it, they show the background.
/// So <c>1 - (white - black)</c> is how much of the pixel the subject covers.
/// </para>
/// </summary>
public static class KwIconPicture
{
    /// <summary>
    /// The least coverage of an icon pixel that counts as the subject at all.
    /// </summary>
    private const float Clear = 0.02f;

    /// <summary>
    /// The icon of the subject whose two pictures these are.
    /// </summary>
    /// <param name="black">The subject on black, bottom row first.</param>
    /// <param name="white">The subject on white, the same pixels and the same order.</param>
    /// <param name="width">Both pictures' edge, in pixels.</param>
    /// <param name="step">
    /// How many of the pictures' pixels fall on one of the icon's, along each edge.
    /// </param>
    /// <param name="kept">The icon's pixels, or <c>null</c> when there is no icon.</param>
    public static Sprite? Sprite(Color32[] black, Color32[] white, int width, int step, string name, out Color32[]? kept)
    {
        // The width must be a multiple of step. For example, 256 / 2 gives 128, and each icon
        // pixel then averages 2×2 samples.
        int size = width / step;
        Color[] icon = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                icon[y * size + x] = Pixel(black, white, width, x * step, y * step, step);

        kept = null;
        // The pixels are kept only once there is an icon, so a failed draw leaves kept null.
        if (!Fill(icon))
            return null;

        kept = System.Array.ConvertAll(icon, (Color c) => (Color32)c);
        return Make(kept, size, name);
    }

    /// <summary>The sprite of an icon's pixels.</summary>
    public static Sprite Make(Color32[] pixels, int size, string name)
    {
        Texture2D icon = new(size, size, TextureFormat.RGBA32, true)
        {
            name = name + "_icon",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        icon.SetPixels32(pixels);
        // The pixels are uploaded and the readable copy is dropped, which is why the caller keeps
        // its own copy for the cache.
        icon.Apply(true, true); // mip chain, then no longer readable
        Sprite made = UnityEngine.Sprite.Create(icon, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100);
        made.name = name + "_icon";
        return made;
    }

    private static Color Pixel(Color32[] black, Color32[] white, int width, int x0, int y0, int step)
    {
        Color sum = Color.clear;
        for (int y = y0; y < y0 + step; y++)
            for (int x = x0; x < x0 + step; x++)
                sum += Sample(black[y * width + x], white[y * width + x]);
        // The colour in sum is premultiplied by coverage (see Sample's use), so dividing by a
        // recovers straight colour. For example, a black-background red of 0.25 at a = 0.5 gives r
        // = 0.5.
        sum /= step * step;
        // At almost no coverage the division would blow up noise, so the pixel counts as empty.
        if (sum.a < Clear)
            return Color.clear;
        return new Color(Mathf.Clamp01(sum.r / sum.a), Mathf.Clamp01(sum.g / sum.a), Mathf.Clamp01(sum.b / sum.a), sum.a);
    }

    /// <summary>
    /// What one pixel of the two pictures says: the colour on black, and how much of the pixel
    /// the subject covers.
    /// </summary>
    private static Color Sample(Color32 black, Color32 white)
    {
        // The largest channel difference is used, so that a subject transparent in any channel is
        // not taken as solid. For example, black 40 and white 240 give a spread of 200 and a
        // coverage of about 0.22.
        int spread = Mathf.Max(white.r - black.r, Mathf.Max(white.g - black.g, white.b - black.b));
        float coverage = Mathf.Clamp01(1 - spread / 255f);
        // The colour on black already equals colour × coverage, which is what makes the later sum
        // over the block premultiplied.
        return new Color(black.r / 255f, black.g / 255f, black.b / 255f, coverage);
    }

    /// <summary>
    /// Gives the empty pixels the coverage-weighted average colour of the subject, at no
    /// coverage, so that filtering the icon does not bleed black in at its edges.
    /// <para>
    /// It fails, and there is no icon, when the subject covers less than one pixel in all.
    /// </para>
    /// </summary>
    private static bool Fill(Color[] pixels)
    {
        Color sum = Color.clear;
        foreach (Color seen in pixels)
            sum += new Color(seen.r * seen.a, seen.g * seen.a, seen.b * seen.a, seen.a);
        // The coverages add up to less than one whole pixel, so there is too little subject to
        // make an icon.
        if (sum.a < 1)
            return false;

        // The alpha is 0, so the filled pixels stay fully transparent and only give mip filtering
        // a neighbouring colour.
        Color agreement = new(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, 0);
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i].a < Clear)
                pixels[i] = agreement;
        return true;
    }
}
