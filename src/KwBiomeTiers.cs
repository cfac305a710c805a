using System.Collections.Generic;
using System.Linq;

namespace Broadside;

/// <summary>
/// One biome's tier of materials on a Biome Chart: the main and extra material for hull
/// planking, keel and deck boarding.
/// </summary>
public sealed class KwBiomeTier
{
    /// <summary>
    /// The three pairs are stored in hull, keel, deck order, which Materials indexes by the part's
    /// value.
    /// </summary>
    public KwBiomeTier(string id, string name, (string hull, string extra) hull, (string keel, string extra) keel, (string deck, string extra) deck)
    {
        Id = id; Name = name;
        materials = new[] { hull, keel, deck };
    }

    public string Id { get; }
    public string Name { get; }

    /// <summary>
    /// Relies on KwPart's values being 0 for hull, 1 for keel and 2 for deck.
    /// </summary>
    public (string main, string extra) Materials(KwPart part) => materials[(int)part];

    private readonly (string main, string extra)[] materials;
}

public static class KwBiomeTiers
{
    /// <summary>Stored on a tool's piece and its ghost; absent, the meadow one.</summary>
    public const string Key = "kw_tier";
    /// <summary>The key's stable hash, as a placed part's blueprint data carries it.</summary>
    public static readonly int Hash = Key.GetStableHashCode();

    /// <summary>Every tier, from the meadows up.</summary>
    public static readonly IReadOnlyList<KwBiomeTier> All = new[]
    {
        new KwBiomeTier("meadows", "Meadows",
            ("Wood", "Resin"), ("Wood", "Stone"), ("Wood", "LeatherScraps")),
        new KwBiomeTier("blackforest", "Black Forest",
            ("FineWood", "BronzeNails"), ("RoundLog", "Bronze"), ("FineWood", "Resin")),
        new KwBiomeTier("swamp", "Swamp",
            ("ElderBark", "IronNails"), ("Iron", "Chain"), ("ElderBark", "FineWood")),
        new KwBiomeTier("mountains", "Mountains",
            ("Silver", "WolfPelt"), ("Silver", "Obsidian"), ("ElderBark", "WolfPelt")),
        new KwBiomeTier("plains", "Plains",
            ("BlackMetal", "Tar"), ("BlackMetal", "LinenThread"), ("Flax", "LinenThread")),
        new KwBiomeTier("mistlands", "Mistlands",
            ("YggdrasilWood", "Carapace"), ("BlackMarble", "Eitr"), ("YggdrasilWood", "Sap")),
        new KwBiomeTier("ashlands", "Ashlands",
            ("Blackwood", "FlametalNew"), ("FlametalNew", "MoltenCore"), ("Blackwood", "CharredBone")),
    };
    /// <summary>What the chart reader pages through: the first two tiers.</summary>
    public static readonly IReadOnlyList<KwBiomeTier> Offered = new[] { All[0], All[1] };

    public static KwBiomeTier Meadows => All[0];

    /// <summary>
    /// Only the first two tiers are offered, though every tier in All has looks made.
    /// </summary>
    public static bool Offers(KwBiomeTier tier) => Offered.Contains(tier);

    /// <summary>
    /// An unknown, empty or null id gives the meadow tier.
    /// </summary>
    public static KwBiomeTier Of(string? id) => All.FirstOrDefault(t => t.Id == id) ?? Meadows;
    /// <summary>
    /// A ZDO without the key reads as an empty string and so as meadows.
    /// </summary>
    public static KwBiomeTier Of(ZDO? zdo) => Of(zdo?.GetString(Key, ""));
    public static KwBiomeTier Of(List<KwBpValue>? data) => Of(KwBpData.Text(data, Hash));

    /// <summary>The tool's part, which is what the chart changes the look of.</summary>
    public static KwPart? PartOf(string tool) => tool switch
    {
        "planking" => KwPart.Hull,
        "deck" => KwPart.Deck,
        "keel" or "rib" => KwPart.Keel,
        _ => null,
    };
}
