using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The frame ring the hull's planking is meshed against, walked the way
  /// around so its edges keep the order they are shaded in.

  public sealed class KwFrameRing
  {
    /// <summary>
    /// Longest step an edge is split into; a 0.2 edge becomes ceil(0.2 / 0.08) = 3 steps.
    /// </summary>
    public const float Step = 0.08f;

    private const float Corner  = 30f;
    private const float Bend    = 0.5f;

    private KwFrameRing(List<Vector2> inner, List<Vector2> outer, List<int> board, List<bool> floor, int first)
    {
      Inner = inner;
      Outer = outer;
      Board = board;
      Floor = floor;
      First = first;
    }

    public List<Vector2> Inner { get; }
    public List<Vector2> Outer { get; }
    public List<int> Board { get; }
    public List<bool> Floor { get; }
    public int First { get; }
    public int Count => Inner.Count;

    /// The segments the ring is walked in, starting where the boards restart.

    public IEnumerable<int> Steps()
    {
      // Starting at First puts the board count's 0 first, so the board numbers rise along the
      // walk.
      for (int k = 0; k < Count; k++) yield return (First + k) % Count;
    }

    /// Splits each edge of the inner and outer outlines into the same number
    /// of short steps, giving each step its board and whether it lies on a
    /// doorway's floor.

    public static KwFrameRing Of(List<Vector2> inner, List<Vector2> outer, bool door, float sill)
    {
      var i = new List<Vector2>();
      var o = new List<Vector2>();
      var edge = new List<int>();
      for (int k = 0; k < inner.Count; k++)
      {
        int nx = (k + 1) % inner.Count;
        // Inner and outer edges get one shared step count from the longer of the two, so Inner[j]
        // and Outer[j] always face each other.
        int steps = Steps(inner[k], inner[nx], outer[k], outer[nx]);
        for (int j = 0; j < steps; j++)
        {
          i.Add(Vector2.Lerp(inner[k], inner[nx], (float)j / steps));
          o.Add(Vector2.Lerp(outer[k], outer[nx], (float)j / steps));
          edge.Add(k);
        }
      }
      var (board, last) = Boards(inner, edge);
      // A step is on the floor only for a doorway, and only when both ends of its source edge lie
      // at or below the sill.
      var floor = edge.ConvertAll(k => door && inner[k].y <= sill + 1e-4f
        && inner[(k + 1) % inner.Count].y <= sill + 1e-4f);
      // Board and floor are indexed by step, and First is a step index, not an outline corner.
      return new KwFrameRing(i, o, board, floor, last);
    }

    /// One count for a whole band, so its loops stay in step.

    public static int Steps(Vector2 a0, Vector2 a1, Vector2 c0, Vector2 c1)
      => Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Vector2.Distance(a0, a1), Vector2.Distance(c0, c1)) / Step));

    /// Gives each segment the board it lies in, counting up from the segment
    /// the walk starts on, one more at every edge where a board starts.

    private static (List<int> board, int first) Boards(List<Vector2> ring, List<int> edge)
    {
      var start = Starts(ring);
      // With no board start found at all, the walk starts at corner 0 and everything stays board
      // 0.
      int first = Mathf.Max(0, start.IndexOf(true));
      int from = Mathf.Max(0, edge.IndexOf(first));
      var board = new List<int>(new int[edge.Count]);
      int n = 0;
      for (int w = 0; w < edge.Count; w++)
      {
        int e = (from + w) % edge.Count;
        int region = edge[e];
        // The count only goes up on entering a new edge that starts a board, not on every step
        // within it.
        if (w > 0 && start[region] && edge[(e - 1 + edge.Count) % edge.Count] != region) n++;
        board[e] = n;
      }
      return (board, from);
    }

    /// Where a board starts: at a sharp corner, or where a run of gentle
    /// bends begins or ends.

    private static List<bool> Starts(List<Vector2> ring)
    {
      int n = ring.Count;
      var turn = new List<float>();
      for (int k = 0; k < n; k++)
        turn.Add(Vector2.Angle(ring[k] - ring[(k - 1 + n) % n], ring[(k + 1) % n] - ring[k]));
      var bends = new List<bool>();
      // A corner counts as bending only when it and the next corner both turn gently, so a single
      // gentle kink doesn't make a run.
      for (int k = 0; k < n; k++) bends.Add(Bends(turn[k]) && Bends(turn[(k + 1) % n]));
      var start = new List<bool>();
      for (int k = 0; k < n; k++)
        start.Add(turn[k] > Corner || bends[k] != bends[(k - 1 + n) % n]);
      return start;
    }

    private static bool Bends(float turn) => turn > Bend && turn <= Corner;
  }
}
