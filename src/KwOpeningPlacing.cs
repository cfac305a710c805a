using System;

namespace Broadside;

/// <summary>The outcome of finding an opening its place along its line: the plan that carries it out and how it was
/// found there, so one met again is only ever asked again when its place is moved.</summary>
public sealed class KwOpeningPlacing
{
    public KwOpeningPlacing(KwOpeningType type, KwOpeningAsk ask, KwOpeningLine line) { Type = type; Ask = ask; Line = line; }

    public KwOpeningType Type { get; }
    public KwOpeningAsk Ask { get; }
    public KwOpeningLine Line { get; }
    public float U { get; set; }
    /// <summary>How far the opening's own sill sits above the part's standing, where that much is known.</summary>
    public float Sill { get; set; }
    /// <summary>The spacing in force when the spot was met, so it stays with that spot when the width changes.</summary>
    public float Spacing { get; set; }
    /// <summary>Whether the player is keeping this opening's spacing.</summary>
    public bool Sited { get; set; }

    /// <summary>Whether the plan cuts at least one opening.</summary>
    public bool Fits => Plan.Made > 0;

    /// <summary>The first site and opening the plan shows, or none.</summary>
    public (KwOpeningSite Site, KwOpening Opening)? Cut
    {
        get
        {
            // The first part with anything shown; parts showing nothing are passed over.
            var part = Plan.Parts.Find(p => p.Shown.Count > 0);
            return part == null ? null : ((KwOpeningSite Site, KwOpening Opening)?)part.Shown[0];
        }
    }

    /// <summary>The words the player typed beside the opening's name.</summary>
    public string Words { get; set; } = "";

    /// <summary>What the opening meets along its line: where it sits, and what each of its parts stands for where it is.</summary>
    public KwOpeningPlan Plan { get; set; } = new();
}
