/*
 * Defines the dockside decoration pieces and the behaviour some of them carry. KwDockDef describes
 * each decoration: prefab and bundle names, label, blurb and material cost. It can also make a
 * tiered copy whose wood cost is paid in the tier's item. KwDockHammer matches every prefab in
 * KwDockside.All to its definition by name, fills its Piece cost from the ObjectDB and adds it to
 * the build list. KwDockBell, KwDockFire.Light and KwDockHearth.Fit all take a piece and its look
 * model: the bell rings over an RPC to everyone, the beacon re-homes a Fireplace's effects onto
 * the model's fire point, and the hearth attaches scaled copies of the game's fire pit and
 * cauldron steam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
  /// <summary>
  /// The public constructor derives both names from the id, so id "crate" gives Prefab
  /// "BS_dock_crate" and Bundle "bs_dock_crate".
  /// </summary>
  public sealed class KwDockDef {
    public KwDockDef(string id, string label, string blurb, float metalGloss, params (string, int)[] cost) {
      Prefab = "BS_dock_" + id;
      Bundle = "bs_dock_" + id;
      Label = label;
      Blurb = blurb;
      MetalGloss = metalGloss;
      Cost = cost;
    }

    /// <summary>
    /// Builds a tier variant that keeps the plain Bundle, takes its prefab name from the tier and
    /// appends the tier's words to the label.
    /// </summary>
    private KwDockDef(KwDockDef plain, KwDockTier tier) {
      Prefab = tier.Prefab(plain.Prefab);
      Bundle = plain.Bundle;
      Label = plain.Label + " (" + tier.Words + ")";
      Blurb = plain.Blurb;
      Tier = tier;
      MetalGloss = plain.MetalGloss;
      // Only entries named "Wood" change item; the amount stays. For example, ("Wood", 4) and
      // ("Iron", 1) under a tier whose Item is X become (X, 4) and ("Iron", 1).
      Cost = Array.ConvertAll(plain.Cost, c => c.Item1 == "Wood" ? (tier.Item, c.Item2) : c);
      // These settable values are copied when In is called, so setting them on the plain
      // definition afterwards does not reach copies already made.
      Base = plain.Base;
      Usage = plain.Usage;
      KeepsComfort = plain.KeepsComfort;
      NotOnWood = plain.NotOnWood;
      Fit = plain.Fit;
      Decor = plain.Decor;
    }

    public string Base { get; set; } = "piece_table";
    public string Prefab { get; }
    public string Bundle { get; set; }
    public string Label { get; }
    /// <summary>
    /// Strips the prefix by length only, so "BS_dock_crate" yields "crate"; this relies on Prefab
    /// still starting with that prefix.
    /// </summary>
    public string Id { get { return Prefab.Substring("BS_dock_".Length); } }
    public KwDockTier Tier { get; }
    /// <summary>
    /// Each call builds a new definition; nothing is cached.
    /// </summary>
    public KwDockDef In(KwDockTier tier) { return new KwDockDef(this, tier); }
    public string Blurb { get; }
    public float MetalGloss { get; }
    public (string, int)[] Cost { get; }
    public Piece.UsageTagFlags Usage { get; set; }
    public bool KeepsComfort { get; set; }
    public bool NotOnWood { get; set; }
    public Action<GameObject, GameObject> Fit { get; set; }
    public KwDecorFit Decor { get; set; }

    public string Description {
      get {
        if (Tier != null)
          return Blurb + " In " + Tier.Words + ", to go with a " + Tier.Words + " dock. A decoration, built at a workbench.";
        return Blurb + " A decoration, built at a workbench.";
      }
    }
  }

  public static class KwDockHammer {
    /// <summary>
    /// Prefabs with no matching definition keep whatever resources they already had. The Contains
    /// check keeps repeated calls from listing a prefab twice.
    /// </summary>
    public static void Add(ObjectDB database, List<GameObject> pieces) {
      foreach (var prefab in KwDockside.All) {
        var def = Array.Find(KwDockside.Defs, d => d.Prefab == prefab.name);
        if (def != null) prefab.GetComponent<Piece>().m_resources = Cost(database, def);
        if (!pieces.Contains(prefab)) pieces.Add(prefab);
      }
    }

    /// <summary>
    /// An item the ObjectDB cannot resolve is logged and dropped, so a piece can end up cheaper, or
    /// free, rather than failing. Every requirement that is kept is marked recoverable.
    /// </summary>
    private static Piece.Requirement[] Cost(ObjectDB database, KwDockDef def) {
      var requirements = new List<Piece.Requirement>();
      foreach (var (item, amount) in def.Cost) {
        var drop = database.GetItemPrefab(item)?.GetComponent<ItemDrop>();
        if (drop != null)
          requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
        else
          Log.Warn("Broadside: " + def.Prefab + " costs " + item + ", which the game does not have; left out.");
      }
      return requirements.ToArray();
    }
  }

  public sealed class KwDockBell : MonoBehaviour, Hoverable, Interactable {
    public const string PartName = "bell";
    private const string Rpc = "BS_dock_bell_ring";
    private const string Name = "Signal bell";
    private const float Cooldown = 3f;
    private const float Gap = 1f;
    private const float Swing = 32f;
    private const float Period = 1.8f;
    private const float Decay = 1.6f;
    private const float Ease = 0.3f;
    private const float Length = 7f;
    private const float Pitch = 1.5f;
    private const float Loudness = 0.45f;
    private const float SoundLife = 20f;
    private static readonly string[] Sounds = { "sfx_fader_bell", "sfx_metal_blocked" };

    private ZNetView view;
    private Transform bell;
    private Quaternion rest;
    private float from;
    private float angle;
    /// <summary>
    /// Starts far in the past so the first interaction passes both the Cooldown and the Gap check
    /// at once.
    /// </summary>
    private float rungAt = -100f;
    /// <summary>
    /// Set while a guarded Step runs, so an Update entered during that call returns at once; it is
    /// cleared once Guard.Run returns.
    /// </summary>
    private bool broken;

    /// <summary>
    /// The hit box sits 1.715 m up on the look model so the bell itself can be aimed at.
    /// </summary>
    public static void Fit(GameObject piece, GameObject look) {
      piece.AddComponent<KwDockBell>();
      KwDockModel.HitBox(look.transform, "hit_bell", new Vector3(0f, 1.715f, 0f), new Vector3(0.42f, 1.28f, 0.42f));
    }

    /// <summary>
    /// The component starts disabled so Update runs only while a swing is animating. Objects
    /// without a ZDO, such as build ghosts, return before the RPC is registered.
    /// </summary>
    private void Awake() {
      view = GetComponent<ZNetView>();
      enabled = false;
      if (view == null || view.GetZDO() == null) return;
      // The RPC is sent to everybody, so this handler runs on every client, including the ringer.
      view.Register(Rpc, new Action<long>(sender => PatchGuard.Guard.Run("Broadside bell", new Action(Rung))));
      // The bell part is looked up only where rendering is possible; rest keeps its resting
      // rotation so swings are applied on top of it.
      bell = KwIcons.CanRender ? BundlePrefabs.GameMaterials.Find(transform, PartName) : null;
      if (bell != null) rest = bell.localRotation;
    }

    /// <summary>
    /// Hold presses are ignored. During the 3 s cooldown it still returns true, so the press counts
    /// as handled without ringing again.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
      if (hold || view == null || !view.IsValid()) return false;
      if (Time.time - rungAt >= Cooldown) view.InvokeRPC(ZNetView.Everybody, Rpc);
      return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverText() {
      return Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Ring");
    }

    public string GetHoverName() { return Name; }

    public float GetHoverOffset() { return 0f; }

    /// <summary>
    /// Gap drops rings that arrive within 1 s of the last one. from captures the current angle so a
    /// new ring blends from wherever the bell is. Without a bell part the sound still plays, rising
    /// 2 m above the piece, but nothing animates.
    /// </summary>
    private void Rung() {
      if (!KwIcons.CanRender || Time.time - rungAt < Gap) return;
      from = angle;
      rungAt = Time.time;
      enabled = bell != null;
      Clang(bell != null ? bell.position : transform.position + Vector3.up * 2f);
    }

    /// <summary>
    /// Step goes through the guard so an exception in the animation is handled there rather than
    /// escaping Update.
    /// </summary>
    private void Update() {
      if (broken) return;
      broken = true;
      PatchGuard.Guard.Run<KwDockBell>("Broadside bell", b => b.Step(), this);
      broken = false;
    }

    /// <summary>
    /// After Length (7 s) the angle snaps to 0, the bell returns to rest and the component disables
    /// itself.
    /// </summary>
    private void Step() {
      var since = Time.time - rungAt;
      angle = since >= Length ? 0f : Angle(since);
      bell.localRotation = rest * Quaternion.Euler(angle, 0f, 0f);
      if (since >= Length) enabled = false;
    }

    /// <summary>
    /// Blends from the old angle into a damped sine over the first 0.3 s. At t = 0.45 s (a quarter
    /// period) the blend is 1 and the sine is 1, so the angle is -32 * e^(-0.28125), about -24.2
    /// degrees.
    /// </summary>
    private float Angle(float t) {
      var blend = Mathf.SmoothStep(0f, 1f, t / Ease);
      var swing = -Swing * Mathf.Exp(-t / Decay) * Mathf.Sin(2f * Mathf.PI * t / Period);
      return from * (1f - blend) + swing * blend;
    }

    /// <summary>
    /// Pitch range is raised 1.5 times and the volume scaled to 0.45. The instance is destroyed
    /// after 20 s whether or not it had a ZSFX.
    /// </summary>
    private static void Clang(Vector3 at) {
      var sound = Sound();
      if (sound == null) return;
      var instance = UnityEngine.Object.Instantiate(sound, at, Quaternion.identity);
      var sfx = instance.GetComponent<ZSFX>();
      if (sfx != null) {
        sfx.m_minPitch *= Pitch;
        sfx.m_maxPitch *= Pitch;
        sfx.SetVolumeModifier(Loudness);
      }
      UnityEngine.Object.Destroy(instance, SoundLife);
    }

    /// <summary>
    /// Tries the names in order and returns the first prefab found, or null when there is no scene
    /// or neither exists.
    /// </summary>
    private static GameObject Sound() {
      var scene = ZNetScene.instance;
      foreach (var name in Sounds) {
        var prefab = scene != null ? scene.GetPrefab(name) : null;
        if (prefab != null) return prefab;
      }
      return null;
    }
  }

  public static class KwDockFire {
    public const string PointName = "fire";
    public const string GlowName = "glow_embers";
    private const string Ash = "ashlayer";
    private const float Bed = -0.32f;
    private const float AboveBasket = 0.2f;

    /// <summary>
    /// Without a Fireplace from the base or a fire point in the model, this warns and leaves the
    /// beacon unlit.
    /// </summary>
    public static void Light(GameObject beacon, GameObject look) {
      var fire = beacon.GetComponent<Fireplace>();
      var point = BundlePrefabs.GameMaterials.Find(look.transform, PointName);
      if (fire == null || point == null) {
        Log.Warn("Broadside: " + beacon.name + " has no " + (fire == null ? "Fireplace from its base" : "fire point in its model") + "; it stands unlit.");
        return;
      }
      var ash = beacon.transform.Find(Ash);
      // The bed is the base's ash layer height, or -0.32 without one. shift carries effects from
      // the bed to the model's fire point: with an unrotated, unscaled beacon and the point 1.0 m
      // up, shift is 1.32 m up.
      var bed = ash != null ? ash.localPosition.y : Bed;
      var shift = point.position - beacon.transform.TransformPoint(new Vector3(0f, bed, 0f));
      var smoke = fire.m_smokeSpawner != null ? fire.m_smokeSpawner.gameObject : null;
      foreach (var part in new[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh, smoke })
        Move(part != null ? part.transform : null, point, shift, look.transform);
      Keep(fire.m_playerBaseObject, look.transform);
      // The children are snapshotted because Move reparents them during the walk.
      foreach (var child in beacon.transform.Cast<Transform>().ToArray())
        Effects(child, point, shift, look.transform);
      Embers(look.transform, fire);
      // The height passed is the fire point's local y in the beacon's space.
      Settle(fire, beacon.transform.InverseTransformPoint(point.position).y, bed, look.transform);
      fire.m_name = beacon.GetComponent<Piece>().m_name;
      Log.Info(string.Format("Broadside: {0} burns like the standing brazier: {1}, {2} at most, {3} s each.",
        beacon.name, fire.m_fuelItem != null ? fire.m_fuelItem.name : "no fuel item", fire.m_maxFuel, fire.m_secPerFuel));
    }

    /// <summary>
    /// Reparents keeping the world position, then adds the shift. Parts already under the look
    /// model are left alone.
    /// </summary>
    private static void Move(Transform part, Transform point, Vector3 shift, Transform look) {
      if (part == null || part.IsChildOf(look)) return;
      part.SetParent(point, true);
      part.position += shift;
    }

    private static void Keep(GameObject area, Transform look) {
      if (area != null && !area.transform.IsChildOf(look)) area.transform.SetParent(look, true);
    }

    /// <summary>
    /// A child with any burning component is moved as a whole. Any other child is searched further
    /// down.
    /// </summary>
    private static void Effects(Transform part, Transform point, Vector3 shift, Transform look) {
      if (part.IsChildOf(look)) return;
      if (Burns(part)) {
        Move(part, point, shift, look);
        return;
      }
      foreach (var child in part.Cast<Transform>().ToArray())
        Effects(child, point, shift, look);
    }

    private static bool Burns(Transform part) {
      return part.GetComponent<ParticleSystem>() != null || part.GetComponent<UnityEngine.Light>() != null
        || part.GetComponent<ZSFX>() != null || part.GetComponent<EffectArea>() != null || part.GetComponent<Aoe>() != null;
    }

    /// <summary>
    /// Parents the model's glow under the lit object so it follows that object's active state.
    /// </summary>
    private static void Embers(Transform look, Fireplace fire) {
      var glow = BundlePrefabs.GameMaterials.Find(look, GlowName);
      var lit = fire.m_enabledObject;
      if (glow != null && lit != null && lit.transform.IsChildOf(look)) glow.SetParent(lit.transform, true);
    }

    /// <summary>
    /// The cover check sits 0.2 m above the fire height and the terrain check at it. The ignite
    /// capsule rises by height minus bed, for example 1.0 - (-0.32) = 1.32 m. Full, half and empty
    /// objects outside the look model are cleared to null.
    /// </summary>
    private static void Settle(Fireplace fire, float height, float bed, Transform look) {
      fire.m_coverCheckOffset = height + AboveBasket;
      fire.m_checkTerrainOffset = height;
      var lift = Vector3.up * (height - bed);
      fire.m_igniteCapsuleStart += lift;
      fire.m_igniteCapsuleEnd += lift;
      fire.m_fullObject = Kept(fire.m_fullObject, look);
      fire.m_halfObject = Kept(fire.m_halfObject, look);
      fire.m_emptyObject = Kept(fire.m_emptyObject, look);
    }

    private static GameObject Kept(GameObject part, Transform look) {
      return part != null && part.transform.IsChildOf(look) ? part : null;
    }
  }

  public sealed class KwDockHearth : MonoBehaviour {
    public const string SteamPoint = "steam";
    private const string FirePit = "fire_pit";
    private const string Cauldron = "piece_cauldron";
    private const string SteamPath = "HaveFire/steam";
    private const float Brightness = 1.5f;
    private const float Crackle = 0.5f;
    private const float LightReach = 40f;
    /// <summary>
    /// Shared by all hearths, so only the first missing source is reported.
    /// </summary>
    private static bool warned;

    public float FireScale = 0.3f;
    public float LightRange = 4f;
    public float SteamScale;

    /// <summary>
    /// Returns a closure that stores the three values; a steam scale of 0 skips steam entirely.
    /// </summary>
    public static Action<GameObject, GameObject> Fit(float fire, float light, float steam) {
      return (piece, look) => {
        var hearth = piece.AddComponent<KwDockHearth>();
        hearth.FireScale = fire;
        hearth.LightRange = light;
        hearth.SteamScale = steam;
      };
    }

    /// <summary>
    /// Disabled at once since there is no per-frame work. Kindling runs only where rendering is
    /// possible and on placed pieces with a ZDO.
    /// </summary>
    private void Start() {
      enabled = false;
      if (KwIcons.CanRender && Placed())
        PatchGuard.Guard.Run<KwDockHearth>("Broadside dockside fire", h => h.Kindle(), this);
    }

    private bool Placed() {
      var view = GetComponent<ZNetView>();
      return view != null && view.GetZDO() != null;
    }

    private void Kindle() {
      var fire = BundlePrefabs.GameMaterials.Find(transform, KwDockFire.PointName);
      if (fire != null) Burn(fire);
      var steam = SteamScale > 0f ? BundlePrefabs.GameMaterials.Find(transform, SteamPoint) : null;
      if (steam != null) Steam(steam);
    }

    private void Burn(Transform point) {
      var fire = LocalEffects.LocalEffect.AttachScaled(Source(FirePit, null), point, point.position, true, FireScale, 1f);
      if (fire == null) return;
      fire.transform.localRotation = Quaternion.identity;
      // Strips the copy's EffectArea, Aoe, smoke and cinder spawners and mesh renderers, so only
      // particles, lights and sound remain.
      Tame(fire);
      Lights(fire);
      // Each sound's volume is halved.
      foreach (var sfx in fire.GetComponentsInChildren<ZSFX>(true)) sfx.SetVolumeModifier(Crackle);
      fire.SetActive(true);
    }

    private void Steam(Transform point) {
      var source = Source(Cauldron, SteamPath);
      var steam = LocalEffects.LocalEffect.AttachScaled(source, point, point.position, true, SteamScale, 1f);
      if (steam == null || source == null) return;
      steam.transform.localRotation = source.transform.localRotation;
      steam.SetActive(true);
    }

    /// <summary>
    /// With no path, the effect is the fire pit Fireplace's m_enabledObjectHigh; otherwise it is
    /// the prefab's child at that path.
    /// </summary>
    private static GameObject Source(string prefab, string path) {
      var found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
      GameObject effect = found == null ? null
        : path == null ? found.GetComponent<Fireplace>()?.m_enabledObjectHigh
        : found.transform.Find(path)?.gameObject;
      if (effect == null && !warned) {
        warned = true;
        Log.Warn("Broadside: the game's " + prefab + (path == null ? "'s fire" : "/" + path) + " was not found; the tar pot and steam box show their embers only.");
      }
      return effect;
    }

    private static void Tame(GameObject fire) {
      Remove(fire, fire.GetComponentsInChildren<EffectArea>(true));
      Remove(fire, fire.GetComponentsInChildren<Aoe>(true));
      Remove(fire, fire.GetComponentsInChildren<SmokeSpawner>(true));
      Remove(fire, fire.GetComponentsInChildren<CinderSpawner>(true));
      foreach (var mesh in fire.GetComponentsInChildren<MeshRenderer>(true))
        UnityEngine.Object.DestroyImmediate(mesh);
    }

    /// <summary>
    /// A component on the root is destroyed alone so the effect survives; one on a child takes its
    /// whole object. The null check skips parts already gone with an earlier destroyed object.
    /// </summary>
    private static void Remove(GameObject root, Component[] parts) {
      foreach (var part in parts) {
        if (part == null) continue;
        UnityEngine.Object gone = part.gameObject == root ? part : part.gameObject;
        UnityEngine.Object.DestroyImmediate(gone);
      }
    }

    /// <summary>
    /// Lights lose shadows and take this hearth's range at intensity 1.5. Their LightLod reaches 40
    /// m without a shadow LOD.
    /// </summary>
    private void Lights(GameObject fire) {
      foreach (var light in fire.GetComponentsInChildren<UnityEngine.Light>(true)) {
        light.shadows = LightShadows.None;
        light.range = LightRange;
        light.intensity = Brightness;
      }
      foreach (var lod in fire.GetComponentsInChildren<LightLod>(true)) {
        lod.m_lightDistance = LightReach;
        lod.m_shadowLod = false;
      }
    }
  }
}      // Broadside
