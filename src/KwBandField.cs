using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Broadside;

/// <summary>
/// An ordered band in the planking tool's form: which strake it starts at, how many strakes it is
/// wide and its colour, for each band shown.
/// </summary>
public static class KwBandField
{
    /// <summary>The shown bands.</summary>
    [PublicAPI] public const int Bands = 2;
    private const int Most = 40;
    private const string Tool = "planking";

    /// <summary>The fields a new band offers, beyond what is saved.</summary>
    public static List<KwField> Fields(string tool, List<KwPlan> plans) =>
        tool == Tool ? Rows(Strakes(plans), last) : new List<KwField>();

    /// <summary>The fields above, for any count of strakes and any bands shown so far.</summary>
    public static List<KwField> Rows(int strakes, IReadOnlyList<(int At, int Wide, int Colour)> bands)
    {
        var fields = new List<KwField>();
        var of = $"of {strakes}";
        for (var i = 0; i < bands.Count; i++)
        {
            // At runs from 0 to Most, and 0 leaves the band off. The "of N" suffix shows the
            // hull's strake count.
            fields.Add(KwField.Number(Key(i, "at"), $"Band {i + 1} at strake", bands[i].At, 0, Most, 1, of));
            fields.Add(KwField.Number(Key(i, "wide"), $"Band {i + 1} strakes wide", bands[i].Wide, 1, 4, 1));
            fields.Add(KwField.Choice(Key(i, "colour"), $"Band {i + 1} colour", KwPaint.Labels,
                bands[i].Colour));
        }
        return fields;
    }

    /// <summary>The picked bands as the plank paint's settings.</summary>
    public static string Picked(KwFormValues values, string tool)
    {
        if (tool != Tool) return "";
        var bands = new List<KwBand>();
        // Runs over the remembered bands, so the count read equals Bands.
        for (var i = 0; i < last.Length; i++)
        {
            var at = Mathf.RoundToInt(values.Number(Key(i, "at")));
            var wide = Mathf.RoundToInt(values.Number(Key(i, "wide")));
            // Kept even for a band left off, so the next form reopens on exactly what was entered.
            last[i] = (at, wide, values.ChoiceIndex(Key(i, "colour")));
            // At is 1-based and the band's strakes are 0-based and inclusive. For example, at 3
            // and wide 2 covers strakes 2 to 3. A width below 1 counts as 1.
            if (at > 0) bands.Add(new KwBand(at - 1, at - 2 + Mathf.Max(1, wide), last[i].Colour));
        }
        return KwPaint.Write(bands);
    }

    /// <summary>One band's field key.</summary>
    public static string Key(int band, string what) => $"band{band}{what}";

    private static int Strakes(List<KwPlan> plans)
    {
        // Starts at 1, so no plans still gives one strake.
        var highest = 1;
        foreach (var plan in plans) highest = Mathf.Max(highest, Strakes(plan.Span));
        return highest;
    }

    /// <summary>How many strakes a span's hull is planked in.</summary>
    public static int Strakes(KwSpan span)
    {
        var def = span.Def(Tool);
        // With one station or none there is no girth to measure, so it counts as a single strake.
        return def.Stations.Count <= 1
            ? 1
            : new KwGirth(def.Stations, def.Level, false, false).Highest + 1;
    }

    /// <summary>The bands the tool last read, kept so the next group opens on them.</summary>
    private static readonly (int At, int Wide, int Colour)[] last =
        { (0, 1, 0), (0, 1, 1) };
}
