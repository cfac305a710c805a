using UnityEngine;

namespace Broadside;

/// What a point edit was asked to take off.
public sealed class KwSeaPick(
  KwSeaKind kind, int index, int part, float distance, string what, Vector3 point)
{
  /// <summary>
  /// Plain immutable record of one pick; it holds no logic.
  /// </summary>
  public KwSeaKind Kind { get; } = kind;
  public int Index { get; } = index;
  public int Part { get; } = part;
  public float Distance { get; } = distance;
  public string What { get; } = what;
  public Vector3 Point { get; } = point;
}
