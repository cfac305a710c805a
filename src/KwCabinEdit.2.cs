/*
 * Reads a cabin's saved shape into five sizes and a tier, offers them as dialogue fields, folds
 * the form back into values, and writes them into a new shape text or refuses with a reason.
 * Rebuild first records each kept cabin's place, flat facing and new shape, then calls the
 * replacement, then takes the railing again from those records. Moving stacked pieces is left to
 * KwCabinFollow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// The cabin's own edit pass: its sizes read from and written back to its saved shape, and the
// railing taken again once the cabin is rebuilt.
public sealed class KwCabinEdit : KwEditKind {
  public KwCabinEdit() : base("cabin", "cabin", "cabins") {
  }

  public override bool Edits(string prefab) => KwHouses.IsPart(prefab);

  public override bool Keeps(KwClick click) =>
    KwCabinTool.Pending.HasValue || KwCabinRoofs.OnRoof(click.Piece, click.Point);

  public override bool HoldsRefused => true;

  public override KwPartValues Read(string saved, KwBiomeTier tier) {
    if (!KwCabinSpec.TryParse(saved, out var spec)) return null;
    var sizes = KwCabinSizes.Of(spec);
    var values = new KwPartValues();
    values.Set("height", sizes.Height);
    values.Set("back", sizes.Back);
    values.Set("front", sizes.Front);
    values.Set("left", sizes.Left);
    values.Set("right", sizes.Right);
    // The tier is kept by its Id beside the sizes; Fields turns it back through KwBiomeTiers.Of.
    values["tier"] = tier.Id;
    return values;
  }

  public override string Write(KwPartValues values, string saved, out string why) {
    why = "the cabin's saved shape does not read";
    if (!KwCabinSpec.TryParse(saved, out var spec)) return null;
    // A size missing from the values is passed as 0.
    var next = spec.With(values.Number("height", 0), values.Number("back", 0),
      values.Number("front", 0), values.Number("left", 0), values.Number("right", 0));
    var unbuilt = next.Unbuilt;
    // The refusal reason is lowered at its first letter, e.g. "Too low" becomes "too low"; where
    // the shape builds, the reason is empty and the new text is returned.
    why = unbuilt != null ? char.ToLowerInvariant(unbuilt[0]) + unbuilt.Substring(1) : "";
    return unbuilt != null ? null : next.ToString();
  }

  public override string Said(string text) =>
    KwCabinSpec.TryParse(text, out var spec) ? string.Join(" ", spec.Fitted) : "";

  public override List<KwField> Fields(KwPartValues values, string saved) {
    var tier = KwBiomeTiers.Of(values["tier"]);
    // A saved shape that does not read still gets the biome field, with no size rows.
    if (!KwCabinSpec.TryParse(saved, out var spec)) return [KwBiomeField.Field(KwPart.Hull, tier)];
    return KwCabinForm.Fields(KwCabinSizes.Of(spec), spec.Length,
      KwCabinForm.Wide(spec.Stations, spec.Floor), tier);
  }

  public override KwPartValues Values(KwFormValues form, KwPartValues was) {
    var values = was.Copy();
    var sizes = KwCabinForm.Read(form);
    values.Set("height", sizes.Height);
    values.Set("back", sizes.Back);
    values.Set("front", sizes.Front);
    values.Set("left", sizes.Left);
    values.Set("right", sizes.Right);
    Material(values, form);
    return values;
  }

  public override string Note(List<string> changed, int count) =>
    changed.Contains("left") || changed.Contains("right")
      ? "A side brought back to the hull takes the railing there away; a side drawn in gets none back (build it with the railing tool)."
      : "";

  public override void Follow(List<KwEditPlan> plans, List<string> changed, KwEditFollow follow) {
    KwCabinFollow.Plan(plans, changed, follow);
  }

  // Each kept cabin's place, flat facing and shape are read before the pieces are replaced, so
  // the railing can be taken again afterwards.
  public override void Rebuild(Player player, List<KwEditPlan> work, Action replace) {
    var rails = new List<(Vector3 at, Vector3 forward, KwCabinSpec spec)>();
    foreach (var plan in work) {
      var piece = plan.Target.Piece;
      // Skipped are plans with no piece, plans that take the piece away, non-cabin prefabs and
      // shapes that do not read.
      if (piece == null || plan.Take || !KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject))
          || !KwCabinSpec.TryParse(plan.Text, out var spec)) continue;
      var forward = piece.transform.forward;
      // The place includes the plan's shift, and the facing is flattened to the horizontal before
      // normalising.
      rails.Add((piece.transform.position + plan.Shift,
        new Vector3(forward.x, 0, forward.z).normalized, spec));
    }
    // The places are read before this call because it swaps the pieces out.
    replace();
    foreach (var (at, forward, spec) in rails) KwCabinRails.Take(player, at, forward, spec);
  }
}
