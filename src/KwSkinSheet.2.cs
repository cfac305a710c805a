using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// A grid of corners, one row per station, whose cells carry their own outward direction and a
// quad for nearness tests. Rows may be carried a step past either end, and each row may get an
// extra corner dropped below its first.
public sealed class KwSkinSheet {
  private const float Down = .5f;  // how far the extra corner drops below a row's first point

  public KwSkinSheet(Vector3[][] rows, Func<int, int, Vector3> outward,
      bool before, bool after, bool below = false) {
    // First is 1 only when a row is carried before and there are at least two rows to carry from.
    First = before && rows.Length > 1 ? 1 : 0;
    Last = rows.Length - 1;
    Low = below ? 1 : 0;
    // Lowering comes before carrying, so carried rows include the lowered corner too.
    this.rows = Carried(Lowered(rows, below), before, after);
    // Last is shifted by First so it still names the last real row after a row is inserted before
    // it.
    Last += First;
    Width = int.MaxValue;
    // Width is the shortest row, so every cell index stays in range even when rows differ in
    // length.
    foreach (var row in this.rows) Width = Mathf.Min(Width, row.Length);

    outs = new Vector3[Mathf.Max(0, this.rows.Length - 1)][];
    quads = new KwSkinQuad[outs.Length][];
    for (var i = 0; i < outs.Length; i++) {
      outs[i] = new Vector3[Mathf.Max(0, Width - 1)];
      quads[i] = new KwSkinQuad[Mathf.Max(0, Width - 1)];
      for (var j = 0; j < outs[i].Length; j++) {
        // The outward callback gets j minus Low, so a lowered column passes -1 and callers clamp
        // it.
        outs[i][j] = outward(i, j - Low);
        quads[i][j] = new KwSkinQuad(this.rows[i][j], this.rows[i][j + 1],
          this.rows[i + 1][j + 1], this.rows[i + 1][j]);
      }
    }
  }

  // A side's sheet: each station's half outline set to that side, its cells' outward taken
  // from the neighbouring stations.
  public static KwSkinSheet Side(List<Station> stations, float side,
      bool before = false, bool after = false, bool below = false) {
    var rows = stations.ConvertAll(s => Array.ConvertAll(s.Half,
      p => new Vector3(s.X, side * p.x, p.y))).ToArray();

    var from = before ? 1 : 0;
    return new KwSkinSheet(rows,
      (i, j) => Outward(stations, i - from, Mathf.Max(j, 0), side), before, after, below);
  }

  // A keel's sheet: the two keelson points of each station, its cells facing by the keel's
  // slope between stations.
  public static KwSkinSheet Keel(List<Station> stations,
      bool before = false, bool after = false) {
    var rows = stations.ConvertAll(s => new[] {
      new Vector3(s.X, -s.Half[0].x, s.Half[0].y), new Vector3(s.X, s.Half[0].x, s.Half[0].y)
    }).ToArray();

    var from = before ? 1 : 0;
    return new KwSkinSheet(rows,
      (i, j) => Under(stations, Mathf.Clamp(i - from, 0, stations.Count - 2)), before, after);
  }

  public int First { get; }
  public int Last { get; }
  public int Low { get; }  // 1 where each row carries a lowered corner before its first
  public int Width { get; }

  // Each cell's own outward, so a run's box can weight its fit by where its own face lies.
  public Vector3 Out(int i, int j) => outs[i][j];

  private readonly Vector3[][] rows;
  private readonly Vector3[][] outs;
  private readonly KwSkinQuad[][] quads;

  // A point in a cell, bilinear between its four corners: s runs from row to row, t across a
  // row.
  public Vector3 Point(int i, int j, float s, float t) {
    return Vector3.Lerp(Vector3.Lerp(rows[i][j], rows[i][j + 1], t),
      Vector3.Lerp(rows[i + 1][j], rows[i + 1][j + 1], t), s);
  }

  // Whether a point lies within reach of the cell or of any cell beside it.
  public bool Near(Vector3 p, int i, int j, float reach) {
    if (quads[i][j].Near(p, reach)) return true;
    for (var di = -1; di <= 1; di++)
      for (var dj = -1; dj <= 1; dj++) {
        var a = i + di;
        var b = j + dj;
        // The eight neighbours are checked with bounds, so cells on the sheet's border test only
        // what exists.
        if ((di != 0 || dj != 0) && a >= 0 && a < quads.Length
            && b >= 0 && b < quads[a].Length && quads[a][b].Near(p, reach)) return true;
      }

    return false;
  }

  // The rows with one more carried a step past the start, the end, or both.
  private static Vector3[][] Carried(Vector3[][] rows, bool before, bool after) {
    if (rows.Length < 2) return rows;
    var list = new List<Vector3[]>(rows);
    if (before) list.Insert(0, Beyond(rows[0], rows[1]));
    if (after) list.Add(Beyond(rows[rows.Length - 1], rows[rows.Length - 2]));
    return list.ToArray();
  }

  // One row a step beyond an end row, away from the row beside it by the same distance.
  private static Vector3[] Beyond(Vector3[] end, Vector3[] next) {
    var row = new Vector3[Mathf.Min(end.Length, next.Length)];
    // Mirrors the neighbour through the end row: end 5 and next 4 give 6.
    for (var c = 0; c < row.Length; c++) row[c] = 2 * end[c] - next[c];
    return row;
  }

  // Every row with a corner added before its first, Down below it.
  private static Vector3[][] Lowered(Vector3[][] rows, bool below) {
    return below ? Array.ConvertAll(rows, row => {
      var lowered = new Vector3[row.Length + 1];
      Array.Copy(row, 0, lowered, 1, row.Length);
      lowered[0] = row[0] - new Vector3(0, 0, Down);
      return lowered;
    }) : rows;
  }

  // A side cell's outward: the sum of its two stations' segment normals.
  private static Vector3 Outward(List<Station> stations, int i, int j, float side) {
    i = Mathf.Clamp(i, 0, stations.Count - 2);
    return Outward(stations[i].Half, j, side) + Outward(stations[i + 1].Half, j, side);
  }

  // A keel cell's facing, from the keel's slope between two stations.
  private static Vector3 Under(List<Station> stations, int i) {
    return new Vector3(stations[i + 1].Half[0].y - stations[i].Half[0].y, 0,
      stations[i].X - stations[i + 1].X);
  }

  private static Vector3 Outward(Vector2[] half, int j, float side) {
    var slant = half[j + 1] - half[j];
    // A zero-length segment gives no normal rather than a NaN from normalising.
    if (slant.sqrMagnitude < 1e-8f) return Vector3.zero;

    var outward = new Vector2(slant.y, -slant.x).normalized;
    return new Vector3(0, side * outward.x, outward.y);
  }
}
