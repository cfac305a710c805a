using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // Accumulates kit-space faces and turns them into a Unity mesh. Vertices are
  // stored already converted to Unity space and re-centred on the piece pivot.
  public sealed class MeshBuilder {
    readonly Vector3 pivot;
    readonly List<Vector3> vertices = new();
    readonly List<Vector2> uvs = new();
    // Which course or floor row each vertex belongs to, written to UV channel
    // 2 when KeepsRows is set.
    public const int RowChannel = 2;
    public Vector2 Row { get; set; }
    public bool KeepsRows { get; set; }
    readonly List<Vector2> rows = new();
    readonly List<int> triangles = new();

    public MeshBuilder(Vector3 pivot) { this.pivot = pivot; }

    public void Polygon(List<Vector3> kit, List<Vector2> uv) { Polygon(kit, uv, uv); }

    // One side of a face only.
    public void Face(List<Vector3> kit, List<Vector2> uv) {
      if (kit.Count >= 3) Fan(kit, uv, false);
    }

    // Both sides of a face, so it shows whichever way it is looked at.
    public void Polygon(List<Vector3> kit, List<Vector2> front, List<Vector2> back) {
      if (kit.Count < 3) return;
      Fan(kit, front, false);
      Fan(kit, back, true);
    }

    // A fan off the ring's centroid; the ring must not repeat its first vertex.
    void Fan(List<Vector3> ring, List<Vector2> uv, bool back) {
      int first = vertices.Count;
      Vector3 c = Vector3.zero; Vector2 cuv = Vector2.zero;
      // Each vertex is divided before it is summed, which gives the same average; the uv list must
      // be at least as long as the ring.
      for (int i = 0; i < ring.Count; i++) { c += ring[i] / ring.Count; cuv += uv[i] / ring.Count; }
      Add(c, cuv);
      for (int i = 0; i < ring.Count; i++) Add(ring[i], uv[i]);
      for (int i = 0; i < ring.Count; i++) {
        int a = first + 1 + i, b = first + 1 + (i + 1) % ring.Count;
        // The back face reverses the winding, so it faces the other way with its own UVs.
        triangles.AddRange(back ? new[] { first, a, b } : new[] { first, b, a });
      }
    }

    // Remap every UV already emitted.
    public void MapUv(Func<Vector2, Vector2> map) {
      for (int i = 0; i < uvs.Count; i++) uvs[i] = map(uvs[i]);
    }

    void Add(Vector3 kit, Vector2 uv) {
      // Every Row set before a face is written per vertex, so Row has to be set before the face is
      // added.
      vertices.Add(KwMesh.ToUnity(kit - pivot));
      uvs.Add(uv);
      rows.Add(Row);
    }

    public Mesh ToMesh(string name) {
      Mesh m = new() { name = name };
      // Above 65000 vertices 16-bit indices can no longer reach every vertex.
      if (vertices.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      m.SetVertices(vertices);
      m.SetUVs(0, uvs);
      if (KeepsRows) m.SetUVs(RowChannel, rows);
      // Every vertex white.
      m.SetColors(new List<Color>(new Color[vertices.Count]).ConvertAll(_ => Color.white));
      m.SetTriangles(triangles, 0);
      m.RecalculateNormals();
      m.RecalculateTangents();
      m.RecalculateBounds();
      return m;
    }
  }
}
