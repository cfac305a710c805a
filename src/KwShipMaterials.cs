namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives a ship's cloth materials copies with their value noise and ripples
/// turned off and marked as a moveable object, so they keep still on a ship
/// that moves.
/// </summary>
public static class KwShipMaterials
{
  /// <summary>
  /// One copy per source material, shared by every ship, so renderers that share a material keep
  /// sharing it.
  /// </summary>
  private static readonly Dictionary<Material, Material> copies = new();

  public static void Apply(Transform ship)
  {
    foreach (Renderer renderer in ship.GetComponentsInChildren<Renderer>(true))
    {
      // sharedMaterials returns a copy of the array, so edits only take effect when it is assigned
      // back, and only when something changed.
      Material[] shared = renderer.sharedMaterials;
      bool changed = false;
      for (int i = 0; i < shared.Length; i++)
      {
        Material m = shared[i] != null ? Ship(shared[i]) : null;
        if (m != null && m != shared[i]) { shared[i] = m; changed = true; }
      }
      if (changed) renderer.sharedMaterials = shared;
    }
  }

  public static Material Ship(Material source)
  {
    // Materials without both properties are not cloth and are returned as they are.
    if (!source.HasProperty("_ValueNoise") || !source.HasProperty("_MoveableObject"))
      return source;
    // A cached copy that Unity has destroyed compares equal to null and is made again.
    if (copies.TryGetValue(source, out Material ship) && ship != null) return ship;
    ship = new Material(source) { name = source.name + " (ship)" };
    ship.SetFloat("_ValueNoise", 0f);
    ship.SetFloat("_ValueNoiseVertex", 0f);
    ship.DisableKeyword("_VALUENOISEVERTEX_ON");
    ship.SetFloat("_RippleDistance", 0f);
    ship.SetFloat("_MoveableObject", 1f);
    ship.EnableKeyword("_MOVEABLEOBJECT_ON");
    return copies[source] = ship;
  }
}
