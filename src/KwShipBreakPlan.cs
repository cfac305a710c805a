using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// How a broken-up ship's materials are packed. The cost is split into
/// stacks, and the stacks are put into crates. The crates are set out in
/// rows along the deck.
/// </summary>
public static class KwShipBreakPlan
{
    // Distance between crates, across and along the deck.
    public const float Spacing = 1.4f;

    // The cost split into stacks no larger than each item's stack size. Items
    // whose stack size is not positive are left out.
    public static List<(string, int)> Stacks(IEnumerable<(string, int)> cost, Func<string, int> stackSize)
    {
        var stacks = new List<(string, int)>();

        foreach (var (name, amount) in cost)
        {
            var size = stackSize(name);

            if (size <= 0)
            {
                continue;
            }

            // E.g. 120 at a stack size of 50 gives 50, 50 and 20; an amount of zero or less gives
            // no stacks.
            for (var left = amount; left > 0; left -= size)
            {
                stacks.Add((name, Math.Min(left, size)));
            }
        }

        return stacks;
    }

    // Crates needed for the stacks at the given slots per crate.
    public static int Crates(int stacks, int slots)
    {
        if (stacks <= 0)
        {
            return 0;
        }

        var perCrate = Math.Max(slots, 1);
        // Rounds up: 7 stacks at 3 slots need 3 crates; slots below 1 count as 1.
        return (stacks + perCrate - 1) / perCrate;
    }

    // Where the crates stand: x across the deck, y along it between aft and
    // fore. They stand in rows of even size, each row centred on the keel.
    public static List<Vector2> Places(int count, float aft, float fore)
    {
        var places = new List<Vector2>();

        if (count <= 0)
        {
            return places;
        }

        // Length has a floor of half a metre, so a reversed or zero span still spreads the rows.
        var length = Mathf.Max(fore - aft, 0.5f);
        var rows = Mathf.Clamp(Mathf.FloorToInt(length / Spacing), 1, count);
        var perRow = (count + rows - 1) / rows;
        // Rows are recounted so none is empty: 5 crates in 4 rows take 2 per row, so 3 rows.
        rows = (count + perRow - 1) / perRow;

        for (var i = 0; i < count; i++)
        {
            var row = i / perRow;
            var inRow = Math.Min(perRow, count - row * perRow);
            // Each row is centred, so a short last row still sits on the keel, e.g. 1 crate at 0.
            var across = (i % perRow - (inRow - 1) / 2f) * Spacing;

            places.Add(new Vector2(across, aft + length * (row + 0.5f) / rows));
        }

        return places;
    }
}
