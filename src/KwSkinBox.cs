using UnityEngine;

namespace Broadside;

/// <summary>A skin slat as a box: its centre, its axes along, up and outward,
/// and its size.</summary>
public readonly struct KwSkinBox(Vector3 centre, Vector3 along, Vector3 up,
  Vector3 outward, Vector3 size)
{
  /// <summary>The slat's centre</summary>
  public Vector3 Centre { get; } = centre;

  /// <summary>Along the slat's length</summary>
  public Vector3 Along { get; } = along;

  /// <summary>Up the slat's face</summary>
  public Vector3 Up { get; } = up;

  /// <summary>The slat's outward normal</summary>
  public Vector3 Out { get; } = outward;

  /// <remarks>x is the slat's thickness, y its extent along <see cref="Up"/> and z
  /// its extent along <see cref="Along"/>.</remarks>
  public Vector3 Size { get; } = size;

  /// <summary>The slat's face in its own plane coordinates, centred on itself</summary>
  public Rect Face => Rect.MinMaxRect(-Size.z / 2f, -Size.y / 2f, Size.z / 2f, Size.y / 2f);

  /// <summary>The slat's rotation in Unity space</summary>
  public Quaternion Turn => Quaternion.LookRotation(KwMesh.ToUnity(Along), KwMesh.ToUnity(Up));

  /// <summary>The part of this slat covering <paramref name="r"/> of its face,
  /// at the same thickness.</summary>
  public KwSkinBox Part(Rect r)
    => new(Centre + Along * r.center.x + Up * r.center.y, Along, Up, Out,
      new Vector3(Size.x, r.height, r.width));
}
