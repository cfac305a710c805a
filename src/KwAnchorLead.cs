using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The run of the cable from the windlass on deck to the spot on the side, and
/// where the anchor hangs.
///
/// When none is found, it stays stowed and says why.
/// </summary>
public sealed class KwAnchorLead
{
    const int Sags = 8;

    public bool Found => Spot != null;
    /// <summary>Found with no reason: the lead is clear, not forced.</summary>
    public bool Clear => Found && Why.Length == 0;
    public string Why { get; }
    public KwAnchorSpot Spot { get; }

    /// <summary>The turn on deck, when the run has one.</summary>
    public Vector3? DeckLead => Deck.Count > 2 ? Deck[1] : null;

    /// <summary>How far from the side the hawse stands.</summary>
    public float Reach { get; }

    /// <summary>The run over the deck, from the windlass to the inner end of the spot.</summary>
    public List<Vector3> Deck { get; } = [];

    public Vector3 Hawse { get; }

    /// <summary>The ring, the stock and the up direction the anchor hangs by.</summary>
    public Vector3 Ring { get; }
    public Vector3 Stock { get; }
    public Vector3 Up { get; }

    /// <summary>Where the brace under a long arm meets the ship.</summary>
    public Vector3? Knee { get; set; }

    KwAnchorLead(string why) => Why = why;

    /// <summary>A found lead; the hawse is set out from the spot by the reach.</summary>
    public KwAnchorLead(KwAnchorSpot spot, List<Vector3> deck,
        float reach, Vector3 ring, Vector3 stock, Vector3 up, string why)
    {
        Spot = spot;
        Deck = deck;
        Reach = reach;
        Ring = ring;
        Stock = stock;
        Up = up;
        // An empty reason marks a clear lead; a forced one carries why it is forced.
        Why = why;
        Hawse = spot.Outer + spot.Outward * reach;
    }

    public static KwAnchorLead Stowed(string why) => new(why);

    /// <summary>
    /// The whole run: the deck legs with their sag, the spot, the hawse when there is an
    /// arm, and the ring when asked for.
    /// </summary>
    public List<Vector3> Cable(bool toRing)
    {
        var lead = new List<Vector3>();
        for (int i = 0; i + 1 < Deck.Count; i++)
            for (int k = 0; k < Sags; k++)
                lead.Add(KwAnchorRoute.Sagged(Deck[i], Deck[i + 1], (float)k / Sags));
        lead.Add(Deck[^1]);
        lead.Add(Spot.Outer);
        if (Reach > 0f) lead.Add(Hawse);
        // Ends 9 cm up the anchor's shank from the ring, not at the ring itself.
        if (toRing) lead.Add(Ring + Up * 0.09f);
        return lead;
    }

    /// <summary>
    /// Spot is read only when found; a stowed lead has no spot.
    /// </summary>
    public override string ToString() => Found
        ? $"{(Spot.Pipe ? "hawse pipe" : Spot.Railed ? "chock on the railing" : "chock on the sheer")} " +
          $"at {F(Spot.At)}, cable {KwAnchorRoute.Length(Deck):0.00} m" +
          $"{(DeckLead.HasValue ? " by a deck lead" : "")}, arm {Reach:0.00} m, ring {F(Ring)}"
        : "stowed: " + Why;

    static string F(Vector3 v) =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
}
