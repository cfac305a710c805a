using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
    // ===== hole  =================================================
    // A plane the outline lives on: the hull's tangent frame where the hole
    // sits, normal back out through the plank. Outline coordinates are
    // relative to Centre in metres.
    public sealed class KwHoleShape {
        // How much wider than tall the outline is.
        private const float Grain = 1.15f;

        public List<Vector2> Outline { get; private set; } = new List<Vector2>();
        public List<int> Splinters { get; private set; } = new List<int>();   // outline corners that get a splinter

        private KwHoleShape(Vector3 centre, Vector3 normal, Vector3 along, Vector3 up, KwHoleShape like) {
            Centre = centre;
            Normal = normal;
            Along = along;
            Up = up;
            // Derived shapes copy the outline data by reference, so changes to one outline show in
            // all of them.
            if (like != null) { Outline = like.Outline; Splinters = like.Splinters; Seed = like.Seed; Radius = like.Radius; Reach = like.Reach; Inner = like.Inner; }
        }

        public Vector3 Centre { get; }
        public Vector3 Normal { get; }
        public Vector3 Along { get; }
        public Vector3 Up { get; }

        // The hull's id for the hole, which seeds its outline, the radius it
        // was given, the outline's farthest point from the centre and its
        // inradius.
        public int Seed { get; private set; }
        public float Radius { get; private set; }
        public float Reach { get; private set; }
        public float Inner { get; private set; }

        public static KwHoleShape Of(KwHullHole hole) {
            // A zero normal falls back to world up.
            var normal = hole.Normal.sqrMagnitude > 1e-6f ? hole.Normal.normalized : Vector3.up;
            var along = Vector3.ProjectOnPlane(Vector3.forward, normal);
            // When the normal is near world forward, that projection is too short and Along comes
            // from up instead.
            if (along.sqrMagnitude < 0.1f) along = Vector3.Cross(Vector3.up, normal);
            along.Normalize();
            var shape = new KwHoleShape(hole.Place, normal, along, Vector3.Cross(normal, along).normalized, null)
                { Seed = hole.Id, Radius = hole.Radius };
            shape.Outline = Ragged(shape.Seed, hole.Radius, shape.Splinters);
            shape.Reach = shape.Outline.ConvertAll(p => p.magnitude).Max();
            shape.Inner = Inradius(shape.Outline);
            return shape;
        }

        // This shape, expressed relative to origin and with turn undone.
        // The outline is shared.
        public KwHoleShape In(Vector3 origin, Quaternion turn) {
            // The conjugate, which inverts a unit rotation.
            var undo = new Quaternion(-turn.x, -turn.y, -turn.z, turn.w);
            return new KwHoleShape(undo * (Centre - origin), undo * Normal, undo * Along, undo * Up, this);
        }

        // Carried along a motion by transforming the frame itself; the
        // outline is shared.
        public KwHoleShape Moved(System.Func<Vector3, Vector3> point, System.Func<Vector3, Vector3> way) {
            return new KwHoleShape(point(Centre), way(Normal).normalized, way(Along).normalized, way(Up).normalized, this);
        }

        public Vector3 Point(Vector2 at, float depth) { return Centre + Along * at.x + Up * at.y + Normal * depth; }
        public Vector2 Flat(Vector3 p) { return new Vector2(Vector3.Dot(p - Centre, Along), Vector3.Dot(p - Centre, Up)); }
        public float Depth(Vector3 p) { return Vector3.Dot(p - Centre, Normal); }   // metres out through the plank

        // 13 to 16 corners around an ellipse, each jittered in angle and
        // length by the seed.
        static List<Vector2> Ragged(int seed, float radius, List<int> splinters) {
            // Noise up to 1 gives at most 4 extra, clamped to 3: 13 to 16 corners.
            var n = 13 + Mathf.Min(3, (int)(Noise(seed, 99) * 4));
            // the whole outline turns as one about a seeded angle; that turn
            // is the reason adjacent holes are rarely alike
            var turn = Noise(seed, 98) * Mathf.PI * 2;
            var outline = new List<Vector2>(n);
            for (int i = 0; i < n; i++) {
                // Each corner strays at most 0.175 of a step either way, so corners keep their
                // order.
                var angle = turn + Mathf.PI * 2 * (i + 0.35f * (Noise(seed, i) - 0.5f)) / n;
                var r = Corner(seed, i, Mathf.Abs(Mathf.Cos(angle)));
                // Stretched by Grain along Along and squeezed by it along Up: a ratio of about
                // 1.32.
                outline.Add((new Vector2(Mathf.Cos(angle) * Grain, Mathf.Sin(angle)/Grain) * (radius * r)));
                if (r < 0.8f) splinters.Add(i);   // short corners get a splinter
            }
            return outline;
        }

        // A corner's length relative to the radius. `along` is how close the
        // corner lies to the Along axis: near it, some corners reach further;
        // anywhere, some fall short.
        static float Corner(int seed, int i, float along) {
            // Base length 0.88 to 1.12 of the radius.
            var r = 0.88f + 0.24f * Noise(seed + 1, i);
            var k = Noise(seed + 2, i);
            // Long corners near the Along axis reach 0.25 to 0.55 further.
            if (along > 0.8f && k > 0.5f) return r + 0.25f + 0.3f * Noise(seed + 3, i);
            // A quarter of corners shrink to 0.66 to 0.76 of base, which always falls under 0.8
            // and gets a splinter.
            if (k < 0.25f) return r * (0.66f + 0.1f * Noise(seed + 4, i));
            return r;
        }

        // Shortest distance from the centre to the outline.
        static float Inradius(List<Vector2> outline) {
            var shortest = float.MaxValue;
            for (int i = 0; i < outline.Count; i++) {
                var a = outline[i];
                var side = outline[(i + 1) % outline.Count] - a;
                // Closest point on each edge, clamped to the segment.
                var t = side.sqrMagnitude > 1e-12f ? Mathf.Clamp01(-Vector2.Dot(a, side) / side.sqrMagnitude) : 0;
                shortest = Mathf.Min(shortest, (a + side * t).magnitude);
            }
            return shortest;
        }

        // A repeatable value in [0, 1] for a seed and an index.
        public static float Noise(int seed, int i) {
            // Integer products wrap unchecked, so this stays repeatable for any seed.
            var h = seed * 73856093 ^ i * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // Keeps the low 24 bits, which a float stores exactly before the divide.
            return ((h ^ (int)((uint)h >> 15)) & 16777215) / 16777215f;
        }
    }
}
