using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  public static class KwHoleAim
  {
    /// <summary>How steeply a path has to cross a hole's plane to meet it: about eight degrees.
    /// Anything flatter counts as missing the hole.</summary>
    public const float Slant = 0.15f;

    /// <summary>The index of the nearest hole a path meets before farthest, or -1, with how far
    /// along the path it is met.</summary>
    public static int Find(List<KwHullHole> holes, Vector3 from, Vector3 way, float margin, float farthest, out float along)
    {
      var hit = -1;
      along = farthest;
      for (var i = 0; i < holes.Count; i++)
      {
        var range = Meet(holes[i], from, way, margin);
        // Only a strictly nearer hole replaces the one found, so of two at the same range the
        // first is kept.
        if (range < 0 || range >= along) continue;
        (hit, along) = (i, range);
      }
      return hit;
    }

    /// <summary>How far along a path it meets one hole, or -1: when it crosses the hole's plane too
    /// flatly, behind its start, or outside the hole's radius widened by the margin.</summary>
    public static float Meet(KwHullHole hole, Vector3 from, Vector3 way, float margin)
    {
      var normal = hole.Normal;
      var climbed = Vector3.Dot(way, normal);
      if (Mathf.Abs(climbed) < Slant) return -1; // too flat to the hole's plane
      // The path's distance to the plane, divided by how fast it closes on it per unit of way. A
      // unit way gives range in world units.
      var range = Vector3.Dot(hole.Place - from, normal) / climbed;
      if (range < 0) return -1; // behind the gun
      // Where the path crosses the plane has to lie within the hole's radius plus the margin.
      var radius = hole.Radius + margin;
      return (from + way * range - hole.Place).sqrMagnitude > radius * radius ? -1 : range;
    }

    /// <summary>The index of the hole whose edge is nearest a point within reach, or -1, for work
    /// that has no path to aim with.</summary>
    public static int Nearest(List<KwHullHole> holes, Vector3 point, float reach)
    {
      var hit = -1;
      var off = reach;
      for (var i = 0; i < holes.Count; i++)
      {
        // Distance to the hole's edge, negative inside it, so a point within a hole beats any
        // outside.
        var distance = Vector3.Distance(holes[i].Place, point) - holes[i].Radius;
        if (distance >= off) continue;
        (hit, off) = (i, distance);
      }
      return hit;
    }
  }
}
