/*
 * Builds the ship prefab from the Karve template: the copy loses the children named in Gone, gets
 * four empty holders under its "ship" node, has its Ship, WearNTear and Piece settings rewired to
 * those holders, keeps its water effects switched off, and gains the ship's own behaviours. Make
 * returns null and builds nothing when the scene has no Karve or the Karve has no Ship component.
 * Configure runs only after the holders exist, because it points the ship's mast and every wear
 * stage at them.
 */
using GameObject = UnityEngine.GameObject;
using Transform = UnityEngine.Transform;
using Renderer = UnityEngine.Renderer;
using ParticleSystem = UnityEngine.ParticleSystem;
using LayerMask = UnityEngine.LayerMask;
using Object = UnityEngine.Object;

namespace Broadside;

/// <summary>The ship prefab, copied once from the Karve and stripped of its
/// own hull, mast, seats and rudder; empty holders take the built visual,
/// mast, colliders and fittings.</summary>
public static class KwShipPrefab {
  public const string Name = "KW_ship";
  public const string Visual = "ship/visual";
  public const string Colliders = "ship/colliders";
  public const string Fittings = "ship/fittings";
  static readonly string[] Gone = { "ship/smallboat_colliders", "ship/mast",
    "ship/visual_new", "ship/visual_worn", "ship/visual_broken", "ship/ropes",
    "interactive/sit_box_back", "interactive/sit_box_fr", "interactive/sit_box_fl",
    "interactive/sitboard_front", "interactive/sitboard_back",
    "interactive/mast", "interactive/controlls/rudder",
    "piece_chest/visual", "SurfaceEffects/Splash_effects" };

  /// <summary>Make the KW_ship prefab, or null when the Karve template
  /// itself is missing.</summary>
  static public GameObject Make(ZNetScene scene) {
    var template = scene.GetPrefab("Karve");
    if (template == null || template.GetComponent<Ship>() == null) return null;
    var copy = BundlePrefabs.PrefabBench.Copy(template, Name);
    // A path missing from the copy is skipped, so the list may name children the template does not
    // have.
    foreach (string path in Gone) {
      var victim = copy.transform.Find(path);
      if (victim != null) Object.DestroyImmediate(victim.gameObject);
    }
    // The holders go under the "ship" node, so their paths match the Visual, Colliders and
    // Fittings constants; the mast holder has no constant.
    var hull = copy.transform.Find("ship");
    var visual = Holder(hull, "visual");
    var mast = Holder(hull, "mast");
    // Each holder first takes the "ship" node's layer; only the colliders holder is then moved to
    // the vehicle layer.
    Holder(hull, "colliders").layer = LayerMask.NameToLayer("vehicle");
    Holder(hull, "fittings");
    Configure(copy, visual, mast);
    // The Karve's water surface and speed wake stay in the prefab, dark and
    // silent.
    Quiet(copy.transform.Find("SurfaceEffects/WaterSurface"));
    Quiet(copy.transform.Find("SurfaceEffects/SpeedWake"));
    copy.AddComponent<KwShipBody>();
    copy.AddComponent<KwShipRiders>();
    copy.AddComponent<KwShipSync>();
    return copy;
  }

  static void Quiet(Transform effects) {
    if (effects == null) return;
    foreach (var renderer in effects.GetComponentsInChildren<Renderer>(true))
      renderer.enabled = false;
    // Switching off emission stops new particles, and with the renderers above disabled the effect
    // stays in the hierarchy without showing.
    foreach (var system in effects.GetComponentsInChildren<ParticleSystem>(true)) {
      var emission = system.emission;
      emission.enabled = false;
    }
  }

  static GameObject Holder(Transform parent, string name) {
    var holder = new GameObject(name) { layer = parent.gameObject.layer };
    holder.transform.SetParent(parent, false);
    return holder;
  }

  static void Configure(GameObject copy, GameObject visual, GameObject mast) {
    var ship = copy.GetComponent<Ship>();
    // The rudder and sail children are stripped, so these references are cleared, while the mast
    // now points at the empty holder.
    ship.m_rudderObject = null;
    ship.m_mastObject = mast;
    ship.m_sailObject = null;
    ship.m_rudderRotationMax = 35f;
    // Water impacts never damage the hull.
    ship.m_minWaterImpactForce = float.MaxValue;
    ship.m_waterImpactDamage = 0;
    var wear = copy.GetComponent<WearNTear>();
    if (wear != null) {
      // All three wear stages share the one visual holder, so a change of wear state never swaps
      // the built hull out.
      wear.m_new = wear.m_worn = wear.m_broken = visual;
      wear.m_wet = null;
      wear.m_fragmentRoots = null;
      wear.m_destroyedEffect = KwShipBreakLook.Kept(wear.m_destroyedEffect);
    }

    var piece = copy.GetComponent<Piece>();
    piece.m_name = "Broadside ship";
    // An empty requirement list means taking the ship apart refunds nothing through this piece.
    piece.m_resources = new Piece.Requirement[0];

    var armor = copy.transform.Find("piece_chest");
    if (armor != null) armor.gameObject.SetActive(false);
  }
}
