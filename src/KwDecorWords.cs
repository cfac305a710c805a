/*
 * Builds the player-facing texts for the auto-decorate tool: fixed prompts plus the aiming,
 * working and ready status lines. The ready line combines cost and station checks from KwDecorCost
 * with the session density and the layout's names for the shown plans.
 */
using UnityEngine;

namespace Broadside {

  public static class KwDecorWords {
    public const string Name = "Auto-decorate";
    public const string UndoKey = "Ctrl + Z";
    public const string Description =
      "Dresses a shipyard with the dockside decorations in scenes that belong together: a carpentry yard, steam bending, "
      + "a ship slip, rope works, a sail loft, a fishing corner, a ship gear store, quay furniture along the docks.\n"
      + "Aim at the ground, a dock or the water and click to read the area; click again inside it to place. "
      + "Alt + wheel or [ ]: the area's size, then how busy. N: another layout. Esc: let it go. Ctrl + Z: take the last back.\n"
      + "Keeps docks' lanes and ends, doors, ladders, stations and paths clear; nothing in water but what is made for it.";
    public const string NoAim = "Aim at the ground, a dock or the water within reach";
    public const string Placing = "Still placing the last decorations";
    public const string NothingFits = "Nothing fits here: no open ground, dock edge or shore clear of lanes, paths and doors";
    public const string NoKinds = "No dockside decorations are loaded";

    /// <summary>
    /// half is half the width, so 8 reads "16 m across".
    /// </summary>
    public static string Aiming(float half) {
      return Bold(Name) + ": an area " + (half * 2f).ToString("0") + " m across\n"
        + "Click reads it · Alt + wheel or [ ]: its size (6 to 64 m) · the wheel zooms as usual";
    }

    public static string Working(float share) {
      // A negative share means the layout phase and shows no percentage; 0.42 shows "42%".
      var progress = share >= 0f ? (Bold(Name) + ": reading the area... " + (share * 100f).ToString("0") + "%") : Bold(Name) + ": laying out the yard...";
      return progress + "\nEsc lets it go";
    }
    public static string Ready(Player player, System.Collections.Generic.List<KwDecorPlan> shown, KwDecorLayout layout) {
      var cost = KwDecorCost.Sum(shown);
      var station = KwDecorCost.MissingStation(player, shown);
      // A missing station is reported before cost. Only when the station is there does
      // affordability pick between a plain click and Shift + click.
      var act = station != null ? "<color=#ff7a6a>Needs a " + Localize(station) + " in range</color>"
        : KwDecorCost.CanPay(player, cost) ? "Click places them"
        : "<color=#ff7a6a>Not enough for all</color>: Shift + click places what you can pay for";
      return Bold(Name) + ": " + Busy(layout, shown.Count) + ": " + List(layout.Names(shown)) + ", " + Pieces(shown.Count)
        + "\nCost: " + KwDecorCost.Text(player, cost)
        + "\n" + act + " · Alt + wheel or [ ]: more or fewer · N: another layout · Esc lets it go";
    }

    /// <summary>
    /// Without a localization instance the text is returned unchanged.
    /// </summary>
    public static string Localize(string text) {
      if (Localization.instance == null) return text;
      return Localization.instance.Localize(text);
    }

    private static string Busy(KwDecorLayout layout, int count) {
      var density = KwDecorSession.Density;
      // Expects density from 1 to 5. "Nothing more fits" is added when below 5 the layout at
      // density 5 shows no more plans than now.
      var full = density < 5 && layout.Shown(5).Count == count ? ", nothing more fits" : "";
      return Densities[density - 1] + " (" + density + " of 5" + full + ")";
    }
    private static string Pieces(int count) {
      return count == 1 ? "1 piece" : count + " pieces";
    }
    private static string List(System.Collections.Generic.List<string> names) {
      var text = new System.Text.StringBuilder();
      // Joins with commas and "and" before the last: "a", "b", "c" gives "a, b and c", two names
      // give "a and b", and none gives an empty string.
      for (var at = 0; at < names.Count; at++)
        text.Append(at == 0 ? "" : at == names.Count - 1 ? " and " : ", ").Append(names[at]);
      return text.ToString();
    }

    private static readonly string[] Densities = { "A few touches", "A light yard", "A working yard", "A busy yard", "A bustling yard" };
    private static string Bold(string text) { return "<b>" + text + "</b>"; }
  }
}
