using System;
using System.Collections.Generic;
using System.Linq;
using PlateColumn;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Icons painted for prefabs and shipped as PNG resources embedded in the assembly.
/// </summary>
public static class KwPaintedIcons
{
    private const string Folder = "Broadside.assets.";
    private static readonly Dictionary<string, Sprite?> loaded = new();
    private static HashSet<string>? files;

    /// <returns>
    /// The icon painted for <paramref name="prefab"/>, or <c>null</c> when none was painted.
    /// <para>
    /// A miss for a tool's prefab is logged, since the tool's icon is then rendered from its
    /// placeholder.
    /// </para>
    /// </returns>
    public static Sprite? For(string prefab)
    {
        // Resource names are compared exactly, so prefab names are lower-cased to match the PNG
        // names.
        string resource = Folder + prefab.ToLowerInvariant() + ".png";
        if (!Files().Contains(resource))
        {
            if (prefab.StartsWith("KW_tool_", StringComparison.Ordinal))
                Log.Warn($"Broadside: no painted icon {resource}; the tool's icon is rendered from its placeholder.");
            return null;
        }
        // Failed decodes are remembered as null too, so a bad PNG is tried and warned about only
        // once.
        return loaded.TryGetValue(prefab, out Sprite? made) ? made : loaded[prefab] = Load(resource, prefab);
    }

    /// <summary>
    /// Built once per run, since the embedded resources cannot change.
    /// </summary>
    private static HashSet<string> Files() => files ??= new HashSet<string>(
        typeof(KwPaintedIcons).Assembly.GetManifestResourceNames().Where(n => n.StartsWith(Folder, StringComparison.Ordinal)));

    /// <remarks>
    /// Reads the shipped PNG for the prefab.  It returns <c>null</c>, with a warning, when the
    /// PNG will not decode.
    /// </remarks>
    private static Sprite? Load(string resource, string prefab)
    {
        Sprite? sprite = EmbeddedSprite.Load(typeof(KwPaintedIcons).Assembly, resource, prefab + "_icon");
        if (sprite == null)
            Log.Warn($"Broadside: the painted icon {resource} would not decode; {prefab}'s icon is rendered instead.");
        return sprite;
    }
}
