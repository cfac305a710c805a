/*
 * Loads asset bundles stored as manifest resources of a plug-in assembly and caches each one by
 * its resource prefix, so a second Load returns the same bundle instead of loading it again.
 * Prefab then takes a GameObject out of a loaded bundle by name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BundlePrefabs;

/// <summary>Asset bundles embedded in the plug-in as "&lt;assembly&gt;.assets.&lt;bundle&gt;.*" resources.</summary>
public static class EmbeddedBundle
{
    // A bundle loads once; loading the same one again fails.
    static readonly Dictionary<string, AssetBundle> loaded = new();

    public static AssetBundle Load(Assembly assembly, string bundle)
    {
        string prefix = assembly.GetName().Name + ".assets." + bundle + ".";
        // A cached bundle that has since been unloaded compares equal to null under Unity's rules,
        // so it is loaded again.
        if (loaded.TryGetValue(prefix, out var have) && have != null) return have;
        string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith(prefix, System.StringComparison.Ordinal))
            ?? throw new FileNotFoundException("no embedded resource " + prefix + "*");
        using var stream = assembly.GetManifestResourceStream(resource);
        var data = new MemoryStream();
        stream.CopyTo(data);
        return loaded[prefix] = AssetBundle.LoadFromMemory(data.ToArray())
            ?? throw new InvalidDataException(resource + " is not an asset bundle");
    }

    public static GameObject Prefab(AssetBundle bundle, string name) => bundle.LoadAsset<GameObject>(name);
}
