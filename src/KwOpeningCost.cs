using System.Collections.Generic;

namespace Broadside
{
  /// What a ship's openings add to its cost: the hull's material for each
  /// frame, twice for a heavy one and the hull's second material for an iron
  /// one, wood for a door and the deck's material for any other cover.

  public static class KwOpeningCost
  {
    public static List<(string, int)> With(List<(string, int)> cost, string saved, KwBiomeTier tier)
    {
      // `mostly` pays for every frame and `plenty` for iron frames only.
      var (mostly, plenty) = tier.Materials(KwPart.Hull);
      var leftover = tier.Materials(KwPart.Deck).Item1;
      foreach (var o in KwOpeningText.Of(saved))
      {
        // Every opening pays at least one of the hull's main material, even when it has no frame
        // or cover.
        KwBpCost.Add(cost, mostly, o.Frame == KwOpening.Heavy ? 2 : 1);
        if (o.Frame == KwOpening.Iron) KwBpCost.Add(cost, plenty, 1);
        // A double door costs 4 wood and a single one 2; a cover that isn't a door costs one of
        // the deck's main material instead.
        if (o.HasDoor) KwBpCost.Add(cost, "Wood", o.Cover == KwOpening.DoubleDoor ? 4 : 2);
        else if (o.Covered) KwBpCost.Add(cost, leftover, 1);
      }
      return cost;
    }
  }
}
