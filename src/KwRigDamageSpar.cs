using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// <summary>A spar's body, notched where it has been struck.</summary>
  /// <remarks>The body is built as a run of rings, each bitten back where a notch reaches
  /// it, joined by bands and closed by caps at both ends. A broken end can be given a
  /// ragged, splintered edge.</remarks>
  public static class KwRigDamageSpar
  {
    /// <summary>
    /// The stations cut across each notch; Rings spells the nine out itself and does not read this.
    /// </summary>
    const int Through = 9;
    const float Splinter = 0.09f;
    const float Least = 0.12f;

    public static Mesh Notched(KwRigSpar spar, List<KwRigMark> notches,
        float from, float to, bool raggedFrom, bool raggedTo, int seed)
    {
      MeshBuilder builder = new MeshBuilder(Vector3.zero);
      Build(builder, spar, notches, (from, to), (raggedFrom, raggedTo), seed);
      return builder.ToMesh("KW_spar_damaged");
    }

    /// <summary>The same rings, bands and caps, appended to a builder the caller owns.</summary>
    public static void Build(MeshBuilder b, KwRigSpar spar, List<KwRigMark> notches,
        (float from, float to) span, (bool raggedFrom, bool raggedTo) ragged, int seed)
    {
      (float from, float to) = span;
      (bool raggedFrom, bool raggedTo) = ragged;
      List<float> rings = Rings(spar, notches, from, to);
      List<Vector3[]> stations = rings.ConvertAll(t => Ring(spar, notches, t));

      // A broken end gets a ragged, splintered edge.
      if (raggedFrom)
        stations[0] = Ragged(spar, stations[0], rings[0], -1f, seed);

      if (raggedTo)
        stations[stations.Count - 1] = Ragged(spar, stations[stations.Count - 1],
            rings[rings.Count - 1], +1f, seed + 1);

      for (int i = 0; i + 1 < rings.Count; i++)
        Band(b, stations[i], stations[i + 1], rings[i], rings[i + 1]);

      Cap(b, stations[0], spar.At(rings[0]));
      Cap(b, stations[stations.Count - 1], spar.At(rings[rings.Count - 1]));
    }

    /// <summary>The stations to cut at: the ends, the middle where the spar has one, and
    /// nine evenly spaced across every notch, sorted and with near-duplicates dropped.</summary>
    static List<float> Rings(KwRigSpar spar, List<KwRigMark> notches, float from, float to)
    {
      List<float> rings = new List<float> { from, to };

      if (spar.RMid > 0f)
        rings.Add(spar.Length * 0.5f);

      foreach (KwRigMark mark in notches)
        for (int i = 0; i <= 8; i++)
          rings.Add(mark.A - mark.D + 2f * mark.D * i / 8f);

      // Stations outside the built span are dropped, with 1e-4 slack so that from and to survive
      // rounding.
      rings = rings.FindAll(t => t >= from - 1e-4f && t <= to + 1e-4f);
      rings.Sort();

      List<float> kept = new List<float>();

      foreach (float t in rings)
        if (kept.Count == 0 || t - kept[kept.Count - 1] > 0.002f)
          kept.Add(t);

      return kept;
    }

    /// <summary>A body cross-section at station <paramref name="t"/>, bitten back where
    /// a notch reaches it.</summary>
    public static Vector3[] Ring(KwRigSpar spar, List<KwRigMark> notches, float t)
    {
      Vector3[] ring = new Vector3[spar.Sides];
      Vector3 from = spar.At(t);
      // Radius is read inside the spar's length even when a station lies slightly past an end.
      float radius = spar.Radius(Mathf.Clamp(t, 0f, spar.Length));

      for (int side = 0; side < spar.Sides; side++)
      {
        float angle = side * 360f / spar.Sides;

        ring[side] = from + spar.Out(angle) * (radius * Depth(notches, t, angle, side));
      }

      return ring;
    }

    /// <summary>The radial depth to keep at one station and angle: full where no notch
    /// reaches, otherwise the deepest the facing notches leave it, never below
    /// <see cref="Least"/>.</summary>
    static float Depth(List<KwRigMark> notches, float t, float angle, int side)
    {
      float kept = 1f;

      foreach (KwRigMark mark in notches)
      {
        // Only notches whose half-width D covers this station bite.
        if (Mathf.Abs(t - mark.A) >= mark.D)
          continue;

        float towards = Mathf.Cos((angle - mark.B) * Mathf.Deg2Rad);
        float full = KwRigSection.ChordAt(KwRigSection.Chord(mark.C), t - mark.A, mark.D);

        // Up to ±4% wobble, scaled by what is cut away, so the notch edge is uneven; it is fixed
        // per side and per 1/50 of t, hence stable across rebuilds.
        full += 0.08f * (KwWearNoise.Hash(side, mark.Seed + Mathf.RoundToInt(t * 50f)) - 0.5f) * (1f - full);

        if (towards > 0.01f && towards > full)
          kept = Mathf.Min(kept, Mathf.Max(Least, full / towards));
      }

      return kept;
    }

    /// <summary>An end ring pushed along the axis by a splinter's length, alternating
    /// side to side, so that the break looks torn.</summary>
    static Vector3[] Ragged(KwRigSpar spar, Vector3[] ring, float t, float way, int seed)
    {
      Vector3[] edge = new Vector3[ring.Length];

      for (int side = 0; side < ring.Length; side++)
      {
        // Even sides sit mostly outward and odd ones mostly inward: with hash 0.5, even pushes
        // 0.0315 and odd pulls back 0.0225.
        float span = Splinter * (KwWearNoise.Hash(side, seed) - ((side % 2 == 0) ? 0.15f : 0.75f));
        edge[side] = ring[side] + spar.Axis * (way * span);
      }

      return edge;
    }

    static void Band(MeshBuilder b, Vector3[] a, Vector3[] c, float ta, float tc)
    {
      int n = a.Length;

      for (int side = 0; side < n; side++)
      {
        int next = (side + 1) % n;
        float u0 = side / (float)n;
        float u1 = (side + 1) / (float)n;

        b.Polygon(
            new List<Vector3> { a[side], c[side], c[next], a[next] },
            new List<Vector2> { new Vector2(ta * 0.5f, u0), new Vector2(tc * 0.5f, u0),
                new Vector2(tc * 0.5f, u1), new Vector2(ta * 0.5f, u1) });
      }
    }

    static void Cap(MeshBuilder b, Vector3[] ring, Vector3 middle)
    {
      List<Vector3> polygon = new List<Vector3>(ring);
      List<Vector2> uv = polygon.ConvertAll(p => new Vector2(0.02f * (p - middle).x, 0.02f * (p - middle).y));

      b.Polygon(polygon, uv);
    }
  }
}
