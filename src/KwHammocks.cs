/*
 * Turns a copy of the game's bed prefab into the hammock piece and registers it with each scene as
 * it wakes. Install hooks scene awake, and Build creates the piece on its first call and registers
 * it on every call. Create checks that the bed carries Bed, Piece and WearNTear before it copies,
 * relabels and reskins it and adds KwHammock. The built list is both what All exposes and what
 * Build registers, so it holds the copy only once Create has succeeded.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside {
  // The hammock piece: a cloth hammock between two posts or hooks, with a
  // bar at each end to keep the cloth spread.
  public static class KwHammocks {
    public const string Prefix = "BS_hammock";
    public const string Prefab = Prefix;
    public const string Label = "Hammock";
    public static readonly (string item, int amount)[] Cost = {
      ("Wood", 6), ("DeerHide", 2), ("LeatherScraps", 2)
    };
    const string Source = "bed";

    public static IReadOnlyList<GameObject> All => built;
    static readonly List<GameObject> built = new List<GameObject>();
    static bool made;

    public static void Install(Harmony harmony) {
      BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, scene =>
        PatchGuard.Guard.Run("Broadside hammock",
          () => Build(scene)));
    }

    static void Build(ZNetScene scene) {
      // made is set before Create runs, so Create runs at most once, even when it returns early
      // because no bed was found.
      if (!made) { made = true; Create(scene); }
      foreach (var d in built) BundlePrefabs.NetPrefabs.Register(scene, d);
      KwHammer.Refresh();
    }

    static void Create(ZNetScene scene) {
      var source = scene.GetPrefab(Source);
      if (source == null || source.GetComponent<Bed>() == null
          || source.GetComponent<Piece>() == null
          || source.GetComponent<WearNTear>() == null) {
        Log.Warn("Broadside: the game's bed was not found; no hammock.");
        return;
      }
      var copy = BundlePrefabs.PrefabBench.Copy(source, Prefab);
      Configure(copy.GetComponent<Piece>());
      KwHammockModel.Wear(copy);
      copy.AddComponent<KwHammock>();
      built.Add(copy);
      Log.Info($"Broadside: the hammock built ({KwIcons.RenderAll(built, KwHammockShape.Stamp)} icon rendered).");
    }

    static void Configure(Piece piece) {
      piece.m_name = Label;
      piece.m_description = KwHammockWords.Description;
      piece.m_category = Piece.PieceCategory.Misc;
      piece.m_usage = Piece.UsageTagFlags.Sleeping | Piece.UsageTagFlags.Sloped;
      piece.m_enabled = true;
      // The copy keeps none of the bed's build requirements.
      piece.m_resources = new Piece.Requirement[0];
    }
  }
}
