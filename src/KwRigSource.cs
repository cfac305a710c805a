namespace Broadside
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Where a mast finds its ship: an attached mast is met by the DRAWN ship's saved
    /// plan posed onto it (she still drifts as one body), a deck mast by the hull around
    /// it.  Read-only - a raise ties to a ship, it never pins one down.
    /// </summary>
    public static class KwRigSource
    {
        /// <summary>
        /// The radius in metres searched both when reading a docked hull and when fingerprinting
        /// it; both must use the same value.
        /// </summary>
        public const float Around = 30f;

        /// <summary>The ship its mast stands on now and the new sign to remember for it.</summary>
        public static KwRigShip Of(Transform piece, long known, KwRigShip last, out long sign, out bool dock)
        {
            // Both outputs are set first, so every early return leaves sign at 0 and dock false.
            sign = 0L;
            dock = false;
            if (!KwShipBody.Drawn)
            {
                return null;
            }

            KwShipBody body = piece.GetComponentInParent<KwShipBody>();
            if (body != null)
            {
                // An attached mast keeps its last ship; her blueprint is read only when nothing is
                // cached.
                return last ?? Launched(piece, body);
            }

            sign = Sign(piece.position);
            dock = true;
            // A docked hull is read again only when the fingerprint has changed or no ship is
            // cached.
            return sign != known || last == null ? Dock(piece.position, piece.rotation) : last;
        }

        /// <summary>A docked hull read fresh: its saved plan, or the pieces around, and its mast.</summary>
        public static KwRigShip Dock(Vector3 position, Quaternion rotation)
        {
            KwBpDockInfo info = KwBpDock.Find(position);
            // A saved plan found at this spot is used instead of the live pieces around.
            List<KwBpPiece> pieces = Read(info != null ? KwBpDock.Ship(info) : Round(position));
            return new KwRigShip(pieces, Self(pieces, position, rotation));
        }

        /// <summary>
        /// The drawn ship re-drawn at this mast: her blueprint's pieces, with the mast
        /// posed into the frame of her fittings.
        /// </summary>
        private static KwRigShip Launched(Transform piece, KwShipBody body)
        {
            KwBlueprint blueprint = body.Blueprint;
            if (blueprint == null)
            {
                return null;
            }

            // Without a fittings child the mast is posed in the body's own frame.
            Transform fittings = body.transform.Find("ship/fittings");
            if (fittings == null)
            {
                fittings = body.transform;
            }

            Vector3 local = fittings.InverseTransformPoint(piece.position);
            // The mast's pose in the fittings frame, the frame the blueprint's piece positions are
            // compared in.
            Quaternion localTurn = Quaternion.Inverse(fittings.rotation) * piece.rotation;
            return new KwRigShip(blueprint.Pieces, Self(blueprint.Pieces, local, localTurn));
        }

        /// <summary>This mast's own piece in a set of pieces, or a blank one at its feet.</summary>
        public static KwBpPiece Self(List<KwBpPiece> pieces, Vector3 at, Quaternion turn)
        {
            // A match must lie within 5cm (0.0025 is 0.05 squared) and be a sail or bowsprit;
            // otherwise a blank piece with an empty name stands at the given pose.
            return pieces.Find(p =>
                (p.Position - at).sqrMagnitude < 0.0025f
                && (p.Prefab == "KW_gen_sail" || p.Prefab == "KW_gen_bowsprit"))
                ?? new KwBpPiece(string.Empty, at, turn, new List<KwBpValue>());
        }

        /// <summary>A fingerprint of the named pieces around, to tell when they change.</summary>
        public static long Sign(Vector3 at)
        {
            // Found is one shared static buffer. It is cleared before and after use so it keeps no
            // pieces between calls.
            Found.Clear();
            Piece.GetAllPiecesInRadius(at, Around, Found);
            long sum = 0L;
            foreach (Piece piece in Found)
            {
                ZDO zdo = KwBpDock.NameOf(piece) != null ? piece.m_nview.GetZDO() : null;
                if (zdo != null)
                {
                    // A plain sum does not depend on the order pieces are found in. The +1 makes
                    // even a zero hash count, and an overflow wraps around without error.
                    sum += (zdo.m_uid.GetHashCode() * 2654435761L) + 1L;
                }
            }

            Found.Clear();
            return sum;
        }

        private static List<Piece> Round(Vector3 at)
        {
            List<Piece> pieces = new();
            Piece.GetAllPiecesInRadius(at, Around, pieces);
            return pieces;
        }

        private static List<KwBpPiece> Read(List<Piece> pieces)
        {
            List<KwBpPiece> list = new(pieces.Count);
            foreach (Piece piece in pieces)
            {
                string name = KwBpDock.NameOf(piece);
                if (name == null)
                {
                    continue;
                }

                // Saved data is captured only for generated pieces and hatch openings; every other
                // piece gets an empty list.
                bool carved = name.StartsWith("KW_gen_", StringComparison.Ordinal)
                    || KwHatch.Opening(name).HasValue;
                List<KwBpValue> data = carved ? KwBpData.Capture(piece.m_nview.GetZDO()) : new List<KwBpValue>();
                list.Add(new KwBpPiece(name, piece.transform.position, piece.transform.rotation, data));
            }

            return list;
        }

        private static readonly List<Piece> Found = new();
    }
}
