using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The read side of the steering link: the pieces near a stood rudder become a gear record
    // (<see cref="KwRudderGearFind"/> does the reasoning), and a cheap signature of them is what
    // callers poll for changes. Pieces are described rudder-local.
    public static class KwRudderGearDock
    {
        private const float Around = 32f;

        // The record for the pieces near the rudder, or null when no wheel stands in reach.
        public static KwRudderGear Measure(Transform rudder, KwRudderTier tier, KwRudderFit fit,
            out KwRudderLay lay)
        {
            lay = KwRudderLay.Plain;
            Near.Clear();
            Piece.GetAllPiecesInRadius(rudder.position, Around, Near);
            // The whole search is skipped unless a wheel stands in reach; KwBpDock.NameOf can give
            // null, hence the fallback.
            var wanted = Near.Exists(p => KwWheel.Is(KwBpDock.NameOf(p) ?? ""));
            var parts = wanted ? Pieces(rudder) : new List<KwBpPiece>();
            // The buffer is cleared right after use so it holds no references to pieces between
            // calls.
            Near.Clear();
            return wanted
                ? KwRudderGearFind.Find(new KwGearShip(parts, new KwBpPiece("", Vector3.zero,
                    Quaternion.identity, new List<KwBpValue>())), tier, fit, out lay)
                : null;
        }

        // Every wanted piece inside <see cref="Around"/>, as rudder-local poses; generated pieces
        // carry their data along.
        private static List<KwBpPiece> Pieces(Transform rudder)
        {
            var inverse = Quaternion.Inverse(rudder.rotation);
            var parts = new List<KwBpPiece>(Near.Count);
            foreach (var piece in Near)
            {
                var name = KwBpDock.NameOf(piece);
                if (name == null || !Wanted(name))
                {
                    continue;
                }
                var part = piece.transform;
                // Only generated pieces keep their data; others carry an empty list.
                var data = name.StartsWith("KW_gen_", StringComparison.Ordinal)
                    ? KwBpData.Capture(piece.m_nview.GetZDO()) : new List<KwBpValue>();
                // Poses are turned into the rudder's frame: the offset from the rudder, rotated by
                // the inverse of its rotation.
                parts.Add(new KwBpPiece(name, inverse * (part.position - rudder.position),
                    inverse * part.rotation, data));
            }
            return parts;
        }

        // A fingerprint of the wanted pieces in reach: each one's id, and for house parts their
        // "kw_span" as well.
        public static int Signature(Transform rudder)
        {
            Near.Clear();
            Piece.GetAllPiecesInRadius(rudder.position, Around, Near);
            var sum = 17;
            var xor = 0;
            var count = 0;
            foreach (var piece in Near)
            {
                var view = piece.m_nview;
                var zdo = view != null ? view.GetZDO() : null;
                var name = KwBpDock.NameOf(piece);
                if (zdo != null && name != null && Wanted(name))
                {
                    // House parts also fold in their span, so reshaping one changes the signature
                    // even though its id stays the same.
                    var hash = zdo.m_uid.GetHashCode() * 7
                        + (KwHouses.IsPart(name) ? zdo.GetString("kw_span", "").GetHashCode() : 0);
                    // Sum and xor do not depend on order, so the same pieces in any order give the
                    // same signature; the count separates sets whose hashes cancel.
                    unchecked
                    {
                        sum += hash;
                        xor ^= hash * 31;
                        count++;
                    }
                }
            }
            Near.Clear();
            return (sum * 397) ^ (xor * 13) ^ count;
        }

        private static bool Wanted(string prefab)
        {
            return KwWheel.Is(prefab)
                || prefab.StartsWith("KW_hatch_", StringComparison.Ordinal)
                || prefab == "KW_gen_deck" || prefab == "KW_gen_planking"
                || prefab == "KW_gen_keel" || prefab == "KW_gen_sail" || prefab == "KW_gen_ladder"
                || KwHouses.IsPart(prefab) || KwAnchor.Is(prefab);
        }

        private static readonly List<Piece> Near = new List<Piece>();
    }
}
