using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// <summary>One straight of edge in the deck's own kit: two ends, which side.</summary>
  public readonly struct KwRoofSegment
  {
    /// <summary>
    /// Side is one of the Letters initials when read back; A and B are in the deck's kit plane.
    /// </summary>
    public KwRoofSegment(char side, Vector2 a, Vector2 b) { Side = side; A = a; B = b; }
    public char Side { get; }
    public Vector2 A { get; }
    public Vector2 B { get; }
    public float Length => (B - A).magnitude;

    /// <summary>The nearest point of this segment to a point.</summary>
    public Vector2 Nearest(Vector2 point)
    {
      Vector2 way = B - A;
      // A segment of near-zero length gives its start point.
      float at = way.sqrMagnitude > 0.000001f ? Mathf.Clamp01(Vector2.Dot(point - A, way) / way.sqrMagnitude) : 0f;
      return A + way * at;
    }
  }

  /// <summary>The railing a roof gets: one piece for the whole roof, its edges worked out
  /// once, so the shape, the supply count and the saved text all look at the same run.</summary>
  public sealed class KwRoofRail
  {
    public KwRoofRail(float spacing, string on, List<KwRoofSegment> edges, List<Vector2> gaps)
    {
      // The spacing is always clamped, so a parsed text out of range is pulled into range here.
      Spacing = Mathf.Clamp(spacing, KwRailText.Least, KwRailText.Most);
      // Keeps only the known initials, in the Sides order and without duplicates, so "sfpx"
      // becomes "fps".
      On = new string(KwRoofRail.Sides.Select(side => side[0]).Where(letter => (on ?? "").IndexOf(letter) >= 0).ToArray());
      Edges = edges;
      Gaps = gaps;
    }

    /// <summary>The step between its posts, in metres.</summary>
    public float Spacing { get; }

    /// <summary>Which edges carry it - fore aft port starboard initials, in that order.</summary>
    public string On { get; }

    /// <summary>The deck's perimeter at the time it was made.</summary>
    public List<KwRoofSegment> Edges { get; }

    /// <summary>Where the rail is left open.</summary>
    public List<Vector2> Gaps { get; }

    /// <summary>
    /// On holds single initials, so a side is looked up by its letter.
    /// </summary>
    public bool Has(char side) => On.IndexOf(side) >= 0;

    /// <summary>
    /// Worked out afresh on every read.
    /// </summary>
    public List<KwRoofSegment> Railed => Edges.FindAll(edge => Has(edge.Side));

    public float Length => Railed.Sum(edge => edge.Length);

    public KwRoofRail With(float spacing, string on) => new KwRoofRail(spacing, on, Edges, Gaps);

    public KwRoofRail WithGap(Vector2 at)
    {
      // A gap within 0.2 of an existing one counts as the same gap and returns this railing
      // unchanged.
      if (Gaps.Any(gap => (gap - at).magnitude < 0.2f)) return this;
      List<Vector2> gaps = new List<Vector2>(Gaps) { at };
      return new KwRoofRail(Spacing, On, Edges, gaps);
    }

    /// <summary>The nearest edge's nearest point to a point, within a reach of it.</summary>
    public Vector2? Near(Vector2 point, float reach)
    {
      Vector2? best = null;
      foreach (KwRoofSegment edge in Edges)
      {
        Vector2 at = edge.Nearest(point);
        if ((at - point).magnitude > reach) continue;
        // A tie keeps the edge found first.
        if (best != null && (at - point).sqrMagnitude >= (best.Value - point).sqrMagnitude) continue;
        best = at;
      }
      return best;
    }

    /// <summary>The same railing with its edges and gaps scaled: lengthwise by s, across
    /// by w times s.</summary>
    public KwRoofRail Reshaped(float w, float s)
    {
      // Example: w 0.5, s 2 doubles lengths and keeps widths.
      Vector2 scale = new Vector2(s, w * s);
      List<KwRoofSegment> edges = Edges.ConvertAll(e => new KwRoofSegment(e.Side, Vector2.Scale(e.A, scale), Vector2.Scale(e.B, scale)));
      return new KwRoofRail(Spacing, On, edges, Gaps.ConvertAll(gap => Vector2.Scale(gap, scale)));
    }

    /// <summary>
    /// Written as tag|spacing|sides|edges|gaps; edges as side:ax:ay:bx:by joined by ';', gaps as
    /// x:y.
    /// </summary>
    public override string ToString()
    {
      string edges = string.Join(";", Edges.Select(e => e.Side + ":" + P(e.A) + ":" + P(e.B)));
      return string.Join("|", new[] { Tag, F(Spacing), On, edges, string.Join(";", Gaps.Select(P)) });
    }

    public static bool TryParse(string text, out KwRoofRail rail)
    {
      rail = null;
      string[] fields = (text ?? "").Split('|');
      // Exactly five fields are needed, so the sides field must hold no '|'.
      if (fields.Length != 5 || fields[0] != Tag || !Num(fields[1], out float spacing) || !ReadEdges(fields[3], out List<KwRoofSegment> edges)) return false;
      List<Vector2> gaps = new List<Vector2>();
      foreach (string pair in fields[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] end = pair.Split(':');
        if (end.Length != 2 || !Num(end[0], out float at) || !Num(end[1], out float to)) return false;
        gaps.Add(new Vector2(at, to));
      }
      rail = new KwRoofRail(spacing, fields[2], edges, gaps);
      // The rail is built even when this fails, when there are no edges.
      return edges.Count > 0;
    }

    private static bool ReadEdges(string text, out List<KwRoofSegment> edges)
    {
      edges = new List<KwRoofSegment>();
      foreach (string run in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] end = run.Split(':');
        // An unknown side letter fails the whole text, not just that edge.
        if (end.Length != 5 || end[0].Length != 1 || Array.IndexOf(KwRoofRail.Letters, end[0][0]) < 0
          || !Num(end[1], out float ax) || !Num(end[2], out float ay) || !Num(end[3], out float bx) || !Num(end[4], out float by)) return false;
        edges.Add(new KwRoofSegment(end[0][0], new Vector2(ax, ay), new Vector2(bx, by)));
      }
      return true;
    }

    /// <summary>The initial each edge is saved under.</summary>
    public static char Letter(string side) => Array.IndexOf(Sides, side) >= 0 ? side[0] : '?';

    public static readonly string[] Sides = { "fore", "aft", "port", "starboard" };

    /// <summary>The side initials, in the order of <see cref="Sides"/>.</summary>
    public static readonly char[] Letters = KwRoofRail.Sides.Select(side => side[0]).ToArray();

    public const string Tag = "roofrail";

    /// <summary>
    /// Not read anywhere.
    /// </summary>
    public const float Gap = 1.2f;

    private static string P(Vector2 p) => F(p.x) + ":" + F(p.y);

    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// NaN and infinities are refused so no saved text can put them into the geometry.
    /// </summary>
    private static bool Num(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
      && !float.IsNaN(value) && !float.IsInfinity(value);
  }
}
