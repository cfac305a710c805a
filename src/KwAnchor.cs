using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The windlass piece, with its anchor as a part.
public static class KwAnchor
{
    public const string Prefab = "KW_anchor";

    // Where the anchor stands when stowed, in the windlass's kit space: upright on the deck before it.
    public static readonly Vector3 Stowed = new Vector3(0.55f, 0f, KwAnchorShapes.Length);

    public static bool Is(string prefab) => prefab == Prefab;

    public static IEnumerable<KwDef> All()
    {
        yield return new KwDef(Prefab, "Windlass", "fitting")
        {
            Shape = KwAnchorShapes.Windlass,
            Wood = true,
            Parts = { ("anchor", Stowed, KwAnchorShapes.Anchor) },
            Setup = prefab => prefab.AddComponent<KwAnchorDock>(),
        };
    }
}
