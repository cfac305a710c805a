using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The materials Biome Charts give the ship: hull planking, keel timber and deck boarding in
/// the look of each biome, each a copy of the plank material made once.
/// <para>
/// A look's pictures (main, normals or relief, metal mask and glow) are loaded the first time
/// it is worn, not at build, and only once the ship's bodies are drawn.
/// </para>
/// </summary>
public static class KwBiomeLooks
{
    /// <summary>
    /// Builds one copy of the plank material per tier and part, named by Name; a null plank
    /// material leaves no looks at all, so every For then returns null.
    /// </summary>
    public static void Make(Material? planks)
    {
        // Both sets are cleared together so a rebuilt look is dressed again the first time it is
        // worn.
        made.Clear();
        dressed.Clear();
        if (planks == null) return;

        foreach (KwBiomeTier tier in KwBiomeTiers.All)
            foreach (KwPart part in new[] { KwPart.Hull, KwPart.Keel, KwPart.Deck })
            {
                string name = Name(part, tier);
                // White colour and unit scale and offset so the copy shows its own picture
                // unscaled and untinted, whatever the plank material carried.
                made[name] = new Material(planks) { name = name,
                    color = Color.white, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
            }
        Log.Info($"Broadside: {made.Count} biome looks, each dressed when first worn.");
    }

    /// <summary>
    /// A tier with no made look falls back to the meadow look of the same part.
    /// </summary>
    public static Material? For(KwPart part, KwBiomeTier tier) => Look(Name(part, tier), part) ?? Look(Name(part, KwBiomeTiers.Meadows), part);

    // Dressed the one time it is worn, if the ship's bodies are drawn.
    private static Material? Look(string name, KwPart part)
    {
        if (!made.TryGetValue(name, out Material? look)) return null;
        // The name is marked dressed even when the bodies are not drawn, so a look first worn
        // before then is never dressed later.
        if (dressed.Add(name) && KwShipBody.Drawn) Dress(look, Wrap(part));
        return look;
    }

    /// <summary>The look a tool's finished part wears on the bodies.</summary>
    public static Material? Of(string tool, List<KwBpValue>? data)
    {
        KwPart? part = KwBiomeTiers.PartOf(tool);
        return part == null ? null : For(part.Value, KwBiomeTiers.Of(data));
    }

    /// <summary>The wood a permanent prefab wears: planking, keel or deck. Null for the rest.</summary>
    public static Material? Prefab(KwDef def)
    {
        KwPart? part = PrefabPart(def.Name);
        return part == null ? null : For(part.Value, KwBiomeTiers.Meadows);
    }

    /// <summary>
    /// Exact names win first; any keel, rib or cap prefix counts as keel, and ordinal matching
    /// keeps the test culture-free.
    /// </summary>
    private static KwPart? PrefabPart(string name) =>
        name == "KW_gen_planking" ? KwPart.Hull
        : name == "KW_gen_deck" ? KwPart.Deck
        : new[] { "KW_cap_", "KW_gen_keel", "KW_gen_rib", "KW_tool_keel", "KW_tool_rib" }.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal)) ? KwPart.Keel
        : null;

    /// <summary>
    /// For example the meadow hull gives kw_meadows_hull, the key the Finish table and embedded
    /// picture names use.
    /// </summary>
    private static string Name(KwPart part, KwBiomeTier tier) => "kw_" + tier.Id + "_" + part.ToString().ToLowerInvariant();

    /// <summary>
    /// Decks repeat both ways; hull and keel clamp v so their rows never wrap into the next row.
    /// </summary>
    private static (TextureWrapMode, TextureWrapMode) Wrap(KwPart part) => part == KwPart.Deck
        ? (TextureWrapMode.Repeat, TextureWrapMode.Repeat)
        : (TextureWrapMode.Repeat, TextureWrapMode.Clamp);

    /// <summary>
    /// One look's pictures, onto it: decoded and settled on the <b>main thread</b> (see
    /// <see cref="KwTextures"/>). A look's smoothness, metal gloss and glow strength come from
    /// its entry in <see cref="Finish"/>, else the defaults below.
    /// </summary>
    private static void Dress(Material look, (TextureWrapMode u, TextureWrapMode v) wrap)
    {
        string label = look.name;
        Texture2D? shown = KwTextures.Load(label + ".png", linear: false, wrap.u, wrap.v);
        // Without the main picture nothing else is set, so the look keeps the plank wood copied
        // into it.
        if (shown == null) { Log.Warn("Broadside: " + label + ".png is not embedded; that look wears the plank wood."); return; }

        (float smoothness, float metal, float edge) finish = Finish.TryGetValue(label, out var tuned)
            ? tuned : (smoothness: 0.18f, metal: 0.63f, edge: 1f);
        look.mainTexture = shown;
        // A ready normal map is preferred; otherwise normals are built from the height picture.
        Set(look, "_BumpMap", KwTextures.Load(label + "_n.png", linear: true, wrap.u, wrap.v) ?? KwRelief.Normals(label + "_h.png", wrap.u, wrap.v));
        Metal(look, KwTextures.Load(label + "_m.png", linear: true, wrap.u, wrap.v), finish.metal);
        Glow(look, KwTextures.Load(label + "_e.png", linear: false, wrap.u, wrap.v), finish.edge);
        Number(look, "_Glossiness", finish.smoothness);
    }

    /// <summary>With a mask the look comes up as metal; without one it has none.</summary>
    private static void Metal(Material look, Texture2D? mask, float smoothness)
    {
        Set(look, "_MetallicTex", mask);
        // Metal is all or nothing: full with a mask, none without.
        Number(look, "_Metallic", mask != null ? 1f : 0f);
        // The finish's smoothness goes to the mask's gloss only when there is a mask.
        Number(look, "_MetallicAlphaGloss", mask != null ? smoothness : 0f);
    }

    /// <summary>A glow map lights the look at the given strength; without one it stays dark.</summary>
    private static void Glow(Material look, Texture2D? map, float strength)
    {
        Set(look, "_EmissionMap", map);
        // With no glow map the emission colour is forced to black so no glow is left over.
        if (look.HasProperty("_EmissionColor")) look.SetColor("_EmissionColor", map != null ? Color.white * strength : Color.black);
    }

    // A no-op for a property this shader lacks.
    private static void Set(Material look, string property, Texture2D? texture)
    { if (look.HasProperty(property)) look.SetTexture(property, texture); }

    private static void Number(Material look, string property, float value)
    { if (look.HasProperty(property)) look.SetFloat(property, value); }

    private static readonly Dictionary<string, Material> made = new();

    /// <summary>Which made looks are dressed — each set once, the first time worn.</summary>
    private static readonly HashSet<string> dressed = new();

    /// <summary>Each look's hand-tuned finish (smoothness, metal, edge).</summary>
    private static readonly Dictionary<string, (float smoothness, float metal, float edge)> Finish = new()
    {
        ["kw_meadows_hull"] = (0.22f, 0.63f, 1f), ["kw_blackforest_deck"] = (0.34f, 0.63f, 1f),
        ["kw_mountains_hull"] = (0.18f, 0.65f, 1f), ["kw_mountains_keel"] = (0.18f, 0.65f, 1f),
        ["kw_plains_hull"] = (0.42f, 0.6f, 1f), ["kw_plains_keel"] = (0.18f, 0.6f, 1f),
        ["kw_mistlands_hull"] = (0.30f, 0.63f, 1f), ["kw_mistlands_deck"] = (0.30f, 0.63f, 1f), ["kw_mistlands_keel"] = (0.20f, 0.63f, 1.6f),
        ["kw_ashlands_hull"] = (0.18f, 0.74f, 0.9f), ["kw_ashlands_keel"] = (0.20f, 0.74f, 2.0f),
    };
}
