using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// The trawl net winch piece and what it costs to build.
public static class KwTrawl
{
    public static readonly (string item, int amount)[] Cost = { ("Wood", 10), ("Iron", 2), ("LinenThread", 8) };

    public static IReadOnlyList<GameObject> All => built;
    private static readonly List<GameObject> built = new List<GameObject>();

    public static void Install(Harmony harmony)
    {
        BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, scene => PatchGuard.Guard.Run("Broadside trawl", () => Build(scene)));
    }

    // Made once from the game's floor, then registered with every scene that wakes.
    private static void Build(ZNetScene scene)
    {
        KwTrawlNet.Load(scene);
        GameObject floor = scene.GetPrefab("wood_floor");
        if (built.Count == 0 && floor != null) built.Add(KwTrawlBuild.Make(floor));
        foreach (GameObject piece in built) BundlePrefabs.NetPrefabs.Register(scene, piece);
        KwHammer.Refresh();
    }
}
