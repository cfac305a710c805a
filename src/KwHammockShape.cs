using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // The hammock's own shape, bars and cloth both. World space here is kit
  // space, not Unity's: x through the ends, z up, y to port.
  public static class KwHammockShape {
    public const string Stamp = "hammock-2";
    /// <summary>
    /// Bar is the bar's half-length across, 0.45. The ropes land inside it at 0.425.
    /// </summary>
    public const float Cloth = 1.9f, Shortest = 1.5f, Ends = 0.3f, Width = 0.8f,
      Sag = 0.15f, Curl = 0.09f, Bar = 0.45000002f;
    // Along and across the cloth mesh; the ropes run the same lines.
    const int Along = 16, Across = 6;
    /// <summary>
    /// This is built once and shared, since the grid never changes size.
    /// </summary>
    static int[] triangles;

    // The cloth's length for a span: the span less its ends, kept between
    // the shortest and the full cloth.
    public static float ClothFor(float span)
      => Mathf.Clamp(span - Ends, Shortest, Cloth);

    // Unity's frame (z forward, y up) to the kit's, which is what ends up
    // on the mesh and in the spec.
    public static Vector3 Kit(Vector3 unity) => new Vector3(unity.z, -unity.x, unity.y);

    // The cloth between the two bars, as a grid drawn on both faces so it
    // shows from below as well as above.
    public static Mesh ClothMesh(KwHammockSling sling, string name) {
      var vertices = new List<Vector3>();
      var uvs = new List<Vector2>();
      // Each face gets its own copy of the vertices, so RecalculateNormals gives the two faces
      // opposite normals.
      for (var face = 0; face < 2; face++)
        for (var i = 0; i <= Along; i++)
          for (var j = 0; j <= Across; j++) {
            var u = i / (float)Along;
            var v = j / (float)Across;
            // The cloth mesh is laid out relative to Middle and Rest through In. Preview draws in
            // plain kit space.
            vertices.Add(KwMesh.ToUnity(
              sling.In(sling.ClothPoint((u - 0.5f) * sling.Length, (v - 0.5f) * Width))));
            uvs.Add(new Vector2(u, v));
          }
      var mesh = new Mesh { name = name };
      return Finish(mesh, vertices, uvs);
    }

    // The two bars as round logs.
    public static Mesh BarsMesh(KwHammockSling sling, string name) {
      var builder = new MeshBuilder(Vector3.zero);
      foreach (var (a, b) in sling.Bars())
        Solid.Log(builder, sling.In(a), sling.In(b), 0.026f, 6);
      return builder.ToMesh(name);
    }

    // Bars, ropes and cloth in one mesh for the placement preview.
    public static void Preview(MeshBuilder b, KwHammockSling sling) {
      foreach (var (a, c) in sling.Bars()) Solid.Log(b, a, c, 0.026f, 6);
      foreach (var (a, c) in sling.Ropes()) Solid.Log(b, a, c, 0.012f, 4);
      for (var i = 0; i < Along; i++)
        for (var j = 0; j < Across; j++) {
          var quad = new List<Vector3> {
            Grid(sling, i, j), Grid(sling, i + 1, j),
            Grid(sling, i + 1, j + 1), Grid(sling, i, j + 1)
          };
          // The preview cloth is drawn one-sided.
          b.Polygon(quad, Solid.Planar(quad));
        }
    }

    static Vector3 Grid(KwHammockSling sling, int i, int j)
      => sling.ClothPoint(sling.Length * (i / (float)Along - 0.5f),
        Width * (j / (float)Across - 0.5f));

    static Mesh Finish(Mesh mesh, List<Vector3> vertices, List<Vector2> uvs) {
      mesh.SetVertices(vertices);
      mesh.SetUVs(0, uvs);
      mesh.SetColors(vertices.ConvertAll(_ => Color.white));
      mesh.SetTriangles(triangles ?? (triangles = Triangles()), 0);
      mesh.RecalculateNormals();
      mesh.RecalculateTangents();
      mesh.RecalculateBounds();
      return mesh;
    }

    static int[] Triangles() {
      var t = new List<int>();
      const int W = Across + 1, H = Along + 1, F = W * H;
      for (var i = 0; i < Along; i++)
        for (var j = 0; j < Across; j++) {
          // Here a is (i, j), b is the next across, c is the next along, and d is diagonal to a.
          int a = i * W + j, b = a + 1, c = a + W, d = c + 1;
          t.AddRange(new[] { a, c, b, b, c, d });
          // The back face uses the second copy, offset by F, with the winding reversed.
          t.AddRange(new[] { F + a, F + b, F + c, F + b, F + d, F + c });
        }
      return t.ToArray();
    }
  }
}
