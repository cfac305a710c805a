/*
 * Gives a ship's sailing pace as a ratio to a square-sail reference, plus its rowing pace, from
 * hull stats. Build reuses cached values until the ship or its Version changes, then Measure
 * recomputes both.
 */
using UnityEngine;

namespace Broadside {

  /// Pace beside weight: sailing pace relative to a karve, and rowing pace.
  /// A blueprint without sails sails at zero.
  internal static class KwShipPace {

    static KwSeaShip measured;
    static int version = int.MinValue;
    static float karve = -1f;
    static float sailing = 1f;
    static float rowing = 1f;

    public static float Build(KwSeaShip ship, bool rowed) {
      // A changed Version on the same ship also forces a fresh measurement.
      if (ship != measured || ship.Version != version) Measure(ship);
      return rowed ? rowing : sailing;
    }

    static void Measure(KwSeaShip ship) {
      measured = ship;
      version = ship.Version;
      var hydro = ship.GetComponent<KwShipHydro>();
      // Missing hydro, blueprint or hull falls back to a neutral pace of 1.
      if (hydro == null || ship.Blueprint == null || ship.Hull == null) {
        sailing = 1f; rowing = 1f;
        return;
      }
      var stats = KwShipStats.Of(ship.Blueprint, ship.Hull,
        KwShipWeight.Sized(hydro.Slices, ship.Hull));
      var drag = 0.001f / (stats.Speed * stats.Speed) * 0.25f;
      sailing = (stats.SailFactor > 0f
        ? KwSailSpeeds.Best(stats.Mix, stats.SailFactor, drag).Item1 : 0f) / Karve();
      rowing = stats.Speed;
    }

    static float Karve() {
      // The reference is computed once, and the 0.01 floor keeps the division in Measure finite.
      if (karve <= 0f)
        karve = Mathf.Max(0.01f, KwSailSpeeds.Best(
          KwSailMix.Only(KwSailKind.Square), 0.03f, 0.00025f).Item1);
      return karve;
    }
  }
}
