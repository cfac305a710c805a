using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Holds the removal preview: a copy of the ship with what would come off missing, shown in its
/// place.
public sealed class KwSeaGhost : MonoBehaviour
{
  /// <summary>
  /// A ghost not asked for again within this many frames is taken down by LateUpdate.
  /// </summary>
  const int Frames = 3;

  /// <summary>
  /// At most one ghost exists at a time; Show and Clear keep this the only reference to it.
  /// </summary>
  static KwSeaGhost shown;

  readonly List<Mesh> meshes = new();
  int touched;
  string key = "";

  /// Hold this removal on, whatever else is pointed at.
  public static bool Held { get; set; }

  /// Show the ship with these pieces gone, as a ghost. Asking with what is already shown changes
  /// nothing; asking with something else takes that down first.
  public static void Show(KwSeaShip ship, string key, IReadOnlyList<KwBpPiece> pieces, bool solid)
  {
    if (!KwShipBody.Drawn) { return; }
    // Same key on the same ship only refreshes the frame stamp, so calling Show every frame
    // rebuilds nothing.
    if (shown != null && shown.key == key && shown.transform.parent == ship.Visual)
    {
      shown.touched = Time.frameCount;
      return;
    }
    // Clear before building, so the old ghost never lingers beside the new one.
    Clear();
    var go = new GameObject("KwSeaGhost") { layer = ship.Visual.gameObject.layer };
    go.transform.SetParent(ship.Visual, false);
    shown = go.AddComponent<KwSeaGhost>();
    (shown.key, shown.touched) = (key, Time.frameCount);
    shown.Build(ship, pieces, solid);
  }

  /// Take it down.
  public static void Clear()
  {
    if (shown != null) { Destroy(shown.gameObject); }
    shown = null;
  }

  void Build(KwSeaShip ship, IReadOnlyList<KwBpPiece> pieces, bool solid)
  {
    var blueprint = ship.Blueprint;
    var set = new KwBpMeshSet
    {
      Shut = true,
      Keels = ship.Keels,
      Decks = KwSole.Decks(blueprint),
      DeckHoles = (deck, def) => KwShipDeckHoles.For(blueprint, deck, def)
    };
    foreach (var piece in pieces) { set.Add(piece, Vector3.zero); }

    // Combined meshes are made here and owned by this ghost, so they are kept for OnDestroy; loose
    // meshes are shared and left alone.
    foreach (var (shared, mesh) in set.Combine("KW_sea_ghost"))
    {
      meshes.Add(mesh);
      Part(mesh, new[] { shared }, Matrix4x4.identity, solid);
    }
    foreach (var (mesh, mats, at) in set.Loose) { Part(mesh, mats, at, solid); }
  }

  void Part(Mesh mesh, Material[] materials, Matrix4x4 at, bool solid)
  {
    var go = new GameObject("ghost") { layer = gameObject.layer };
    go.transform.SetParent(transform, false);
    go.transform.SetLocalPositionAndRotation(at.GetColumn(3), at.rotation);
    go.transform.localScale = at.lossyScale;
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    var r = go.AddComponent<MeshRenderer>();
    // When not solid, each material is swapped for its glass form, keeping the original where
    // Glass gives null.
    r.sharedMaterials = solid ? materials : System.Array.ConvertAll(materials, m => KwPreview.Glass(m) ?? m);
    if (!solid) { (r.shadowCastingMode, r.receiveShadows) = (UnityEngine.Rendering.ShadowCastingMode.Off, false); }
  }

  void LateUpdate()
  {
    // Not shown again for a few frames: take it down, unless it is held.
    if (!Held && Time.frameCount - touched > Frames) { Clear(); }
  }

  /// <summary>
  /// Destroy is deferred, so a newer ghost may already be in shown by now; only clear it if it is
  /// still this one.
  /// </summary>
  void OnDestroy()
  {
    meshes.ForEach(Destroy);
    if (shown == this) { shown = null; }
  }
}
