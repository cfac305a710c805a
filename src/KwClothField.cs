using System;
using System.Collections.Generic;

namespace Broadside {
  // The cloth choice the sail and bowsprit forms share: the offered cloths by their
  // labels, with the current one added when it isn't among them.
  internal static class KwClothField {
    public static KwField Field(string key, string label, string cloth) {
      string now = Shown(cloth);

      List<string> offered = KwSailCloth.Offered;
      // The current cloth is appended to the offered list itself, so it is offered from then on.
      if (!offered.Contains(now)) offered.Add(now);

      // IndexOf never misses after the append; the Max guards the index anyway.
      return KwField.Choice(key, label, offered.ConvertAll(KwSailCloth.Label).ToArray(),
        Math.Max(0, offered.IndexOf(now)));
    }

    // A label back to the cloth name it stands for; empty when none matches.
    public static string Read(KwFormValues values, string key) {
      string label = values.Choice(key);
      // Labels are matched exactly; two cloths sharing a label read back as the first listed.
      return KwSailCloth.Names.Find(cloth => KwSailCloth.Label(cloth) == label) ?? "";
    }

    // An unknown cloth shows as linen.
    public static string Shown(string cloth) {
      return KwSailCloth.Names.Contains(cloth) ? cloth : "linen";
    }
  }
}
