/*
 * Builds a ship's visible meshes under a holder. Every piece that neither moves as a fitting nor
 * draws its own look goes into one mesh set, which merges them into one combined mesh per
 * material; the meshes the set leaves loose keep their own placement and materials. Each mesh
 * becomes a child object on the holder's layer, and the set's parts are then handed to
 * KwHoleLooks.Keep.
 */
namespace Broadside;

using UnityEngine;

/// <summary> The ship's look: its pieces combined into meshes, with the pieces
/// that take holes kept apart. </summary>
public static class KwShipLook
{
  public static void Add(Transform holder, KwBlueprint blueprint)
  {
    KwBpMeshSet set = new()
    {
      DeckHoles = (deck, def) => KwShipDeckHoles.For(blueprint, deck, def),
      Decks = KwSole.Decks(blueprint),
      Keels = KwKeelLines.Of(blueprint),
      Apart = piece => KwHoleLooks.Takes(piece.Prefab),
    };
    KwBoomSwing.Apart(() =>
    {
      foreach (KwBpPiece piece in blueprint.Pieces)
        if (!KwShipFittings.Moves(piece.Prefab) && !KwSeaKinds.DrawsOwn(piece))
          set.Add(piece, Vector3.zero);
    });
    // Only the merged meshes get a KwMeshOwner; loose parts get none.
    foreach ((Material material, Mesh mesh) in set.Combine("KW_ship_look"))
      Part(holder, mesh, new[] { material }, Matrix4x4.identity)
        .AddComponent<KwMeshOwner>();
    foreach ((Mesh mesh, Material[] materials, Matrix4x4 at) in set.Loose)
      Part(holder, mesh, materials, at);
    KwHoleLooks.Keep(holder, set.Parts);
  }

  private static GameObject Part(Transform holder, Mesh mesh,
    Material[] materials, Matrix4x4 at)
  {
    GameObject part = new("look") { layer = holder.gameObject.layer };
    part.transform.SetParent(holder, false);
    // Column 3 of the matrix is its translation. It is set in local space because SetParent above
    // kept the local pose.
    part.transform.SetLocalPositionAndRotation(at.GetColumn(3), at.rotation);
    part.transform.localScale = at.lossyScale;
    part.AddComponent<MeshFilter>().sharedMesh = mesh;
    part.AddComponent<MeshRenderer>().sharedMaterials = materials;
    return part;
  }
}
