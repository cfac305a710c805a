/*
 * Numbers the progression tiers, decides which are offered, and maps a tier to a crafting station
 * and its level.
 */
using UnityEngine;

namespace Broadside;

public static class KwTiers
{
    public const int Meadows = 1;
    public const int BlackForest = 2;
    public const int Swamp = 3;
    public const int Mountains = 4;
    public const int Plains = 5;
    public const int Mistlands = 6;
    public const int Ashlands = 7;
    public const int Offered = 3;

    /// <summary>
    /// Only tiers up to Swamp, tier 3, are offered.
    /// </summary>
    public static bool Shown(int tier) => tier <= Offered;

    /// <summary>
    /// The tier indexes the table directly after clamping to 1..7: tier 3 gives ("forge", 2), tier
    /// 7 gives ("blackforge", 2), and tier 0 reads tier 1.
    /// </summary>
    public static (string, int) Station(int tier) => Stations[Mathf.Clamp(tier, 1, 7)];

    private static readonly (string, int)[] Stations =
    {
        ("piece_workbench", 1), ("piece_workbench", 1),
        ("forge", 1), ("forge", 2), ("forge", 3), ("forge", 4),
        ("blackforge", 1), ("blackforge", 2),
    };
}
