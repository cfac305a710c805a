using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What a part costs in the tier the player picks for it: the tier's wood and metal, in amounts that grow
/// with the part's size. The size is recomputed from the saved spec rather than read back off the finished
/// object's mesh, because the price is paid before there is a mesh.
/// </summary>
public static class KwBiomeCost {
    /// <summary>The tool name of the rail.</summary>
    public const string Rail = "rail";

    /// <summary>The area of one standard board, the unit sizes are counted in.</summary>
    const float StandardArea = 0.105f;

    public static List<(string Item, int Amount)> Of(string tool, string saved, KwBiomeTier tier) {
        if (KwHouses.Owns(tool)) return KwHouseCost.Of(tool, saved, tier);
        // A rail is priced in the hull's materials.
        KwPart? part = tool == Rail ? KwPart.Hull : KwBiomeTiers.PartOf(tool);
        float size = part.HasValue ? Size(tool, saved) : 0f;
        // A NaN size also fails this test, so it yields no cost at all.
        if (!(size > 0f)) return new List<(string, int)>();
        return For(part.Value, tier, size);
    }

    public static List<(string Item, int Amount)> For(KwPart part, KwBiomeTier tier, float size) {
        float stanchion, balk;
        switch (part) {
            case KwPart.Keel:
                stanchion = 0.5f;
                balk = 1f;
                break;
            default:
                stanchion = 0.25f;
                balk = 0.5f;
                break;
        }
        (string wood, string metal) = tier.Materials(part);
        // For example, a hull part of size 10 costs 5 wood and 3 metal, since 2.5 is rounded up.
        return new List<(string, int)> { (wood, Amount(size * balk)), (metal, Amount(size * stanchion)) };
    }

    /// <summary>A keel's size: its length with the post, times both sides of its body's half-width and
    /// depth, in standard boards.</summary>
    public static float KeelSize(float length, float post, KwKeelBody body) {
        return (length + post) * 2f * body.Half * body.Depth / StandardArea;
    }

    /// <summary>A share rounded up to a whole item, and never less than one.</summary>
    static int Amount(float share) => Mathf.Max(1, Mathf.CeilToInt(share - .001f));

    /// <summary>The part's size, read off the saved spec; 0 when the spec cannot be read.</summary>
    static float Size(string tool, string saved) {
        if (tool == "keel") {
            return KwKeelSpec.TryParse(saved, out KwKeelSpec spec)
                ? KeelSize(spec.Length, spec.Post ? spec.PostAbove : 0f, spec.Body)
                : 0f;
        }
        // The rib is counted at half its length.
        if (tool == "rib") return KwRibs.TryRead(saved, out string ribText, out KwFrame ribFrame) ? RibLength(KwJoints.Section(ribText, ribFrame)) / 2f : 0f;
        if (tool == Rail) {
            if (KwRoofRail.TryParse(saved, out KwRoofRail roofRail)) return roofRail.Length;
            return KwSpan.TryParse(saved, out KwSpan railSpan)
                ? Along(railSpan.Stations()) * KwRailText.Share(railSpan.Rail) : 0f;
        }
        if (!KwSpan.TryParse(saved, out KwSpan span)) return 0f;
        KwDef def = span.Def(tool);
        return tool == "deck" ? DeckArea(def) : SkinArea(def.Stations);
    }

    /// <summary>The distance from the first station to the last; 0 when there are fewer than two.</summary>
    static float Along(List<Station> stations) => stations.Count <= 1 ? 0f : stations[stations.Count - 1].X - stations[0].X;

    /// <summary>Girth against distance between each pair of stations.</summary>
    static float SkinArea(List<Station> stations) {
        float girth = 0f;
        for (int s = 0; s + 1 < stations.Count; s++)
            girth += (Girth(stations[s].Half) + Girth(stations[s + 1].Half)) * (stations[s + 1].X - stations[s].X);
        return girth;
    }

    /// <summary>The deck's area, read off the same edge the deck's own mesh is made from.</summary>
    static float DeckArea(KwDef def) {
        List<Vector2> edge = KwShapes.DeckEdge(def.Stations, KwMesh.DeckHeight(def), KwShapes.InsideWidth);
        float area = 0f;
        for (int index = 0; index + 1 < edge.Count; index++)
            area += (edge[index].y + edge[index + 1].y) * (edge[index + 1].x - edge[index].x);
        return area;
    }

    /// <summary>A rib's length: both halves of its girth plus the flat part underneath it and its drops.</summary>
    static float RibLength(Vector2[] half) => 2f * Girth(half) + 2f * (half[0].x + 0.06f);

    static float Girth(Vector2[] half) {
        float girth = 0f;
        for (int index = 0; index + 1 < half.Length; index++) girth += Vector2.Distance(half[index], half[index + 1]);
        return girth;
    }
}
