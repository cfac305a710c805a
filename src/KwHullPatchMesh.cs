/*
 * Generates the fallback patch mesh: a stack of thin boxes filling a square 2 * reach on a side in
 * local X/Y, each laid along X and stacked in Y, with their backs on the Z = 0 plane. Lay fills
 * shared vertex lists from a Random seeded by the caller, so a given seed always gives the same
 * layout. Box writes the six quads of one board into those lists, and Boards turns the lists into
 * a Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Lengths of wood over the hole they have to cover: at least two, at
    /// most six, each a little overlapping the next.
    public static class KwHullPatchMesh
    {
        public const float Thick = 0.03f;
        public const float Board = 0.16f;
        public const float Lap = 0.03f;
        public const float Proud = 0.004f;
        public const float Skew = 0.012f;
        /// <summary>
        /// Each board's centre is moved randomly along X by up to half this amount either way.
        /// </summary>
        public const float Shift = 0.05f;

        private static readonly Vector3[] Faces =
        {
            Vector3.forward, Vector3.back,
            Vector3.up, Vector3.down,
            Vector3.right, Vector3.left,
        };

        /// Square on the hole, square on the hull: each board turned a little,
        /// shifted a little, and every other one set a touch proud.
        public static Mesh Boards(float reach, int seed)
        {
            KwPatchLists lay = Lay(reach, seed);
            Mesh mesh = new Mesh { name = "KW_hull_patch" };
            mesh.SetVertices(lay.Points);
            mesh.SetNormals(lay.Normals);
            mesh.SetUVs(0, lay.Uvs);
            mesh.SetTriangles(lay.Triangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static KwPatchLists Lay(float reach, int seed)
        {
            KwPatchLists lay = new KwPatchLists();
            System.Random random = new System.Random(seed);
            float span = 2f * reach;
            // The board count is the span over Board, rounded and clamped to 2 through 6; e.g.
            // reach 0.5 gives span 1, 1 / 0.16 = 6.25, rounded to 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(span / Board), 2, 6);
            // Depth is stretched so that count boards overlapping by Lap fill the span exactly:
            // count * depth - (count - 1) * Lap = span. With span 1 and 6 boards, depth = 1.15 / 6
            // ≈ 0.192.
            float depth = (span + Lap * (count - 1)) / count;
            for (int i = 0; i < count; i++)
            {
                // Each length is 94% to 106% of the span.
                float length = span * (0.94f + 0.12f * (float)random.NextDouble());
                float grain = (float)random.NextDouble();
                // Board i steps up from -reach by depth - Lap, so the last one ends at +reach. Its
                // centre Z of 0.015 is half of Thick, which puts the back face on Z = 0; odd
                // boards sit Proud further out.
                Vector3 middle = new Vector3(
                    Shift * ((float)random.NextDouble() - 0.5f),
                    -reach + depth / 2f + i * (depth - Lap), 0.015f + Proud * (i % 2));
                // The quaternion below, built from sin and cos of turn, rotates by twice turn
                // about Z. The full tilt is therefore at most atan(Skew / half-length) either way,
                // moving each end by about Skew at most.
                float turn = Mathf.Atan2(Skew, length / 2f) * (2f * (float)random.NextDouble() - 1f) / 2f;
                Box(lay, middle, new Vector3(length, depth, Thick),
                    new Quaternion(0f, 0f, Mathf.Sin(turn), Mathf.Cos(turn)), grain);
            }
            return lay;
        }

        private static void Box(KwPatchLists lay, Vector3 middle, Vector3 size, Quaternion turn, float grain)
        {
            foreach (Vector3 outward in Faces)
            {
                // across must not be parallel to the face normal, so X faces use forward and all
                // other faces use right.
                Vector3 across = Mathf.Abs(outward.x) > 0.5f ? Vector3.forward : Vector3.right;
                Vector3 down = Vector3.Cross(outward, across);
                int at = lay.Points.Count;
                for (int i = 0; i < 4; i++)
                {
                    float left = i == 1 || i == 2 ? 1f : -1f;
                    float up = i >= 2 ? 1f : -1f;
                    // outward plus ±across plus ±down gives a face corner of the unit cube at ±1;
                    // scaling by half the size fits it to the board.
                    Vector3 corner = Vector3.Scale(outward + across * left + down * up, size / 2f);
                    lay.Points.Add(middle + turn * corner);
                    lay.Normals.Add(turn * outward);
                    // U runs with the board's length and is offset by grain, so boards start at
                    // different points of the texture.
                    lay.Uvs.Add(new Vector2(grain + (corner.x + size.x / 2f) / 2f,
                        (corner.y + corner.z) / 2f + 0.5f));
                }
                // Two triangles per face share the quad's first and third corners.
                lay.Triangles.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }
        }
    }

    public sealed class KwPatchLists
    {
        public List<Vector3> Points { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector2> Uvs { get; } = new List<Vector2>();
        public List<int> Triangles { get; } = new List<int>();
    }
}
