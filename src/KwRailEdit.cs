/*
 * Edits a railing's saved text in one of two shapes: a roof railing, with a post spacing and a
 * choice of sides, or a span, with a spacing and, where the values carry them, hull sides. Read
 * turns saved text into values, Fields builds form rows from those values, Values reads the form
 * back, and Write turns the values into new saved text. Text in neither shape gives null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

//The editor's line on a railing: how far apart its posts stand, which of a roof's sides it runs along or which of a hull's sides it is kept on, and its material
public sealed class KwRailEdit : KwEditKind
{
  public KwRailEdit() : base("rail", "railing", "railings") { }

  public override Piece Over(KwClick click) => KwRailOver.At(click);

  public override KwPartValues Read(string saved, KwBiomeTier tier)
  {
    KwPartValues read = new();
    if (KwRoofRail.TryParse(saved, out KwRoofRail roof))
    {
      read.Set("posts", roof.Spacing);
      foreach (string side in KwRoofRail.Sides)
        read[side] = roof.Has(side[0]) ? "on" : "off";
    }
    else if (KwSpan.TryParse(saved, out KwSpan span))
    {
      float spacing = KwRailText.Spacing(span.Rail);
      // A span with no positive spacing shows the usual spacing instead.
      read.Set("posts", spacing > 0f ? spacing : KwRailText.Usual);
    }
    else
      return null;
    read["tier"] = tier.Id;
    return read;
  }

  public override string Write(KwPartValues values, string saved, out string why)
  {
    // why is set before each possible null return, so the caller can tell which reason applies.
    why = "the railing's saved text does not read";
    float spacing = values.Number("posts", KwRailText.Usual);
    if (KwRoofRail.TryParse(saved, out KwRoofRail roof))
    {
      // Each side that is on is kept as its first letter, and the letters form the string passed
      // to With.
      string on = new(KwRoofRail.Sides.Where(side => values[side] == "on").Select(side => side[0]).ToArray());
      why = "a roof railing runs along one side at least";
      // A roof railing with every side off gives null with the 'one side at least' reason.
      return on.Length > 0 ? roof.With(spacing, on).ToString() : null;
    }
    if (!KwSpan.TryParse(saved, out _))
      return null;
    // The sides are known only where the way the hull runs is, as on a built ship.
    return values.Has("sides")
      ? KwRailText.With(saved, spacing, KwRailBow.Letters(values["sides"], values.Number("runs", 1f)))
      : KwRailText.With(saved, spacing);
  }

  public override List<KwField> Fields(KwPartValues values, string saved)
  {
    List<KwField> fields = new() { KwRailField.Spacing(values.Number("posts", KwRailText.Usual)) };
    // Side rows appear when the first roof side is in the values; otherwise a sides row appears if
    // 'sides' is set, and an unknown name picks index 0.
    if (values.Has(KwRoofRail.Sides[0]))
      fields.AddRange(KwRailField.SideRows(new string(KwRoofRail.Sides.Where(side => values[side] == "on").Select(side => side[0]).ToArray())));
    else if (values.Has("sides"))
      fields.Add(KwRailField.SidesRow(Mathf.Max(0, System.Array.IndexOf(KwRailBow.Names, values["sides"]))));
    fields.Add(Material(KwPart.Deck, values));
    return fields;
  }

  public override KwPartValues Values(KwFormValues form, KwPartValues was)
  {
    KwPartValues next = was.Copy();
    next.Set("posts", form.Number("posts"));
    if (form.Has(KwRoofRail.Sides[0]))
      foreach (string side in KwRoofRail.Sides)
        next[side] = form.ChoiceIndex(side) == 1 ? "on" : "off";
    if (form.Has("sides"))
      next["sides"] = KwRailBow.Names[Mathf.Clamp(form.ChoiceIndex("sides"), 0, 2)];
    Material(next, form);
    return next;
  }
}
