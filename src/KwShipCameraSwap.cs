using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Moves a hull's colliders that are in the camera's mask to the
/// "Ignore Raycast" layer while the camera is placed, and puts them back after.
/// </summary>
public static class KwShipCameraSwap
{
    private static readonly List<Collider> all = new();
    private static readonly List<GameObject> found = new();
    private static readonly List<(GameObject game, int layer)> moved = new();
    private static KwShipBody cached;
    private static int foundFor;
    private static float looked = float.MinValue;
    private static int ignore = -1;
    /// <summary>
    /// The collider list is rebuilt once a second at most, so built or broken pieces are caught.
    /// </summary>
    private const float Again = 1f;

    /// <summary>
    /// Moves the hull's colliders on a layer in the mask to "Ignore Raycast".
    /// The list of them is looked for afresh when the ship or mask changes,
    /// or after <see cref="Again"/> seconds.
    /// </summary>
    public static void Off(KwShipBody ship, int mask)
    {
        if (ship != cached || mask != foundFor || Time.time - looked > Again) Find(ship, mask);
        // The layer is looked up once and kept; -1 marks not yet found.
        ignore = ignore >= 0 ? ignore : LayerMask.NameToLayer("Ignore Raycast");
        foreach (var game in found)
        {
            // Objects already off the mask, or destroyed, are not moved, so On puts back only what
            // was moved.
            if (game == null || (1 << game.layer & mask) == 0) continue;
            // The old layer is kept with each object so On can return it exactly.
            moved.Add((game, game.layer));
            game.layer = ignore;
        }
    }

    public static void On()
    {
        foreach (var (game, layer) in moved)
            if (game != null) game.layer = layer;
        moved.Clear();
    }

    /// <summary>Every active collider's object under the hull on a layer in the mask.</summary>
    private static void Find(KwShipBody ship, int mask)
    {
        (cached, foundFor, looked) = (ship, mask, Time.time);
        found.Clear();
        ship.GetComponentsInChildren(false, all);
        foreach (var collider in all)
        {
            var game = collider.gameObject;
            // Several colliders on one object are listed once, so its layer is saved only once.
            if ((1 << game.layer & mask) == 0 || found.Contains(game)) continue;
            found.Add(game);
        }
        all.Clear();
    }
}
