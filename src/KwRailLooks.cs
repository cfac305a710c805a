using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// <summary>What a fitted railing looks like, kept out of the builder.</summary>
  public static class KwRailLooks
  {
    /// <summary>The railing's material: the planks'.</summary>
    public static Material Look => KwPrefabs.Planks;

    /// <summary>Whether one is a colouring piece - its zdo's tag, or the saved form's
    /// tag.</summary>
    public static bool Tiered(ZDO zdo) => zdo != null && zdo.GetString("kw_tier", "").Length > 0;

    /// <summary>
    /// The saved form counts as tiered when its biome-tier entry holds any text.
    /// </summary>
    public static bool Tiered(List<KwBpValue> data) => !string.IsNullOrEmpty(KwBpData.Text(data, KwBiomeTiers.Hash));
  }
}
