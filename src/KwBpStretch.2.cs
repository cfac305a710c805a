using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
    // Making a saved ship's hull longer or shorter. A blueprint is a list of coordinates, so what
    // it takes is a new list, with the straight middle of the hull spread over the new length.
    //   Apply  the whole list of pieces moving       <- this file
    //   Find   the straight middle that is stretched <- KwBpStretchZone
    internal static class KwBpStretch {
        // A straight middle shorter than this is no middle to stretch.
        private const float Least = 0.5f;
        // The straight middle may not end up shorter than this share of what it was.
        private const float ShortestShare = 0.25f;

        // From this much longer the extra length is ribs, so that a large stretch reads as a
        // longer hull rather than as a gap in the middle of it.
        private const float FillFrom = 1.5f;

        // Ribs closer together than this after shortening are thinned out.
        private const float Closest = 0.5f;

        // Stretches the hull's straight middle by share of the hull's length and moves every piece
        // with it: along moves the length, across and up do not.
        public static KwBlueprint Apply(KwBlueprint blueprint, float share, out string error) {
            KwBpHull hull = KwBpHull.Measure(blueprint);
            // Along works in metres: share is a share of the hull's length, so 0.2 on a 20 m hull
            // asks for 4 m more straight middle.
            KwBpAlong? map = Along(blueprint, hull, share * hull.Length, out error);
            if (map == null) { return null; }

            KwBlueprint stretched = new KwBlueprint(blueprint.Name);
            foreach (KwBpPiece piece in blueprint.Pieces) {
                // One piece that cannot take the new length fails the whole stretch; nothing
                // partial is returned.
                KwBpPiece moved = Move(piece, map.Value, out error);
                if (moved == null) { return null; }
                stretched.Pieces.Add(moved);
            }
            // Fill runs before Thin, and at most one of them does anything: Fill needs a factor of
            // at least 1.5, Thin a factor below 1.
            Fill(stretched, map.Value);
            Thin(stretched, map.Value);
            // Kept in order along the hull.
            stretched.Pieces.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
            return stretched;
        }

        // How positions along the hull map after the stretch, or why the hull cannot take it.
        private static KwBpAlong? Along(KwBlueprint blueprint, KwBpHull hull, float added, out string error) {
            (float From, float To)? zone = KwBpStretchZone.Find(blueprint, hull);
            // No zone counts as a free length of zero, so it falls to the "no straight middle"
            // error before zone.Value is read.
            float free = zone.HasValue ? zone.Value.To - zone.Value.From : 0f;
            // The most that may be taken off: of an 8 m middle, 6 m, leaving 2 m.
            float most = free * (1f - ShortestShare);
            error = free < Least
                ? "it has no straight middle to stretch: the hull is all stem and stern"
                : free + added < free * ShortestShare
                    ? $"its straight middle is {KwBpPartText.Num(free)} m long, so it can be at most {KwBpPartText.Num(most)} m"
                      + $" ({(most / hull.Length * 100f):0}%) shorter"
                    : null;
            // Factor is the new middle over the old: 8 m stretched by 4 m gives 12 / 8 = 1.5.
            return error == null ? new KwBpAlong(zone.Value.From, zone.Value.To, (free + added) / free) : (KwBpAlong?)null;
        }

        // One piece, moved with the hull. A piece that runs along the hull and changes length
        // with the stretch is lengthened too; when it cannot be, error says why.
        private static KwBpPiece Move(KwBpPiece piece, KwBpAlong along, out string error) {
            error = null;
            // Only z is mapped; x and y are carried over as they are.
            Vector3 from = piece.Position, to = new Vector3(from.x, from.y, along.Map(from.z));
            if (!KwBpStretchZone.Extent(piece, out float length, out float way)) {
                return KwBpPartText.Moved(piece, to);
            }
            // The far end is mapped too and the new length read between the two mapped ends, so a
            // piece straddling From or To only stretches by the part inside the zone.
            float stretched = Mathf.Abs(along.Map(from.z + way * length) - to.z);
            // Within a millimetre the piece keeps its saved text and is only moved.
            if (Mathf.Abs(stretched - length) < 0.001f) {
                return KwBpPartText.Moved(piece, to);
            }
            string saying = KwBpPartText.Lengthened(
                KwBpPartText.Tool(piece), KwShipParts.Saved(piece), stretched, out error);
            // A null saying means the part text could not be lengthened, and error already holds
            // why.
            return saying == null ? null : KwBpPartText.Moved(piece, to, saying);
        }

        // More ribs, when a great deal has been added: spread evenly between each pair of
        // matching ribs already there.
        private static void Fill(KwBlueprint ship, KwBpAlong along) {
            if (along.Factor < FillFrom) { return; }
            List<KwBpPiece> ribs = ship.Pieces.FindAll(p => KwBpPartText.Tool(p) == "rib" && along.Within(p.Position.z));
            ribs.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
            // Ribs added per gap follow the factor: 1.5 and 2.4 both round to 2, so one rib
            // between each pair; 3 gives two.
            int between = Mathf.RoundToInt(along.Factor) - 1;
            for (int i = 0; i + 1 < ribs.Count; i++) {
                KwBpPiece a = ribs[i];
                // Ribs go up to the next rib along the hull with the same saved text and the same
                // x, so ribs from different sides or shapes are never mixed.
                int next = ribs.FindIndex(i + 1, r => KwShipParts.Saved(r) == KwShipParts.Saved(a) && Mathf.Abs(r.Position.x - a.Position.x) <= 0.01f);
                if (next < 0) { continue; }
                KwBpPiece b = ribs[next];
                for (int s = 1; s <= between; s++) {
                    // The new ribs are copies of the forward rib, placed at even steps from a to
                    // b.
                    ship.Pieces.Add(KwBpPartText.Moved(a, Vector3.Lerp(a.Position, b.Position, s / (between + 1f))));
                }
            }
        }

        // The hull shortened: ribs pushed closer together than Closest are dropped, except those
        // at an end of a piece that runs along the hull.
        private static void Thin(KwBlueprint ship, KwBpAlong along) {
            if (along.Factor >= 1f) { return; }
            List<float> cuts = new List<float>();
            foreach (KwBpPiece piece in ship.Pieces) {
                if (KwBpStretchZone.Extent(piece, out float length, out float way)) {
                    // Both ends of every piece running along the hull are kept as cuts, so a rib
                    // carrying a plank end is never dropped, however close.
                    cuts.Add(piece.Position.z);
                    cuts.Add(piece.Position.z + way * length);
                }
            }
            // From the front back, each rib is kept when it is far enough from the last one kept,
            // or level with it in another row.
            List<KwBpPiece> ribs = ship.Pieces.FindAll(p => KwBpPartText.Tool(p) == "rib" && along.Within(p.Position.z));
            ribs.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
            // Starts far below any z, so the first rib is always kept.
            float last = float.MinValue;
            foreach (KwBpPiece rib in ribs) {
                float z = rib.Position.z;
                if (z - last >= Closest || Mathf.Abs(z - last) < 0.01f || cuts.Exists(cut => Mathf.Abs(cut - z) < 0.01f)) {
                    last = z;
                } else {
                    // Removing from ship.Pieces is fine here, since the loop goes over the
                    // separate ribs list.
                    ship.Pieces.Remove(rib);
                }
            }
        }
    }

    // The stretch along the hull: pieces move along it by this and stay where they are across
    // it and up it.
    internal readonly struct KwBpAlong {
        public KwBpAlong(float from, float to, float factor) { From = from; To = to; Factor = factor; }

        public float From { get; }
        public float To { get; }
        public float Factor { get; }

        // Where a piece at z ends up: everything forward of From stays, everything aft of To moves
        // aft by the stretch, and the straight part between is spread over the longer length.
        public float Map(float z) => z <= From ? z : z >= To ? z + (To - From) * (Factor - 1f) : From + (z - From) * Factor;

        /// <summary>
        /// The upper bound is the stretched end, Map(To), so the test is for positions already
        /// moved; both ends get a centimetre of slack.
        /// </summary>
        public bool Within(float z) => z >= From - 0.01f && z <= Map(To) + 0.01f;
    }

    // Which stretch of a blueprint may be lengthened, read from the pieces themselves.
    internal static class KwBpStretchZone {
        // Two things placed this close together still overlap.
        private const float Touch = 0.005f;

        // Which way a piece runs along the hull, and the length it runs for. Only a piece pointing
        // along the hull counts; its facing along the axis is kept as way.
        public static bool Extent(KwBpPiece piece, out float length, out float way) {
            length = 0f;
            way = (piece.Rotation * Vector3.forward).z;
            // Anything more than about 25 degrees off the hull's axis does not run along it.
            if (Mathf.Abs(way) < 0.9f) { return false; }
            way = Mathf.Sign(way);
            string tool = KwBpPartText.Tool(piece);
            string saved = KwShipParts.Saved(piece);
            if (KwBpPartText.IsSpan(tool) && KwSpan.TryParse(saved, out KwSpan span)) { length = span.Length; }
            else if (tool == "keel" && KwKeelSpec.TryParse(saved, out KwKeelSpec straight)) { length = straight.Length; }
            else { length = KwBpHouseText.CabinLength(tool, saved); }
            // A piece whose length cannot be read, or reads zero, does not count as running along
            // the hull.
            return length > 0f;
        }

        // The straight part of the hull through the middle, as two coordinates along its axis.
        //   open     a flat keel, a straight span, and the middle of a span with keels at both ends.
        //   closed   everything else with its full extent: a cabin, a rising keel, a shaped span,
        //            and the ends of a span with keels at both ends.
        // A free run is scored by how long it is and, for runs of the same length, by how central.
        public static (float From, float To)? Find(KwBlueprint blueprint, KwBpHull hull) {
            List<(float, float)> open = new List<(float, float)>();
            List<(float, float)> closed = new List<(float, float)>();
            foreach (KwBpPiece piece in blueprint.Pieces) { Sort(piece, open, closed); }
            List<float> cuts = Cuts(open, closed);
            (float, float)? best = null;
            int start = -1;
            for (int i = 0; i + 1 < cuts.Count; i++) {
                // Each gap between cuts is tested at its midpoint, so the coverage test never
                // lands on an interval end.
                bool free = Free((cuts[i] + cuts[i + 1]) / 2f, open, closed);
                if (free && start < 0) { start = i; }
                bool end = i + 2 == cuts.Count;
                // A run of free gaps goes on until a closed gap or the last gap ends it; a run
                // still open at the last gap ends at the last cut.
                if ((start < 0 || free) && !end) { continue; }
                // The origin's z is the centre free runs are scored against for centrality.
                if (start >= 0) { best = Better(best, (cuts[start], free ? cuts[i + 1] : cuts[i]), hull.Origin.z); start = -1; }
            }
            return best;
        }

        private static void Sort(KwBpPiece piece, List<(float, float)> open, List<(float, float)> closed) {
            if (!Extent(piece, out float length, out float way)) { return; }
            float z = piece.Position.z;
            (float, float) along(float a, float b) => (Mathf.Min(z + way * a, z + way * b), Mathf.Max(z + way * a, z + way * b));
            string spec = KwShipParts.Saved(piece);
            string tool = KwBpPartText.Tool(piece);
            if (KwHouses.Owns(tool)) { closed.Add(along(0f, length)); return; }
            if (tool == "keel") {
                // A keel rising no more than Touch reads as flat; a keel whose text cannot be read
                // is closed.
                bool joined = KwKeelSpec.TryParse(spec, out KwKeelSpec keel) && keel.Rise <= Touch;
                (joined ? open : closed).Add(along(0f, length));
                return;
            }
            // A failed parse leaves span at its default, and that falls to the first branch below.
            KwSpan.TryParse(spec, out KwSpan span);
            // A span without keels read at both ends is open along its length only when straight.
            if (!span.TwoEnded || !KwSpanKeels.TryRead(span.End, out KwSpanKeel head, out KwSpanKeel tail)) {
                (Straight(span) ? open : closed).Add(along(0f, length));
                return;
            }
            Ends(head.Length, length - tail.Length, length, along, open, closed);
        }

        // A span with keels at both ends: the ends are closed, and only the middle between them
        // may be lengthened.
        private static void Ends(float middle, float to, float length, System.Func<float, float, (float, float)> along, List<(float, float)> open, List<(float, float)> closed) {
            closed.Add(along(0f, middle));
            closed.Add(along(to, length));
            // When the two end keels meet or overlap there is no open middle, only closed ends.
            if (to > middle) { open.Add(along(middle, to)); }
        }

        // A span is straight when it is not two-ended and its ending is none of the shaped kinds.
        private static bool Straight(KwSpan span) {
            if (span.TwoEnded || !KwSpan.Ending(span.End, out string kind, out _, out _, out _, out _)) { return false; }
            // Kinds "q", "o" and "transom" are closed; an ending that cannot be read is closed
            // too.
            return kind != "q" && kind != "o" && kind != "transom";
        }

        // Every end of an interval, in order, those closer than Touch merged.
        private static List<float> Cuts(List<(float, float)> open, List<(float, float)> closed) {
            List<float> all = new List<float>();
            foreach ((float a, float b) in open) { all.Add(a); all.Add(b); }
            foreach ((float a, float b) in closed) { all.Add(a); all.Add(b); }
            all.Sort();
            List<float> cuts = new List<float>();
            // Sorted first, so each cut is compared only with the last kept: 1.000, 1.003 and
            // 1.009 give cuts 1.000 and 1.009.
            foreach (float z in all) { if (cuts.Count == 0 || z - cuts[cuts.Count - 1] > Touch) { cuts.Add(z); } }
            return cuts;
        }

        // Free where no closed interval covers z and an open one does.
        private static bool Free(float z, List<(float, float)> open, List<(float, float)> closed) {
            // Closed intervals are shrunk by Touch at each end, so one that only touches an open
            // run does not close it.
            foreach ((float a, float b) in closed) { if (z > a + Touch && z < b - Touch) { return false; } }
            return open.Exists(s => z > s.Item1 && z < s.Item2);
        }

        private static (float From, float To) Better((float, float)? best, (float, float) found, float middle) {
            float distance((float a, float b) stretch) => Mathf.Abs((stretch.a + stretch.b) / 2f - middle);
            if (!best.HasValue) { return found; }
            float dRange = best.Value.Item2 - best.Value.Item1;
            float fRange = found.Item2 - found.Item1;
            // Runs within a centimetre of each other's length count as equal, and the more central
            // one wins.
            if (Mathf.Abs(fRange - dRange) > 0.01f) { return fRange > dRange ? found : best.Value; }
            return distance(found) < distance(best.Value) ? found : best.Value;
        }
    }
}
