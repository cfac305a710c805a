using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// A band of paint over a run of strakes.
public readonly struct KwBand {
  public KwBand(int strake, int extent, int color) {
    Strake = strake; Extent = extent; Color = color;
  }

  public int Strake { get; }    // the lowest strake the band paints, from zero at the keel.
  public int Extent { get; }    // the highest strake the band paints.
  public int Color { get; }     // an index into the paint colours.
}

// Rows for two paint bands in the planking tool's dialogue: each band's start strake, width
// and colour.
public static class KwBandField {
  public const int Bands = 2;
  private const int Most = 40;

  public static List<KwField> Fields(string tool, List<KwPlan> plans) => tool != "planking"
    ? [] : Rows(Strakes(plans), last);

  // The bands' rows for a build with that many strakes.
  public static List<KwField> Rows(int strakes,
      IReadOnlyList<(int at, int wide, int mark)> bands) {
    var fields = new List<KwField>();
    var of = $"of {strakes}";
    for (var i = 0; i < bands.Count; i++) {
      fields.Add(KwField.Number(Key(i, "at"), $"Band {i + 1} at strake",
        bands[i].at, 0, 40, 1, of));
      fields.Add(KwField.Number(Key(i, "wide"), $"Band {i + 1} strakes wide",
        bands[i].wide, 1, 4, 1, ""));
      fields.Add(KwField.Choice(Key(i, "colour"), $"Band {i + 1} colour", KwPaint.Labels,
        bands[i].mark));
    }

    return fields;
  }

  // The bands the dialogue asked for, remembered for the next dialogue and written for
  // KwPaint; a band at strake 0 is left out. Empty for other tools.
  public static string Picked(KwFormValues values, string tool) {
    if (tool != "planking") return "";

    List<KwBand> bands = [];
    for (var i = 0; i < last.Length; i++) {
      var at = Mathf.RoundToInt(values.Number(Key(i, "at")));
      var wide = Mathf.RoundToInt(values.Number(Key(i, "wide")));
      last[i] = (at, wide, values.ChoiceIndex(Key(i, "colour")));
      // The dialogue counts strakes from 1, KwBand from 0: at 3, wide 2 paints strakes 2 to 3.
      if (at > 0) bands.Add(new KwBand(at - 1, at - 2 + Mathf.Max(1, wide), last[i].mark));
    }
    return KwPaint.Write(bands);
  }

  public static string Key(int band, string what) => $"band{band}{what}";

  private static readonly (int at, int wide, int mark)[] last =
    new (int at, int wide, int mark)[] {(0, 1, 0), (0, 1, 1)};  // 'at' is the exact strake; 0 empty

  // A build's strakes: the most any plan's span holds, never less than one.
  private static int Strakes(List<KwPlan> plans) {
    var most = 1;
    foreach (var plan in plans) most = Mathf.Max(most, Strakes(plan.Span));
    return most;
  }

  // How many strakes a span's planking stations hold.
  public static int Strakes(KwSpan span) {
    var def = span.Def("planking");
    // A span with one station or none still counts as one strake.
    return def.Stations.Count <= 1 ? 1 : new KwGirth(def.Stations, def.Level).Highest + 1;
  }
}
