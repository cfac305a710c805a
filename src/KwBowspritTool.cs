using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // A bowsprit placed by hand: click the top of a keel's stem post, then set the
  // spar's measurements in a form. The preview shows the spar and the jibs it would
  // carry while the form is open.
  public static class KwBowspritTool {
    public const string Tool = "bowsprit";

    private static KwSite site;   // where we clicked, held so the form's preview stays put

    // When set, the form's values are handed here instead of being previewed by this tool.
    internal static Action<KwBowsprit, KwJibStay> Elsewhere;

    public static void Click(Player player) {
      if (KwForm.IsOpen) return;

      KwClick? aim = KwTools.Aim(player);
      // A miss clears the held site, so a stale one never outlives a failed click.
      site = aim.HasValue ? Site(aim.Value) : null;
      if (site == null) { Say(player, "Click the top of the bow's stem post"); return; }

      KwBowspritForm.Open(site, (KwBowsprit? spec) => Done(player, spec));
    }

    // The stem post's top snap point nearest the click, facing along the keel's
    // levelled heading. Anything that isn't a keel sends us back to clicking again.
    internal static KwSite Site(KwClick aim) {
      if (!KwKeel.IsKeel(aim.Piece)) return null;

      Transform top = null;
      // Squared to skip a square root per child; four is two metres squared, so the nearest "Post
      // top" snap point within that radius wins.
      float least = 4f;  // squared distance: nothing beyond two metres counts
      foreach (Transform point in aim.Piece.transform) {
        float away = (point.position - aim.Point).sqrMagnitude;
        if (point.name == "Post top" && point.CompareTag("snappoint") && away < least) { top = point; least = away; }
      }

      // Levelled so a pitched keel still gives a flat heading; a keel pointing straight up leaves
      // nothing and the click is refused.
      Vector3 along = aim.Piece.transform.forward; along.y = 0f;
      if (top == null || along.sqrMagnitude <= 0.0001f) return null;

      return new KwSite(top.position, KwShapeSites.Facing(along, KwShapeSites.Way()), false,
                        KwKeel.BodyOf(aim.Piece));
    }

    // The same form over an existing bowsprit spec, previewed at the given transform.
    public static void Edit(Transform at, KwBowsprit spec, string title,
                            Func<KwBowsprit, string> changed, Action<KwBowsprit?> done) {
      // An edit has no keel to read from, so the standard body stands in for the clicked one.
      site = new KwSite(at.position, at.rotation, false, KwKeel.Standard);
      KwBowspritForm.OpenOn(site, spec, title, changed, delegate(KwBowsprit? edited) {
        Edited(edited, done);
      });
    }

    private static void Edited(KwBowsprit? spec, Action<KwBowsprit?> done) {
      // Cleared before the callback, so a form reopened from inside it starts with no held site.
      site = null;
      Hide();
      done(spec);
    }

    // The held site's spar and jibs, drawn while the form is open. When another
    // handler takes the previews, the form's values go there instead.
    public static void Preview() {
      if (Elsewhere != null) {
        // Handed values only while the form is open; the tool's own previews stay untouched.
        if (KwForm.IsOpen) Elsewhere(KwBowspritForm.Spec, KwBowspritForm.Stay);
        return;
      }

      KwSite held = site;
      if (held == null || !KwForm.IsOpen) { Hide(); return; }

      KwBowsprit spec = KwBowspritForm.Spec;
      KwJibStay stay = KwBowspritForm.Stay;
      // The id covers the spec, the stay and the point to two places, so any change rebuilds the
      // preview and an unchanged one is reused.
      string id = "bowsprit|" + spec + "|" + (stay != null ? stay.Key : "") + "|" + held.Point.ToString("F2");

      KwPreview.Show(id, held.Point, held.Turn, delegate { return Spar(spec); }, false);
      KwSailPreview.Show(id, held.Point, held.Turn, () => Jibs(spec, stay));
    }

    // The spar's shape at the origin.
    internal static Mesh Spar(KwBowsprit spec) {
      MeshBuilder part = new MeshBuilder(Vector3.zero);
      spec.Def().Shape(part);
      return part.ToMesh("KW_gen_bowsprit_preview");
    }

    // The jibs it would carry on this stay, one flat panel each with its cloth's
    // look. None without a stay.
    internal static List<(Mesh, Material, Matrix4x4)> Jibs(KwBowsprit spec, KwJibStay stay) {
      List<(Mesh, Material, Matrix4x4)> laid = new List<(Mesh, Material, Matrix4x4)>();
      // Without a stay the plan is never asked, since it reads the stay's head and mast.
      foreach (KwJibCut cut in stay != null ? KwJibPlan.Of(spec, stay) : new List<KwJibCut>()) {
        MeshBuilder part = new MeshBuilder(Vector3.zero);
        KwJibUv uv = KwJibUv.Of(KwJibDress.Frame(cut));
        part.Face(new List<Vector3> { cut.Tack, cut.Clew, cut.Head },
                  new List<Vector2> { uv.Tack, uv.Clew, uv.Head });
        laid.Add((part.ToMesh("KW_gen_bowsprit_jib"), KwJibDress.Look(cut, spec), Matrix4x4.identity));
      }
      return laid;
    }

    private static void Hide() { KwPreview.Hide(); KwSailPreview.Hide(); }

    private static void Done(Player player, KwBowsprit? spec) {
      // Taken and cleared before anything else, so a second Done, or a throw further on, finds no
      // site.
      KwSite at = site;
      site = null;

      Hide();
      if (spec == null || at == null || player == null) return;

      KwTools.Spawn(player, Tool, at.Point, at.Turn, spec.ToString(), null, null);

      // The stay near this stem decides how much sail the new spar reports.
      KwSailRig mast;
      KwJibStay stay = KwJibStay.OnDock(at.Point, at.Turn, out mast);
      // A null stay gives zero area, and the message then drops the jib count.
      float area = KwJibPlan.Area(spec.Value, stay);
      Say(player, area > 0 ? string.Format("Bowsprit built with {0} jib(s) ({1:0} m² of sail)",
        KwJibPlan.Of(spec.Value, stay).Count, area) : "Bowsprit built");
    }

    private static void Say(Player player, string text) {
      player.Message(MessageHud.MessageType.Center, text);
    }
  }
}
