using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What the anchor line can catch on around the windlass, read from the
    /// saved blueprint pieces and placed in the windlass's own axes.
    /// </summary>
    public sealed class KwAnchorShip
    {
        readonly List<KwAnchorSolid> solids = new List<KwAnchorSolid>();
        /// <summary>
        /// The windlass's own fixtures. Blocker checks them only when asked, but Near always
        /// returns them.
        /// </summary>
        readonly List<KwAnchorSolid> own = KwAnchorFixtures.Own();
        readonly static int SpanHash = "kw_span".GetStableHashCode();

        public List<KwAnchorHull> Hulls { get; } = new List<KwAnchorHull>();
        public List<KwAnchorRail> Rails { get; } = new List<KwAnchorRail>();
        public List<KwAnchorDeck> Decks { get; } = new List<KwAnchorDeck>();
        public List<KwAnchorCabin> Cabins { get; } = new List<KwAnchorCabin>();
        public List<KwAnchorRoofRail> RoofRails { get; } = new List<KwAnchorRoofRail>();
        public List<Vector3> Ribs { get; } = new List<Vector3>();

        public KwAnchorShip(List<KwBpPiece> pieces, KwBpPiece windlass)
        {
            // The blueprint the pieces belong to, for the fixtures that look
            // at their neighbours.
            var ship = new KwBlueprint("");
            ship.Pieces.AddRange(pieces);
            // Hatches are gathered before any piece is taken, so each deck sees all of them
            // whatever the order.
            var hatches = Hatches(pieces);

            foreach (var piece in pieces)
            {
                if (piece == windlass) continue;

                Take(piece, KwAnchorPose.Of(windlass, piece), ship, hatches);
            }

            // A cabin holds the windlass when a point just above its base lies inside it.
            foreach (var cabin in Cabins)
                cabin.Holds = cabin.Inside(new Vector3(0f, 0f, 0.45f), 0f) == true;

            // Outside any cabin, the windlass may stand on a cabin's roof.
            Roof = Housed ? null : Cabins.Find(c => c.OnRoof(Vector3.zero));

            if (Roof != null) Roof.Carries = true;
            // Fixtures were added during Take, so they come first. Blocker names the first solid
            // that catches, in this order.
            solids.AddRange(Hulls);
            solids.AddRange(Rails);
            solids.AddRange(Decks);
            solids.AddRange(Cabins);
            solids.AddRange(RoofRails);
        }

        /// <summary>The cabin roof the windlass stands on, if it stands on one.</summary>
        public KwAnchorCabin Roof { get; }

        /// <summary>Whether a cabin encloses the windlass.</summary>
        public bool Housed => Cabins.Exists(c => c.Holds);

        /// <summary>What the point catches on; <paramref name="withOwn"/> also
        /// checks the windlass's own fixtures.</summary>
        public string Blocker(Vector3 p, float r, bool outboard, bool withOwn = false)
        {
            var what = Blocker(p, r, outboard, solids);

            if (what != null) return what;

            // The ship's solids win. The windlass's own fixtures are checked only when no ship
            // solid catches.
            return withOwn ? Blocker(p, r, outboard, own) : null;
        }

        public static string Blocker(Vector3 p, float r, bool outboard,
            List<KwAnchorSolid> among)
        {
            foreach (var solid in among)
            {
                if (solid.Blocks(p, r, outboard)) return solid.What;
            }

            return null;
        }

        /// <summary>What is near enough to a flight between two points to matter.</summary>
        public List<KwAnchorSolid> Near(Vector3 a, Vector3 b, float reach)
        {
            var found = new List<KwAnchorSolid>();

            foreach (var list in new[] { solids, own })
            {
                foreach (var solid in list)
                {
                    // A solid that never called Round keeps Radius at float.MaxValue, so it is
                    // always near.
                    if (KwAnchorRod.Near(solid.Middle, a, b) < solid.Radius + reach)
                        found.Add(solid);
                }
            }

            return found;
        }

        /// <summary>The roof or deck top at (<paramref name="x"/>, <paramref name="y"/>)
        /// nearest to <paramref name="near"/>, no further from it than
        /// <paramref name="within"/>.</summary>
        public float? DeckTop(float x, float y, float near, float within)
        {
            // The roof is considered first. Nearer replaces only on a strictly closer top, so the
            // roof wins a tie.
            float? best = Nearer(null, Roof?.RoofTop(x, y), near, within);

            foreach (var deck in Decks)
                best = Nearer(best, deck.Top(x, y), near, within);

            return best;
        }

        static float? Nearer(float? best, float? top, float near, float within)
        {
            if (top == null || Mathf.Abs(top.Value - near) > within) return best;

            return best == null
                || Mathf.Abs(top.Value - near) < Mathf.Abs(best.Value - near)
                    ? top
                    : best;
        }

        void Take(KwBpPiece piece, KwAnchorPose pose, KwBlueprint ship,
            List<(Vector3, Vector3[])> hatches)
        {
            // Missing text becomes empty, and the parsers then decide.
            string saved = KwBpData.Text(piece.Data, SpanHash) ?? "";

            if (KwHouses.IsPart(piece.Prefab))
            {
                if (KwCabinSpec.TryParse(saved, out var cabin))
                    Cabins.Add(new KwAnchorCabin(pose, cabin));

                // Cabin parts never become fixtures, even when their data does not parse.
                return;
            }

            // A rail whose data parses as a roof rail becomes a roof rail. Otherwise it falls
            // through to Part as a generator rail.
            if (piece.Prefab == "KW_gen_rail" && KwRoofRail.TryParse(saved, out var rail))
            {
                RoofRails.Add(new KwAnchorRoofRail(pose, rail));
            }
            else if (piece.Prefab == "KW_gen_rib")
            {
                Ribs.Add(pose.Out(Vector3.zero));
            }
            else if (Part(piece, pose, saved, hatches))
            {
                return;
            }

            // Roof rails, ribs and anything Part rejects are also added as fixtures.
            KwAnchorFixtures.Add(solids, piece, pose, ship);
        }

        /// <summary>
        /// Hull planking, decks and rails built by the generator, by their saved
        /// spans. False for anything else.
        /// </summary>
        bool Part(KwBpPiece piece, KwAnchorPose pose, string saved, List<(Vector3, Vector3[])> hatches)
        {
            string part = piece.Prefab.StartsWith("KW_gen_", StringComparison.Ordinal)
                ? piece.Prefab.Substring("KW_gen_".Length)
                : "";

            if ((part != "planking" && part != "deck" && part != "rail")
                || !KwSpan.TryParse(saved, out var span))
            {
                return false;
            }

            if (part == "planking")
            {
                Hulls.Add(new KwAnchorHull(piece, pose, span));
            }
            else if (part == "rail")
            {
                Rails.Add(new KwAnchorRail(pose, span, KwShieldRecord.Read(KwBpData.Text(piece.Data, KwShieldRecord.Hash)).Keys));
            }
            else
            {
                var def = span.Def(part);
                // Deck holes are measured in the deck piece's own frame, about its position, the
                // same frame as the hatch data.
                var back = KwAnchorPose.Back(piece.Rotation);

                Decks.Add(new KwAnchorDeck(pose, def, KwDeckHoles.Of(
                    p => back * (p - piece.Position), def, hatches)));
            }

            return true;
        }

        /// <summary>Every hatch in the plan, as its position and the four corners
        /// of its opening.</summary>
        static List<(Vector3 at, Vector3[] corners)> Hatches(List<KwBpPiece> pieces)
        {
            var found = new List<(Vector3, Vector3[])>();

            foreach (var piece in pieces)
            {
                var opening = KwHatch.Opening(piece.Prefab);
                if (opening == null) continue;

                float hw = opening.Value.x / 2f;
                float hh = opening.Value.y / 2f;
                var corners = new Vector3[4];

                // The corners go round the opening: (−,−), (+,−), (+,+), (−,+). The opening's full
                // size is halved for each.
                for (int i = 0; i < 4; i++)
                {
                    // Hatch corners stay in blueprint axes, not the windlass's axes.
                    corners[i] = piece.Position + piece.Rotation * KwMesh.ToUnity(new Vector3(
                        i == 1 || i == 2 ? hw : -hw,
                        i >= 2 ? hh : -hh,
                        0f));
                }

                found.Add((piece.Position, corners));
            }

            return found;
        }
    }
}
