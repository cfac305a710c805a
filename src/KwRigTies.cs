namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Tying a side rope onto a drawn hull.  Taken in order from the hull's own edges:
    /// the base cabin's roof when the rope comes down over it, else the open deck near
    /// the rope, else anything still clear, else straight down.
    /// </summary>
    public static class KwRigTies
    {
        /// <summary>How far a rope must lean sideways per unit of drop to count as angled.</summary>
        public const float Sensible = 0.25f;

        /// <summary>The spacing between two ties on one face.</summary>
        public const float Spacing = 0.25f;

        /// <summary>How far along the deck the first searches reach.</summary>
        private const float DeckReach = 6f;

        /// <summary>How far along the deck is searched before a roof's own edges.</summary>
        private const float PastRoof = 1.5f;

        /// <summary>
        /// The fractions of the aim that Down tries, outermost first.
        /// </summary>
        private static readonly float[] Shares = { 1f, 0.75f, 0.5f, 0.25f };

        public static KwRigTie Side(
            KwRigShip ship,
            Vector3 from,
            Vector3 aim,
            KwTieKind kind,
            List<Vector3> taken = null)
        {
            (float along, float side) = ship.Place(from, aim);
            KwRigAsk ask = new KwRigAsk(ship, from, kind, taken);

            // With a base cabin edge on this side the rope ties on its roof, else on the deck.
            KwRigCabin roof = ship.Base;
            // Only edges of the base cabin on the rope's own side count; side is compared for
            // exact equality.
            KwRigEdge over = roof == null
                ? null
                : Nearest(ship, e => ReferenceEquals(e.Roof, roof) && e.Side == side, along);
            KwRigTie tie = over != null
                ? OnRoof(ask, along, side, over)
                : OnDeck(ask, along, side);
            // Down is used only when neither roof nor deck gives a tie.
            return tie ?? Down(ship, from, aim);
        }

        private static KwRigTie OnRoof(KwRigAsk ask, float along, float side, KwRigEdge edge)
        {
            KwRigTie natural = ask.At(edge);
            // The roof's own tie is taken as it stands only if it is angled, free and clear.
            if (KwRigTies.Angled(ask.From, natural.End) && ask.Free(natural) && ask.Clear(natural))
            {
                return natural;
            }

            KwRigCabin roof = edge.Roof;

            // First an angled tie on the open deck close by, then any edge of this roof,
            // else the roof edge as it came.
            return KwRigTies.Search(
                       ask,
                       along,
                       side,
                       e => e.Roof == null,
                       KwRigTies.PastRoof,
                       true)
                   ?? KwRigTies.Search(
                       ask,
                       along,
                       side,
                       e => ReferenceEquals(e.Roof, roof),
                       float.MaxValue,
                       false)
                   ?? natural;
        }

        private static KwRigTie OnDeck(KwRigAsk ask, float along, float side)
        {
            KwRigTie made =
                KwRigTies.Search(ask, along, side, e => e.Roof == null, KwRigTies.DeckReach, false)

                // then an angled roof edge within reach
                ?? KwRigTies.Search(
                    ask,
                    along,
                    side,
                    e => e.Roof != null,
                    KwRigTies.DeckReach,
                    true)

                // then the deck anywhere along this side
                ?? KwRigTies.Search(
                    ask,
                    along,
                    side,
                    e => e.Roof == null,
                    float.MaxValue,
                    false)

                // then any roof edge along this side
                ?? KwRigTies.Search(
                    ask,
                    along,
                    side,
                    e => e.Roof != null,
                    float.MaxValue,
                    false);

            // The nearest deck edge is looked up only when every search failed.
            KwRigEdge deck = made == null
                ? KwRigTies.Nearest(ask.Ship, e => e.Roof == null && e.Side == side, along)
                : null;

            // Nothing clear: the nearest deck edge on this side, as it comes.
            if (made == null)
            {
                if (deck == null)
                {
                    return null;
                }

                // This fallback tie is not checked for being free or clear.
                made = ask.At(deck);
            }

            return made;
        }

        /// <summary>
        /// The nearest edge along the hull, on this side and within reach, whose tie is
        /// free and clear (and angled, when asked).
        /// </summary>
        private static KwRigTie Search(
            KwRigAsk ask,
            float along,
            float side,
            System.Predicate<KwRigEdge> which,
            float reach,
            bool angled)
        {
            List<KwRigEdge> more = ask.Ship.Edges.FindAll(e =>
                e.Side == side && Mathf.Abs(e.Along - along) <= reach && which(e));
            // Candidates are tried nearest along the hull first.
            more.Sort((a, b) => Mathf.Abs(a.Along - along).CompareTo(Mathf.Abs(b.Along - along)));
            foreach (KwRigEdge edge in more)
            {
                KwRigTie tie = ask.At(edge);
                if ((!angled || KwRigTies.Angled(ask.From, tie.End)) && ask.Free(tie) && ask.Clear(tie))
                {
                    return tie;
                }
            }

            return null;
        }

        private static KwRigEdge Nearest(KwRigShip ship, System.Predicate<KwRigEdge> which, float along)
        {
            KwRigEdge pick = null;
            foreach (KwRigEdge edge in ship.Edges)
            {
                if (!which(edge))
                {
                    continue;
                }

                if (pick == null || Mathf.Abs(edge.Along - along) < Mathf.Abs(pick.Along - along))
                {
                    pick = edge;
                }
            }

            return pick;
        }

        /// <summary>Whether a rope from top to end leans sideways by at least a quarter of its drop.</summary>
        public static bool Angled(Vector3 top, Vector3 end)
        {
            Vector2 flat = new Vector2(top.x - end.x, top.y - end.y);
            // A drop of 2 needs at least 0.5 of sideways lean; when the end is above the top, the
            // right side is negative and the check always passes.
            return flat.magnitude >= KwRigTies.Sensible * (top.z - end.z);
        }

        /// <summary>
        /// A tie straight down: an eyebolt on the first surface found under shares of the
        /// aim whose rope runs clear, else one close by the mast's foot.
        /// </summary>
        public static KwRigTie Down(KwRigShip ship, Vector3 from, Vector3 aim)
        {
            // With no ship the Meadows tier is used, and every Top lookup gives no value.
            KwBiomeTier tier = ship?.Tier ?? KwBiomeTiers.Meadows;
            // Below 1cm of horizontal aim (1e-4 squared) the direction falls back to +x.
            Vector3 way = new Vector3(aim.x, aim.y, 0f).sqrMagnitude > 1e-4f
                ? new Vector3(aim.x, aim.y, 0f).normalized
                : Vector3.right;
            foreach (float share in KwRigTies.Shares)
            {
                Vector3 seat = new Vector3(aim.x * share, aim.y * share, 0f);
                // Only surfaces at least 30cm below the rope's top count.
                float? top = ship?.Top(seat, from.z - 0.3f);
                if (top.HasValue)
                {
                    KwRigTie eye = KwRigTie.Eyebolt(new Vector3(seat.x, seat.y, top.Value), way, tier);
                    if (KwRigClear.Clear(ship, from, eye.End))
                    {
                        return eye;
                    }
                }
            }

            // The last fallback is 10% of the aim at z 0, and it is not checked for clearance.
            return KwRigTie.Eyebolt(
                new Vector3(aim.x * 0.1f, aim.y * 0.1f, 0f),
                way,
                tier);
        }
    }
}
