using UnityEngine;
using Color = UnityEngine.Color;
using Mesh = UnityEngine.Mesh;
using Material = UnityEngine.Material;
using Shader = UnityEngine.Shader;

namespace Broadside;

/// <summary>Plain copies of piece visuals, and the keel and rudder reads a
/// ship's pieces need.</summary>
public static class KwShipParts {
  static readonly int SpanHash = "kw_span".GetStableHashCode();

  public static string Saved(KwBpPiece piece) => KwBpData.Text(piece.Data, SpanHash) ?? "";

  /// <summary>True for a generated keel whose saved spec parses; gives its
  /// length and body.</summary>
  public static bool Keel(KwBpPiece piece, out float length, out KwKeelBody body) {
    body = KwKeel.Standard; length = 0;
    // Any other prefab, or a saved spec that fails to parse, returns false with length 0 and the
    // standard body.
    if (piece.Prefab != "KW_gen_keel" || !KwKeelSpec.TryParse(Saved(piece), out var saved)) return false;
    length = saved.Length; body = saved.Body;
    return true;
  }

  // A copy of the prefab's visible children, snap points left out, set where
  // the piece sits under the holder.
  public static Transform Copy(Transform holder, KwBpPiece piece, string name) {
    var copy = new GameObject(name) { layer = holder.gameObject.layer }.transform;
    copy.SetParent(holder, false);
    copy.SetLocalPositionAndRotation(piece.Position, piece.Rotation);
    var prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
    if (prefab == null) return copy;
    foreach (Transform child in prefab.transform) {
      // Snap points and children with no renderer anywhere below them are not copied.
      if (child.CompareTag("snappoint") || child.GetComponentInChildren<Renderer>(true) == null) continue;
      var inst = GameObject.Instantiate(child.gameObject, copy, false);
      inst.name = child.name;
      Plain(inst);
    }
    return copy;
  }

  // Mesh colliders and every behaviour go at once, so a copy only shows.
  static void Plain(GameObject copy) {
    // DestroyImmediate strips the copy before it is first used, so no collider or script of the
    // prefab ever runs on it.
    foreach (var collider in copy.GetComponentsInChildren<MeshCollider>(true)) Object.DestroyImmediate(collider);
    foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
    copy.SetActive(true);
  }

  // The fit of the generated keel whose rudder snap sits at the rudder, with
  // its post top above it; the standard fit otherwise.
  public static KwRudderFit Fit(KwBlueprint blueprint, KwBpPiece rudder) {
    foreach (var keel in blueprint.Pieces) {
      if (KeelDef(keel) is not {} def) continue;
      var low = Snap(def, keel, "Rudder");
      var high = Snap(def, keel, "Post top");
      if (low is not {} lower || high is not {} upper) continue;
      // The rudder must lie within 0.2 m of the keel's rudder snap (0.04 is 0.2 squared). The post
      // top must also stand more than 0.3 m above it.
      if (!((lower - rudder.Position).sqrMagnitude < 0.04f && upper.y - lower.y > 0.3f)) continue;
      Keel(keel, out _, out var keel_body);
      // The drop starts from the rudder snap's height and reaches down to the lowest foot among
      // the in-line keels.
      float drop = KwRudderDrop.Of(lower.y, Bottom(blueprint, keel, lower.y));
      return new KwRudderFit(upper.y - lower.y, keel_body.PostHalf, keel_body.PostDepth, drop,
        KwRudderWater.Over(blueprint, lower.y));
    }
    // No matching keel gives the standard fit, with the water measured at the rudder's own height.
    return KwRudderFit.Standard.WithWater(KwRudderWater.Over(blueprint, rudder.Position.y));
  }

  // The lowest keel foot of this keel and of every generated keel in line
  // with it.
  static float Bottom(KwBlueprint blueprint, KwBpPiece keel, float bottom) {
    var ahead = keel.Rotation * Vector3.forward;
    foreach (var other in blueprint.Pieces) {
      if (KeelDef(other) is not {} def) continue;
      if (ReferenceEquals(other, keel) ||
          KwRudderDrop.InLine(keel.Position, ahead, other.Position, other.Rotation * Vector3.forward))
        bottom = Lowest(def, other, bottom);
    }
    return bottom;
  }

  static float Lowest(KwDef def, KwBpPiece piece, float bottom) {
    // The 2D pivot lies in the horizontal plane at height 0, and snaps are placed relative to it.
    var anchor = new Vector3(def.Pivot.x, 0, def.Pivot.y);
    foreach (var (tag, at) in def.Snaps)
      if (tag == "Keel foot")
        bottom = Mathf.Min(bottom, (piece.Position + piece.Rotation * (at - anchor).ToUnity()).y);
    return bottom;
  }

  // A generated keel's definition from its saved spec; null for any other
  // piece.
  static KwDef KeelDef(KwBpPiece piece) =>
    piece.Prefab != "KW_gen_keel" || !KwKeelSpec.TryParse(Saved(piece), out var spec)
      ? null
      : KwKeel.Custom(spec);

  static Vector3? Snap(KwDef def, KwBpPiece piece, string name) {
    var anchor = new Vector3(def.Pivot.x, 0, def.Pivot.y);
    foreach (var (tag, at) in def.Snaps)
      if (tag == name) return piece.Position + piece.Rotation * (at - anchor).ToUnity();
    return null;
  }
}
