using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>What a house costs by area: its roof in deck materials, its walls in hull
/// materials, and a piece of wood for each post.</summary>
public static class KwHouseCost
{
    /// <summary>The building materials for one house on this tier; empty where there is no
    /// cabin to read.</summary>
    public static List<(string item, int amount)> Of(string tool, string saved, KwBiomeTier tier)
    {
        var cost = new List<(string item, int amount)>();
        // Houses are priced from the cabin spec; any other tool, or a spec that does not parse,
        // costs nothing.
        if (!KwHouses.Owns(tool) || !KwCabinSpec.TryParse(saved, out var span)) return cost;
        Add(cost, KwBiomeCost.For(KwPart.Deck, tier, KwCabinRoof.Area(span)));
        Add(cost, KwBiomeCost.For(KwPart.Hull, tier, KwCabinShape.WallArea(span)));
        var posts = KwCabinPosts.Count(span);
        // Added through KwBpCost.Add, so wood the other lists already hold is merged with it the
        // same way.
        if (posts > 0) KwBpCost.Add(cost, "Wood", posts);
        return cost;
    }

    private static void Add(List<(string, int)> cost, List<(string item, int amount)> more)
    {
        foreach (var (item, amount) in more) KwBpCost.Add(cost, item, amount);
    }
}
