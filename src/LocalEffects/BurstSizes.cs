/*
 * Rounds burst sizes onto a geometric grid of 4% steps and densities onto multiples of 0.05, and
 * defines a value key over a prefab and burst settings. The key compares its floats exactly, so
 * two requests share a key only when their rounded values are identical.
 */
using UnityEngine;
namespace LocalEffects;
 internal static class BurstSizes
{
  private const float SizeStep = 1.04f;
  private const float DensityStep = 0.05f;
  private static readonly float LogStep = Mathf.Log(SizeStep);
  public static float Size(float value)
  {
    if (value <= 0.01f) return value;
    // Counts whole 4% steps in log space: 1.05 gives ln 1.05 / ln 1.04 ≈ 1.24, which rounds to 1
    // and returns 1.04.
    return Mathf.Exp(Mathf.Round(Mathf.Log(value) / LogStep) * LogStep);
  }
  public static float Density(float value)
  {
    return Mathf.Max(DensityStep, Mathf.Round(value / DensityStep) * DensityStep);
  }
}

 internal readonly struct BurstKey : System.IEquatable<BurstKey>
{
  private readonly int prefab, sizing;
  private readonly float radius, scale, density;
  public BurstKey(GameObject prefab, Sizing sizing, float radius, float scale, float density)
  {
    this.prefab = prefab.GetInstanceID();
    this.sizing = (int)sizing;
    this.radius = radius;
    this.scale = scale;
    this.density = density;
  }
  public bool Equals(BurstKey other)
  {
    return prefab == other.prefab && sizing == other.sizing &&
      radius == other.radius && scale == other.scale && density == other.density;
  }
  public override bool Equals(object obj) { return obj is BurstKey key && Equals(key); }
  public override int GetHashCode()
  {
    unchecked
    {
      int hash = prefab;
      hash = hash * 31 + sizing;
      hash = hash * 31 + radius.GetHashCode();
      hash = hash * 31 + scale.GetHashCode();
      hash = hash * 31 + density.GetHashCode();
      return hash;
    }
  }
}
