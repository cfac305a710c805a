/*
 * Plans the parts that fill a keel line between two clicked ends. Plan resolves both ends, and
 * Facing refuses ends that are not level and face to face. KwRunLine then holds the line's
 * geometry and deck heights. If ribs stand on the line, Cut asks KwSpans for one part per gap;
 * otherwise Whole lays one span from the rib tool's last frame. New plans are appended to the
 * caller's list, and the returned text is the message to show, or null when there is nothing to
 * report.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//Drawing a line from one keel end to another carries whatever is between: a part between each pair of ribs the line crosses, or one whole keel part where no rib stands between
public static class KwKeelRun
{
  //The longest part laid whole between two ends with no rib between them
  public const float MaxWhole = 12f;

  /// <summary>
  /// Level is the height difference allowed between the two tips. Square is a dot-product floor of
  /// about 11.5 degrees between an end's inward direction and the line.
  /// </summary>
  const float Level = 0.05f;

  const float Square = 0.98f;

  const float Touch = 0.05f;

  const string Counted = "ribs counted from the first keel end clicked";

  /// <summary>
  /// Returns a message, or null from Said when every gap was planned and nothing was already there.
  /// </summary>
  public static string Plan(KwClick a, KwClick b, bool slant, string tool, List<KwPlan> plans, bool preview)
  {
    KwKeelEnds endA = KwKeelEnds.Of(a.Piece);
    KwKeelEnds endB = KwKeelEnds.Of(b.Piece);
    if (endA == null || endB == null)
      return "Start at a rib or a keel end: click a rib, then another rib or a keel end";
    string refused = Facing(endA, endB);
    if (refused != null)
      return refused;
    KwRunLine line = new(a, b, endA, endB, slant);
    KwRunPieces near = KwRunPieces.Of(line, tool, preview);
    // Any rib on the line sends the work to Cut; with none, Whole lays one part.
    return near.Ribs.Count > 0 ? Cut(line, near, plans) : Whole(line, near, plans);
  }

  //Two ends at different heights, or not facing each other, are refused before any planning
  static string Facing(KwKeelEnds a, KwKeelEnds b)
  {
    Vector3 along = b.Tip - a.Tip;
    along.y = 0f;
    if (Mathf.Abs(a.Tip.y - b.Tip.y) > Level)
      return "Those keel ends stand at different heights: click the two ends of one keel line";
    // Under 1 m apart is refused, as is either end's inward direction turned more than about 11.5
    // degrees off the line.
    if (along.magnitude < 1f || Vector3.Dot(a.Inward, along.normalized) < Square || Vector3.Dot(b.Inward, -along.normalized) < Square)
      return "Those keel ends do not face each other: click the two ends of one keel line";
    return null;
  }

  static string Cut(KwRunLine line, KwRunPieces near, List<KwPlan> plans)
  {
    List<string> said = new();
    int there = 0;
    // n ribs leave n + 1 gaps: first end to rib 1, each rib to the next, and the last rib to the
    // second end.
    for (int i = 0; i <= near.Ribs.Count; ++i)
    {
      string why = Part(line, near.Ribs, i, out KwPlan plan);
      // A refused gap keeps its reason, a plan already built is only counted, and the rest are
      // added.
      if (plan == null)
        said.Add(Gap(i, near.Ribs.Count) + ": " + why);
      else if (near.Has(plan))
        ++there;
      else
        plans.Add(plan);
    }
    return Said(plans.Count, there, said);
  }

  static string Part(KwRunLine line, List<Piece> ribs, int i, out KwPlan plan)
  {
    if (i == 0)
      return KwSpans.RibToEnd(line.At(ribs[0]), line.End(false), true, out plan);
    if (i == ribs.Count)
      return KwSpans.RibToEnd(line.At(ribs[i - 1]), line.End(true), true, out plan);
    return KwSpans.RibToRib(line.At(ribs[i - 1]), line.At(ribs[i]), true, out plan);
  }

  /// <summary>
  /// Example with 2 ribs: "First keel end to rib 1", "Rib 1 to rib 2", "Rib 2 to the other keel
  /// end".
  /// </summary>
  static string Gap(int i, int ribs)
  {
    if (i == 0)
      return "First keel end to rib 1";
    return i == ribs ? $"Rib {ribs} to the other keel end" : $"Rib {i} to rib {i + 1}";
  }

  /// <summary>
  /// At most two reasons are listed: five left out show two lines and "(and 3 more)". The heading
  /// depends on whether anything was planned.
  /// </summary>
  static string Said(int planned, int there, List<string> left)
  {
    if (planned == 0 && left.Count == 0)
      return there > 0 ? "Every part from keel end to keel end is already built" : "Nothing to build there";
    string built = there > 0 ? $"{there} already built, left as {(there == 1 ? "it is" : "they are")}" : "";
    if (left.Count == 0)
      return built.Length > 0 ? built : null;
    string more = left.Count > 2 ? $"\n(and {left.Count - 2} more)" : "";
    string detail = string.Join("\n", left.GetRange(0, Mathf.Min(2, left.Count))) + more + (built.Length > 0 ? "\n" + built : "");
    return (planned > 0 ? "Left out (" + Counted + "):\n" : "Nothing built (" + Counted + "):\n") + detail;
  }

  //Nothing between the two ends: one part laid from the first end to the second through the rib tool's last frame
  static string Whole(KwRunLine line, KwRunPieces near, List<KwPlan> plans)
  {
    // 12.05 gives 5 cm of slack over MaxWhole.
    if (line.Length > 12.05f)
      return $"No rib stands between those keel ends, {line.Length:0.0} m apart: a part reaches {KwKeelRun.MaxWhole:0} m at most, so stand a rib in it";
    // Refuses when the two ends' own lengths exceed the gap by 5 cm: 6 m apart with ends of 3.5
    // and 3 m gives 6.05 < 6.5.
    if (line.Length + 0.05f < line.A.Length + line.B.Length)
      return "Those keel ends' curves overlap: their keels must meet end to end, or with keel between them";
    KwFrame frame = KwShapeTool.LastFrame;
    // The frame is moved onto the keel using the half width of A's body.
    KwFrame keelFrame = frame.OnKeel(KwKeel.BodyOf(line.PieceA).Half);
    string shape = KwShapeTool.LastShape;
    KwSpan span = new(shape, keelFrame, keelFrame, line.Length, KwSpanKeels.Token(line.A, line.B), line.DeckA, line.DeckB, 0);
    KwPlan plan = new(line.Start, line.Axis, span);
    if (near.Has(plan))
      return "That keel line is already built from end to end";
    plans.Add(plan);
    return "No rib between: laid through the rib tool's last frame (" + shape + ", " + keelFrame.Label + ")";
  }
}

//The line between two keel ends, with the deck heights at each end
public sealed class KwRunLine
{
  public KwRunLine(KwClick a, KwClick b, KwKeelEnds endA, KwKeelEnds endB, bool slant)
  {
    A = endA;
    B = endB;
    PieceA = a.Piece;
    PieceB = b.Piece;
    Start = endA.Tip;
    Vector3 run = endB.Tip - endA.Tip;
    run.y = 0f;
    Length = run.magnitude;
    // A zero-length run falls back to forward, so Axis is never divided by zero.
    Axis = Length > 0.001f ? run / Length : Vector3.forward;
    (DeckA, DeckB) = KwSpans.Heights(a, b, Start.y, slant);
  }

  public KwKeelEnds A { get; }
  public KwKeelEnds B { get; }
  public Piece PieceA { get; }
  public Piece PieceB { get; }
  public Vector3 Start { get; }
  public Vector3 Axis { get; }
  public float Length { get; }
  public float DeckA { get; }
  public float DeckB { get; }

  /// <summary>
  /// Signed distance along the line: 0 at A's tip and Length at B's.
  /// </summary>
  public float Along(Vector3 point) => Vector3.Dot(point - Start, Axis);

  /// <summary>
  /// Horizontal distance from the line, ignoring height.
  /// </summary>
  public float Aside(Vector3 point)
  {
    Vector3 offset = point - Start - Axis * Along(point);
    offset.y = 0f;
    return offset.magnitude;
  }

  //A rib's position projected onto the line
  public KwClick At(Piece rib) => new(rib, Point(Along(rib.transform.position)), float.NaN);

  /// <summary>
  /// false gives A's tip and true gives B's, each at its deck height.
  /// </summary>
  public KwClick End(bool second) => new(second ? PieceB : PieceA, Point(second ? Length : 0f), float.NaN);

  /// <summary>
  /// Deck height is lerped along the run: with Length 10, DeckA 1 and DeckB 2, along 2.5 adds 1.25
  /// above Start.
  /// </summary>
  Vector3 Point(float along) => Start + Axis * along + Vector3.up * Mathf.Lerp(DeckA, DeckB, Length > 0.001f ? along / Length : 0f);
}
