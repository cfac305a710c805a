using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {

  /// <summary>One wall of a cabin: a path along the deck, and an outline of distance along that path against height.
  /// <see cref="At"/> turns a point of the outline and a depth into the wall's place in the ship.</summary>
  public sealed class KwCabinWall {
    public const float Thick = 0.06f;

    readonly List<Vector2> path;                           // the wall's line along the deck
    readonly List<float> marks = new List<float>();        // where the path turns, measured along it
    readonly List<Vector2> inward = new List<Vector2>();   // sideways at each corner

    public List<KwOpening> Openings { get; private set; } = new List<KwOpening>();
    List<List<Vector2>> holes;                                 // computed once: building and drawing use the same rectangles

    public KwCabinWall(string name, List<Vector2> path, List<Vector2> outline) {
      Name = name; this.path = path; Outline = outline;
      Measure();
    }

    /// <summary>Cut the wall: keep the openings on this wall that fit its surface, and remember their outlines as holes.</summary>
    public KwCabinWall Cut(List<KwOpening> openings) {
      var surface = new KwWallSurface(this);
      Openings = openings.FindAll(o => o.Wall == Name && KwOpeningSurfaces.Fits(surface, o));
      // Holes are taken once here, so Pieces and the mesh cut the same rectangles; null when the
      // wall has no openings.
      holes = Openings.Count > 0 ? Openings.ConvertAll(o => o.Outline(0f)) : null;
      return this;
    }

    public string Name { get; }
    public List<Vector2> Outline { get; }                                         // distance along the path, and height
    public IReadOnlyList<Vector2> Path { get { return path; } }
    public float Length { get { return marks[marks.Count - 1]; } }
    public IReadOnlyList<float> Marks { get { return marks; } }

    void Measure() {                                       // marks[i] is the distance from the start of the wall to corner i
      marks.Add(0f);
      for (int i = 1; i < path.Count; i++) marks.Add(marks[i - 1] + Vector2.Distance(path[i - 1], path[i]));
      for (int i = 0; i < path.Count; i++) {               // the way a face bends at this corner so its depth stays parallel either side of it
        // The average of the normals of the legs either side of the corner; the end corners use
        // their single leg twice.
        var k = (Right(Mathf.Max(0, i - 1)) + Right(Mathf.Min(path.Count - 2, i))).normalized;
        // Dividing by the cosine between that average and the next leg keeps the wall's thickness
        // even around a bend. The floor of 0.5 caps the stretch at twice for corners sharper than
        // 120 degrees.
        var denominator = Mathf.Max(0.5f, Vector2.Dot(k, Right(Mathf.Min(path.Count - 2, i))));

        inward.Add(k / denominator);
      }
    }
    Vector2 Right(int i) { var d = (path[i + 1] - path[i]).normalized; return new Vector2(d.y, -d.x); }

    /// <summary>The point <paramref name="u"/> along the wall at height <paramref name="z"/>, moved <paramref name="depth"/> off the path.</summary>
    public Vector3 At(float u, float z, float depth) {
      var i = Segment(u);
      // A leg of near-zero length takes t = 0 so there is no divide by zero.
      var t = marks[i + 1] - marks[i] <= 1e-5f ? 0f : Mathf.Clamp01((u - marks[i]) / (marks[i + 1] - marks[i]));
      var lie = Vector2.LerpUnclamped(path[i], path[i + 1], t) + Vector2.LerpUnclamped(inward[i], inward[i + 1], t) * depth;
      return new Vector3(lie.x, lie.y, z);
    }
    /// <summary>
    /// Values of u past the end fall to the last leg, and values before zero to the first, so At
    /// extrapolates along them.
    /// </summary>
    public int Segment(float u) { for (int i = 0; i + 2 < marks.Count; i++) if (u <= marks[i + 1]) return i; return marks.Count - 2; }
    /// <summary>The way the wall runs along the deck, and the way to its side, on one leg.</summary>
    public (Vector2 along, Vector2 away) Way(int i) { var d = (path[i + 1] - path[i]).normalized; return (d, new Vector2(d.y, -d.x)); }

    /// <summary>The wall in pieces: the outline cut into half-metre rows, each row cut at the path's corners, and the holes cut out of
    /// every piece. Each piece records its row and the leg of the path it stands on.</summary>
    public List<(List<Vector2> outline, int row, int support)> Pieces() {
      var pieces = new List<(List<Vector2>, int, int)>();
      var band = Heights(Outline);
      const float step = 0.5f;

      // Rows sit on a fixed half-metre grid from zero, not from the outline's bottom. An outline
      // from -0.05 to 2.3 gives rows -1 to 4.
      for (int r = Mathf.FloorToInt(band.bottom / step + 1e-3f); r * step < band.top - 1e-3f; r++) {
        var strip = KwClip.Between(Outline, p => p.y, Vector2.LerpUnclamped, r * step, (r + 1) * step);
        if (strip.Count < 3) continue;
        for (int k = 0; k + 1 < marks.Count; k++) {
          var part = KwClip.Between(strip, p => p.x, Vector2.LerpUnclamped, marks[k], marks[k + 1]);
          if (part.Count < 3) continue;
          foreach (var sheet in KwOpeningCut.Apart(part, p => p, Vector2.LerpUnclamped, holes)) pieces.Add((sheet, r, k));
        }
      }
      return pieces;
    }

    /// <summary>The rectangles the pieces cover, leg by leg and row by row, with pieces stacked one on another joined into one box.</summary>
    public List<(float xLow, float xHigh, float z0, float z1, int support)> Boxes() {
      var boxes = new List<(float xLow, float xHigh, float z0, float z1, int support)>();
      // Sorted by leg then row, so pieces stacked on one leg sit next to each other and the merge
      // below can join them.
      foreach (var (piece, r, k) in Pieces().OrderBy(p => p.support).ThenBy(p => p.row)) {
        var band = Heights(piece);
        var t = Narrowest(piece, band.bottom, band.top);
        // Slivers narrower than 5 cm or lower than 2 cm are dropped.
        if (t.xHigh - t.xLow < 0.05f || band.top - band.bottom < 0.02f) continue;
        var last = boxes.Count - 1;
        // A piece is joined to the previous box only on the same leg, with edges within 1 cm and
        // its bottom meeting that box's top.
        if (last >= 0 && boxes[last].support == k && Mathf.Abs(boxes[last].xLow - t.xLow) < 0.01f && Mathf.Abs(boxes[last].xHigh - t.xHigh) < 0.01f
            && Mathf.Abs(boxes[last].z1 - band.bottom) < 0.01f) boxes[last] = (t.xLow, t.xHigh, boxes[last].z0, band.top, k);
        else boxes.Add((t.xLow, t.xHigh, band.bottom, band.top, k));
      }
      return boxes;
    }

    public static (float bottom, float top) Heights(List<Vector2> outline) {
      float b = float.MaxValue, t = float.MinValue;
      foreach (var p in outline) { b = Mathf.Min(b, p.y); t = Mathf.Max(t, p.y); }
      return (b, t);
    }

    /// <summary>The narrower of the piece's spans at its bottom and at its top.</summary>
    static (float xLow, float xHigh) Narrowest(List<Vector2> piece, float z0, float z1) {
      float l0 = float.MaxValue, h0 = float.MinValue, l1 = float.MaxValue, h1 = float.MinValue;
      const float epsilon = 1e-3f;
      foreach (var p in piece) {
        if (Mathf.Abs(p.y - z0) < epsilon) { l0 = Mathf.Min(l0, p.x); h0 = Mathf.Max(h0, p.x); }
        if (Mathf.Abs(p.y - z1) < epsilon) { l1 = Mathf.Min(l1, p.x); h1 = Mathf.Max(h1, p.x); }
      }
      // The inner span at both heights, so the box stays inside a sloping piece. If nothing lies
      // at one height, the result is empty and the piece is skipped.
      return (Mathf.Max(l0, l1), Mathf.Min(h0, h1));
    }
  }
}
