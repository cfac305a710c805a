/*
 * Turns a click into a planned keel start, or into a held keel that waits for a second click.
 * Static fields keep one held keel, its click point and time between calls. A click off a keel
 * goes to a dock site and may become a mirrored twin. A second click on another keel joins the two
 * ends. A second click on the same keel carries it on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//Rules on where a keel pick was: off a keel it is a new line or a mirrored one, and on a keel's own body it holds the keel for a second click, so a joined pair is two picks
public static class KwKeelPick
{
  public const string Hint = "Click a keel block on the dock or near a keel's open end; elsewhere on a keel changes it";

  /// <summary>
  /// Forget is in seconds of Time.time; SameStart is in metres.
  /// </summary>
  const float Forget = 30f;
  const float SameStart = 0.15f;

  /// <summary>
  /// Only one keel is held at a time, shared by every caller.
  /// </summary>
  static Piece picked;
  static Vector3 pickedAt;
  static float pickedTime;

  public static KwKeelStart Click(Player player, KwClick aim, KwKeelSpec last)
  {
    if (KwKeel.IsKeel(aim.Piece))
      return OnKeel(player, aim, last);
    // A click off a keel drops any held pick.
    picked = null;
    KwSite rest = KwShapeSites.Keel(aim);
    if (rest == null)
    {
      Say(player, Hint);
      return null;
    }
    // A twin is tried first; otherwise the last spec is used at this site.
    return Twin(player, rest) ?? new KwKeelStart(rest, last, "New keel");
  }

  static KwKeelStart OnKeel(Player player, KwClick aim, KwKeelSpec last)
  {
    Piece held = Picked();
    if (held == null)
    {
      (picked, pickedAt, pickedTime) = (aim.Piece, aim.Point, Time.time);
      aim.Piece.GetComponent<WearNTear>()?.Highlight();
      Say(player, "Keel picked: click near another keel's open end to join them, or near this keel's end again to carry it on");
      return null;
    }
    // The hold ends on the second click, whatever that click leads to.
    picked = null;
    if (held != aim.Piece)
      return Join(player, held, pickedAt, aim.Piece, last);
    KwSite rest = KwShapeSites.Keel(aim);
    if (rest == null)
      Say(player, "This keel has no open end to carry on from");
    // Carrying on keeps the last spec but takes this keel's body from the site.
    return rest == null ? null : new KwKeelStart(rest, With(last, rest.Body), "New keel");
  }

  /// <summary>
  /// A pick held 30 s or longer acts as if nothing were held.
  /// </summary>
  static Piece Picked() => picked != null && Time.time - pickedTime < Forget ? picked : null;

  public static void Drop() => picked = null;

  //The lower of the two ends is the aft one; the keel rises by the height between the two ends
  static KwKeelStart Join(Player player, Piece a, Vector3 near, Piece b, KwKeelSpec last)
  {
    Transform fromA = KwShapeSites.Joint(a, near);
    // B's joint is looked up from A's joint position, not from the second click.
    Transform fromB = fromA != null ? KwShapeSites.Joint(b, fromA.position) : null;
    if (fromA == null || fromB == null)
    {
      Say(player, "Both keels need an open end to join");
      return null;
    }
    (Vector3 aft, Vector3 fore) = fromA.position.y <= fromB.position.y + 0.01f ? (fromA.position, fromB.position) : (fromB.position, fromA.position);
    Vector3 along = new(fore.x - aft.x, 0f, fore.z - aft.z);
    float length = along.magnitude;
    float rise = Mathf.Max(0f, fore.y - aft.y);
    // Example: ends 0.8 m apart, or 9 m higher, are refused with both distances in the message.
    if (length < 1f || length > 50f || rise > 8f)
    {
      Say(player, $"Those ends are {length:0.#} m apart and {rise:0.#} m apart in height: a keel joins ends {1f:0} to {50f:0} m apart, up to {8f:0} m higher");
      return null;
    }
    KwKeelBody body = KwKeel.BodyOf(a);
    KwSite site = new(aft, Quaternion.LookRotation(along / length), false, body);
    // A joined keel has no post, so a last flat curve becomes Quick, matching the rule in
    // KwKeelEdit.Write.
    KwKeelCurve curve = last.Flat ? KwKeelCurve.Quick : last.Curve;
    return new KwKeelStart(site, new KwKeelSpec(length, rise, curve, false, last.PostAbove, body), "Join keels", true);
  }

  static KwKeelStart Twin(Player player, KwSite rest)
  {
    // One keel already starting here gets a mirror, and two are refused; none means no twin.
    List<Piece> starting = Starting(rest.Point);
    if (starting.Count != 1)
    {
      if (starting.Count > 1)
        Say(player, "This keel block already has a keel each way");
      return null;
    }
    Piece other = starting[0];
    ZDO zdo = other.GetComponent<ZNetView>()?.GetZDO();
    if (zdo == null || !KwKeelSpec.TryParse(zdo.GetString("kw_span", ""), out KwKeelSpec copy))
      return null;
    // The mirror faces the other keel's horizontal direction reversed and copies its spec and
    // body.
    Vector3 inward = -other.transform.forward;
    inward.y = 0f;
    return new KwKeelStart(new KwSite(rest.Point, Quaternion.LookRotation(inward.normalized), true, copy.Body), copy, "Mirrored keel");
  }

  //Keels of this mod that start on this same point
  static List<Piece> Starting(Vector3 point)
  {
    List<Piece> all = new();
    List<Piece> found = new();
    // A 1 m search is narrowed to keels whose origin lies within 0.15 m.
    Piece.GetAllPiecesInRadius(point, 1f, all);
    foreach (Piece piece in all)
      if (Utils.GetPrefabName(piece.gameObject) == KwKeel.MadeName && (piece.transform.position - point).magnitude < SameStart)
        found.Add(piece);
    return found;
  }

  static KwKeelSpec With(KwKeelSpec spec, KwKeelBody body) => new(spec.Length, spec.Rise, spec.Curve, spec.Post, spec.PostAbove, body);

  static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);
}
