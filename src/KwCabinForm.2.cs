using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  /// The dialog that edits a cabin: where its roof stands, how far the wall
  /// stands in from each side, and what it is built from.
  public static class KwCabinForm {
    public const string Height = "height";
    public const string Front = "front";
    public const string Back = "back";
    public const string Left = "left";
    public const string Right = "right";

    public static List<KwField> Fields(KwCabinSizes s, float length, float wide,
                                       KwBiomeTier tier) {
      // The insets stop short of the length by 0.5 m and of the width by 0.3 m, and never go below
      // zero; for example a 4 m run allows up to 3.5 m of front or back inset.
      var inside = Mathf.Max(0f, length - 0.5f);
      var across = Mathf.Max(0f, wide - 0.3f);
      return new List<KwField> {
        KwField.Number(Height, "Height over the deck",
                       Mathf.Clamp(s.Height, 1f, 3.5f),
                       1f, 3.5f, Step(s.Height, 0.1f),
                       "m"),
        KwField.Number(Front, "Front inset", Mathf.Min(s.Front, inside), 0f, inside,
                       Step(s.Front, 0.05f), "m"),
        KwField.Number(Back, "Back inset", Mathf.Min(s.Back, inside), 0f, inside,
                       Step(s.Back, 0.05f), "m"),
        KwField.Number(Left, "Left inset", Mathf.Min(s.Left, across), 0f, across,
                       Step(s.Left, 0.05f), "m"),
        KwField.Number(Right, "Right inset", Mathf.Min(s.Right, across), 0f, across,
                       Step(s.Right, 0.05f), "m"),
        KwBiomeField.Field(KwPart.Hull, tier)
      };
    }

    /// The stepper's step for a value on its grid; a value off that grid gets
    /// the finest step instead.
    private static float Step(float value, float step) {
      // For example 1.25 with a 0.1 step is 12.5 steps, off the grid, so it gets 0.01 and the
      // stepper can still reach it exactly.
      return Mathf.Abs(value / step - Mathf.Round(value / step)) < 0.001f ? step : 0.01f;
    }

    public static KwCabinSizes Read(KwFormValues values) {
      // The constructor takes back before front, unlike the field order; keep this order if the
      // constructor changes.
      return new KwCabinSizes(values.Number(Height), values.Number(Back),
                              values.Number(Front), values.Number(Left),
                              values.Number(Right));
    }

    /// How wide the outline's widest point is, to know where the sliders stop.
    public static float Wide(List<Station> stations, float floor) {
      float wide = 0f;
      foreach (var s in stations)
        wide = Mathf.Max(wide, 2f * KwShapes.InsideWidth(
                                  KwCabinOutline.Extend(s, floor + 1f).Half, floor));
      return wide;
    }

    /// The line under the form: what is fitted in its walls, or else what is
    /// done to the hull's sides and the railing, and that its walls are solid.
    public static string Note(KwCabinSpec spec, string front, int rails) {
      if (spec.Fitted.Count > 0)
        return string.Join(" ", spec.Fitted) + " " + front + ".";
      var said = new List<string> { front };
      var rise = KwCabinOutline.Raise(spec);
      if (rise > 0.05f)
        said.Add($"the hull's sides are raised up to {rise:0.0} m with planking");
      if (rails > 0)
        said.Add("the railing along it goes from " +
                 (spec.Left.AtHull != spec.Right.AtHull
                    ? "the side at the hull (the walkway keeps its own)"
                    : "both sides") +
                 $", {rails} part{(rails == 1 ? "" : "s")} changed");
      said.Add("its walls are solid: cut doorways with the Doorway tool");
      var line = string.Join("; ", said.ToArray());
      // The list always holds at least the walls sentence, so the line is never empty when its
      // first letter is raised.
      return char.ToUpperInvariant(line[0]) + line.Substring(1);
    }
  }
}
