using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Stops a landed fish from swimming and animating.</summary>
public sealed class KwTrawlDead : MonoBehaviour
{
    public const string DeadKey = "bs_catch_dead";
    public static readonly int DeadHash = DeadKey.GetStableHashCode();

    // Fish that were landed by the trawl.
    static readonly HashSet<Fish> dead = new();

    Fish fish;

    public static void Mark(GameObject made, ZDO zdo)
    {
        // The flag is written when there is a ZDO; the component is added either way.
        zdo?.Set(DeadHash, true);
        Make(made);
    }

    public static void Make(GameObject item)
    {
        // Guards against adding a second component to the same item.
        if (item.GetComponent<KwTrawlDead>() == null) item.AddComponent<KwTrawlDead>();
    }

    public static bool Is(Fish fish) => dead.Contains(fish);

    void Awake()
    {
        fish = GetComponent<Fish>();
        if (fish != null) { fish.enabled = false; dead.Add(fish); }

        // Its animators are stopped as well.
        var animators = GetComponentsInChildren<Animator>(true);
        for (var i = 0; i < animators.Length; i++) animators[i].enabled = false;
    }

    void OnDestroy()
    {
        // Drops the entry so the set never keeps a destroyed fish.
        if (fish != null) dead.Remove(fish);
    }
}
