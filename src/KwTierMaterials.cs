using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Where each look's wood and iron come from: surfaces borrowed from the game's own pieces,
/// tinted for a few looks. A game missing the piece behind a look leaves that look at the
/// planks, and a warning in the log says which borrow missed.
/// </summary>
public static class KwTierMaterials
{
    /// <summary>The prefab and material name each borrowed look comes from.</summary>
    private static readonly Dictionary<KwLook, (string Prefab, string Material)> Sources
        = new Dictionary<KwLook, (string, string)>
        {
            [KwLook.Leather]   = ("LeatherScraps", "leatherscraps"),
            [KwLook.FineWood]  = ("piece_table", "Table_Mat"),
            [KwLook.Bronze]    = ("bar_bronze_stack", "bronze"),
            [KwLook.DarkWood]  = ("darkwood_beam", "DarkWood_mat"),
            [KwLook.Iron]      = ("iron_wall_2x2", "metalwall"),
            [KwLook.Bark]      = ("ElderBark", "wood_pile"),
            [KwLook.Silver]    = ("bar_silver_stack", "silverbar"),
            [KwLook.CarvedWood]= ("piece_throne01", "RavenThrone_Mat"),
            [KwLook.BlackMetal]= ("bar_blackmetal_stack", "blackmetal"),
            [KwLook.Linen]     = ("LinenThread", "thread"),
            [KwLook.Yggdrasil] = ("YggdrasilWood", "Shoot_Stack_mat"),
            [KwLook.Eitr]      = ("Eitr", "eitr"),
            [KwLook.Ashwood]   = ("ashwood_wall_2x2", "AshWood_mat"),
            [KwLook.Flametal]  = ("Piece_flametal_pillar", "flametalbeam_mat"),
            [KwLook.Coal]      = ("Coal", "coal"),
            // Resin has no source of its own: a dark amber tint on the fine wood stands in for it.
        };

    private static readonly Color ResinColour = new Color(0.42f, 0.24f, 0.08f);
    private static readonly Color EmberColour = new Color(0.32f, 0.12f, 0.05f);
    private static readonly Color EmberGlow = new Color(1.0f, 0.36f, 0.08f) * 0.7f;

    /// <summary>
    /// One material per look, filled only once the scene exists; Resin and Ember are built from
    /// other looks through this same cache.
    /// </summary>
    private static readonly Dictionary<KwLook, Material> found = new Dictionary<KwLook, Material>();

    /// <summary>
    /// Returns a material for any look and never null: a missed borrow gives the planks.
    /// </summary>
    public static Material Of(KwLook look)
    {
        // A look cached as the planks stays the planks until restart, even if its prefab turns up
        // later.
        if (found.TryGetValue(look, out Material cached)) { return cached; }
        Material material = Make(look);
        // Cached only once the scene is up: before that, every borrow falls back to the planks.
        if (ZNetScene.instance != null) { found[look] = material; }
        return material;
    }

    private static Material Make(KwLook look)
    {
        switch (look)
        {
            case KwLook.Planks: return KwPrefabs.Planks;
            // Resin is a new copy of the fine wood, so the tint does not reach the game's own
            // table.
            case KwLook.Resin: return Tinted(Of(KwLook.FineWood), "kw_resin", ResinColour);
            case KwLook.Ember: return Ember();
            // A look with no entry in Sources throws here, since the dictionary indexer finds no
            // key.
            default: return Borrowed(look) ?? KwPrefabs.Planks;
        }
    }

    /// <summary>
    /// Null when the scene is not up or the prefab lacks the named material; the caller falls back.
    /// </summary>
    private static Material Borrowed(KwLook look)
    {
        (string prefab, string wanted) = Sources[look];
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        Material material = source != null ? Named(source, wanted) : null;
        // No warning before the scene is up, since every borrow misses then and the miss is not
        // cached.
        if (material == null && ZNetScene.instance != null)
        {
            Log.Warn($"Broadside materials: the game's {prefab} has no {wanted}; its parts wear the plank wood.");
        }
        return material;
    }

    /// <summary>The first renderer in the source holding a material by that name. Skipped: an
    /// effect's renderer, whose material is a separate thing drawn with a different shader.</summary>
    private static Material Named(GameObject source, string name)
    {
        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            // Effect renderers can carry a same-named material with another shader, so they are
            // passed over.
            if (renderer is ParticleSystemRenderer) { continue; }
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.name == name) { return material; }
            }
        }
        return null;
    }

    private static Material Tinted(Material source, string name, Color colour)
        => source == null ? null : new Material(source) { name = name, color = colour };

    /// <summary>The eitr, dimmed and glowing through the shader's own emission switch.</summary>
    private static Material Ember()
    {
        Material eitr = Of(KwLook.Eitr);
        // Without a borrowed eitr that can glow, the ember is whatever the eitr look fell back to.
        if (eitr == null || eitr == KwPrefabs.Planks || !eitr.HasProperty(Emission)) { return eitr; }
        // A copy, so turning on emission leaves the borrowed eitr and the game's own pieces unlit.
        Material ember = new Material(eitr) { name = "kw_ember", color = EmberColour };
        // The standard shader skips the emission colour unless this keyword is on.
        ember.EnableKeyword("_EMISSION");
        ember.SetColor(Emission, EmberGlow);
        return ember;
    }

    /// <summary>The shader property that carries the emission colour.</summary>
    private const string Emission = "_EmissionColor";
}
