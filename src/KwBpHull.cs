using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The shape the readout reasons about: how long, how wide, where the waterline is,
    // and whether there is a keel to turn on at all. Plain numbers, so the handling
    // maths runs with no scene in it.
    public sealed class KwBpHull
    {
        /// <summary>
        /// The length never drops below 1. This keeps the inertia and the circle finite for a
        /// one-point design.
        /// </summary>
        public float Length => Mathf.Max(Fore - Aft, 1f);
        public float Beam { get; private set; }
        public float Depth { get; private set; }
        /// <summary>
        /// These sentinels let the first piece's value win every Min and Max. A keel still at
        /// MaxValue means no spanning piece was measured.
        /// </summary>
        public float Keel { get; private set; } = float.MaxValue;
        public float Fore { get; private set; } = float.MinValue;
        public float Aft { get; private set; } = float.MaxValue;

        public float DeckTop { get; private set; }
        /// <summary>
        /// This stays at MaxValue when the design has no deck.
        /// </summary>
        public float DeckLow { get; private set; } = float.MaxValue;
        /// <summary>
        /// The fallback profile lists its points from keel upward, as SideAt expects.
        /// </summary>
        public Vector2[] Section { get; private set; } = { new Vector2(0.5f, 0f), new Vector2(0.75f, 0.8f) };
        public float SectionZ { get; private set; }

        // The height of the widest section, never less than 0.6.
        public float Midship { get { return Mathf.Max(Section[Section.Length - 1].y, 0.6f); } }

        // The hull's own flare: how far off the centreline the planks reach at a height
        // above the keel.
        public float SideAt(float height)
        {
            // The points must rise in height. Below the first point InverseLerp clamps, so the
            // keel width is returned. Above the last point the top width holds.
            for (int s = 0; s + 1 < Section.Length; s++)
            {
                if (height <= Section[s + 1].y)
                {
                    return Mathf.Lerp(Section[s].x, Section[s + 1].x, Mathf.InverseLerp(Section[s].y, Section[s + 1].y, height));
                }
            }
            return Section[Section.Length - 1].x;
        }

        public Vector3 Origin => new Vector3(0f, Keel, (Fore + Aft) / 2f);

        public static KwBpHull Measure(KwBlueprint blueprint)
        {
            var hull = new KwBpHull();
            foreach ((KwBpPiece piece, string kind, KwSpan span) hit in Parts(blueprint))
            {
                hull.Take(hit.piece, hit.span);
            }

            // A design with no kit on it still gets a hull to read.
            if (hull.Keel == float.MaxValue)
            {
                hull.Guess(blueprint);
            }

            hull.Beam = Mathf.Max(hull.Beam, 1f);
            hull.Depth = Mathf.Max(hull.Depth, 0.6f);
            // With no deck found, the deck is put at a third of the depth.
            if (hull.DeckTop <= 0f)
            {
                hull.DeckTop = hull.Depth / 3f;
            }
            return hull;
        }

        private void Take(KwBpPiece piece, KwSpan span)
        {
            // The keel is the lowest seated floor of any spanning piece.
            Keel = Mathf.Min(Keel, piece.Position.y + span.Level());
            if (piece.Prefab == "KW_gen_deck")
            {
                // The deck's two ends set its highest and lowest points.
                KwDef deck = span.Def("deck");
                DeckTop = Mathf.Max(DeckTop, Top(deck));
                DeckLow = Mathf.Min(DeckLow, Low(deck));
            }

            // The far end lies a span's length along the piece's own bow direction. This means a
            // reversed piece still widens Fore and Aft correctly.
            Vector3 ends = piece.Position + piece.Rotation * Vector3.forward * span.Length;
            Fore = Mathf.Max(Fore, Mathf.Max(piece.Position.z, ends.z));
            Aft = Mathf.Min(Aft, Mathf.Min(piece.Position.z, ends.z));

            // The widest station sets the beam and hands the profile.
            foreach (Station station in span.Stations())
            {
                float width = 2f * MaxWidth(station.Half);
                // Only a strictly wider station replaces the profile, so on a tie the first one
                // seen keeps it.
                if (width > Beam)
                {
                    Section = station.Half;
                    SectionZ = piece.Position.z + (piece.Rotation * Vector3.forward).z * station.X;
                }

                Beam = Mathf.Max(Beam, width);
                // The last point of a half-section is taken as its top.
                Depth = Mathf.Max(Depth, station.Half[station.Half.Length - 1].y);
            }
        }

        // The deck's HIGH and LOW ends. NaN IS the flat deck.
        private static float Top(KwDef deck) => float.IsNaN(deck.DeckZEnd) ? deck.DeckZ : Mathf.Max(deck.DeckZ, deck.DeckZEnd);
        private static float Low(KwDef deck) => float.IsNaN(deck.DeckZEnd) ? deck.DeckZ : Mathf.Min(deck.DeckZ, deck.DeckZEnd);

        private static float MaxWidth(Vector2[] half)
        {
            float widest = 0f;
            foreach (Vector2 station in half)
            {
                widest = Mathf.Max(widest, station.x);
            }
            return widest;
        }

        private void Guess(KwBlueprint blueprint)
        {
            // Starting at 0 means a guessed keel is never above the origin.
            Keel = 0f;
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                Fore = Mathf.Max(Fore, piece.Position.z);
                Aft = Mathf.Min(Aft, piece.Position.z);
                Keel = Mathf.Min(Keel, piece.Position.y);
            }
            // A blueprint with no pieces leaves the sentinels crossed, so it collapses to zero
            // length.
            if (Fore < Aft)
            {
                Fore = Aft = 0f;
            }
            Beam = 1.5f;
            SectionZ = (Fore + Aft) / 2f;
            Depth = 0.8f;
        }

        // Every KW_gen piece that spans, with what it is and how long it is — one place
        // that decodes the data, so the ship check reads the same pieces the hull does.
        public static List<(KwBpPiece piece, string kind, KwSpan span)> Parts(KwBlueprint blueprint)
        {
            var parts = new List<(KwBpPiece, string, KwSpan)>();
            KwKeelLines curve = KwKeelLines.Of(blueprint);
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                // Missing span data reads as empty text, which fails to parse and skips the piece.
                string text = KwBpData.Text(piece.Data, SpanHash) ?? "";
                KwSpan span;
                if (piece.Prefab.StartsWith("KW_gen_") && KwSpan.TryParse(text, out span))
                {
                    // The kind is the prefab name without its prefix, for example "deck".
                    string kind = piece.Prefab.Substring("KW_gen_".Length);

                    // Seated on the keel line, so the span reads the floor the build paints.
                    parts.Add((piece, kind, new KwSeatAt(curve, piece.Position, piece.Rotation * Vector3.forward).Seated(span)));
                }
            }
            return parts;
        }

        /// <summary>
        /// A stable hash gives the same key on every machine and in every session.
        /// </summary>
        private static readonly int SpanHash = "kw_span".GetStableHashCode();
    }
}
