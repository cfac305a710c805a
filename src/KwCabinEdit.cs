/*
 * Loads a cabin's saved shape text into form values (height, four insets and the biome tier),
 * builds the form's fields from that shape, and writes the edited values back as new shape text.
 * Write refuses any shape that reports why it cannot be built. Following what stands over a
 * changed hull is handed to KwCabinFollow.Plan. Rebuild reads where each cabin will stand before
 * the pieces are replaced, and settles its railing afterwards.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The cabin's editor. A cabin's saved text is the shape the form spoke, and rewritten the same
/// way. What stands over a changed hull follows it, and the railing is settled after the rebuild.
/// </summary>
public sealed class KwCabinEdit : KwEditKind
{
    public KwCabinEdit() : base("cabin", "cabin", "cabins") { }

    /// <inheritdoc />
    public override bool Edits(string prefab) => KwHouses.IsPart(prefab);

    /// <inheritdoc />
    public override bool Keeps(KwClick click) =>
        KwCabinTool.Pending.HasValue || KwCabinRoofs.OnRoof(click.Piece, click.Point);

    /// <inheritdoc />
    public override bool HoldsRefused => true;

    /// <inheritdoc />
    public override KwPartValues Read(string saved, KwBiomeTier tier)
    {
        // Text that does not parse gives null rather than empty values.
        if (!KwCabinSpec.TryParse(saved, out var spec)) return null;
        var sizes = KwCabinSizes.Of(spec);
        var values = new KwPartValues();
        values.Set(KwCabinForm.Height, sizes.Height);
        values.Set(KwCabinForm.Back, sizes.Back);
        values.Set(KwCabinForm.Front, sizes.Front);
        values.Set(KwCabinForm.Left, sizes.Left);
        values.Set(KwCabinForm.Right, sizes.Right);
        // The tier sits beside the sizes under a plain key, so Fields can turn it back into a
        // tier.
        values["tier"] = tier.Id;
        return values;
    }

    /// <inheritdoc />
    public override string Write(KwPartValues values, string saved, out string why)
    {
        // Set before parsing, so a null return for unreadable text carries this reason.
        why = "the cabin's saved shape does not read";
        if (!KwCabinSpec.TryParse(saved, out var spec)) return null;
        var changed = spec.With(values.Number(KwCabinForm.Height), values.Number(KwCabinForm.Back),
            values.Number(KwCabinForm.Front), values.Number(KwCabinForm.Left), values.Number(KwCabinForm.Right));
        // Unbuilt names what stops the changed shape; null means it can be built.
        var blame = changed.Unbuilt;
        // The reason's first letter is lowered so it reads mid-sentence; on success why is empty.
        why = blame != null ? char.ToLowerInvariant(blame[0]) + blame[1..] : "";
        return blame != null ? null : changed.ToString();
    }

    /// <inheritdoc />
    public override string Said(string text) =>
        KwCabinSpec.TryParse(text, out var spec) ? string.Join(" ", spec.Fitted) : "";

    /// <inheritdoc />
    public override List<KwField> Fields(KwPartValues values, string saved)
    {
        var tier = KwBiomeTiers.Of(values["tier"]);
        // Text that does not parse leaves only the biome field on the form.
        return KwCabinSpec.TryParse(saved, out var spec)
            ? KwCabinForm.Fields(KwCabinSizes.Of(spec), spec.Length, KwCabinForm.Wide(spec.Stations, spec.Floor), tier)
            : new List<KwField> { KwBiomeField.Field(KwPart.Hull, tier) };
    }

    /// <inheritdoc />
    public override KwPartValues Values(KwFormValues form, KwPartValues was)
    {
        // Copying keeps keys the form does not carry, such as the tier.
        var write = was.Copy();
        var sizes = KwCabinForm.Read(form);
        write.Set(KwCabinForm.Height, sizes.Height);
        write.Set(KwCabinForm.Back, sizes.Back);
        write.Set(KwCabinForm.Front, sizes.Front);
        write.Set(KwCabinForm.Left, sizes.Left);
        write.Set(KwCabinForm.Right, sizes.Right);
        Material(write, form);
        return write;
    }

    /// <inheritdoc />
    public override string Note(List<string> changed, int count)
    {
        // The note is given only when a side inset changed; height, front or back changes alone
        // get none.
        var given = changed.Contains(KwCabinForm.Left) || changed.Contains(KwCabinForm.Right);
        return given ? "A side brought back to the hull takes the railing there away; a side drawn in gets none back (build it with the railing tool)." : "";
    }

    /// <inheritdoc />
    public override void Follow(List<KwEditPlan> plans,
        List<string> changed, KwEditFollow follow) =>
        KwCabinFollow.Plan(plans, changed, follow);

    /// <inheritdoc />
    public override void Rebuild(Player player, List<KwEditPlan> work, System.Action replace)
    {
        // Where each cabin will stand is read before the rebuild replaces its pieces; its railing
        // is settled afterwards.
        var settle = new List<(Vector3 At, Vector3 Dir, KwCabinSpec Cabin)>();
        foreach (var plan in work)
        {
            var piece = plan.Target.Piece;
            // Plans that take a piece away, and targets that are gone or are not cabin parts, get
            // no railing settled.
            if (piece == null || plan.Take || !KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject))) continue;
            if (!KwCabinSpec.TryParse(plan.Text, out var spec)) continue;
            var forward = piece.transform.forward;
            // Adding the plan's shift gives where the cabin will stand; the facing is flattened to
            // level and normalized.
            settle.Add((piece.transform.position + plan.Shift,
                new Vector3(forward.x, 0f, forward.z).normalized, spec));
        }
        // The replace step changes the cabin's pieces, so positions and facings are gathered
        // before it.
        replace();
        foreach (var item in settle) KwCabinRails.Take(player, item.At, item.Dir, item.Cabin);
    }
}
