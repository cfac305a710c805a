/*
 * Lets the part editor change a keel by turning its saved spec text into form values and back.
 * Read fills the values from the spec, Fields builds the form from them, and Values copies a
 * submitted form over a copy of the old values. Write checks the result against the old spec and
 * the allowed ranges before writing spec text, with a reason when it refuses. Keeps decides
 * whether a click near one of the keel's joint ends belongs to this editor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//The editor's line on a keel: its length, how far it climbs by its end, its curve by name so a change can keep the shape it has and say so when it cannot, and the thickness of its ring
public sealed class KwKeelEdit : KwEditKind
{
  /// <summary>
  /// A letter's position doubles as the KwKeelCurve number in both directions: Read indexes by the
  /// enum, and Write casts the index back.
  /// </summary>
  static readonly string[] Letters = { "q", "o", "f" };

  /// <summary>
  /// Keys whose change makes Note warn about attached parts.
  /// </summary>
  static readonly string[] Shaping = { "length", "rise", "curve", "post_height", "width", "depth" };

  public KwKeelEdit() : base("keel", "keel", "keels") { }

  //A click within EndReach of one of the keel's joints along its axis counts as aimed at an end
  public override bool Keeps(KwClick click) => NearEnd(click.Point, click.Piece.transform.forward, Joints(click.Piece));

  public const float EndReach = 0.75f;

  /// <summary>
  /// Only the distance along the axis counts. A click 0.5 m ahead of a joint but 2 m to one side is
  /// still near that end.
  /// </summary>
  public static bool NearEnd(Vector3 point, Vector3 forward, IEnumerable<Vector3> joints)
  {
    Vector3 axis = forward.normalized;
    foreach (Vector3 joint in joints)
      if (Mathf.Abs(Vector3.Dot(point - joint, axis)) <= EndReach)
        return true;
    return false;
  }

  static List<Vector3> Joints(Piece keel)
  {
    List<Vector3> joints = new();
    // Only direct children named and tagged as the joint snaps that KwKeel.Build adds are
    // gathered.
    foreach (Transform child in keel.transform)
      if (child.name == "Keel joint" && child.CompareTag("snappoint"))
        joints.Add(child.position);
    return joints;
  }

  public override void Open(KwEditSession session)
  {
    // Clears any keel held for joining, so a half-made join does not outlive the editor opening.
    KwKeelPick.Drop();
    base.Open(session);
  }

  public override KwPartValues Read(string saved, KwBiomeTier tier)
  {
    // Returns null when the saved spec is unreadable; width is shown as the full width, twice
    // Half.
    if (!KwKeelSpec.TryParse(saved, out KwKeelSpec spec))
      return null;
    KwPartValues read = new();
    read.Set("length", spec.Length);
    read.Set("rise", spec.Rise);
    read["curve"] = Letters[(int)spec.Curve];
    read.Set("post_height", spec.PostAbove);
    read.Set("width", spec.Body.Half * 2f);
    read.Set("depth", spec.Body.Depth);
    read["tier"] = tier.Id;
    return read;
  }

  public override string Write(KwPartValues values, string saved, out string why)
  {
    // Each reason is set before its check, so a null return carries the reason for that check.
    why = "the keel's saved sizes do not read";
    if (!KwKeelSpec.TryParse(saved, out KwKeelSpec was))
      return null;
    // An unknown letter gives an index of -1, which Max turns into the first curve.
    KwKeelCurve curve = (KwKeelCurve)Mathf.Max(0, System.Array.IndexOf(Letters, values["curve"]));
    why = "a keel joining two others has no post, so it climbs by a curve, never to a flat stern";
    if (!was.Post && curve == KwKeelCurve.Flat)
      return null;
    // A missing number reads as 0, which Fits then refuses for length, width and depth.
    KwKeelBody body = new(values.Number("width", 0) / 2f, values.Number("depth", 0));
    KwKeelSpec spec = new(values.Number("length", 0), values.Number("rise", 0), curve, was.Post, values.Number("post_height", 0), body);
    // Fits stops at the first out-of-range value through &&, so the reason names that one.
    return Fits(spec, out why) ? spec.ToString() : null;
  }

  static bool Fits(KwKeelSpec spec, out string why)
  {
    return
      Within(spec.Length, 1f, 50f, "a keel would be {0} m long; keels are {1} to {2} m", out why) &&
      Within(spec.Rise, 0f, 8f, "a keel end would climb {0} m; at most {2} m", out why) &&
      Within(spec.PostAbove, 1f, 12f, "a post would stand {0} m; posts are {1} to {2} m", out why) &&
      Within(spec.Body.Half * 2f, KwKeelBody.MinWidth, KwKeelBody.MaxWidth, "a keel would be {0} m wide; keels are {1} to {2} m", out why) &&
      Within(spec.Body.Depth, KwKeelBody.MinDepth, KwKeelBody.MaxDepth, "a keel would be {0} m deep; keels are {1} to {2} m", out why);
  }

  public override List<KwField> Fields(KwPartValues values, string saved)
  {
    // An unreadable spec or a keel with a post is offered every curve; a joined keel is offered
    // only the join curves.
    bool whole = !KwKeelSpec.TryParse(saved, out KwKeelSpec was) || was.Post;
    float length = values.Number("length", 0), rise = values.Number("rise", 0), post = values.Number("post_height", 0), width = values.Number("width", 0), depth = values.Number("depth", 0);
    return new List<KwField>
    {
      KwField.Number("length", "Length", length, 1f, 50f, Step(length, 0.5f), "m"),
      KwField.Number("rise", "Rise at its end", rise, 0f, 8f, Step(rise, 0.1f), "m"),
      KwField.Choice("curve", "Curve", whole ? KwShapeTool.Curves : KwShapeTool.JoinCurves, System.Array.IndexOf(Letters, values["curve"])),
      KwField.Number("post_height", "Post height", post, 1f, 12f, Step(post, 0.25f), "m"),
      KwField.Number("width", "Keel width", width, KwKeelBody.MinWidth, KwKeelBody.MaxWidth, Step(width, 0.02f), "m"),
      KwField.Number("depth", "Keel depth", depth, KwKeelBody.MinDepth, KwKeelBody.MaxDepth, Step(depth, 0.05f), "m"),
      Material(KwPart.Keel, values),
    };
  }

  public override KwPartValues Values(KwFormValues form, KwPartValues was)
  {
    KwPartValues next = was.Copy();
    foreach (string key in new[] { "length", "rise", "post_height", "width", "depth" })
      next.Set(key, form.Number(key));
    // An out-of-range choice is clamped to the first or last letter.
    next["curve"] = Letters[Mathf.Clamp(form.ChoiceIndex("curve"), 0, Letters.Length - 1)];
    Material(next, form);
    return next;
  }

  public override string Note(List<string> changed, int count)
  {
    // Material-only edits return no note.
    if (!changed.Exists(key => System.Array.IndexOf(Shaping, key) >= 0))
      return "";
    return "Ribs, post caps and rudders on " + (count == 1 ? "this keel" : "these keels") + " stay where they are: place them again to fit.";
  }
}
