using System;
using UnityEngine;

namespace Broadside
{
    ///
    /// Builds one dock's mesh from its spec: deck boards, joists, a cap at each station, two pilings per station down to the ground and a curb along each side. Wood docks are handed to <see cref="KwPierRough.Build"/> instead.
    ///
    public static class KwPierShape
    {
        public const float MinPiling = 0.05f;   // pilings shorter than this are left out.

        private const float Joint = 0.004f;
        private const float MinBoard = 0.3f;
        private const float JoistSpacing = 0.9f;

        /// The plain dock; wood docks are built by <see cref="KwPierRough.Build"/>.
        public static void Build(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierGaps gaps = null)
        {
            // Wood returns before a Random is made here, so its layout comes wholly from
            // KwPierRough.
            if (kind == KwPierKinds.Wood)
            {
                KwPierRough.Build(mesh, spec, kind, gaps ?? KwPierGaps.None);
                return;
            }
            KwPierUv uv = KwPierUv.For(kind, spec.Seed);
            var random = new System.Random(spec.Seed);
            Boards(mesh, spec, kind, uv, random);
            Joists(mesh, spec, kind, uv, random);
            for (int i = 0; i < spec.Stations; i++)
            {
                if (!spec.Joined || i > 0)             // a joined dock ends on one cap, not two on top of each other
                { Cap(mesh, spec, kind, uv, random, i); }
                Pilings(mesh, spec, kind, uv, random, i);
            }
            Curbs(mesh, spec, kind, uv, random, gaps ?? KwPierGaps.None);
        }

        // ------------- parts -------------

        /// Rows of planks across the deck, one row per board pitch along its length.
        private static void Boards(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random)
        {
            // One row per board plus its gap, e.g. a board of 0.14 and a gap of 0.01 give a row
            // every 0.15 m.
            float step = kind.Board + kind.Gap;
            float half = spec.Width * 0.5f;
            // The 2 cm margin drops a sliver row at the far end; the last row is cut at Length.
            for (float z0 = 0f; z0 < spec.Length - 0.02f; z0 += step)
            {
                Row(mesh, kind, uv, random, half, z0, Mathf.Min(z0 + kind.Board, spec.Length));
            }
        }

        /// <summary>
        /// Splits one row into boards at randomly staggered joints. The first board is between
        /// MinBoard and BoardRun long and the middle ones are BoardRun. The last takes what is
        /// left.
        /// </summary>
        private static void Row(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, System.Random random, float half, float z0, float z1)
        {
            var ends = new System.Collections.Generic.List<float> { -half };
            // The last run is never allowed to fall under MinBoard.
            for (float x = -half + MinBoard + (float)random.NextDouble() * (kind.BoardRun - MinBoard); x < half - MinBoard; x += kind.BoardRun)
            {
                ends.Add(x);
            }
            ends.Add(half);
            for (int i = 0; i + 1 < ends.Count; i++)
            {
                // Each inner end backs off by Joint, leaving an 8 mm seam between butted boards;
                // the deck's two outer edges stay flush.
                float a = ends[i] + (i > 0 ? Joint : 0f), b = ends[i + 1] - (i + 2 < ends.Count ? Joint : 0f);
                float camber = ((float)random.NextDouble() - 0.5f) * 0.006f;  // a proud or a hollowed board regardless of length.
                mesh.Box(new Vector3(a, camber - kind.Thick, z0), new Vector3(b, camber, z1), 0, uv, uv.Board(b - a));
            }
        }

        private static void Joists(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random)
        {
            // A width of 3 gives round(3.33) + 1 = 4 joists.
            int row = Mathf.Max(2, Mathf.RoundToInt(spec.Width / JoistSpacing) + 1);  // two at least, or the "spacing" divides by zero.

            // The outer joists sit 4 cm inboard of the deck edge.
            float edge = spec.Width * 0.5f - kind.Joist.x * 0.5f - 0.04f;
            for (int i = 0; i < row; i++)
            {
                float x = Mathf.Lerp(-edge, edge, i / (row - 1f));
                // Hung directly under the boards, whose underside is at -Thick.
                Along(mesh, kind, uv, random, new Vector2(x, -kind.Thick - kind.Joist.y * 0.5f), kind.Joist, new Vector2(0f, spec.Length));
            }
        }

        /// A square-section member laid along Z over `span`, cut into pieces no longer than <see cref="KwPierUv.Run"/>; round kinds get one log.
        private static void Along(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, System.Random random, Vector2 at, Vector2 size, Vector2 span)
        {
            if (kind.Round)
            { mesh.Log(new Vector3(at.x, at.y, span.x), new Vector3(at.x, at.y, span.y), size.x * 0.5f, uv, true, true); return; }
            Vector3 half = new Vector3(size.x, size.y, 0f) * 0.5f;
            // The 1 mm margin keeps float drift from adding a near-empty last piece.
            for (float z = span.x; z < span.y - 0.001f; z += uv.Run)
            {
                mesh.Box(new Vector3(at.x, at.y, z) - half, new Vector3(at.x, at.y, Mathf.Min(span.y, z + uv.Run)) + half, 2, uv, uv.Timber(uv.Run));
            }
        }

        /// A cross beam under the joists at one station, a log for round kinds.
        private static void Cap(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, int station)
        {
            float half = spec.Width * 0.5f;
            // Clamped so the beam never overhangs either end of the deck.
            float cz = Mathf.Clamp(spec.StationZ(station), kind.Cap.x * 0.5f, spec.Length - kind.Cap.x * 0.5f);
            if (kind.Round)
            {
                // Centred one radius down, so the log's top meets the joists' foot.
                float belly = kind.JoistFoot - kind.Cap.y * 0.5f;
                mesh.Log(new Vector3(-half, belly, cz), new Vector3(half, belly, cz), kind.Cap.y * 0.5f, uv, true, true);
                return;
            }
            mesh.Box(new Vector3(-half, kind.CapFoot, cz - kind.Cap.x * 0.5f), new Vector3(half, kind.JoistFoot, cz + kind.Cap.x * 0.5f), 0, uv, uv.Timber(spec.Width));
        }

        /// Two per station, one each side, sunk to that side's depth.
        private static void Pilings(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, int station)
        {
            Vector2 depths = spec.Depths[station];
            foreach ((float side, float depth) in new[] { (-1f, depths.x), (1f, depths.y) })
            {
                Piling(mesh, kind, uv, random, new Vector2(side * PostX(spec, kind), PostZ(spec, kind, station)), depth);
            }
        }

        /// One piling from the cap's foot down to `depth`: a log for round kinds, stacked square pieces otherwise.
        private static void Piling(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, System.Random random, Vector2 at, float depth)
        {
            // Depth is positive downward from the deck top at y 0. Ground higher than the cap foot
            // gives a negative length, and the check below skips it.
            float top = kind.CapFoot, bottom = -depth;
            float r = kind.Post * 0.5f;
            if (top - bottom < MinPiling)
            { return; }

            if (kind.Round)
            { mesh.Log(new Vector3(at.x, top, at.y), new Vector3(at.x, bottom, at.y), r, uv, true, false); return; }
            // Pieces stack from the cap down, and the lowest one is cut off at the ground.
            for (float y = top; y > bottom + 0.001f; y -= uv.Run)
            {
                mesh.Box(new Vector3(at.x - r, Mathf.Max(bottom, y - uv.Run), at.y - r), new Vector3(at.x + r, y, at.y + r), 1, uv, uv.Timber(uv.Run));
            }
        }

        /// <summary>Raised timber along each side of the deck, broken where the gaps say.</summary>
        private static void Curbs(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierUv uv, System.Random random, KwPierGaps gaps)
        {
            // With `foot` at half the curb height, the curb sits on the deck top at y 0.
            float edge = spec.Width * 0.5f - kind.Curb.x * 0.5f, foot = kind.Curb.y * 0.5f;

            // Each side's curb runs only where its own gaps leave room.
            foreach (Vector2 range in gaps.Runs(0, spec.Length))
            { Along(mesh, kind, uv, random, new Vector2(-edge, foot), kind.Curb, range); }
            foreach (Vector2 range in gaps.Runs(1, spec.Length))
            { Along(mesh, kind, uv, random, new Vector2(edge, foot), kind.Curb, range); }
        }

        // ------------- shared with the colliders -------------

        /// The pile line sits just inboard of each curb; one definition, or the posts and the fenders fall out of alignment.
        public static float PostX(KwPierSpec spec, KwPierKind kind)
        { return spec.Width * 0.5f - kind.PostIn; }

        /// <summary>
        /// The station's position along the dock, clamped so a post never sticks out past either end.
        /// </summary>
        public static float PostZ(KwPierSpec spec, KwPierKind kind, int station)
        { return Mathf.Clamp(spec.StationZ(station), kind.Post * 0.5f, spec.Length - kind.Post * 0.5f); }
    }
}
