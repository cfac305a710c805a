/*
 * Holds one ammunition pile's fixed data: the id yields its prefab and bundle names, a delegate
 * decides which items it takes, and its cost pairs become build requirements in KwPileHammer.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// One ammunition pile's definition, with its asset bundle name. Every pile is 4 wide and
// 2 high, 8 slots.
public sealed class KwPileDef
{
    public KwPileDef(string id, string label, string holds, Func<ItemDrop.ItemData, bool> accepts,
        params (string, int)[] cost)
    {
        Prefab = "BS_pile_" + id;
        Bundle = "bs_pile_" + id;
        Label = label;
        Holds = holds;
        Accepts = accepts;
        Cost = cost;
    }

    public string Prefab { get; }
    public string Bundle { get; }
    public string Label { get; }
    public string Holds { get; }
    public Func<ItemDrop.ItemData, bool> Accepts { get; }
    public (string item, int amount)[] Cost { get; }

    public int Width => 4;
    public int Height => 2;

    /// <summary>
    /// The slot count comes from Width times Height, so the text reads 8 slots unless those change.
    /// </summary>
    public string Description => string.Format("Holds only {0}, {1} slots. Built on land or on a launched ship's deck, where the captain's broadside reloads from it.",
        Holds, Width * Height);
}
