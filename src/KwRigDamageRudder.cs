using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
  /// <summary>The rudder blade, cut back where chunks have been bitten out of it.</summary>
  ///
  /// <remarks>The blade is one mesh with its whole length in it, so a break clips it and
  /// the new end is capped. Once the blade is whole again it grows back through
  /// <see cref="KwRigRise"/>.</remarks>
  public sealed class KwRigDamageRudder : MonoBehaviour
  {
    private KwRigPiece piece;
    private MeshFilter filter;
    private Mesh whole;
    /// <summary>
    /// Starts empty so the first Show always cuts; afterwards holds the last condition key, which
    /// lets an unchanged condition skip the re-cut.
    /// </summary>
    private string shown = "";
    /// <summary>
    /// The blade fraction left at the last Show; starting at 1 means a blade never cut does not
    /// grow on its first Show.
    /// </summary>
    private float left = 1f;

    public static KwRigDamageRudder Add(Transform blade, KwRigPiece piece)
    {
      MeshFilter filter = blade != null ? blade.GetComponent<MeshFilter>() : null;

      // The blade's vertices are read back when cutting, so a missing or unreadable mesh gets no
      // component and the caller gets null.
      if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
        return null;

      KwRigDamageRudder rudder = blade.gameObject.AddComponent<KwRigDamageRudder>();
      rudder.piece = piece;
      rudder.filter = filter;
      rudder.whole = filter.sharedMesh;
      return rudder;
    }

    /// <summary>Re-cut the blade to whatever the condition holds for it now.</summary>
    public void Show(KwRigCondition condition)
    {
      string key = condition.Key(piece.Index, "r");

      if (key == shown)
        return;

      shown = key;

      List<KwRigMark> chunks = condition.Chunks(piece.Index);
      // Only a cut copy is destroyed; the original mesh is never destroyed here, since the filter
      // falls back to it.
      Mesh old = filter.sharedMesh != whole ? filter.sharedMesh : null;

      filter.sharedMesh = chunks.Count == 0 ? whole : Cut(chunks);

      if (old != null)
        Destroy(old);

      float before = left;
      left = KwRigBlade.Left(piece, chunks);

      // Grows only when the blade has just become whole after losing more than 1% of its length; a
      // blade already whole keeps before at or near 1 and does not grow again.
      if (chunks.Count == 0 && before < 0.99f)
        KwRigRise.Grow(transform, before);
    }

    /// <summary>The piece's mesh with what has broken away off it.</summary>
    ///
    /// <remarks>Each triangle is clipped to the kept side of the break. A triangle lying
    /// wholly forward of the break region is kept as it is.</remarks>
    private Mesh Cut(List<KwRigMark> chunks)
    {
      KwRigBladeCut cut = new KwRigBladeCut(whole.vertices, whole.normals, whole.uv);
      List<List<int>> clipped = new List<List<int>>();

      List<float> heights = KwRigBlade.Heights(piece, chunks);

      // Every sub-mesh is clipped against the same shared point lists, so new points from one
      // sub-mesh keep their indices for the others.
      for (int sub = 0; sub < whole.subMeshCount; sub++)
        clipped.Add(cut.Clip(whole.GetTriangles(sub),
            z => KwRigBlade.BrokenAt(piece, chunks, z), heights,
            KwRigBlade.Forward(piece, chunks)));

      // Caps go into the first sub-mesh only, taking its material.
      cut.Ends(clipped[0], piece, chunks);

      Mesh damaged = new Mesh();

      damaged.name = whole.name + "_hurt";
      // 32-bit indices, because clipping and capping add points and can push the count past 65535.
      damaged.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      damaged.subMeshCount = clipped.Count;
      damaged.SetVertices(cut.Points);
      damaged.SetNormals(cut.Normals);
      damaged.SetUVs(0, cut.Uvs);

      for (int sub = 0; sub < clipped.Count; sub++)
        damaged.SetTriangles(clipped[sub], sub);

      damaged.RecalculateTangents();
      damaged.RecalculateBounds();
      return damaged;
    }

    private void OnDestroy()
    {
      // Frees a cut copy left on the filter when the component goes; the original mesh stays.
      if (filter != null && filter.sharedMesh != whole && whole != null)
        Destroy(filter.sharedMesh);
    }
  }

  /// <summary>A blade's own triangles, cut against the break line and against slab heights.</summary>
  public sealed class KwRigBladeCut
  {
    /// <summary>The width of each capping strip along the blade.</summary>
    private const float Board = 0.12f;

    public KwRigBladeCut(Vector3[] points, Vector3[] normals, Vector2[] uvs)
    {
      Points = new List<Vector3>(points);
      // A missing or mismatched normal or UV array is replaced by zeros of the right length, so
      // Between can always index all three lists alike.
      Normals = normals.Length == points.Length ? new List<Vector3>(normals) : new List<Vector3>(new Vector3[points.Length]);
      Uvs = uvs.Length == points.Length ? new List<Vector2>(uvs) : new List<Vector2>(new Vector2[points.Length]);
    }

    public List<Vector3> Points { get; }
    public List<Vector3> Normals { get; }
    public List<Vector2> Uvs { get; }

    /// <summary>The kept triangles of one sub-mesh.</summary>
    public List<int> Clip(int[] triangles, Func<float, float?> brokenAt,
        List<float> heights, float forward)
    {
      List<int> kept = new List<int>(triangles.Length);

      // Reads whole triangles only; a trailing one or two indices are ignored.
      for (int t = 0; t + 2 < triangles.Length; t += 3)
      {
        List<int> triangle = new List<int> { triangles[t], triangles[t + 1], triangles[t + 2] };

        // The z test keeps a triangle untouched when all three corners lie at or beyond forward.
        bool inside = triangle.TrueForAll(i => Points[i].z >= forward);

        if (inside)
        {
          kept.AddRange(triangle);
          continue;
        }

        foreach (List<int> slab in Slabs(triangle, heights))
          Keep(kept, slab, brokenAt);
      }

      return kept;
    }

    /// <summary>A polygon cut into horizontal slabs at the given heights, so that each
    /// slab can be clipped at its own break.</summary>
    private List<List<int>> Slabs(List<int> polygon, List<float> heights)
    {
      float low = float.MaxValue;
      float high = float.MinValue;

      foreach (int i in polygon)
      {
        low = Mathf.Min(low, Points[i].y);
        high = Mathf.Max(high, Points[i].y);
      }

      List<List<int>> slabs = new List<List<int>>();
      List<int> rest = polygon;

      foreach (float h in heights)
      {
        // A height within 1e-5 of the polygon's top or bottom would only make an empty or sliver
        // slab, so it is skipped.
        if (h <= low + 1e-5f || h >= high - 1e-5f)
          continue;

        // Each height splits the rest in two: the part below h becomes a slab, and the part above
        // is cut further by later heights, so heights are expected in ascending order.
        slabs.Add(Cut(rest, p => h - p.y));
        rest = Cut(rest, p => p.y - h);
      }

      slabs.Add(rest);
      // A cut can leave fewer than three points, which is no polygon.
      return slabs.FindAll(slab => slab.Count >= 3);
    }

    /// <summary>The broken ends capped, one strip of <see cref="Board"/> at a time.</summary>
    public void Ends(List<int> wood, KwRigPiece rudder, List<KwRigMark> chunks)
    {
      KwRudderSpan span = rudder.Tier.Span(rudder.Fit, float.MaxValue);
      float half = rudder.Tier.BladeHalf * span.Thick;

      // Strips start on a Board multiple at or below the foot; with Foot 0.3 the first strip spans
      // 0.24–0.36, trimmed by lo and hi to 0.3–0.36.
      for (float start = Mathf.Floor(span.Foot / Board) * Board; start < span.Tip; start += Board)
      {
        float lo = Mathf.Max(start, span.Foot);
        float hi = Mathf.Min(start + Board, span.Tip);

        float? limit = KwRigBlade.BrokenAt(rudder, chunks, (lo + hi) / 2);

        // A strip is capped only where it is broken and where the blade's aft edge at its middle
        // reaches past the break.
        if (limit.HasValue && hi > lo && span.AftAt((lo + hi) / 2) > -limit.Value)
          End(wood, limit.Value, lo, hi, half);
      }
    }

    private void Keep(List<int> kept, List<int> slab, Func<float, float?> brokenAt)
    {
      float y = 0f;

      foreach (int i in slab)
        y += Points[i].y / slab.Count;

      float? limit = brokenAt(y);
      List<int> clipped = limit.HasValue
          ? Cut(slab, p => p.z - limit.Value)
          : slab;

      // Fans the clipped convex polygon from its first point; fewer than three points add nothing.
      for (int i = 1; i + 1 < clipped.Count; i++)
        kept.AddRange(new[] { clipped[0], clipped[i], clipped[i + 1] });
    }

    private List<int> Cut(List<int> polygon, Func<Vector3, float> distance)
    {
      List<int> kept = new List<int>();

      for (int i = 0; i < polygon.Count; i++)
      {
        int p = polygon[i];
        int q = polygon[(i + 1) % polygon.Count];
        float dp = distance(Points[p]);
        float dq = distance(Points[q]);

        // A point on the line (distance 0) counts as kept.
        if (dp >= 0f) kept.Add(p);

        if ((dp >= 0f) != (dq >= 0f))
        {
          // t is where the distance crosses zero: dp 0.2 and dq -0.6 give t 0.25 along p→q.
          kept.Add(Between(p, q, dp / (dp - dq)));
        }
      }

      return kept;
    }

    private int Between(int p, int q, float t)
    {
      Points.Add(Vector3.Lerp(Points[p], Points[q], t));
      Normals.Add(Vector3.Lerp(Normals[p], Normals[q], t).normalized);
      Uvs.Add(Vector2.Lerp(Uvs[p], Uvs[q], t));
      return Points.Count - 1;
    }

    /// <summary>A cap over the broken end of one strip, wound both ways so that it shows
    /// from either side.</summary>
    private void End(List<int> wood, float z, float lo, float hi, float half)
    {
      int first = Points.Count;

      foreach (Vector3 corner in new[] { new Vector3(-half, lo, z), new Vector3(half, lo, z),
          new Vector3(half, hi, z), new Vector3(-half, hi, z) })
      {
        Points.Add(corner);
        Normals.Add(Vector3.back);
        // The UV stretches x four times against y.
        Uvs.Add(new Vector2(corner.x * 4f, corner.y));
      }

      // Both windings are added so that the cap shows from either face.
      wood.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
      wood.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
    }
  }
}
