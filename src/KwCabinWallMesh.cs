using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

  /// <summary>A cabin wall drawn from <see cref="KwCabinWall"/>'s pieces: each piece as an inside and an outside face one wall's thickness
  /// apart, and a rim along the outline joining the two.</summary>
  public static class KwCabinWallMesh {
    /// <summary>Draws both faces of every piece, then the rim.</summary>
    public static void Draw(MeshBuilder b, KwCabinWall wall) {
      float shift = Shift(wall.Name), c = 0.5f;
      foreach (var (piece, row, support) in wall.Pieces()) {
        // The texture's v is measured from each row's own bottom, so every half-metre row starts
        // its strake afresh.
        var foot = row * c;
        b.Polygon(piece.ConvertAll(p => wall.At(p.x, p.y, 0f)),
          piece.ConvertAll(p => KwUv.Strake(true, p.x + shift, row, p.y - foot)));
        b.Polygon(piece.ConvertAll(p => wall.At(p.x, p.y, KwCabinWall.Thick)),
          piece.ConvertAll(p => KwUv.Strake(false, p.x + shift, row, p.y - foot)));
      }
      Rim(b, wall);
    }

    /// <summary>Each wall's offset along the texture, so neighbouring walls do not repeat one another.</summary>
    static float Shift(string name) { return name == "back" ? 3f : name == "left" ? 17f : name == "front" ? 31f : 45f; }

    /// <summary>The edge of the wall: a strip along every leg of the outline, from the inside face to the outside one.</summary>
    static void Rim(MeshBuilder b, KwCabinWall wall) {
      var o = wall.Outline;
      float acc = 0f;
      for (int i = 0; i < o.Count; i++) {
        // Each leg split at the path's corners, so every strip lies on one leg.
        var edge = Cut(wall, o[i], o[(i + 1) % o.Count]);
        for (int j = 0; j + 1 < edge.Count; j++) {
          var p = edge[j]; var q = edge[j + 1];
          var pos = new List<Vector3> { wall.At(p.x, p.y, 0), wall.At(q.x, q.y, 0), wall.At(q.x, q.y, KwCabinWall.Thick), wall.At(p.x, p.y, KwCabinWall.Thick) };
          float after = acc + Vector2.Distance(p, q);
          // Strips with no length in the ship, such as on a zero-length leg, are not drawn, but
          // acc still moves on.
          if ((pos[1] - pos[0]).sqrMagnitude > 1e-8f)
            b.Polygon(pos, new List<Vector2> { KwUv.Strake(true, acc, 0, 0), KwUv.Strake(true, after, 0, 0), KwUv.Strake(true, after, 0, KwCabinWall.Thick), KwUv.Strake(true, acc, 0, KwCabinWall.Thick) });
          acc = after;
        }
      }
    }

    /// <summary>The edge from <paramref name="p"/> to <paramref name="q"/>, split at every corner of the wall's path that falls strictly
    /// between them.</summary>
    static List<Vector2> Cut(KwCabinWall wall, Vector2 p, Vector2 q) {
      var edge = new List<Vector2> { p };
      float lo = Mathf.Min(p.x, q.x), hi = Mathf.Max(p.x, q.x);
      var along = new List<float>();
      foreach (var mark in wall.Marks)                       // the corners of the wall's path
        if (mark > lo + 1e-4f && mark < hi - 1e-4f) along.Add(mark);
      along.Sort();
      // Corners are taken in the direction the edge runs. A vertical edge has no corners strictly
      // inside it, so the divide below is never by zero.
      if (q.x < p.x) along.Reverse();
      foreach (var other in along) edge.Add(Vector2.LerpUnclamped(p, q, (other - p.x) / (q.x - p.x)));
      edge.Add(q);
      return edge;
    }
  }
}
