namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    // The anchor rope flaked in its bin: a core band, and one rope swept around it in turns that run
    // along the bin and back as riders over the top.
    public static class KwAnchorCoil
    {
        // The cable's own radius.
        public const float Rope = 0.024f;

        // How far the turns reach along the bin either side of its middle.
        public const float Reach = 0.305f;

        // The radii the turns are laid at, and the core band's radius and half length.
        private const float Under = 0.119f, Full = 0.161f, Riding = 0.203f, Core = 0.1334f, CoreEnd = 0.332f;

        // The radius at the two ends of the rope.
        private const float Tucked = 0.107f;

        // The rope's outermost radius, and the radius over the riders.
        public const float Outer = 0.191f, Ridden = 0.233f;

        // Where the first turn meets the bed.
        public const float Bed = 0.014f;

        // Turns are spaced one rope diameter apart.
        const float Pitch = 2f * Rope;

        // The turns laid as riders over the top, and how far they cross back along the bin.
        const float Riders = 3.6f;
        /// <summary>
        /// Cross, like the knots, is measured in turns, so edits here and there must agree.
        /// </summary>
        const float Cross = 0.17f;

        // The turns of the first pass: the whole length of the bin at one pitch.
        const float Turns = 2f * Reach / Pitch;
        /// <summary>
        /// Start is the angle in radians where the first turn begins.
        /// </summary>
        const float Start = 2.2f;

        // A slight wander along and out, eased in from both ends, so the turns do not lie machine-true.
        const float WanderAlong = 0.004f, WanderOut = 0.003f;


        /// <summary>
        /// Tube keeps its own sides = 6 and Centres uses 12 directly, so Sides and PerTurn do not
        /// change the mesh.
        /// </summary>
        const int Sides = 6, PerTurn = 12, CoreSides = 16;

        // Where the rope lies along the bin and how far out, by turns from its start.
        static readonly (float S, float Heave, float Full)[] Knots =
        {
            (0f, -Reach, Tucked),
            (0.3f, -Reach, Full),
            (13.008334f, Reach, Full),
            (13.308334f, Reach, Riding),
            (16.908335f, 0.1322f, Riding),
            (17.408335f, -0.0378f, Riding),
            (17.758333f, -0.0578f, Tucked),
        };

        // The coil's outer radius at y: from RidersFrom on the riders lie over it.
        public static float Surface(float y) => y >= RidersFrom ? Ridden : Outer;
        /// <summary>
        /// RidersFrom sets which radius Surface returns; it must stay in step with the riders' span
        /// in Knots.
        /// </summary>
        public const float RidersFrom = 0.1082f;

        // The flake as a mesh.
        public static Mesh ToMesh()
        {
            var made = Make();
            var mesh = new Mesh { name = "KW_anchor_coil" };
            // Points and normals are built in the kit's frame and turned to Unity's by
            // KwMesh.ToUnity.
            mesh.SetVertices(made.Points.ConvertAll(KwMesh.ToUnity));
            mesh.SetNormals(made.Normals.ConvertAll(KwMesh.ToUnity));
            mesh.SetUVs(0, made.Uvs);
            mesh.SetTriangles(made.Triangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Made Make()
        {
            var made = new Made();
            // The core goes in first; each band keeps its own first index, so the order only fixes
            // index ranges.
            CoreBand(made);
            Tube(made, Centres());
            return made;
        }

        // The core the rope is wound on: a sixteen-sided band along the bin.
        static void CoreBand(Made made)
        {
            int first = made.Points.Count;
            for (int j = 0; j <= CoreSides; j++)
            {
                float u = j * 2 * Mathf.PI / CoreSides;
                var rim = new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u));
                foreach (float wy in new[] { -CoreEnd, CoreEnd })
                    made.Add(new Vector3(0, wy, 0.52f) + rim * Core, rim, new Vector2(u * Core, wy / Pitch));
            }
            // One ring more than CoreSides closes the seam with its own UVs; the two points per
            // ring are the two ends of the band.
            made.Band(first, CoreSides + 1, 2);
        }

        // The rope's centreline, twelve points a turn, following the knots with the wander added.
        static List<Vector3> Centres()
        {
            var last = Knots[Knots.Length - 1].S;
            // Twelve points per turn: the last knot at about 17.76 turns gives 214 segments and
            // 215 points.
            int count = Mathf.CeilToInt(last * 12);
            var centres = new List<Vector3>();
            for (int i = 0; i <= count; i++)
            {
                float s = last * i / count;
                float angle = Start + s * 2 * Mathf.PI;
                var (along, rim) = At(s);
                // The wander ramps in over the first and last 0.3 turns, so both tucked ends lie
                // exactly on their knots.
                float ease = Mathf.Clamp01(Mathf.Min(s, last - s) / 0.3f);
                // The clamp keeps the wander from carrying the rope past either end of the bin.
                along = Mathf.Clamp(along + ease * WanderAlong * Mathf.Sin(angle + 1.3f * s), -Reach, Reach);
                rim += ease * (WanderOut * Mathf.Sin(2 * angle + 0.7f * s)
                             + WanderOut * Mathf.Sin(0.9f * s + 0.4f));

                // The coil's axis runs along y at height 0.52, the same centre as the core band.
                centres.Add(new Vector3(rim * Mathf.Cos(angle), along, 0.52f + rim * Mathf.Sin(angle)));
            }
            return centres;
        }

        static (float Along, float Rim) At(float s)
        {
            int k = 0;
            while (k + 2 < Knots.Length && s > Knots[k + 1].S) k++;
            var (s0, a0, r0) = Knots[k];
            var (s1, a1, r1) = Knots[k + 1];
            float t = Mathf.Clamp01((s - s0) / (s1 - s0));
            return (Mathf.Lerp(a0, a1, t), Mathf.Lerp(r0, r1, t));
        }

        // A circular rope swept along the run-out, facetted six ways around it.
        // u runs along the run-out, v around it.
        static void Tube(Made made, List<Vector3> centres)
        {
            int first = made.Points.Count, sides = 6;
            float along = 0;
            for (int c = 0; c < centres.Count; c++)
            {
                along += c > 0 ? (centres[c] - centres[c - 1]).magnitude : 0;
                var centre = centres[c];
                // End points take one-sided differences; in between, a central difference smooths
                // the frame.
                var tangent = (centres[Mathf.Min(c + 1, centres.Count - 1)]
                             - centres[Mathf.Max(c - 1, 0)]).normalized;
                // Outward is taken from the coil's axis, so the tube's frame does not twist around
                // the rope.
                var outward = new Vector3(centre.x, 0, centre.z - 0.52f).normalized;
                var inward = Vector3.Cross(tangent, outward).normalized;
                var radial = Vector3.Cross(inward, tangent);
                for (int j = 0; j <= sides; j++)
                {
                    float angle = j * 2 * Mathf.PI / sides;
                    var side = radial * Mathf.Cos(angle) + inward * Mathf.Sin(angle);
                    // u is the distance run along the rope; v goes 0 to 2 around it, so the
                    // texture repeats twice per turn.
                    made.Add(centre + side * Rope, side, new Vector2(along, 2f * j / sides));
                }
            }
            made.Band(first, centres.Count, sides + 1);
        }

        public sealed class Made
        {
            public readonly List<Vector3> Points = new List<Vector3>(), Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();

            public void Add(Vector3 point, Vector3 normal, Vector2 uv)
            {
                Points.Add(point);
                Normals.Add(normal);
                Uvs.Add(uv);
            }

            public void Band(int first, int rings, int size)
            {
                for (int r = 0; r + 1 < rings; r++)
                    for (int k = 0; k + 1 < size; k++)
                    {
                        // Each quad joins ring r to ring r+1 at columns k and k+1 as two
                        // triangles.
                        int i = first + r * size + k, j = i + size, m = j + 1, n = i + 1;
                        Triangles.AddRange(new[] { i, j, m, i, m, n });
                    }
            }
        }
    }
}
