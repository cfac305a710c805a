using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// The ladders of a ship as drawn: a climb box for each, and a look when the ship is drawn.
public static class KwSeaLadderLook
{
  /// The name of the object a ladder is built under.
  public const string Name = "ladder_below";

  /// The climb box for a saved ladder, with its look. Null when the piece has no ladder length.
  public static Transform Make(Transform holder, KwBpPiece piece)
  {
    // Pieces without a ladder length get no climb box.
    if (!KwLadder.TryLength(KwShipParts.Saved(piece), out var length)) { return null; }

    var go = new GameObject(Name) { layer = LayerMask.NameToLayer("piece_nonsolid") };
    go.transform.SetParent(holder, false);
    go.transform.SetLocalPositionAndRotation(piece.Position, piece.Rotation);

    var box = go.AddComponent<BoxCollider>();
    // Box hangs down from the piece origin: for length 3 it spans from 0.1 above to 3 below,
    // centre at -1.45.
    box.center = new(0f, (0.1f - length) / 2f, 0.07f);
    box.size = new(0.6f, length + 0.1f, 0.3f);

    var climb = go.AddComponent<KwLadderClimb>();
    (climb.FixedLength, climb.Piece) = (length, piece);

    // Without a drawn body only the climb box exists; Look adds the mesh when drawn.
    if (KwShipBody.Drawn) { Look(go.transform, holder.gameObject.layer, length); }

    return go.transform;
  }

  /// Take away the ladder drawn for this piece, if there is one.
  static void Drop(Transform holder, KwBpPiece piece)
  {
    var climb = Of(holder, piece);
    if (climb != null) { Object.Destroy(climb.gameObject); }
  }

  /// What shows a ladder: a single mesh with the planks' material, and no shadow.
  static void Look(Transform climb, int layer, float length)
  {
    var go = new GameObject("look") { layer = layer };
    go.transform.SetParent(climb, false);
    go.AddComponent<MeshFilter>().sharedMesh = KwLadder.Mesh(length);

    var r = go.AddComponent<MeshRenderer>();
    r.sharedMaterial = KwPrefabs.Planks;
    r.shadowCastingMode = ShadowCastingMode.Off;
    // The ladder mesh from KwLadder.Mesh is handed to KwMeshOwner here.
    go.AddComponent<KwMeshOwner>();
  }

  /// Draw the ladders as the changes say: the old one taken away, the new one made.
  public static void Redraw(KwSeaShip ship, KwSeaChanges mine)
  {
    var fittings = ship.Fittings;
    foreach (var change in mine.All)
    {
      // Old is dropped before New is made, so changing a ladder in place never leaves two for one
      // piece.
      if (change.Old != null) { Drop(fittings, change.Old); }
      var look = change.New != null ? Make(fittings, change.New) : null;
      if (look != null && KwShipBody.Drawn) { KwShipMaterials.Apply(look); }
    }
  }

  public static Renderer[] Renderers(KwSeaShip ship, KwBpPiece piece) => Of(ship.Fittings, piece) is { } climb
      ? climb.GetComponentsInChildren<Renderer>(true)
      : [];

  /// <summary>
  /// Matches by piece reference, so a copied piece finds nothing.
  /// </summary>
  public static KwLadderClimb Of(Transform holder, KwBpPiece piece)
  {
    foreach (var climb in holder.GetComponentsInChildren<KwLadderClimb>(true))
      if (climb.Piece == piece) { return climb; }
    return null;
  }
}
