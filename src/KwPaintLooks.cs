using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The looks a painted plank wears: the grain of the tier's own hull look with the paint's
/// colour laid over, one made material per colour per tier. Made the first time it is asked
/// for, and kept.
/// </summary>
public static class KwPaintLooks
{
    private static readonly Dictionary<string, Material> made = new();
    /// <summary>How much of the wood's own colour shows through the paint.</summary>
    private const float WoodLeft = 0.12f;
    /// <summary>The paint's smoothness, in place of the wood's finish.</summary>
    private const float Gloss = 0.26f;

    public static Material? For(KwBiomeTier tier, int colour)
    {
        // An out-of-range colour is clamped to the first or last paint.
        colour = Mathf.Clamp(colour, 0, KwPaint.Colours.Length - 1);
        string name = "kw_" + tier.Id + "_paint_" + KwPaint.Names[colour];
        // The key takes tier and colour, so each pair is made only once.
        if (made.TryGetValue(name, out Material look)) return look;
        Material? hull = KwBiomeLooks.For(KwPart.Hull, tier);
        if (hull == null) return null;

        look = new Material(hull) { name = name };
        // The hull's picture is read through a readable copy where the shown one cannot be read.
        Painted(look, Readable(hull.mainTexture as Texture2D), KwPaint.Colours[colour]);
        Bare(look);
        made[name] = look;
        return look;
    }

    /// <summary>The shown texture if its texels can be read, else a readable copy loaded under its name.</summary>
    private static Texture2D? Readable(Texture2D? shown)
    {
        if (shown == null || shown.isReadable) return shown;
        // The copy is loaded readable under the shown texture's name, with its wrapping.
        return KwTextures.Load(shown.name + ".png", linear: false, shown.wrapModeU, shown.wrapModeV, true);
    }

    /// <summary>The paint's colour washed down the wood's own grain.</summary>
    private static void Painted(Material look, Texture2D? wood, Color paint)
    {
        if (wood == null || !wood.isReadable) { look.color = paint; return; }   // a tint still says what cannot be read back
        Color32[] texels = wood.GetPixels32();
        float middle = Middle(texels);
        for (int i = 0; i < texels.Length; i++) texels[i] = Over(texels[i], paint, middle);

        // Mipmapped and trilinear, with the wood's wrapping.
        Texture2D look_map = new Texture2D(wood.width, wood.height, TextureFormat.ARGB32, true, false) { name = look.name };
        look_map.SetPixels32(texels);
        look_map.Apply(true);
        look_map.filterMode = FilterMode.Trilinear;
        look_map.anisoLevel = 8;
        look_map.wrapModeU = wood.wrapModeU;
        look_map.wrapModeV = wood.wrapModeV;
        KwTextures.Settle(look_map);
        // Only a separately loaded readable copy is destroyed, never the hull's own picture.
        if (wood != look.mainTexture) UnityEngine.Object.Destroy(wood);
        look.mainTexture = look_map;
        look.color = Color.white;
    }

    /// <summary>The paint's colour scaled by the wood's own brightness against its mean, with a
    /// little of the wood mixed back in.</summary>
    private static Color32 Over(Color32 wood, Color paint, float middle)
    {
        Color texel = wood;
        // The grain is brightness over the mean, clamped to 0.25 to 1.6 and softened: a texel
        // twice the mean gives 1.6^0.8 ≈ 1.46.
        float grain = Mathf.Pow(Mathf.Clamp(Light(texel) / middle, 0.25f, 1.6f), 0.8f);
        Color colour = Color.Lerp(paint * grain, texel, WoodLeft);
        colour.a = texel.a;
        return colour;
    }

    private static float Light(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

    /// <summary>The wood's own mean brightness, never below 0.05.</summary>
    private static float Middle(Color32[] texels)
    {
        double sum = 0;
        foreach (Color32 texel in texels) sum += Light(texel);
        // The 0.05 floor keeps Over from dividing by near zero on very dark or empty wood.
        return Mathf.Max(0.05f, (float)(sum / Mathf.Max(1, texels.Length)));
    }

    /// <summary>A painted plank sheds the wood's metal and glow and takes the paint's gloss.</summary>
    private static void Bare(Material look)
    {
        if (look.HasProperty("_MetallicTex")) look.SetTexture("_MetallicTex", null);
        if (look.HasProperty("_Metallic")) look.SetFloat("_Metallic", 0f);
        if (look.HasProperty("_MetallicAlphaGloss")) look.SetFloat("_MetallicAlphaGloss", 0f);
        if (look.HasProperty("_EmissionMap")) look.SetTexture("_EmissionMap", null);
        if (look.HasProperty("_EmissionColor")) look.SetColor("_EmissionColor", Color.black);
        if (look.HasProperty("_Glossiness")) look.SetFloat("_Glossiness", Gloss);
    }
}
