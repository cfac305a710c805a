using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The parts that are whole buildings instead of hull pieces stood on a keel.</summary>
public static class KwHouses
{
    public const string Cabin = "cabin";
    public const string Castle = "castle";

    public static bool Owns(string tool) => tool is Cabin or Castle;

    public static bool IsPart(string prefab) => prefab is "KW_gen_cabin" or "KW_gen_castle";

    /// <summary>The finished parts' layers, kept apart so the hull, the deck and the woodwork
    /// each wear their own material. Null where there is no valid cabin span to read.</summary>
    public static KwHouseLayers Layers(string tool, string saved, KwBiomeTier tier, bool one = false)
    {
        if (!Owns(tool) || !KwCabinSpec.TryParse(saved, out var span)) return null;
        return KwCabinShape.Layers(span, tier, one);
    }

    /// <summary>The finished part as one mesh with every layer drawn into it: the shape the work
    /// preview stands on.</summary>
    public static Mesh Whole(string tool, string saved, KwBiomeTier tier) =>
        Layers(tool, saved, tier, one: true)?.Whole("KW_gen_" + tool);

    /// <summary>The finished meshes, each with the material its layer wears; empty where there
    /// is no cabin to read.</summary>
    public static List<(Material material, Mesh mesh)> Looks(string tool, string saved, KwBiomeTier tier)
    {
        var layers = Layers(tool, saved, tier);
        return layers?.Looks(tier) ?? new List<(Material, Mesh)>();
    }

    /// <param name="part">the prefab instance, its mesh child stands in for a plank in the seats.</param>
    public static bool Build(Transform part, string tool, ZDO zdo)
    {
        if (!Owns(tool)) return false;
        var tier = KwBiomeTiers.Of(zdo);
        // An unreadable span still builds, as a mark, so the part never shows an empty mesh.
        var layers = Layers(tool, zdo.GetString("kw_span", ""), tier) ?? Unread();
        var child = part.Find("model");
        // Still true so Broadside builds nothing else for a house without a model child.
        if (child == null) return true;
        var (mesh, mats) = layers.Layered(tier, "KW_gen_" + tool);
        // The solid mesh is made here and handed over; KwHouseMeshes destroys it on the next
        // rebuild.
        Meshes(child).Wear(mesh, mats, layers.Hard.ToMesh("KW_gen_" + tool + "_solid"));
        KwShipBody.Step("Broadside openings", () =>
        {
            KwOpeningPart.Fit(part.gameObject, tool, zdo.GetString("kw_span", ""), tier);
        });
        return true;
    }

    /// <summary>The mark of a house whose shape can not be read, drawn in the woodwork.</summary>
    private static KwHouseLayers Unread()
    {
        var layers = new KwHouseLayers();
        // Drawn with solid left on, so the collider gets the mark as well.
        layers.Draw(layers.Wood, KwCabinTool.Mark);   // and on the collider, so a drag hit reads the right tool
        return layers;
    }

    /// <summary>The component that holds the finished house's own meshes, added when a built
    /// house first wears its look.</summary>
    private static KwHouseMeshes Meshes(Transform model)
    {
        var wear = model.GetComponent<KwHouseMeshes>();
        // Added once and reused, so the previous meshes are released on each rebuild.
        return wear != null ? wear : model.gameObject.AddComponent<KwHouseMeshes>();
    }
}
