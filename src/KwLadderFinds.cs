using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // What stands along an edge where a ladder might go, each as a span measured along the edge: doorways,
  // windows, posts and other ladders.
  public static class KwLadderFinds {
    // How far off an edge an opening or a post may stand and still count.
    public const float Near = 0.35f;
    // How far off an edge, across and in height, another ladder's top may be.
    public const float OnEdge = 0.3f;
    // How square to an edge a direction must be to count as along it or out of it.
    private const float Square = 0.7f;
    // How much a thing must reach past the floor and below the edge to be in the way.
    private const float Gap = 0.05f;

    // The doors and windows in walls along a run.
    public static void Openings(KwLadderEdge edge, List<KwOpeningWall> walls, Func<Vector3, Vector3> world,
                                Func<float, float> floor, List<KwLadderBound> into) {
      foreach (var wall in walls) {
        foreach (var opening in wall.Openings) {
          if (Opening(edge, wall.Surface, opening, world, floor) is KwLadderBound bound) { into.Add(bound); }
        }
      }
    }

    private static KwLadderBound? Opening(KwLadderEdge edge, KwOpeningSurface surface, KwOpening o,
                                          Func<Vector3, Vector3> world, Func<float, float> floor) {
      // Openings are widened by their frame on both sides, so the frame is also kept clear.
      var outset = KwOpeningFrames.Width(o.Frame).Item1;
      var height = o.Sill + o.Height / 2;
      var left = world(surface.Point(o.U0 - outset, height, 0));
      var right = world(surface.Point(o.U1 + outset, height, 0));
      // Both ends must lie within 0.35 of the edge.
      if (edge.Off(left) > Near || edge.Off(right) > Near) { return null; }
      var reach = edge.Along(left);
      var reaches = edge.Along(right);
      var lengthways = (reach + reaches) / 2;
      var deck = world(surface.Point(o.U, o.Sill, 0)).y;
      var top = world(surface.Point(o.U, o.Top, 0)).y;
      // Openings running across the edge are dropped, as are ones entirely below the floor or
      // above the edge.
      if (!Lengthwise(edge, right - left, lengthways)
          || !Between(edge, lengthways, Mathf.Min(deck, top), Mathf.Max(deck, top), floor)) { return null; }
      var kind = o.IsDoorway ? KwLadderBoundKind.Door : KwLadderBoundKind.Opening;
      return new KwLadderBound(Mathf.Min(reach, reaches), Mathf.Max(reach, reaches), kind, KwLadderBound.Word(kind));
    }

    // The posts standing up out of an edge, wherever they stand along it.
    public static void Posts(KwLadderEdge edge, List<List<Vector3>> posts, Func<Vector3, Vector3> world,
                             Func<float, float> floor, List<KwLadderBound> into) {
      foreach (var post in posts) {
        var foot = world(post[0]);
        var head = world(post[post.Count - 1]);
        // Posts are placed on the edge by their head, so a leaning post counts where it ends.
        var reach = edge.Along(head);
        if (edge.Off(head) <= Near && Between(edge, reach, Mathf.Min(foot.y, head.y), Mathf.Max(foot.y, head.y), floor)) {
          // Each post blocks a fixed 0.24 centred on where it stands.
          into.Add(new KwLadderBound(reach - 0.12f, reach + 0.12f, KwLadderBoundKind.Solid, "corner"));
        }
      }
    }

    // Another ladder whose top lies on the edge, at its height, and faces out over it.
    public static void Ladder(KwLadderEdge edge, Vector3 top, Vector3 facing, List<KwLadderBound> into) {
      var along = edge.Along(top);
      var way = new Vector3(facing.x, 0, facing.z);
      if (edge.Off(top) > OnEdge || Mathf.Abs(top.y - edge.At(along).y) > OnEdge || way.sqrMagnitude < 1e-6f
          || Vector3.Dot(way.normalized, edge.OutwardAt(along)) < Square) { return; }
      var kind = KwLadderBoundKind.Ladder;
      // Another ladder blocks 0.5, centred on its top.
      into.Add(new KwLadderBound(along - 0.25f, along + 0.25f, kind, KwLadderBound.Word(kind)));
    }

    // Whether a run lies along the edge rather than across it.
    private static bool Lengthwise(KwLadderEdge edge, Vector3 run, float s) {
      var flat = new Vector3(run.x, 0, run.z);
      return flat.sqrMagnitude > 1e-6f && Mathf.Abs(Vector3.Dot(flat.normalized, edge.WayAt(s))) >= Square;
    }

    // Whether something spanning lo to hi reaches above the floor and below the edge at that point.
    private static bool Between(KwLadderEdge edge, float s, float lo, float hi, Func<float, float> floor) {
      // Gap trims 0.05 at each end, so something just touching the floor or the edge is not in the
      // way.
      return hi > floor(s) + Gap && lo < edge.At(s).y - Gap;
    }
  }
}
