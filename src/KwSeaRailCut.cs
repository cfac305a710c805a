using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The railing tool's cut: a roof railing loses the edge the aim is over, a
    /// hull railing drawn on two sides loses the picked side, and any other
    /// railing (or one left with nothing) goes whole.
    public static class KwSeaRailCut
    {
        /// The edit for one picked railing, or null when the pick's plank is out
        /// of range.
        public static KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick)
        {
            if (pick.Index < 0 || pick.Index >= ship.Blueprint.Pieces.Count) return null;
            var (replaced, note) = Cut(ship.Blueprint.Pieces[pick.Index],
                pick.Part / 1000, pick.Point);
            var part = replaced == null
                ? KwSeaPart.Remove(pick.Index)
                : KwSeaPart.Change(pick.Index, replaced);
            return new KwSeaEdit("rail", ship.Revision, note,
                new List<KwSeaPart> { part });
        }

        /// What the piece becomes and the note for it: null when it goes whole,
        /// else the piece with the aimed roof edge or hull run taken off.
        public static (KwBpPiece Replaced, string Done) Cut(KwBpPiece piece,
            int run, Vector3 point)
        {
            var text = KwSeaPiece.Text(piece);
            if (KwRoofRail.TryParse(text, out var roof))
            {
                var edge = Edge(roof, piece, point);
                var on = roof.On.Replace(edge.ToString(), "");
                // A cut that leaves no edges, or an aim that found no railed edge, removes the
                // whole railing.
                return on.Length == 0 || edge == '?'
                    ? ((KwBpPiece, string))(null, "Roof railing removed")
                    : (KwSeaPiece.With(piece, roof.With(roof.Spacing, on).ToString(), null),
                        "Roof railing's edge removed");
            }
            // Text that reads as neither a roof railing nor a hull railing is removed whole.
            if (!KwSpan.TryParse(text, out var span)) return (null, "Railing removed");
            var sides = KwRailing.Drawn(KwRailText.Sides(span.Rail));
            // Only a two-sided railing with run 0 or 1 loses one side. Anything else goes whole.
            if (sides.Count < 2 || run < 0 || run > 1)
                return (null, "Railing removed");
            // The side kept is the one opposite the picked run.
            var letter = KwSeaRailSite.Letter(sides[1 - run]);
            return (KwSeaPiece.With(piece,
                KwRailText.With(text, KwRailText.Spacing(span.Rail), letter), null),
                "Railing removed on that side");
        }

        /// The railed roof edge nearest the point ('?' none).
        private static char Edge(KwRoofRail roof, KwBpPiece piece, Vector3 point)
        {
            var local = KwMesh.ToKit(KwSeaApply.Back(piece.Rotation)
                * (point - piece.Position));
            var at = new Vector2(local.x, local.y);
            var side = '?';
            // When a roof has no railed edges the result stays '?'.
            float least = float.MaxValue;
            foreach (var edge in roof.Railed)
            {
                var d = (edge.Nearest(at) - at).sqrMagnitude;
                if (d < least) { least = d; side = edge.Side; }
            }
            return side;
        }
    }
}
