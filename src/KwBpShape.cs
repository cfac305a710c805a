using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Hull shape as percentages, the way the builder's scale dials read: 0 is unchanged,
/// 50 one and a half times, -25 three-quarters.</summary>
public readonly struct KwBpShape
{
    public const float LongerLeast = -50f, LongerMost = 200f;
    public const float WiderLeast = -50f, WiderMost = 100f;
    /// <summary>
    /// Scale counts from 100, unlike the other dials, which count from 0.
    /// </summary>
    public const float ScaleLeast = 25f, ScaleMost = 300f;

    /// <summary>Percentages as the builder dial counts them: Same is every dial at rest.</summary>
    public static readonly KwBpShape Same = new KwBpShape(0f, 0f, 100f);

    public KwBpShape(float longer, float wider, float scale)
    {
        Longer = longer; Wider = wider; Scale = scale;
    }

    public float Longer { get; }
    public float Wider { get; }
    public float Scale { get; }

    public bool Lengthens => Mathf.Abs(Longer) >= 0.05f;
    public bool Widens => Mathf.Abs(Wider) >= 0.05f;
    /// <summary>
    /// Scale is compared with WiderMost only because both are 100; a change to WiderMost would
    /// change this test.
    /// </summary>
    public bool Scales => Mathf.Abs(Scale - WiderMost) >= 0.05f;
    /// <summary>
    /// Changes below 0.05 percent count as no change.
    /// </summary>
    public bool IsSame => !Lengthens && !Widens && !Scales;

    /// <summary>The card's wording of the shape: untouched dials stay unsaid.</summary>
    public string Label
    {
        get
        {
            var parts = new List<string>();
            if (Lengthens) { parts.Add(P(Mathf.Abs(Longer)) + "% " + (Longer > 0f ? "longer" : "shorter")); }
            if (Widens) { parts.Add(P(Mathf.Abs(Wider)) + "% " + (Wider > 0f ? "wider" : "narrower")); }
            if (Scales) { parts.Add("at " + P(Scale) + "%"); }
            return string.Join(", ", parts);
        }
    }

    /// <summary>Why the shape cannot be made: null when every dial is within its range.</summary>
    public string Refused()
    {
        if (Longer < LongerLeast || Longer > LongerMost)
        {
            return "Longer goes from " + P(LongerLeast) + " to " + P(LongerMost) + "%";
        }
        if (Wider < WiderLeast || Wider > WiderMost) { return "Wider goes from " + P(WiderLeast) + " to " + P(WiderMost) + "%"; }
        if (Scale < ScaleLeast || Scale > ScaleMost)
        {
            return "Scale goes from " + P(ScaleLeast) + " to " + P(ScaleMost) + "%";
        }
        return null;
    }

    private static string P(float value) => value.ToString("0.#",
        System.Globalization.CultureInfo.InvariantCulture);
}
