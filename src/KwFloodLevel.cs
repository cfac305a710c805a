/*
 * Measures how much water a run of hull slices holds under a tilted plane, and finds the plane
 * height that holds a given volume. Each slice is a flat section with a length along z. Within
 * each section the plane's height is shifted by n.z times the slice's Z, so one plane tilts across
 * all the slices. Solve bisects on Volume between the extremes that Range finds from the section
 * points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// <summary>The wetted area, volume and level of a run of hull slices under a water plane given by
  /// its normal and its height along that normal.</summary>
  public static class KwFloodLevel
  {
    // How many times Solve halves the level interval, and a level far above any hull, used to take
    // a slice's whole area.
    private const int Halvings = 22;
    private const float Full = 100000f;

    public static float Capacity(List<KwHullSlice> slices)
    {
      return Capacity(slices, 0, slices.Count);
    }
    public static float Capacity(List<KwHullSlice> slices, int first, int count)
    {
      var capacity = 0f;
      // The loop stops at the end of the list, so a run that reaches past it counts only the
      // slices that exist.
      for (var k = first; k < first + count && k < slices.Count; k++)
      {
        // A level of Full straight up lies above any section, so this takes the slice's whole
        // area.
        var width = KwSectionMath.Wet(slices[k].Shape, 0f, 1f, Full, out _);
        capacity += width * slices[k].Length;
      }
      return capacity;
    }

    public static float Volume(List<KwHullSlice> slices, Vector3 n, float d)
    {
      return Volume(slices, 0, slices.Count, n, d);
    }
    public static float Volume(List<KwHullSlice> slices, int first, int count, Vector3 n, float d)
    {
      var volume = 0f;
      for (var k = first; k < first + count && k < slices.Count; k++)
      {
        var s = slices[k];
        // Example: with n.z = 0.1, d = 2 and a slice at Z = 10, that section is cut at height 1.
        var area = KwSectionMath.Wet(s.Shape, n.x, n.y, d - (n.z * s.Z), out _);
        volume += area * s.Length;
      }
      return volume;
    }

    public static float Solve(List<KwHullSlice> slices, Vector3 n, float volume)
    {
      return Solve(slices, 0, slices.Count, n, volume);
    }
    public static float Solve(List<KwHullSlice> slices, int first, int count, Vector3 n, float volume)
    {
      Range(slices, first, count, n, out var low, out var high);
      // Each pass halves the interval, so 22 passes narrow it to about a four-millionth of its
      // starting span. A volume the run never reaches settles at the top of the range.
      for (var i = 0; i < Halvings; i++)
      {
        var middle = (low + high) / 2f;
        if (Volume(slices, first, count, n, middle) < volume) low = middle; else high = middle;
      }
      return (low + high) / 2f;
    }
    public static void Shares(List<KwHullSlice> slices, Vector3 n, float d, float[] areas, Vector2[] middles)
    {
      Shares(slices, 0, slices.Count, n, d, areas, middles);
    }
    /// <summary>Each slice's wetted area and centroid at a level.</summary>
    public static void Shares(List<KwHullSlice> slices, int first, int count, Vector3 n, float d, float[] areas, Vector2[] middles)
    {
      // The loop also stops at the end of areas, and slices outside the run keep their old values.
      for (var k = first; k < first + count && k < slices.Count && k < areas.Length; k++)
        areas[k] = KwSectionMath.Wet(slices[k].Shape, n.x, n.y, d - (n.z * slices[k].Z), out middles[k]);
    }

    public static bool Inside(List<KwHullSlice> slices, Vector3 local)
    {
      // Only the first slice whose span along z covers the point is tested. A point past every
      // slice counts as outside.
      foreach (var s in slices)
        if (Mathf.Abs(local.z - s.Z) <= s.Length / 2f)
          return Within(s.Shape, new Vector2(local.x, local.y));
      return false;
    }
    private static bool Within(Vector2[] shape, Vector2 p)
    {
      var inside = false;
      for (int i = 0, j = shape.Length - 1; i < shape.Length; j = i++)
      {
        var a = shape[i]; var b = shape[j];
        // This is an even-odd test: each edge that straddles the point's height and crosses to its
        // right flips the result. j trails i, so the last edge closes the outline.
        if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + ((b.x - a.x) * (p.y - a.y) / (b.y - a.y)))
          inside = !inside;
      }
      return inside;
    }

    private static void Range(List<KwHullSlice> slices, int first, int count, Vector3 n, out float low, out float high)
    {
      var a = float.MaxValue; var b = float.MinValue; low = a; high = b;
      for (var k = first; k < first + count && k < slices.Count; k++)
      {
        var s = slices[k];
        foreach (var p in s.Shape)
        {
          var along = (n.x * p.x) + (n.y * p.y) + (n.z * slices[k].Z);
          b = Mathf.Min(low, along); a = Mathf.Max(high, along); low = b; high = a;
        }
      }
      // A run with no points leaves low above high, so both are set to zero.
      if (low > high) { low = 0f; high = 0f; }
    }
  }
}
