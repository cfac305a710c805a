using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Covers a plain sail's cloth with its look: its pattern, its emblem and its wear, painted once per
/// look and cached.
public static class KwSailLooks
{
    public const int Size = 256;

    private static readonly Dictionary<string, Material> made = new Dictionary<string, Material>();
    /// <summary>
    /// A look that failed to paint is not tried again until Clear.
    /// </summary>
    private static readonly HashSet<string> failed = new HashSet<string>();

    /// How opaque a sail's glass look is.
    private const float Opacity = .35f;

    /// <summary>
    /// No angle is passed, so the frame here is never a jib's.
    /// </summary>
    public static Material Of(KwSailSpec spec) => Of(spec.Cloth, spec.Pattern, KwSailFrame.Of(spec.Shape, spec.Width, spec.Height));

    /// What a sail wears once packed, the same material every time.
    public static Material Of(string cloth, KwSailPattern pattern, KwSailFrame frame)
    {
        Material plain = KwSailCloth.Of(cloth);
        // && binds first: the plain cloth is returned for an unworn plain pattern, a missing
        // cloth, or while sail pixels cannot be drawn.
        if (pattern.IsPlain && !KwSailWear.Worn(cloth) || plain == null || !KwSailPixels.Drawn) return plain;
        string key = Key(cloth, pattern, frame);
        // A cached material that Unity has destroyed reads as null and is painted again.
        if (made.TryGetValue(key, out Material saved) && saved != null) return saved;
        if (failed.Contains(key)) return plain;
        Material painted = Painted(plain, cloth, pattern, frame);
        if (painted == null) { failed.Add(key); return plain; }
        return made[key] = painted;
    }

    /// What decides a look: its cloth, its pattern, its emblem, and the sail's whole frame where the
    /// pattern is shaped, the sail is a jib or the cloth wears; otherwise only the sail's shape.
    private static string Key(string cloth, KwSailPattern pattern, KwSailFrame frame)
        => cloth + "|" + pattern + "|" + (pattern.Shaped || frame.Jib || KwSailWear.Worn(cloth) ? frame.Key : frame.Shape.ToString())
            + "|" + (pattern.HasEmblem ? KwSailEmblems.Stamp(pattern.Art) : "");

    private static Material Painted(Material plain, string cloth, KwSailPattern pattern, KwSailFrame frame)
    {
        try
        {
            Texture source = plain.mainTexture;
            if (source == null) return null;
            Color32[] pixels = Pixels(source, cloth, pattern, frame);
            // An sRGB colour texture with mipmaps.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true, false) { name = "broadside_sail_" + pattern };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = source.filterMode;
            texture.anisoLevel = source.anisoLevel;
            texture.SetPixels32(pixels);
            // Mipmaps are built and the pixels are released, so the texture can no longer be read
            // back.
            texture.Apply(true, true);
            // A copy of the plain material, so everything but its texture and name carries over.
            return new Material(plain) { name = plain.name + " (" + pattern + ")", mainTexture = texture };
        }
        catch (Exception e)
        {
            Log.Warn($"Broadside: the sail pattern {pattern} could not be painted ({e.Message}); the sail is plain.");
            return null;
        }
    }

    /// What a canvas paints on its cloth: the pattern over the plain cloth, and for a cloth that wears,
    /// its wear laid over that.
    private static Color32[] Pixels(Texture source, string cloth, KwSailPattern pattern, KwSailFrame frame)
    {
        // The cloth is read at Size by Size whatever its own size.
        var texels = KwSailPixels.Read(source, Size, Size);
        KwEmblemArt art = pattern.HasEmblem ? KwSailEmblems.Art(pattern.Art) : null;
        Color32[] look = pattern.IsPlain ? texels : KwSailPaint.Paint(texels, Size, pattern, frame, art);
        // Wear is laid over the look and is also given the unpainted texels.
        return KwSailWear.Worn(cloth) ? KwSailWear.Wear(look, texels, Size, frame) : look;
    }

    /// A see-through copy of a look, its texture drawn at Opacity in the transparent queue. Made once
    /// and cached, dropped with the rest on every KwSailLooks.Clear.
    private static readonly Dictionary<Material, Material> glass = new Dictionary<Material, Material>();

    public static Material Glass(Material look)
    {
        if (look == null) return null;
        if (glass.TryGetValue(look, out Material saved) && saved != null) return saved;
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        // Without a shader the look itself is returned uncached, so the search runs again next
        // time.
        if (shader == null) return look;
        // The glass copy shares the look's texture rather than copying it, so Clear destroys only
        // the glass material.
        return glass[look] = new Material(shader)
        {
            mainTexture = look.mainTexture,
            color = new Color(1f, 1f, 1f, Opacity),
            renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent,
        };
    }

    /// Forgets the painted sails, for a new world.
    public static void Clear()
    {
        foreach (Material material in made.Values) if (material != null)
        {
            // A painted texture belongs to its material alone and goes with it.
            UnityEngine.Object.Destroy(material.mainTexture);
            UnityEngine.Object.Destroy(material);
        }
        foreach (Material material in glass.Values) if (material != null) UnityEngine.Object.Destroy(material);
        // Emptying failed lets a new world retry looks that could not be painted.
        made.Clear(); failed.Clear(); glass.Clear(); KwSailEmblems.Clear();
    }
}
