using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // One run of an edge where a ladder could stand: its points, the way out along each stretch, and whether
  // it is open there. Positions along it are measured from its first point.
  public sealed class KwLadderEdge {
    // The run from its first point to its last, with one way out per stretch.
    public KwLadderEdge(List<Vector3> points, List<Vector3> outwards, Piece piece, bool open, string start, string end, int part = -1) {
      // The lists are kept, not copied, so callers must not change them afterwards. points needs
      // at least two entries, and outwards one per stretch.
      this.points = points;
      outs = outwards;
      Piece = piece;
      Open = open;
      StartName = start;
      EndName = end;
      Part = part;
      // marks[i] is the distance along the edge to points[i]. For points 2 m and then 3 m apart,
      // marks are 0, 2 and 5.
      for (var i = 1; i < points.Count; i++) { marks.Add(marks[i - 1] + Vector3.Distance(points[i - 1], points[i])); }
    }

    private readonly List<Vector3> points;
    private readonly List<Vector3> outs;
    private readonly List<float> marks = new List<float> { 0 };

    public Piece Piece { get; }
    public int Part { get; }
    public bool Open { get; }
    public string StartName { get; }
    public string EndName { get; }
    public float Length => marks[marks.Count - 1];
    public Vector3 Middle => At(Length / 2);

    public Vector3 At(float s) {
      var i = Stretch(s);
      var span = marks[i + 1] - marks[i];
      // A stretch of zero length yields its start point, not a division by zero.
      return Vector3.Lerp(points[i], points[i + 1], span > 1e-5f ? (s - marks[i]) / span : 0);
    }

    /// <summary>
    /// Clamped so that one way out given for several stretches is still found.
    /// </summary>
    public Vector3 OutwardAt(float s) { return outs[Mathf.Min(Stretch(s), outs.Count - 1)]; }

    // The flat direction the edge runs in at a point along it.
    public Vector3 WayAt(float s) {
      var i = Stretch(s);
      var way = Flat(points[i + 1] - points[i]);
      return way.sqrMagnitude > 1e-8f ? way.normalized : Vector3.zero;
    }

    public float Along(Vector3 point) { return Nearest(point).Item1; }
    public float Off(Vector3 point) { return Nearest(point).Item2; }

    private int Stretch(float s) {
      // Each s falls in the first stretch whose end it does not pass. Values below zero use the
      // first stretch and values past the end use the last, so At extrapolates there.
      for (var i = 0; i + 2 < marks.Count; i++) { if (s <= marks[i + 1]) { return i; } }
      return marks.Count - 2;
    }

    // How far along the edge a point comes, where it comes nearest, and how far off it stands then.
    private (float, float) Nearest(Vector3 point) {
      var best = (0f, float.MaxValue);
      for (var i = 0; i + 1 < points.Count; i++) {
        var run = Flat(points[i + 1] - points[i]);
        var into = Flat(point - points[i]);
        // Projection along the stretch, clamped to its ends, on the flat plane only, so height
        // never adds to the distance.
        var t = run.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(into, run) / run.sqrMagnitude) : 0;
        var off = (into - run * t).magnitude;
        if (off < best.Item2) { best = (marks[i] + (marks[i + 1] - marks[i]) * t, off); }
      }

      return best;
    }

    private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }
  }
}
