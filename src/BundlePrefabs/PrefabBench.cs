using UnityEngine;

namespace BundlePrefabs;

/// <summary>Copies of game prefabs kept out of the live world, under one inactive holder.</summary>
public static class PrefabBench
{
    static GameObject holder;

    /// <summary>A copy of <paramref name="source"/> named <paramref name="name"/>; it never wakes while it sits here.</summary>
    public static GameObject Copy(GameObject source, string name)
    {
        if (holder == null)
        {
            holder = new GameObject("PrefabBench");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        var copy = Object.Instantiate(source, holder.transform, false);
        copy.name = name;
        return copy;
    }
}
