using System.IO;
using System.Reflection;
using UnityEngine;

namespace PlateColumn;

/// <summary>A picture embedded in the assembly, as a sprite.</summary>
internal static class EmbeddedSprite
{
    /// <summary>The sprite of PNG resource <paramref name="resource"/>, named <paramref name="name"/>; null when it is missing or will not decode.</summary>
    public static Sprite Load(Assembly assembly, string resource, string name)
    {
        using Stream stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        var data = new MemoryStream();
        stream.CopyTo(data);
        Texture2D picture = Broadside.KwSailPixels.Decode(data.ToArray(), name, false);
        if (picture == null) return null;
        Sprite made = Sprite.Create(picture, new Rect(0, 0, picture.width, picture.height), new Vector2(0.5f, 0.5f), 100);
        made.name = name;
        return made;
    }
}
