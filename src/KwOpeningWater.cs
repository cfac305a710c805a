using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The waterline of a ship on a dry dock, as a level the openings can
    /// be compared with, taken from a capture of the ship's pieces as
    /// they stand.
    public sealed class KwOpeningWater
    {
        readonly Transform frame;
        readonly KwWaterline line;

        KwOpeningWater (Transform frame, KwWaterline line)
        {
            this.frame = frame; this.line = line;
        }

        /// The ship's waterline level, or nothing where the part is not
        /// on a dock or the captured ship is empty.
        public static KwOpeningWater Of (Piece part)
        {
            var info = KwBpDock.Find (part.transform.position);
            if (info == null) return null;
            try {
                var ship = KwBpStrays.Trim (
                    Capture (info.Frame, KwBpDock.Ship (info)));
                // An empty capture after trimming gives no waterline rather than a level from
                // nothing.
                return ship.Pieces.Count == 0 ? null
                    : new KwOpeningWater (info.Frame,
                                          KwWaterlineLevel.OnDock (ship));
            } catch (System.Exception error) {
                Log.Warn ("Broadside openings: no waterline for the note (" +
                          error.Message + ")");
                return null;
            }
        }

        /// Whether the opening sits under the water, in the ship's own
        /// frame where the level is a plane.
        public bool Below (KwOpeningSite site, KwOpening o)
        {
            if (frame == null || site.Piece == null)
                return false;
            var point = KwOpeningHull.World (
                site.Piece, site.Surface.Point (o.U, o.Sill, 0f));
            // Measured in the dock frame, where the waterline is a height that changes along z.
            var local = Quaternion.Inverse (frame.rotation) *
                        (point - frame.position);
            return local.y < line.At (local.z);
        }

        static KwBlueprint Capture (Transform at, List<Piece> ship)
        {
            var inverse = Quaternion.Inverse (at.rotation);
            var blueprint = new KwBlueprint ("");
            foreach (var piece in ship) {
                // Only the span text is copied for each piece, and only when it is not empty.
                string list = piece.m_nview.GetZDO ().GetString (SpanHash, "");
                var extras = list.Length <= 0 ? new List<KwBpValue> ()
                    : new List<KwBpValue> { new KwBpValue (SpanHash, list) };
                var t = piece.transform;
                blueprint.Pieces.Add (new KwBpPiece (
                    KwBpDock.NameOf (piece),
                    inverse * (t.position - at.position),
                    inverse * t.rotation, extras));
            }
            return blueprint;
        }

        static readonly int SpanHash = "kw_span".GetStableHashCode ();
    }
}
