using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One edge of a finished dock: its side, its end points, the outward direction, whether it
    /// stands over water, whether it is open, and the spans other docks share along it.
    /// </summary>
    public readonly struct KwPierEdge
    {
        public KwPierEdge(string side, Vector3 a, Vector3 b, Vector3 outward, bool water, bool open, IReadOnlyList<Vector2> joins)
        {
            Side = side; A = a; B = b; Outward = outward; Water = water; Open = open; Joins = joins;
        }

        public string Side { get; }
        public Vector3 A { get; }
        public Vector3 B { get; }
        public Vector3 Outward { get; }
        public bool Water { get; }
        public bool Open { get; }
        public IReadOnlyList<Vector2> Joins { get; }
    }

    /// <summary>
    /// A built dock read from the dock itself - where it stands, how it is shaped and what it is
    /// framed from.
    /// </summary>
    public sealed class KwPierDeck
    {
        // How close a joined strip has to start to one of this dock's ends to continue it.
        private const float Joins = 0.3f;

        public Piece Piece { get; }
        /// <summary>
        /// The transform sits at the deck top, so the start's height is the deck height.
        /// </summary>
        public float Top { get { return Start.y; } }
        public Vector3 Start { get; }
        public Vector3 End { get; }
        public Vector3 Forward { get; }
        public Vector3 Right { get; }
        public float Width { get; }
        public float Length { get; }
        public string Material { get; }
        /// <summary>Built as a strip joined onto another dock.</summary>
        public bool JoinedAtStart { get; }
        // What this dock's own framing is.
        public float CurbWidth { get; }
        public float CurbHeight { get; }
        public float PilingIn { get; }
        public float CapFoot { get; }
        // The post positions along one edge, for the stations that have a pile on that side:
        // filled once when the deck is read.
        public IReadOnlyList<float> Pilings(bool rightSide) { return rightSide ? right : left; }

        // Every edge the dock has: left, right, start, end.
        public IReadOnlyList<KwPierEdge> Edges { get; }

        private readonly List<float> left;
        private readonly List<float> right;

        public Vector3 At(float across, float along)
        {
            return Start + Right * across + Forward * along;
        }

        private KwPierDeck(KwPier pier, KwPierSpec spec)
        {
            var me = pier.transform;
            Piece = me.GetComponent<Piece>();
            Width = spec.Width;
            Length = spec.Length;
            Material = pier.Kind;
            Start = me.position;
            // Flattening keeps the axes horizontal even when the transform is tilted.
            Forward = Flat(me.forward);
            Right = Flat(me.right);
            End = Start + Forward * spec.Length;
            JoinedAtStart = spec.Joined;
            var kind = pier.Material;
            CurbWidth = kind.Curb.x;
            CurbHeight = kind.Curb.y;
            PilingIn = kind.PostIn;
            CapFoot = kind.CapFoot;
            // Must come after Piece, Start, End, Forward, Right, Width and JoinedAtStart are set.
            // Edges.Of reads them, and the continuation checks use Piece and Forward.
            Edges = KwPierEdges.Of(this, spec, pier.Gaps);
            left = Stations(spec, kind, false);
            right = Stations(spec, kind, true);
        }

        public static KwPierDeck Of(Piece piece)
        {
            return Of(piece != null ? piece.GetComponent<KwPier>() : null);
        }

        public static KwPierDeck Of(KwPier pier)
        {
            if (pier == null || pier.Spec == null) return null;
            // Builds a fresh deck on every call, which includes scanning every loaded dock for
            // continuations.
            return new KwPierDeck(pier, pier.Spec);
        }

        /// <summary>Built docks within a radius of a point.</summary>
        public static List<KwPierDeck> Near(Vector3 point, float radius)
        {
            var decks = new List<KwPierDeck>();
            foreach (var pier in KwPier.Loaded)
            {
                var deck = pier != null ? Of(pier) : null;
                if (deck != null && deck.Distance(point) <= radius)
                    decks.Add(deck);
            }
            return decks;
        }

        /// <summary>Flat distance from a point to the deck strip, ignoring height.</summary>
        public float Distance(Vector3 point)
        {
            var rel = point - Start;
            // Along is clamped to the strip, so the distance below measures the overshoot past an
            // end. A point 2 m past the end and 1 m beyond the side gives √5 ≈ 2.24.
            float along = Mathf.Clamp(Vector3.Dot(rel, Forward), 0f, Length);
            float across = Vector3.Dot(rel, Right);
            float beyond = Mathf.Max(0f, Mathf.Abs(across) - Width * 0.5f);
            return new Vector2(Vector3.Dot(rel, Forward) - along, beyond).magnitude;
        }

        public bool ContinuedAtEnd()
        {
            return ContinuedAt(End, Forward);
        }

        public bool ContinuedAtStart()
        {
            // A strip built as joined is always continued at its start.
            return JoinedAtStart || ContinuedAt(Start, -Forward);
        }

        // Another joined strip that starts at this point and runs outward continues the dock there.
        private bool ContinuedAt(Vector3 point, Vector3 way)
        {
            foreach (var other in KwPier.Loaded)
            {
                // Only other joined strips can continue this dock.
                if (other == null || other.Spec == null || !other.Spec.Joined || other.transform == Piece.transform) continue;
                if ((other.transform.position - point).sqrMagnitude >= Joins * Joins) continue;
                // The other strip must head within about 8° of the outward direction (cos 0.99).
                if (Vector3.Dot(Flat(other.transform.forward), way) <= 0.99f) continue;
                return true;
            }
            return false;
        }

        private static List<float> Stations(KwPierSpec spec, KwPierKind kind, bool rightSide)
        {
            var set = new List<float>();
            for (int i = 0; i < spec.Stations; ++i)
            {
                var depth = rightSide ? spec.Depths[i].y : spec.Depths[i].x;
                // Stations with no pile on this side add no post.
                if (depth > 0f) set.Add(KwPierShape.PostZ(spec, kind, i));
            }
            return set;
        }

        private static Vector3 Flat(Vector3 v)
        {
            // A vertical axis flattens to zero and stays zero after normalizing.
            return new Vector3(v.x, 0f, v.z).normalized;
        }
    }
}
