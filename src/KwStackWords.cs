using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
  /// What a set of things stacked on a cabin will say being done to this one:
  /// what is carried and how its walls are refitted, then what stands on its
  /// roof and goes with it or is taken away. Nothing is said when nothing is
  /// carried or taken.
  public static class KwStackWords {
    /// The sentences for the note under the dialog; empty when nothing is
    /// moved or taken.
    public static string Note(KwCabinLift lift) {
      var sentences = new List<string>();
      if (lift.Carried.Count > 0) sentences.Add(Carried(lift));
      // Parts with no cabin are roof fittings; cabins taken are counted apart below so they are
      // not named twice.
      var others = lift.Moves.FindAll(m => m.Part.Cabin == null);
      var standing = others.FindAll(m => !m.Taken);
      var taken = others.FindAll(m => m.Taken);
      if (standing.Count > 0)
        sentences.Add("What stands on the roofs goes with them: " + Count(standing) + ".");
      // Only cabins taken get a sentence here; cabins that move are already told by the carried
      // sentence.
      var cabins = lift.Moves.FindAll(m => m.Part.Cabin != null && m.Taken);
      if (cabins.Count > 0)
        sentences.Add(Many(cabins.Count, "cabin") + " on it no longer fit" +
                      (cabins.Count == 1 ? "s" : "") + " there: taken away with what stands on it.");
      if (taken.Count > 0)
        sentences.Add("Taken away, no longer on its roof: " + Count(taken) + ".");
      return string.Join(" ", sentences);
    }

    /// The same in short: what goes with it, then what is taken away.
    public static string Told(KwCabinLift lift) {
      // Unlike the note, this counts cabins and fittings together, so a carried cabin shows up as
      // "1 cabin" in the with-it list.
      var with = lift.Moves.FindAll(m => !m.Taken);
      var taken = lift.Moves.FindAll(m => m.Taken);
      var a = with.Count > 0 ? "With it: " + Count(with) : "";
      var b = taken.Count > 0 ? "taken away: " + Count(taken) : "";
      if (a.Length > 0 && b.Length > 0) return a + "; " + b;
      // When only the taken part is said it opens the line, so its first letter is raised; an
      // empty result means nothing moves.
      return a.Length > 0 ? a : b.Length > 0 ? char.ToUpperInvariant(b[0]) + b.Substring(1) : "";
    }

    private static string Carried(KwCabinLift lift) {
      var part = lift.Carried[0];
      // The rise is taken from the first carried cabin only; the check below decides whether it
      // holds for the rest.
      var rise = lift.Now[part].Top - part.At.Top;
      // Whether the whole run is lifted together or only the first part sits
      // on the lifted roof: a run that is not lifted as a whole gets no
      // distance named.
      var together = lift.Carried.TrueForAll(
        c => Mathf.Abs(lift.Now[c].Top - c.At.Top - rise) < 0.005f);
      // A rise under 0.005 m is treated as no move, so a refit without a lift names no distance.
      var move = together && Mathf.Abs(rise) >= 0.005f
                   ? $" {(rise > 0 ? "up" : "down")} {Mathf.Abs(rise):0.##} m"
                   : "";
      var walls = lift.Refitted.Count == 0 ? ""
                  : lift.Carried.Count == 1 ? ", its walls moved to fit the new roof"
                  : $", {lift.Refitted.Count} with walls moved to fit the new roofs";
      var fitted = new List<string>();
      // Each carried cabin's old spec is compared with its new one, so fittings already in the
      // walls are left out.
      foreach (var c in lift.Carried)
        fitted.AddRange(Fitted(c.Cabin, lift.Now[c].Spec));
      var thing = lift.Carried.Count == 1 ? "The cabin on its roof moves"
                                          : $"{lift.Carried.Count} cabins on its roof move";
      return $"{thing}{move} with it{walls}." +
             (fitted.Count > 0 ? " Above: " + string.Join(" ", fitted) : "");
    }

    /// What is fitted in the new walls but was not in the old ones, named once
    /// each; the walls that were already there need no say.
    private static List<string> Fitted(KwCabinSpec was, KwCabinSpec now) {
      var said = new List<string>();
      foreach (var name in now.Fitted)
        if (!said.Contains(name) && !was.Fitted.Contains(name)) said.Add(name);
      return said;
    }

    private static string Count(List<KwStackMove> moves) {
      var kinds = new Dictionary<string, int>();
      foreach (var move in moves) {
        var kind = Kind(move.Part);
        // Kinds keep the order they are first met, so the list follows the order of the moves.
        kinds[kind] = kinds.TryGetValue(kind, out var n) ? n + 1 : 1;
      }
      var parts = new List<string>();
      foreach (var kind in kinds) parts.Add(Many(kind.Value, kind.Key));
      return string.Join(", ", parts);
    }

    /// What a part is, named for the note.
    private static string Kind(KwStackPart part) {
      if (part.Cabin != null) return "cabin";
      if (part.RoofRail != null) return "roof railing";
      if (part.IsLadder) return "ladder";
      if (part.Prefab == "KW_gen_sail") return "mast";
      return "piece";
    }

    private static string Many(int count, string kind) =>
      count == 1 ? "1 " + kind : $"{count} {kind}s";
  }
}
