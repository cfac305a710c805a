using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BundlePrefabs;

/// <summary>Made items put in the game's item database whenever it wakes.</summary>
public static class ItemPrefabs
{
    static readonly List<GameObject> items = new();
    static bool patched;

    /// <summary>Adds the item to the database now, if there is one, and to every later one.</summary>
    public static void Register(Harmony harmony, GameObject prefab)
    {
        if (!items.Contains(prefab)) items.Add(prefab);
        if (!patched)
        {
            patched = true;
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(ItemPrefabs), nameof(Woke)));
        }
        if (ObjectDB.instance != null) Woke(ObjectDB.instance);
    }

    static void Woke(ObjectDB __instance)
    {
        foreach (var item in items)
        {
            // The name's hash is the database's key; a held hash keeps its entry.
            int hash = item.name.GetStableHashCode();
            if (__instance.m_itemByHash.ContainsKey(hash)) continue;
            __instance.m_items.Add(item);
            __instance.m_itemByHash[hash] = item;
        }
    }
}
