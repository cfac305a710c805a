/*
 * Draws each railing piece of a hull as its own mesh child under the visual holder, and swaps in a
 * broken mesh whenever the hull's railing record marks parts of it broken. Keep makes the looks
 * when the hull is built, Watch later hooks in the record, and Update polls the record's version
 * so redraws happen only after it changes. The component owns both each look's intact mesh and
 * every broken mesh it builds, destroying them on Swap and on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using Mesh = UnityEngine.Mesh;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Renderer = UnityEngine.Renderer;
using Light = UnityEngine.Light;
using Transform = UnityEngine.Transform;

namespace Broadside;

public sealed class KwShipRailLooks : MonoBehaviour {
  /// <summary>
  /// Each entry holds the piece, the filter drawing it, and its intact mesh, which the filter falls
  /// back to when nothing is broken.
  /// </summary>
  readonly List<(KwBpPiece, MeshFilter, Mesh)> looks = new();
  /// <summary>
  /// The last drawn fingerprint per filter; a filter with no entry counts as showing its intact
  /// mesh.
  /// </summary>
  readonly Dictionary<MeshFilter, string> drawn = new();
  /// <summary>
  /// Only meshes in this list are destroyed when replaced, so an intact mesh is never freed by a
  /// redraw.
  /// </summary>
  readonly List<Mesh> made = new();
  KwShipRails rails;
  /// <summary>
  /// Starting at -1 makes the first Update after Watch redraw every look.
  /// </summary>
  int version = -1;

  public static void Keep(Transform holder,
      List<(KwBpPiece, Material, Mesh, Matrix4x4)> railings) {
    var watch = holder.gameObject.AddComponent<KwShipRailLooks>();
    foreach (var (piece, material, mesh, at) in railings)
      watch.looks.Add((piece, Look(holder, material, mesh, at), mesh));
  }

  /// <summary>Hook the hull's railing record in once the bodies are in place.</summary>
  public static void Watch(Transform ship, KwShipRails rails) {
    // Watch looks only under "ship/visual", so Keep's holder must be that node for the record to
    // be hooked.
    var watch = ship.Find("ship/visual")?.GetComponent<KwShipRailLooks>();
    if (watch != null) watch.rails = rails;
  }

  static MeshFilter Look(Transform holder, Material material, Mesh mesh, Matrix4x4 at) {
    var look = new global::UnityEngine.GameObject("look_rail") {
      layer = holder.gameObject.layer }.transform;
    look.SetParent(holder, false);
    look.SetLocalPositionAndRotation(at.GetColumn(3), at.rotation);
    var mf = look.gameObject.AddComponent<MeshFilter>();
    mf.sharedMesh = mesh;
    look.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
    return mf;
  }

  // Redraw every look whenever the railing record changes.
  void Update() {
    if (rails == null || rails.Version == version || rails.Blueprint is null) return;
    version = rails.Version;
    for (int n = 0; n < looks.Count; n++)
      Redraw(n, rails.Blueprint.Pieces.IndexOf(looks[n].Item1));
  }

  void Redraw(int look, int piece) {
    var mine = new List<int>();
    foreach (var (piece_index, index) in rails.Broken)
      if (piece_index == piece) mine.Add(index);
    mine.Sort();
    // For example, broken indices 4 and 1 give "1,4"; when the next pass yields the same set,
    // nothing is rebuilt.
    string fingerprint = string.Join(",", mine);
    if (drawn.TryGetValue(looks[look].Item2, out string had)
        ? had == fingerprint : fingerprint.Length == 0) return;
    drawn[looks[look].Item2] = fingerprint;
    // Without a built mesh the filter falls back to the piece's intact mesh.
    var mesh = mine.Count > 0 ? KwRailBroken.Build(looks[look].Item1, rails.Keels, mine) : null;
    if (mesh != null) made.Add(mesh);
    var stale = looks[look].Item2.sharedMesh;
    looks[look].Item2.sharedMesh = mesh ?? looks[look].Item3;
    if (stale != null && stale != looks[look].Item3 && made.Remove(stale))
      Object.Destroy(stale);
  }

  // Replace one piece's look: the old look and its meshes go, and the new
  // piece gets a dressed look of its own.
  public void Swap(KwBpPiece old, KwBpPiece now, Material material, Mesh mesh, Matrix4x4 at) {
    // Looks are matched to pieces by reference, not by equal contents.
    int dead = old is not null ? looks.FindIndex(l => l.Item1 == old) : -1;
    if (dead >= 0) {
      var gone = looks[dead].Item2;
      if (gone != null && gone.sharedMesh != looks[dead].Item3 &&
          made.Remove(gone.sharedMesh)) Object.Destroy(gone.sharedMesh);
      Object.Destroy(looks[dead].Item3);
      drawn.Remove(gone);
      if (gone != null) Object.Destroy(gone.gameObject);
      looks.RemoveAt(dead);
    }
    // A new look is parented to this component's own transform, the holder Keep was given.
    if (now is not null && material != null && mesh != null)
      looks.Add((now, Dressed(Look(transform, material, mesh, at)), mesh));
    // Resetting the version makes the next Update redraw every look, the new one included.
    version = -1;
  }

  // A look swapped in later gets the ship's materials and casts no shadow.
  static MeshFilter Dressed(MeshFilter look) {
    KwShipMaterials.Apply(look.transform);
    look.GetComponent<MeshRenderer>().shadowCastingMode = global::UnityEngine.Rendering.ShadowCastingMode.Off;
    return look;
  }

  /// <summary>The renderer carrying this piece's look, or null.</summary>
  public Renderer Of(KwBpPiece piece) {
    int n = looks.FindIndex(l => l.Item1 == piece);
    return n >= 0 && looks[n].Item2 != null ? looks[n].Item2.GetComponent<Renderer>() : null;
  }

  void OnDestroy() {
    foreach (var (_, _, mesh) in looks) Object.Destroy(mesh);
    made.ForEach(Object.Destroy);
  }
}
