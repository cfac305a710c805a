/*
 * Checks a planned decoration against the game's build rules at its position: no-build locations,
 * ward access, dungeon building and biome limits, then the grid cell's wood and water limits.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside {
  public static class KwDecorRules {
    public static bool Allowed(KwDecorGrid grid, KwDecorPlan plan) {
      var piece = plan.Kind.Piece;
      var at = plan.Position;
      if (Location.IsInsideNoBuildLocation(at) || !PrivateArea.CheckAccess(at, 0f, false, false)) return false;
      if (!piece.m_allowedInDungeons && Character.InInterior(at) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
        return false;
      if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(at) & piece.m_onlyInBiome) == Heightmap.Biome.None)
        return false;
      int index;
      // A position outside the grid passes only for pieces that hang.
      if (!grid.CellOf(at, out index)) return plan.Kind.Fit.Hangs;
      var cell = grid.Cells[index];
      return (!piece.m_notOnWood || !cell.Has(KwCellMark.Wood)) && (!piece.m_noInWater || cell.Kind != KwCellKind.Water);
    }
  }      // KwDecorRules
}      // Broadside
