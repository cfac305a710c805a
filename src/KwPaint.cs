using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Painted hull bands. A band is a run of consecutive planks and a colour; the bands ride on
/// the plank piece's text as <c>paint=1-4:red,5-8:black</c>, joined on after a <c>|</c> and
/// stripped off again before the text is used.
/// </summary>
public readonly struct KwBand
{
    public KwBand(int from, int to, int colour)
    {
        // The ends are ordered and From is never below zero.
        From = Mathf.Max(0, Mathf.Min(from, to));
        // To is the larger end before clamping, so a negative from with a larger to still keeps
        // To.
        To = Mathf.Max(from, to);
        Colour = colour;
    }

    /// <summary>The band's first and last plank, counted from the stem, zero first.</summary>
    public int From { get; }
    public int To { get; }
    public int Colour { get; }
}

public static class KwPaint
{
    /// <summary>
    /// Names, Labels and Colours share one index, so they must stay in the same order and length.
    /// </summary>
    public static readonly string[] Names = { "red", "blue", "black", "white", "yellow", "green" };
    public static readonly string[] Labels = { "Red", "Blue", "Black", "White", "Yellow", "Green" };
    /// <summary>The colour each name paints.</summary>
    public static readonly Color[] Colours =
    {
        new Color(0.50f, 0.15f, 0.11f), new Color(0.17f, 0.26f, 0.38f), new Color(0.10f, 0.09f, 0.08f),
        new Color(0.80f, 0.76f, 0.66f), new Color(0.76f, 0.58f, 0.22f), new Color(0.23f, 0.35f, 0.20f),
    };

    /// <summary>At most this many bands on one piece.</summary>
    public const int MaxBands = 2;
    /// <summary>A band spans at most this many planks.</summary>
    public const int MaxWide = 4;

    private const string Tag = "paint=";

    public static string Strip(string text, out string paint)
    {
        paint = "";
        // The last paint tag is used, so text holding an earlier "|paint=" keeps it.
        int at = (text ?? "").LastIndexOf("|" + Tag, StringComparison.Ordinal);
        if (at < 0) return text ?? "";
        // The paint keeps its "paint=" tag and drops the "|".
        paint = text.Substring(at + 1);
        return text.Substring(0, at);
    }

    public static string Join(string text, string paint) => string.IsNullOrEmpty(paint) ? text : text + "|" + paint;

    public static string Write(IEnumerable<KwBand> bands)
    {
        List<string> parts = new List<string>();
        foreach (KwBand band in bands)
            if (parts.Count < MaxBands && band.Colour >= 0 && band.Colour < Names.Length)
                parts.Add($"{band.From + 1}-{Mathf.Min(band.To, band.From + MaxWide - 1) + 1}:{Names[band.Colour]}");
        return parts.Count == 0 ? "" : Tag + string.Join(",", parts);
    }

    public static List<KwBand> Read(string paint)
    {
        List<KwBand> bands = new List<KwBand> { };
        if (string.IsNullOrEmpty(paint) || !paint.StartsWith(Tag, StringComparison.Ordinal)) return bands;
        foreach (string part in paint.Substring(Tag.Length).Split(','))
            if (bands.Count < MaxBands && Band(part, out KwBand band)) bands.Add(band);
        return bands;
    }

    private static bool Band(string text, out KwBand band)
    {
        band = default;
        string[] span = text.Split(':');
        string[] ends = span[0].Split('-');
        int colour = span.Length == 2 ? Array.IndexOf(Names, span[1]) : -1;
        if (colour < 0 || ends.Length != 2 || !Whole(ends[0], out int from) || !Whole(ends[1], out int to) || from < 1 || to < from) return false;
        // Read back zero-based and cut to MaxWide planks, so "1-9" becomes planks 0 to 3.
        band = new KwBand(from - 1, Mathf.Min(to, from + MaxWide - 1) - 1, colour);
        return true;
    }

    /// <summary>Plank numbers are read as plain integers, whatever the culture.</summary>
    private static bool Whole(string text, out int value) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
