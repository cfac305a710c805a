using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The leaves standing over a ship's openings. Each piece with
/// leaves gets a part under the holder at the piece's own position; the
/// leaf states live in the ship's data, one key per leaf, and only the
/// owner writes them.</summary>
public sealed class KwShipOpenings : MonoBehaviour {
  public const string Rpc = "KW_ShipOpeningUse";
  const float Poll = 0.1f; // How soon another viewer sees a use — they watch for it.

  readonly Dictionary<int, Transform> parts = new();
  readonly KwShipOpeningCache cache = new();
  public KwShipOpeningCache Cache => cache;
  public List<KwHullHole> Leaks { get; } = new(48);
  ZNetView view;
  int[] keys = new int[0];
  int[] states = new int[0];
  KwShipOpeningPlan plan;
  float polled = -99;
  Transform holder;
  int revision;
  bool registered;

  public KwShipOpeningPlan Plan => plan;

  /// <summary>
  /// Leaf n always hashes to the same key whatever the plan, so after a replan an old index can
  /// name a different leaf. That is why reads and uses check the revision.
  /// </summary>
  public static int Key(int n) => ("kw_ship_open" + n).GetStableHashCode();

  /// <summary>Hang every leaf of a ship, from its plan and the live
  /// build.</summary>
  public static void Add(Transform ship, Transform holder, KwBlueprint blueprint, KwBpHull hull) {
    KwShipOpenings watch = ship.gameObject.AddComponent<KwShipOpenings>();
    watch.holder = holder;
    var v = ship.GetComponent<ZNetView>();
    // A ship without a valid view starts at revision 0.
    watch.Set(KwShipOpeningPlan.Of(blueprint, KwShipTuning.Draught(hull), watch.cache),
              v != null && v.IsValid() ? v.GetZDO().GetInt(KwSeaShip.RevHash, 0) : 0);
    watch.cache.Keep();
    watch.Hang(blueprint, null);
  }

  /// <summary>Re-settle after the hull changed: replan, drop the parts of
  /// the changed pieces, renumber the leaves of the others, and hang the
  /// changed pieces again.</summary>
  public void Replan(KwBlueprint blueprint, KwBpHull hull,
                     System.Collections.Generic.ICollection<int> changed, int rev) {
    KwShipOpeningPlan made = KwShipOpeningPlan.Of(blueprint,
      KwShipTuning.Draught(hull), cache);
    cache.Keep();
    // Maps old leaf indices to their new ones. With no earlier plan the map is empty.
    var map = plan != null ? KwShipOpeningPlan.Renumber(plan, made) : new Dictionary<int, int>();
    foreach (int part in changed) {
      if (parts.TryGetValue(part, out Transform stale)) {
        parts.Remove(part);
        // Destroy only takes effect at the end of the frame, so the stale part is hidden now.
        stale.gameObject.SetActive(false);
        Destroy(stale.gameObject);
      }
    }
    // Surviving parts take their new indices before Set, so their leaves line up with the new keys
    // and states.
    foreach (Transform part in parts.Values)
      foreach (var leaf in part.GetComponentsInChildren<KwShipOpeningLeaf>(true))
        leaf.Renumber(map);
    Set(made, rev);
    Hang(blueprint, changed);
  }

  /// <summary>Hang the leaves of the given pieces, or of every piece when
  /// none are given.</summary>
  void Hang(KwBlueprint blueprint, System.Collections.Generic.ICollection<int> only) {
    foreach (var (index, at, piece, shape) in plan.Leaves) {
      if (only != null && !only.Contains(index)) continue;
      var item = blueprint.Pieces[index];
      if (!parts.TryGetValue(index, out Transform part))
        parts[index] = part = Part(holder, item, index);
      KwShipOpeningLeaf.Hang(part, at, this, piece, shape, KwBiomeTiers.Of(item.Data));
    }
  }

  static Transform Part(Transform holder, KwBpPiece piece, int index) {
    var part = new GameObject("openings" + index) {
      layer = LayerMask.NameToLayer("vehicle") }.transform;
    part.SetParent(holder, false);
    part.SetLocalPositionAndRotation(piece.Position, piece.Rotation);
    return part;
  }

  /// <summary>Adopt a plan and revision: one key per covered leaf, the rpc
  /// registered once, and the states and leaks read fresh.</summary>
  void Set(KwShipOpeningPlan made, int rev) {
    view = GetComponent<ZNetView>(); plan = made; revision = rev;
    keys = new int[made.Covered]; states = new int[made.Covered];
    for (int n = 0; n < keys.Length; n++) keys[n] = KwShipOpenings.Key(n);
    // Replan calls Set again, and the rpc must be registered only once per view.
    if (!registered && view != null && view.IsValid()) {
      // The owner validates and posts; every peer then reads the same key.
      view.Register<int, int, int>(KwShipOpenings.Rpc, (_, n, way, at) =>
        PatchGuard.Guard.Run("Broadside ship opening", () => Use(n, way, at)));
      registered = true;
    }
    Read();
    made.Leaks(states, Leaks);
  }

  void Update() {
    // Polls at most every 0.1 s, and not at all for a ship without covered leaves.
    if (plan is null || states.Length == 0 || Time.time - polled < Poll) return;
    polled = Time.time;
    if (Read()) plan.Leaks(states, Leaks);
  }

  /// <summary>
  /// An index out of range reads as 0.
  /// </summary>
  public int State(int n) => n < 0 || n >= states.Length ? 0 : states[n];

  /// <summary>Ask the ship's owner for the use; only the owner's write counts.</summary>
  public void Ask(int n, int way) {
    if (view != null && view.IsValid()) view.InvokeRPC(KwShipOpenings.Rpc, n, way, revision);
  }

  /// <summary>Fold the key values into the local states; a ship of another
  /// revision is left alone. True when any state changed.</summary>
  bool Read() {
    var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
    // A mismatch keeps the old states until the ship data carries this revision.
    if (zdo is null || zdo.GetInt(KwSeaShip.RevHash, 0) != revision) return false;
    bool any = false;
    for (int n = 0; n < states.Length; n++) {
      int saw = zdo.GetInt(keys[n], 0);
      if (saw != states[n]) {
        states[n] = saw;
        any = true;
      }
    }
    return any;
  }

  void Use(int n, int way, int at) {
    // The revision guard runs before a write: a stale packet keyed by an
    // index the new plan reintroduced must not toggle the fresh slot.
    if (view == null || !view.IsValid() || !view.IsOwner() || n < 0 || n >= keys.Length ||
        at != revision) return;
    var zdo = view.GetZDO();
    // A nonzero value goes back to 0. A zero value becomes -1 when way is negative and 1
    // otherwise, so way -3 gives -1 and way 0 gives 1.
    zdo.Set(keys[n], zdo.GetInt(keys[n], 0) != 0
      ? 0 : way < 0 ? -1 : 1, false);
    // The owner sees its own write at once instead of waiting for the next poll.
    if (Read()) plan.Leaks(states, Leaks);
  }

  void OnDestroy() {
    // The name is only unregistered when this component registered it.
    if (registered && view != null) view.Unregister(KwShipOpenings.Rpc);
  }
}
