using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// A covering's boards: a backing slab with a row of boards over it, each
  /// with its own grain, so the cover reads as wood.

  public static class KwLeafBoards
  {
    public const float Board = 0.15f;
    public const float Groove = 0.006f;
    public const float Deep = 0.005f;

    /// `across` is the height the boards are spread over; each board is the
    /// outline clipped to its own strip, with a groove between neighbours.

    public static void Draw(MeshBuilder b, List<Vector2> outline, float across, float t,
      Func<Vector3, Vector3> place)
    {
      // For example, an across of 0.5 gives round(3.33) = 3 boards; the count is always held
      // between 2 and 10.
      int boards = Mathf.Clamp(Mathf.RoundToInt(across / Board), 2, 10);
      // The backing slab stops Deep short of the face, so the boards stand out in front of it.
      Slab(b, outline, 0f, t - Deep, true, KwPlankGrain.Shift(boards, 3), place);
      for (int i = 0; i < boards; i++)
      {
        // The outer edges are pushed out by 1 so the outermost boards keep the outline's own edge;
        // only inner edges give up half a groove each.
        float lo = across * i / boards + (i > 0 ? Groove / 2f : -1f);
        float hi = across * (i + 1) / boards - (i + 1 < boards ? Groove / 2f : -1f);
        var band = KwClip.Between(outline, p => p.y, Vector2.LerpUnclamped, lo, hi);
        // A strip the outline doesn't reach leaves fewer than three points and is skipped.
        if (band.Count >= 3)
          Slab(b, band, t - Deep, t, false, KwPlankGrain.Shift(i, 3), place);
      }
    }

    /// The leaf's shape: a rectangle standing on its bottom edge, or a circle
    /// for a round one.

    public static List<Vector2> Outline(KwLeafPlan leaf)
    {
      var s = leaf.Size;
      if (!leaf.Round)
        return new List<Vector2>
        {
          new Vector2(-s.x / 2f, 0f), new Vector2(s.x / 2f, 0f),
          new Vector2(s.x / 2f, s.y), new Vector2(-s.x / 2f, s.y),
        };
      var ring = new List<Vector2>();
      float r = s.y / 2f;
      // A round leaf is 20 points, with diameter s.y and its bottom resting at y 0 like the
      // rectangle.
      for (int i = 0; i < 20; i++)
      {
        float a = i * 2f * Mathf.PI / 20;
        ring.Add(new Vector2(Mathf.Cos(a) * r, r + Mathf.Sin(a) * r));
      }
      return ring;
    }

    /// A slab of the outline between two depths: its front face, its back
    /// when asked for, and its edges.

    private static void Slab(MeshBuilder b, List<Vector2> outline, float z0, float z1, bool back, Vector2 shift, Func<Vector3, Vector3> place)
    {
      Face(b, outline, z1, shift, place);
      if (back) Face(b, outline, z0, shift, place);
      float along = 0f;
      for (int k = 0; k < outline.Count; k++)
      {
        var p = outline[k];
        var q = outline[(k + 1) % outline.Count];
        float next = along + Vector2.Distance(p, q);
        var faces = new List<Vector3> { new Vector3(p.x, p.y, z0), new Vector3(q.x, q.y, z0), new Vector3(q.x, q.y, z1), new Vector3(p.x, p.y, z1) };
        var uv = new List<Vector2> { KwPlankGrain.At(along, z0, shift), KwPlankGrain.At(next, z0, shift), KwPlankGrain.At(next, z1, shift), KwPlankGrain.At(along, z1, shift) };
        b.Polygon(faces.ConvertAll(c => place(c)), uv);
        along = next;
      }
    }

    /// One face of the outline at one depth.

    private static void Face(MeshBuilder b, List<Vector2> outline, float z, Vector2 shift, Func<Vector3, Vector3> place)
    {
      b.Polygon(outline.ConvertAll(p => place(new Vector3(p.x, p.y, z))),
        outline.ConvertAll(p => KwPlankGrain.At(p.x, p.y, shift)));
    }
  }
}
