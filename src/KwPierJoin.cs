using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a strip may start coming off a built dock: off either end along the centre line,
    /// or off either side beside it. Side starts snap to half-metre steps.
    /// </summary>
    public static class KwPierJoin
    {
        const float Step = 0.5f;  // the grid side starts snap to
        const float Inset = 0.75f; // how far a side start keeps from either end of the deck

        /// <summary>Where the point falls on a dock, or none if there is no dock to read.</summary>
        public static KwPierStart Of(KwPier pier, Vector3 point)
        {
            var deck = KwPierDeck.Of(pier);
            if (deck == null) return null;
            var rel = point - deck.Start;
            float along = Vector3.Dot(rel, deck.Forward);
            float across = Vector3.Dot(rel, deck.Right);
            var start = new KwPierStart { Joins = pier, OnDock = true };
            // The end is tested first, so on a deck shorter than 3 m it wins where both ends are
            // within 1.5 m.
            if (along > deck.Length - 1.5f && !deck.ContinuedAtEnd())
            { start.At = deck.End; start.Way = deck.Forward; start.Says = "continuing this dock"; }
            else if (along < 1.5f && !deck.ContinuedAtStart())
            { start.At = deck.Start; start.Way = -deck.Forward; start.Says = "continuing this dock from its start"; }
            else
                Side(start, deck, along, across >= 0f ? 1 : -1);
            return start;
        }

        // A start off the rail: rounded to whole steps and kept clear of either end of the deck.
        private static void Side(KwPierStart start, KwPierDeck deck, float along, float side)
        {
            // An along of 2.3 snaps to 2.5.
            float at = Mathf.Round(along / Step) * Step;
            // At 1.5 m or less there is no room between the two insets, so the start goes to the
            // middle.
            at = deck.Length > 1.5f ? Mathf.Clamp(at, Inset, deck.Length - Inset) : deck.Length * 0.5f;
            start.At = deck.At(side * deck.Width * 0.5f, at);
            start.Way = deck.Right * side;
            start.Says = "branching off this dock";
        }
    }
}
