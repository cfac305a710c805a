using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  /// <summary>A ship as plans: the pieces as saved from the dock, each with its place, its turn and its own saved data.</summary>
  public sealed class KwBlueprint {
    public KwBlueprint(string name) {
      Name = name;
    }

    public string Name { get; }
    public List<KwBpPiece> Pieces { get; } = new();

    /// <summary>Ship-local, not world: the plans' bow is the bow, whichever way the dock is pointed.</summary>
    public static KwBlueprint Capture(string name, Transform frame, List<Piece> ship) {
      // Inverse of the frame's turn brings world offsets and turns into the dock's own axes, so
      // plans built on a dock pointed any way line up the same.
      Quaternion toShip = Quaternion.Inverse(frame.rotation);
      KwBlueprint blueprint = new(name);
      foreach (Piece piece in ship) {
        // Pieces with no known prefab name cannot be rebuilt, so they are left out of the plans.
        if (KwBpDock.NameOf(piece) is not { } prefab) continue;
        Transform part = piece.transform;
        blueprint.Pieces.Add(new KwBpPiece(prefab,
                                           toShip * (part.position - frame.position),
                                           toShip * part.rotation,
                                           KwBpData.Capture(piece.m_nview.GetZDO())));
      }
      // Sorted stern to bow by ship-local z; KwBpBow.Fix sorts again after turning, so the order
      // holds either way.
      blueprint.Pieces.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
      KwBpBow.Fix(blueprint);
      return blueprint;
    }
  }

  public sealed class KwBpPiece {
    public KwBpPiece(string prefab, Vector3 position, Quaternion rotation, List<KwBpValue> data) {
      Prefab = prefab;
      Position = position;
      Rotation = rotation;
      Data = data;
    }

    public string Prefab { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    public List<KwBpValue> Data { get; }
  }
}
