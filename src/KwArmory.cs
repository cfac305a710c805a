using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Broadside;

/// <summary>The cannon collection: which ball cannons and items the mod offers, found by scanning this
/// assembly for <see cref="IKwArmSet"/> and <see cref="IKwItemSet"/> implementations.</summary>
public static class KwArmory
{
    private static List<KwArmDef> arms;
    private static List<KwItemDef> items;
    private static Dictionary<string, KwArmDef> byId;

    /// <summary>All the ball cannons the mod offers, each id only once.</summary>
    public static IReadOnlyList<KwArmDef> Arms => arms ??= Unique(Find<IKwArmSet, KwArmDef>(set => set.Arms()), arm => arm.Id, "weapon");

    /// <summary>All the items the mod offers, each name only once.</summary>
    public static IReadOnlyList<KwItemDef> Items => items ??= Unique(Find<IKwItemSet, KwItemDef>(set => set.Items()), item => item.Name, "item");

    /// <summary>The cannon with the given id, or null.</summary>
    public static KwArmDef Arm(string id)
    {
        // Arms already holds each id once, so ToDictionary here does not meet a duplicate key.
        byId ??= Arms.ToDictionary(arm => arm.Id);
        return byId.TryGetValue(id, out KwArmDef arm) ? arm : null;
    }

    /// <summary>The cannon a prefab name carries, or null when the prefab is no cannon.</summary>
    public static KwArmDef OfPrefab(string prefab)
    {
        // Ordinal comparison keeps the prefix test free of culture rules.
        return prefab.StartsWith("BS_", StringComparison.Ordinal)
            ? Arm(prefab.Substring("BS_".Length)) : null;
    }

    /// <summary>The building pieces of every cannon.</summary>
    public static IEnumerable<KwDef> Pieces()
    {
        return Arms.Select<KwArmDef, KwDef>(KwArmBuild.Def);
    }

    /// <summary>Every shot of every cannon, the alternate after the primary.</summary>
    public static IEnumerable<KwShot> Shots()
    {
        return Arms.SelectMany(arm => arm.Alternate != null
            ? new[] { arm.Primary, arm.Alternate } : new[] { arm.Primary });
    }

    /// <summary>The label of the mod's item with the prefab name, or the name itself.</summary>
    public static string Label(string prefab)
    {
        return Items.FirstOrDefault(item => item.Name == prefab)?.Label ?? prefab;
    }

    /// <summary>Gathers the definitions of every set in this assembly, in type-name order; a set that throws is left out.</summary>
    private static List<TDef> Find<TSet, TDef>(Func<TSet, IEnumerable<TDef>> take)
    {
        List<TDef> found = new();
        foreach (Type type in Types().Where(
            t => typeof(TSet).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface
                && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.FullName))
        {
            try
            {
                found.AddRange(take((TSet)Activator.CreateInstance(type)));
            }
            catch (Exception ex)
            {
                Log.Warn($"Broadside cannons: the set {type.Name} threw and is left out: {ex}");
            }
        }
        return found;
    }

    private static IEnumerable<Type> Types()
    {
        try
        {
            return typeof(KwArmory).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the ones that did load are still scanned, so one
            // broken type does not drop every set.
            return ex.Types.Where(t => t != null);
        }
    }

    /// <summary>Keeps the first of each name, warning about the rest.</summary>
    private static List<T> Unique<T>(List<T> all, Func<T, string> name, string what)
    {
        HashSet<string> seen = new();
        List<T> found = new();
        foreach (T item in all)
        {
            // HashSet.Add returns false for a name already seen, so the first of each name is
            // kept.
            if (seen.Add(name(item)))
            {
                found.Add(item);
            }
            else
            {
                Log.Warn($"Broadside cannons: a second {what} named {name(item)} is left out.");
            }
        }
        return found;
    }
}
