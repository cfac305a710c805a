using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // One deck of the ship, dressed for the door cut. The solid a door must
    // leave standing over its sill is the deck as stacked, so it is read back
    // out of the very chain the deck's mesh is built from — the run, every
    // station under it, and the flat deck height the mesh puts over the widest
    // of them — and never out of a record that merely copies it.
    public sealed class KwSeaOpeningDeck
    {
        public KwBpPiece Piece { get; }
        private readonly List<Vector2> edge;
        private readonly Func<float, float> z;

        private KwSeaOpeningDeck(KwBpPiece piece, KwDef def)
        {
            Piece = piece;
            // The height function and the edge come from the same definition the mesh uses, so Top
            // matches the drawn deck.
            z = KwMesh.DeckHeight(def);
            edge = KwShapes.DeckEdge(def.Stations, z, KwShapes.InsideWidth);
        }

        // Every deck the ship carries, each with the one chain its own mesh
        // is built from.
        public static List<KwSeaOpeningDeck> Of(KwBlueprint blueprint)
        {
            var list = new List<KwSeaOpeningDeck>();
            foreach (var part in KwBpHull.Parts(blueprint))
            {
                KwBpPiece piece = part.Item1;
                string kind = part.Item2;
                KwSpan span = part.Item3;
                // Parts of other kinds and removed decks are skipped.
                if (kind != "deck" || KwSeaApply.IsGone(piece)) continue;
                list.Add(new KwSeaOpeningDeck(piece, span.Def(kind)));
            }
            return list;
        }

        // The top of this deck where a ship point stands right over it, as the
        // world height the next solid starts at, and nothing where the point
        // is off the deck.
        public float? Top(Vector3 at)
        {
            // The point is brought into the deck's own frame by undoing its position and rotation,
            // then into kit axes.
            Vector3 kit = KwMesh.ToKit(KwSeaApply.Back(Piece.Rotation) * (at - Piece.Position));
            float? half = Half(kit.x);
            // A point outside the half breadth either side of the centreline is off the deck.
            if (half == null || Mathf.Abs(kit.y) > half.Value) return null;
            Vector3 world = Piece.Position + Piece.Rotation
                * KwMesh.ToUnity(new Vector3(kit.x, kit.y, z(kit.x)));
            return world.y;
        }

        // The deck edge at an across station, as the half breadth the same
        // edge is built at, read from the first run of the edge that spans it;
        // off the edge nothing is under.
        private float? Half(float x)
        {
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                Vector2 a = edge[i], b = edge[i + 1];
                if (x < Mathf.Min(a.x, b.x) || x > Mathf.Max(a.x, b.x)) continue;
                // A vertical run of the edge, with its x span under 0.00001, takes the wider of
                // its two ends rather than dividing by nearly zero.
                return Mathf.Abs(b.x - a.x) < 0.00001f ? Mathf.Max(a.y, b.y)
                    : Mathf.Lerp(a.y, b.y, (x - a.x) / (b.x - a.x));
            }
            // An x outside every run of the edge is ahead of or behind the deck.
            return null;
        }
    }
}
