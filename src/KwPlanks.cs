using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // Plank geometry: a station's outline offset through the planking, transom
  // boards and deck slabs.
  public static class KwPlanks {
    public const float Thick = 0.08f;
    public const float Lap = 0.025f;

    // The inner face, one plank thick in.
    public static UnityEngine.Vector2[] Inside(UnityEngine.Vector2[] half) => Offset(half, -Thick);

    // Each point moved along its outward normal by the given distance.
    public static UnityEngine.Vector2[] Offset(UnityEngine.Vector2[] half, float distance) {
      UnityEngine.Vector2[] result = new UnityEngine.Vector2[half.Length];
      for (int i = 0; i < half.Length; i++) {
        // The outward normal is taken for the +1 side; Y and Z of the normal give the 2D
        // direction.
        UnityEngine.Vector3 n = Normal(new Station(0f, half), i, 1f);
        result[i] = half[i] + new UnityEngine.Vector2(n.y, n.z) * distance;
      }
      return result;
    }

    // A boarded transom across one station: courses of boards on both faces,
    // counted from the given level, and a rim closing the edge between them.
    public static void TransomBoard(MeshBuilder b, Station s, float outward = 1f, float level = 0f) {
      List<UnityEngine.Vector2> cross = TransomOutline(s);

      // Each course is 0.5 high.
      float low = float.MaxValue, high = float.MinValue, ply = 0.5f;
      foreach (UnityEngine.Vector2 p in cross) {
        low = Mathf.Min(low, p.y);
        high = Mathf.Max(high, p.y);
      }
      // The inner face sits 0.02 beyond the station and the outer face one plank thick the other
      // way, each along outward.
      float inner = s.X + 0.02f * outward, outer = s.X - Thick * outward;
      // Starting from a floor keeps the courses lined up on level multiples of ply even below it:
      // with level 0 and low -0.7, courses begin at -1.0.
      for (int k = Mathf.FloorToInt((low - level) / ply); level + k * ply < high; k++) {
        List<UnityEngine.Vector2> row = KwClip.Between(cross, p => p.y - level,
          (a, t, c) => UnityEngine.Vector2.LerpUnclamped(a, t, c), k * ply, (k + 1) * ply);
        b.Row = new UnityEngine.Vector2(k, 0f);
        TransomRow(b, row, inner, k, level + k * ply);
        TransomRow(b, row, outer, k, level + k * ply);
      }
      TransomRim(b, cross, inner, outer);
    }

    static List<UnityEngine.Vector2> TransomOutline(Station s) {
      // The outline is pushed 0.04 outward, which puts the board past the hull skin.
      UnityEngine.Vector2[] ins = Offset(s.Half, 0.04f);
      List<UnityEngine.Vector2> cross = new(ins);
      // The mirrored side is added in reverse order, so the two halves make a single ring round
      // the transom.
      for (int i = ins.Length - 1; i >= 0; i--) cross.Add(new UnityEngine.Vector2(-ins[i].x, ins[i].y));
      return cross;
    }

    static void TransomRow(MeshBuilder b, List<UnityEngine.Vector2> row, float x, int r, float foot) {
      // Slices that clip to fewer than three points are skipped.
      if (row.Count < 3) return;
      b.Polygon(row.ConvertAll(p => new Vector3(x, p.x, p.y)),
                row.ConvertAll(p => KwUv.Transom(p.x, r, p.y - foot)));
    }

    static void TransomRim(MeshBuilder b, List<UnityEngine.Vector2> outline, float aft, float fore) {
      float u = 0f;
      // V runs across the rim's thickness, while U measures the distance walked round the outline.
      float v = UnityEngine.Mathf.Abs(aft - fore);
      b.Row = UnityEngine.Vector2.zero;
      for (int i = 0; i < outline.Count; i++) {
        UnityEngine.Vector2 p0 = outline[i], p1 = outline[(i + 1) % outline.Count];
        float next = u + UnityEngine.Vector2.Distance(p0, p1);
        b.Polygon(new List<Vector3> { new(aft, p0.x, p0.y), new(aft, p1.x, p1.y),
                                      new(fore, p1.x, p1.y), new(fore, p0.x, p0.y) },
          new List<UnityEngine.Vector2> { KwUv.Strake(true, u, 0, 0f), KwUv.Strake(true, next, 0, 0f),
                                          KwUv.Strake(true, next, 0, v), KwUv.Strake(true, u, 0, v) });
        u = next;
      }
    }

    internal static Vector3 Base(Station s, int i, float side) {
      return new Vector3(s.X, side * s.Half[i].x, s.Half[i].y);
    }
    // The outward normal at a point, from the difference between its
    // neighbours; straight out to the side where they coincide.
    internal static Vector3 Normal(Station s, int i, float side) {
      UnityEngine.Vector2[] p = s.Half;
      UnityEngine.Vector2 d = p[Mathf.Min(i + 1, p.Length - 1)] - p[Mathf.Max(i - 1, 0)];
      // Where the neighbours coincide, as at a one-point end, the normal points straight out to
      // that side.
      if (d.sqrMagnitude < 1e-8f) return new Vector3(0f, side, 0f);
      UnityEngine.Vector2 n = new UnityEngine.Vector2(d.y, -d.x).normalized;
      return new Vector3(0f, side * n.x, n.y);
    }

    // A deck slab: the underside one plank thick below the top, and its sides.
    public static void DeckSlab(MeshBuilder b, List<Vector3> top, Func<Vector3, UnityEngine.Vector2> uv) {
      List<Vector3> bottom = top.ConvertAll(p => p - new Vector3(0f, 0f, Thick));
      b.Polygon(bottom, bottom.ConvertAll(p => uv(p)));
      DeckEdges(b, top, uv);
    }

    // The ring's own sides -- the deck's wall, whether or not there is a
    // bottom to close it.
    public static void DeckEdges(MeshBuilder b, List<Vector3> top, Func<Vector3, UnityEngine.Vector2> uv) {
      List<Vector3> bottom = top.ConvertAll(p => p - new Vector3(0f, 0f, Thick));
      for (int i = 0; i < top.Count; i++) {
        int j = (i + 1) % top.Count;
        List<Vector3> quad = new() { top[i], top[j], bottom[j], bottom[i] };
        b.Polygon(quad, quad.ConvertAll(p => uv(p)));
      }
    }
  }
}
