using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BundlePrefabs;

/// <summary>Made prefabs handed to the game's network scene each time it wakes.</summary>
public static class NetPrefabs
{
    static readonly List<Action<ZNetScene>> builders = new();
    static bool patched;

    /// <summary>Calls <paramref name="build"/> after every ZNetScene.Awake.</summary>
    public static void OnSceneAwake(Harmony harmony, Action<ZNetScene> build)
    {
        builders.Add(build);
        if (patched) return;
        patched = true;
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(NetPrefabs), nameof(Woke)));
    }

    static void Woke(ZNetScene __instance)
    {
        foreach (var build in builders.ToArray()) build(__instance);
    }

    /// <summary>Puts the prefab in the scene's list and its name lookup, once.</summary>
    public static void Register(ZNetScene scene, GameObject prefab)
    {
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}
