using System.Collections.Generic;
using UnityEngine;

namespace LocalEffects;

/// <summary>How a copied effect is sized from its source.</summary>
internal enum Sizing
{
  None,
  Scale
}

/// <summary>
/// Copies of the game's effects made on this machine only, sized and thinned from a template
/// kept per rounded size, so near sizes share one.
/// </summary>
public static class LocalEffect
{
  private static readonly Dictionary<BurstKey, GameObject> templates = new Dictionary<BurstKey, GameObject>();
  private static GameObject holder;

  /// <summary>
  /// A copy of <paramref name="effect"/> under <paramref name="parent"/> at <paramref name="position"/>,
  /// its emission scaled by <paramref name="density"/>. With <paramref name="held"/> it comes back
  /// inactive, for the caller to finish and switch on. Null without an effect.
  /// </summary>
  public static GameObject Attach(GameObject effect, Transform parent, Vector3 position, bool held, float density) =>
    Spawn(effect, Sizing.None, 1f, parent, position, held, density);

  /// <summary>As <see cref="Attach"/>, with the copy scaled by <paramref name="scale"/>.</summary>
  public static GameObject AttachScaled(GameObject effect, Transform parent, Vector3 position, bool held, float scale, float density) =>
    Spawn(effect, Sizing.Scale, scale, parent, position, held, density);

  private static GameObject Spawn(GameObject effect, Sizing sizing, float scale, Transform parent, Vector3 position, bool held, float density)
  {
    if (effect == null) return null;
    scale = sizing == Sizing.Scale ? BurstSizes.Size(scale) : 1f;
    density = BurstSizes.Density(density);
    var key = new BurstKey(effect, sizing, 0f, scale, density);
    if (!templates.TryGetValue(key, out var template) || template == null)
      templates[key] = template = Template(effect, scale, density);
    var copy = Object.Instantiate(template, parent, false);
    copy.name = effect.name;
    copy.transform.position = position;
    if (!held) copy.SetActive(true);
    return copy;
  }

  /// <summary>An inactive, sized copy kept out of the world, that the effects are copied from.</summary>
  private static GameObject Template(GameObject effect, float scale, float density)
  {
    if (holder == null)
    {
      holder = new GameObject("LocalEffects");
      holder.SetActive(false);
      Object.DontDestroyOnLoad(holder);
    }
    var made = Object.Instantiate(effect, holder.transform, false);
    made.SetActive(false);
    made.transform.localScale = effect.transform.localScale * scale;
    foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
    {
      // Particles follow the scale of the copy rather than keep the source's size.
      var main = system.main;
      main.scalingMode = ParticleSystemScalingMode.Hierarchy;
      var emission = system.emission;
      emission.rateOverTimeMultiplier *= density;
    }
    return made;
  }
}
