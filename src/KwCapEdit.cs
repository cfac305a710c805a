using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//The editor's line on a post cap: its carving, its length, its lean and which way it faces, sized by the post it stands on
public sealed class KwCapEdit : KwEditKind
{
  static readonly string[] Facings = { "Outboard", "Inboard" };

  public KwCapEdit() : base(KwCapSpec.Tool, "post cap", "post caps") { }

  //The tool's caps and the caps sold as pieces of their own are all one line
  public override bool Edits(string prefab) => KwCaps.Is(prefab);

  public override Piece Over(KwClick click) => KwCapTool.CapOn(click);

  public override KwPartValues Read(string saved, KwBiomeTier tier) =>
    KwCapSpec.TryParse(saved, out KwCapSpec spec) ? Of(spec, spec.Width, spec.Depth, tier, false) : null;

  //A cap's values at the width and depth it is given; a standard cap is one sold as a piece of its own
  public static KwPartValues Of(KwCapSpec spec, float width, float depth, KwBiomeTier tier, bool standard)
  {
    KwPartValues values = new();
    values["style"] = spec.Style;
    values.Set("width", width);
    values.Set("depth", depth);
    values.Set("length", spec.Length);
    values.Set("lean", spec.Lean);
    values["facing"] = Facings[spec.Inboard ? 1 : 0];
    if (standard) values["standard"] = "1";
    values["tier"] = tier.Id;
    return values;
  }

  public override string Write(KwPartValues values, string saved, out string why)
  {
    why = "";
    return new KwCapSpec(values["style"], values.Number("width"), values.Number("depth"), values.Number("length"),
      values.Number("lean"), values["facing"] == Facings[1]).ToString();
  }

  public override List<KwField> Fields(KwPartValues values, string saved)
  {
    float length = values.Number("length"), lean = values.Number("lean");
    return new List<KwField>
    {
      KwField.Choice("style", "Carving", System.Array.ConvertAll(KwCaps.Styles, s => s.Name), Mathf.Max(0, KwCaps.IndexOf(values["style"]))),
      KwField.Number("length", "Length", length, KwCapSpec.MinLength, KwCapSpec.MaxLength, Step(length, 0.1f), "m"),
      KwField.Number("lean", "Lean", lean, -KwCapSpec.MaxLean, KwCapSpec.MaxLean, Step(lean, 5f), "°"),
      KwField.Choice("facing", "Facing", Facings, values["facing"] == Facings[1] ? 1 : 0),
      Material(KwPart.Keel, values),
    };
  }

  public override KwPartValues Values(KwFormValues form, KwPartValues was)
  {
    KwPartValues next = was.Copy();
    next["style"] = KwCaps.Styles[Mathf.Clamp(form.ChoiceIndex("style"), 0, KwCaps.Styles.Length - 1)].Id;
    next.Set("length", form.Number("length"));
    next.Set("lean", form.Number("lean"));
    next["facing"] = Facings[Mathf.Clamp(form.ChoiceIndex("facing"), 0, 1)];
    Material(next, form);
    return next;
  }

  //A cap sold as a piece of its own, as the tool's cap it builds as: its style at the standard keel's post
  public static KwBpPiece AsBuilt(KwBpPiece piece)
  {
    if (!KwCapSpec.Old(piece.Prefab, out string style))
      return piece;
    List<KwBpValue> data = new(piece.Data) { new KwBpValue(KwGenerated.Key.GetStableHashCode(), KwCapSpec.On(style, KwKeel.Standard, 1f).ToString()) };
    return new KwBpPiece(KwCapSpec.Made, piece.Position, piece.Rotation, data);
  }
}
