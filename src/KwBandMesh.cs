using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Painted stripes, as a mesh laid over the hull: the hull is kept exactly as it stands, and each
/// stripe is the hull's own surface, read off <see cref="KwStrakes.Corner"/>, lifted a little along
/// the hull's own outward direction so it is lit as the hull is.
/// </summary>
public static class KwBandMesh {
    /// <summary>How far the paint stands off the planking.</summary>
    public const float Proud = 0.006f;

    /// <summary>The girth height of one band slot.</summary>
    const float W = 0.5f;

    /// <summary>The tolerance below a band's floor.</summary>
    const float OnEdge = 1e-4f;

    /// <returns>One mesh per colour painted, with the colour's index in <see cref="KwPaint.Names"/>.</returns>
    public static List<(int Colour, Mesh Mesh)> Meshes(KwDef def, string paint) {
        var made = new List<(int, Mesh)>();
        var read = KwPaint.Read(paint);
        // With fewer than two stations there is no gap to paint.
        if (read.Count == 0 || def.Stations.Count < 2) return made;

        var girth = KwGirth.Of(def);
        for (int colour = 0; colour < KwPaint.Names.Length; colour++) {
            List<KwBand> in_colour = read.FindAll(b => b.Colour == colour);
            if (in_colour.Count == 0) continue;

            Mesh mesh = Builder(def, girth, in_colour).ToMesh(def.Name + "_paint");
            // When a colour falls wholly outside the hull's slots, its empty mesh is destroyed
            // here, since a native mesh is not freed by the collector.
            if (mesh.vertexCount > 0) made.Add((colour, mesh)); else Object.Destroy(mesh);
        }
        return made;
    }

    /// <summary>
    /// Only the stripes: both sides of the hull, every gap between stations, every slot a band covers.
    /// </summary>
    public static MeshBuilder Builder(KwDef def, KwGirth girth, List<KwBand> bands) {
        var b = new MeshBuilder(new Vector3(def.Pivot.x, 0f, def.Pivot.y)) { KeepsRows = true };
        foreach (KwBand band in bands) {
            // Band slots are clamped to the girth slots the hull has; a band wholly outside them
            // paints nothing.
            for (int k = Mathf.Max(band.From, girth.Lowest); k <= Mathf.Min(band.To, girth.Highest); k++) {
                foreach (float side in new[] { 1f, -1f }) {
                    for (int s = 0; s + 1 < def.Stations.Count; s++) Gap(b, girth, s, side, k);
                }
            }
        }
        return b;
    }

    /// <summary>The paint quads of one gap of one band, one side of the hull, cut to the band's slot and
    /// kept apart from openings by <see cref="KwOpeningSkin.Apart"/>.</summary>
    static void Gap(MeshBuilder b, KwGirth girth, int s, float side, int k) {
        float[] inner = girth.Of(s);
        float[] outer = girth.Of(s + 1);
        // Slot k covers girth k*0.5 to (k+1)*0.5; for example, k=2 spans 1.0 to 1.5.
        float floor = k * W, top = (k + 1) * W;

        for (int along = 0; along + 1 < inner.Length; along++) {
            // A strip that ends within OnEdge above the floor is skipped, so no sliver is drawn on
            // the edge.
            if (Mathf.Max(inner[along + 1], outer[along + 1]) < floor + OnEdge) continue;
            if (Mathf.Min(inner[along], outer[along]) >= top) continue;

            var rim = new List<KwGirthPoint> {
                KwStrakes.Corner(girth, s, along, side, k),
                KwStrakes.Corner(girth, s, along + 1, side, k),
                KwStrakes.Corner(girth, s + 1, along + 1, side, k),
                KwStrakes.Corner(girth, s + 1, along, side, k),
            };
            foreach (List<KwGirthPoint> piece in KwOpeningSkin.Apart(girth, side, KwClip.Between(rim, p => p.Girth, KwGirthPoint.Lerp, floor, top))) {
                Face(b, k, side, piece);
            }
        }
    }

    /// <summary>Lifts <paramref name="piece"/> off the strake it lies on, and records it.</summary>
    static void Face(MeshBuilder b, int k, float side, List<KwGirthPoint> piece) {
        if (piece.Count < 3) return;

        // Each point stands off the strake's own lift, and Proud more, so the paint sits over the
        // planking rather than in it.
        List<Vector3> points = piece.ConvertAll(p => p.At + p.Out * (KwStrakes.Proud(p, k) + Proud));
        List<Vector2> uv = piece.ConvertAll(p => KwUv.Strake(true, p.Along, k, p.Girth - k * W));
        b.Row = new Vector2(k, side);
        // On the far side the order is reversed, so the faces wind outward there as well.
        if (side < 0f) { points.Reverse(); uv.Reverse(); }
        b.Face(points, uv);
    }
}
