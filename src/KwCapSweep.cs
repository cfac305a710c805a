using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // A tube swept along a path: rings of a cross-section joined face by
    // face, closed flat at both ends.
    public static class KwCapSweep
    {
        const float Grain = 0.5f;
        const float Around = 0.25f;             // The UV span the way round a ring.

        // A six-sided bevelled section.
        public static readonly Vector2[] Bevelled =
        {
            new Vector2(1f, 0f), new Vector2(0.55f, 1f), new Vector2(-0.55f, 1f), new Vector2(-1f, 0f),
            new Vector2(-0.55f, -1f), new Vector2(0.55f, -1f),
        };

        // A ring of this many sides at radius 1, starting across.
        public static Vector2[] Round(int sides)
        {
            Vector2[] c = new Vector2[sides];
            // Vertex k sits at k/sides of a full turn, starting at (1, 0).
            for (int k = 0; k < sides; k++) c[k] = new Vector2(Mathf.Cos(k * 2 * Mathf.PI / sides), Mathf.Sin(k * 2 * Mathf.PI / sides));
            return c;
        }

        // A spiral about a centre `radius` to the `side` of `start`, its
        // distance from the centre shrinking by `shrink` each turn, over
        // `turns` turns in `steps` samples.
        public static List<Vector3> Spiral(Vector3 start, float radius, float shrink, float turns, int steps, float side)
        {
            Vector3 centre = SpiralCentre(start, radius, side);
            List<Vector3> line = new List<Vector3>();
            for (int k = 1; k <= steps; k++)
            {
                // The distance falls off geometrically by turn: with shrink 0.5, it is radius
                // after one turn and radius/2 after another.
                float angle = turns * 2 * Mathf.PI * k / steps, distance = radius * Mathf.Pow(shrink, angle / (2 * Mathf.PI));
                // The -side on the cosine puts angle 0 back at start, since the centre is offset
                // by +side·radius.
                line.Add(centre + new Vector3(-side * Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance);
            }
            return line;
        }

        // Where a Spiral(start, radius, ...) centres.
        public static Vector3 SpiralCentre(Vector3 start, float radius, float side)
        {
            return start + new Vector3(side * radius, 0, 0);
        }

        // Swept with a size for each point of the line.
        public static void Tube(KwCapPen b, IList<Vector3> line, IList<Vector2> sizes, Vector2[] section)
        {
            float[] run = Lengths(line);
            List<List<Vector3>> rings = new List<List<Vector3>>();
            for (int k = 0; k < line.Count; k++) rings.Add(Ring(line[k], Tangent(line, k), sizes[k], section));
            // Each face's U runs from half the arc length at one ring to half at the next, so the
            // grain stretches with the line's true length.
            for (int k = 0; k + 1 < rings.Count; k++) Join(b, rings[k], rings[k + 1], run[k] * 0.5f, run[k + 1] * 0.5f);
            // Both ends are closed flat, so the tube is solid at its tips.
            b.Flat(rings[0]);
            b.Flat(rings[rings.Count - 1]);
        }

        // Swept with a size given by each point's fraction of the line's length.
        public static void Tube(KwCapPen b, IList<Vector3> line, Func<float, Vector2> size, Vector2[] section)
        {
            float[] run = Lengths(line);
            // The floor keeps a line of one point, or of repeated points, from dividing by zero.
            float total = Mathf.Max(run[run.Length - 1], 0.0001f);
            List<Vector2> sizes = new List<Vector2>();
            foreach (float r in run) sizes.Add(size(r / total));
            Tube(b, line, sizes, section);
        }

        static List<Vector3> Ring(Vector3 at, Vector3 tangent, Vector2 size, Vector2[] section)
        {
            // Built from world up, so a tangent that points straight up gives a zero cross product
            // and a ring that collapses to its centre.
            Vector3 outboard = Vector3.Cross(Vector3.up, tangent).normalized, up = Vector3.Cross(tangent, outboard);
            List<Vector3> ring = new List<Vector3>();
            foreach (Vector2 c in section) ring.Add(at + outboard * (c.x * size.x) + up * (c.y * size.y));
            return ring;
        }

        static Vector3 Tangent(IList<Vector3> line, int i)
        {
            // End points use a one-sided difference; inner points use the chord between their
            // neighbours.
            Vector3 before = line[Mathf.Max(i - 1, 0)];
            return (line[Mathf.Min(i + 1, line.Count - 1)] - before).normalized;
        }

        // One quad per side between two neighbouring rings.
        static void Join(KwCapPen b, List<Vector3> near, List<Vector3> far, float u0, float u1)
        {
            int sides = near.Count;
            for (int k = 0; k < sides; k++)
            {
                // Wraps to 0, so the last side closes the ring.
                int next = (k + 1) % sides;
                float across0 = Around * k / sides, across1 = Around * (k + 1) / sides;
                b.Polygon(new List<Vector3> { near[k], far[k], far[next], near[next] },
                    new List<Vector2> { new Vector2(u0, across0), new Vector2(u1, across0), new Vector2(u1, across1), new Vector2(u0, across1) });
            }
        }

        static float[] Lengths(IList<Vector3> line)
        {
            float[] run = new float[line.Count];
            for (int k = 1; k < line.Count; k++) run[k] = run[k - 1] + Vector3.Distance(line[k - 1], line[k]);
            return run;
        }
    }
}
