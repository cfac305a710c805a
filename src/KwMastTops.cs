using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What a mast carries below its yard: a nest and/or a top, square or round,
/// and, above either, a staff with a pennant. Held as one value so adding a
/// device does not grow the mast's already long field lists.
/// </summary>
public readonly struct KwMastTops
{
    /// <summary>
    /// The lowest a device may sit on the mast.
    /// </summary>
    public const float MinAt = 1.5f;

    /// <summary>
    /// Height of a nest's rim above its floor.
    /// </summary>
    public const float NestRail = 1f;

    /// <summary>
    /// How high the rail round a square top's deck stands.
    /// </summary>
    public const float TopRail = 0.9f;

    /// <summary>
    /// Top is clamped into the range of TopShapes, so a saved or edited value of 7 becomes 2
    /// (round) and -1 becomes 0 (none); the heights are left as given until Fitted is called.
    /// </summary>
    public KwMastTops(bool nest, float nestAt, int top, float topAt, string pennant)
    {
        Nest = nest;
        NestAt = nestAt;
        Top = Mathf.Clamp(top, 0, TopShapes.Length - 1);
        TopAt = topAt;
        // A null pennant is stored as empty, so HasPennant never has to deal with null.
        Pennant = pennant ?? "";
    }

    /// <summary>
    /// What each top shape is called, indexed by its number: none at all, a
    /// square top and a round one.
    /// </summary>
    public static readonly string[] TopShapes = { "", "square", "round" };

    /// <summary>
    /// Has a nest: a round basket about the mast.
    /// </summary>
    public bool Nest { get; }

    /// <summary>
    /// Height of the nest's floor above the deck, when there is one.
    /// </summary>
    public float NestAt { get; }

    /// <summary>
    /// Which top shape there is, indexed into <see cref="TopShapes"/>: none
    /// (0), the square top with a railing, or the round top with a wall.
    /// </summary>
    public int Top { get; }

    /// <summary>
    /// Height of the top's deck above the deck, when there is one.
    /// </summary>
    public float TopAt { get; }

    /// <summary>
    /// The pennant's colour code, or nothing where there is no pennant.
    /// </summary>
    public string Pennant { get; }

    /// <summary>
    /// Has a pennant.
    /// </summary>
    public bool HasPennant => Pennant is { Length: > 0 };

    /// <summary>
    /// Has a top.
    /// </summary>
    public bool HasTop => Top > 0;

    /// <summary>
    /// Carries anything at all.
    /// </summary>
    public bool Any => Nest || HasTop;

    /// <summary>
    /// Each null argument keeps the current value, so a pennant cannot be cleared through this;
    /// passing "" does clear it. The result goes back through the constructor and is clamped again.
    /// </summary>
    public KwMastTops With(bool? nest = null, float? nestAt = null, int? top = null, float? topAt = null, string pennant = null)
        => new(nest ?? Nest, nestAt ?? NestAt, top ?? Top, topAt ?? TopAt, pennant ?? Pennant);

    /// <summary>
    /// Brought within the heights a mast of height <paramref name="mast"/> allows.
    /// </summary>
    public KwMastTops Fitted(float mast)
        => new(Nest, Mathf.Clamp(NestAt, MinAt, Mathf.Max(MinAt, mast - 0.15f)),
            Top, Mathf.Clamp(TopAt, MinAt, Mathf.Max(MinAt, mast - 0.6f)), Pennant);

    /// <summary>
    /// The deck and every level something is set at, lowest first.
    /// </summary>
    public List<float> Levels()
    {
        // The deck level 0 is always the first entry, so the list is never empty; a nest and a top
        // at the same height give two equal entries.
        var levels = new List<float> { 0f };
        if (HasTop) levels.Add(TopAt);
        if (Nest) levels.Add(NestAt);
        // The top and the nest can come in either order, so the list has to be sorted.
        levels.Sort();
        return levels;
    }

    /// <summary>
    /// The highest thing carried above the deck.
    /// </summary>
    public float Highest => Mathf.Max(Nest ? NestAt : 0f, HasTop ? TopAt : 0f);

    /// <summary>
    /// How high the pennant's staff reaches: above the masthead, and above the
    /// rim of any nest.
    /// </summary>
    public float StaffTop(float mast) => Mathf.Max(mast + 0.75f, Nest ? NestAt + NestRail + 0.75f : 0f);

    /// <summary>
    /// How far a nest's rim reaches from the mast, growing with the mast's height.
    /// </summary>
    public static float NestRadius(float mast) => Mathf.Clamp(0.8f + 0.03f * mast, 1f, 1.3f);

    /// <summary>
    /// How far a top reaches to either side of the mast.
    /// </summary>
    public static float TopHalf(float mast) => Mathf.Clamp(0.8f + 0.05f * mast, 1.1f, 1.7f);

    /// <summary>
    /// Which side of the mast a top reaches out to: -1 on a mast that carries
    /// square sails, +1 on one that carries none.
    /// </summary>
    public static float TopWay(KwMastSpec mast) => mast.Squares > 0 ? -1f : 1f;

    /// <summary>
    /// The mast's radius at height <paramref name="z"/>, tapering toward the top
    /// like the mast itself.
    /// </summary>
    public static float RadiusAt(float mast, float z)
        => KwSailLayout.RadiusOf(mast) * (1f - 0.28f * Mathf.Clamp01(z / Mathf.Max(mast, 0.1f)));

    /// <summary>
    /// The parts this is saved as, so a version that does not know one reads the
    /// rest unchanged.
    /// </summary>
    public List<string> Parts()
    {
        // Only the devices that are present are written, so a bare mast saves no parts; shape and
        // height travel together in one "top" part.
        var parts = new List<string>();
        if (Nest) parts.Add($"nest,{KwSailSpec.F(NestAt)}");
        if (HasTop) parts.Add($"top,{TopShapes[Top]},{KwSailSpec.F(TopAt)}");
        if (HasPennant) parts.Add($"pennant,{Pennant}");
        return parts;
    }

    /// <summary>
    /// Reads one saved part into <paramref name="tops"/>; true when heard.
    /// </summary>
    public static bool TryRead(string part, ref KwMastTops tops)
    {
        // Fields are split on commas, so a pennant code that contains a comma would not read back
        // as the same part.
        var f = (part ?? "").Split(',');
        if (f.Length == 2 && f[0] == "nest" && KwSailSpec.Num(f[1], out var nest))
            tops = tops.With(nest: true, nestAt: nest);
        else if (f.Length == 3 && f[0] == "top" && System.Array.IndexOf(TopShapes, f[1]) > 0 && KwSailSpec.Num(f[2], out var top))
            tops = tops.With(top: System.Array.IndexOf(TopShapes, f[1]), topAt: top);
        else if (f.Length == 2 && f[0] == "pennant" && f[1].Length > 0)
            tops = tops.With(pennant: f[1]);
        else return false;
        // The nest is set whenever its part reads; any part that does not match leaves tops as it
        // was and returns false.
        return true;
    }
}
