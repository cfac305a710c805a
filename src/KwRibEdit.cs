/*
 * Moves a rib between three forms: its saved string, a set of named values, and the editor's form
 * fields. Read parses the saved string into shape, width, height and tier. Fields shows those
 * values as form fields. Values folds a submitted form into a copy of the old values. Write checks
 * the sizes against KwFrame's ranges and saves them, taking the keel half from the saved string it
 * replaces. Read and Write give null when the saved string does not parse.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//The editor's line on a rib: its shape by family, its width and height, and its material
public sealed class KwRibEdit : KwEditKind
{
  public KwRibEdit() : base("rib", "rib", "ribs") { }

  public override KwPartValues Read(string saved, KwBiomeTier tier)
  {
    if (!KwRibs.TryRead(saved, out string family, out KwFrame frame))
      return null;
    KwPartValues read = new();
    read["shape"] = family;
    read.Set("width", frame.Beam);
    read.Set("height", frame.Height);
    read["tier"] = tier.Id;
    return read;
  }

  public override string Write(KwPartValues values, string saved, out string why)
  {
    // This reason stands only when the old saved string fails to read; otherwise each Within call
    // sets why.
    why = "the rib's saved sizes do not read";
    if (!KwRibs.TryRead(saved, out _, out KwFrame was))
      return null;
    // The rib keeps the keel half it was built on.
    KwFrame frame = new(values.Number("width", 0), values.Number("height", 0), 0, was.KeelHalf);
    // The checks short-circuit, so a bad width stops before height is tested and why holds only
    // the width message; when both pass, the shape string and frame go to KwRibs.Save.
    return Within(frame.Beam, KwFrame.MinBeam, KwFrame.MaxBeam, "a rib would be {0} m wide; ribs are {1} to {2} m", out why)
      && Within(frame.Height, KwFrame.MinHeight, KwFrame.MaxHeight, "a rib would be {0} m tall; ribs are {1} to {2} m", out why)
      ? KwRibs.Save(values["shape"], frame) : null;
  }

  public override List<KwField> Fields(KwPartValues values, string saved)
  {
    float width = values.Number("width", 0), height = values.Number("height", 0);
    return new List<KwField>
    {
      KwField.Choice("shape", "Shape", KwShapeTool.Shapes, System.Array.IndexOf(KwRibs.Families, values["shape"])),
      KwField.Number("width", "Width", width, KwFrame.MinBeam, KwFrame.MaxBeam, Step(width, 0.25f), "m"),
      KwField.Number("height", "Height", height, KwFrame.MinHeight, KwFrame.MaxHeight, Step(height, 0.1f), "m"),
      Material(KwPart.Keel, values),
    };
  }

  public override KwPartValues Values(KwFormValues form, KwPartValues was)
  {
    // Copying keeps every entry the form does not hold, such as the tier Read stored, unchanged.
    KwPartValues next = was.Copy();
    next.Set("width", form.Number("width"));
    next.Set("height", form.Number("height"));
    // Clamping keeps any form index on a real family: -1 picks the first, and an index past the
    // end picks the last.
    next["shape"] = KwRibs.Families[Mathf.Clamp(form.ChoiceIndex("shape"), 0, KwRibs.Families.Length - 1)];
    Material(next, form);
    return next;
  }
}
