using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The pen the ship's walls, deck and lids are drawn with, kept apart from
  /// the opening's own trim.

  public sealed class KwFramePen
  {
    private readonly MeshBuilder b;
    private readonly KwOpeningSurface s;

    /// <summary>
    /// Only the part of each piece between these two heights is drawn; Polygon, Rim and Lining all
    /// clip to them.
    /// </summary>
    private readonly float lo, hi;

    public KwFramePen(MeshBuilder b, KwOpeningSurface s, float lo, float hi)
    {
      this.b = b;
      this.s = s;
      this.lo = lo;
      this.hi = hi;
    }

    /// Shades the frame ring answering on that face, the way the piece is laid
    /// across the boards that cross it.

    public void Face(KwFrameRing r, float depth, float from, int kind, float perMetre = 0.5f)
    {
      float along = 0f;
      int board = -1;
      foreach (int j in r.Steps())
      {
        // The ring is closed, so the last step joins back to the first.
        int nx = (j + 1) % r.Count;
        // The grain run restarts at every new board, so each board's texture begins at its own
        // edge rather than carrying on from its neighbour.
        if (r.Board[j] != board) { along = 0f; board = r.Board[j]; }
        var g = Grain(r.Inner[j], r.Inner[nx], depth, along, Shift(board, kind, perMetre), perMetre);
        // Added before the floor skip, so a doorway's floor steps still move the grain along and
        // the boards after them stay lined up.
        along += g.Length;
        // Steps on a doorway's floor get no face or rim.
        if (r.Floor[j]) continue;
        Polygon(new List<Vector2> { r.Inner[j], r.Inner[nx], r.Outer[nx], r.Outer[j] }, depth, g);
        Rim(r.Outer[j], r.Outer[nx], depth, from, g);
      }
    }

    /// Shades that ring's inner edge from front to back, the lining running
    /// through the opening.

    public void Lining(KwFrameRing r, float front, float back)
    {
      float along = 0f;
      int board = -1;
      foreach (int j in r.Steps())
      {
        int nx = (j + 1) % r.Count;
        if (r.Board[j] != board) { along = 0f; board = r.Board[j]; }
        // The lining always uses grain kind 2 at the usual scale, whatever the face's kind.
        var g = Grain(r.Inner[j], r.Inner[nx], front, along, KwPlankGrain.Shift(board, 2), 0.5f);
        along += g.Length;
        var (p, q, seen) = Within(r.Inner[j], r.Inner[nx]);
        if (!seen || r.Floor[j]) continue;
        Quad(new[] { s.Point(p.x, p.y, front), s.Point(q.x, q.y, front), s.Point(q.x, q.y, back), s.Point(p.x, p.y, back) }, g);
      }
    }

    private KwFrameGrain Grain(Vector2 p, Vector2 q, float depth, float along, Vector2 shift, float perMetre)
    {
      var a = s.Point(p.x, p.y, depth);
      var c = s.Point(q.x, q.y, depth);
      return new KwFrameGrain(a, c, along, shift, perMetre);
    }

    /// Each board's own grain offset, only at the usual grain scale.

    private static Vector2 Shift(int board, int kind, float perMetre)
    {
      // At any other scale the board offsets are left out, so every board shares one grain.
      if (perMetre != 0.5f) return Vector2.zero;
      return KwPlankGrain.Shift(board, kind);
    }

    /// The section a frame piece can be showing: the piece clipped to the wall
    /// it answers on.

    private void Polygon(List<Vector2> face, float depth, KwFrameGrain g)
    {
      var clip = KwClip.Between(face, p => p.y, Vector2.LerpUnclamped, lo, hi);
      // A piece wholly above or below the wall clips to fewer than three points and draws nothing.
      if (clip.Count < 3) return;
      var q = clip.ConvertAll(p => s.Point(p.x, p.y, depth));
      b.Polygon(q, q.ConvertAll(g.Uv));
    }

    /// The part of one ring edge inside this wall, laid as its own flat quad
    /// between the two depths, so the strap and caulk around an opening is
    /// around that opening and not around the whole wall.

    private void Rim(Vector2 p0, Vector2 q0, float depth, float from, KwFrameGrain g)
    {
      var (p, q, seen) = Within(p0, q0);
      // Rims shorter than a tenth of a millimetre are skipped so no zero-area quad is laid.
      if (!seen || Vector2.Distance(p, q) <= 0.0001f) return;
      Quad(new[] { s.Point(p.x, p.y, depth), s.Point(q.x, q.y, depth), s.Point(q.x, q.y, from), s.Point(p.x, p.y, from) }, g);
    }

    private void Quad(Vector3[] corners, KwFrameGrain g)
    {
      var pts = new List<Vector3>(corners);
      b.Polygon(pts, pts.ConvertAll(g.Uv));
    }

    private (Vector2 p, Vector2 q, bool) Within(Vector2 p, Vector2 q)
    {
      float dy = q.y - p.y;
      // A level edge can't be cut by height, so it is kept whole or dropped whole by its own
      // height, with a small tolerance.
      if (Mathf.Abs(dy) < 1e-6f) return (p, q, p.y >= lo - 0.0001f && p.y <= hi + 0.0001f);
      // The fractions along the edge where it meets lo and hi; which one is smaller depends on
      // whether the edge runs up or down.
      float a = (lo - p.y) / dy, c = (hi - p.y) / dy;
      // Clamped to the edge itself, 0 to 1. For example, p.y 0, q.y 2, lo 0.5 and hi 1.5 give 0.25
      // to 0.75.
      float a0 = Mathf.Max(0f, Mathf.Min(a, c)), a1 = Mathf.Min(1f, Mathf.Max(a, c));
      return (Vector2.Lerp(p, q, a0), Vector2.Lerp(p, q, a1), a1 - a0 > 0.0001f);
    }
  }
}
