/*
 * Holds two helpers for the blueprint table. KwBpCamera wraps the shared free camera: Install
 * patches it and logs each hook the game lacks, Serves reports whether the table that is open
 * stands by a dock, and Enter starts a flight bounded along that dock. KwBpCost prices a blueprint
 * by adding up each piece's cost into one merged list. Split divides that list into the build
 * hud's requirement slots and a remainder, and Missing and Take check and pay the list from a
 * player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside {
  /// <summary>The build camera: flies free along the dock while the player builds, and hands the view back when it ends.</summary>
  public static class KwBpCamera {
    public const float Range = 30f;
    private const float Speed = 10f;
    private const float RunMultiplier = 3f;
    private const float Reach = 50f;
    private const float LookEvery = 0.5f;
    /// <summary>
    /// This starts at -float.MaxValue, so the first call to Serves always recomputes.
    /// </summary>
    private static float lookedAt = -float.MaxValue;
    private static bool serves;

    public static bool Out => BuildCamera.FreeCamera.IsOut;

    public static void Install() {
      // Install returns the names of the hooks it could not find, and each one is logged as an
      // error.
      foreach (string missing in BuildCamera.FreeCamera.Install(new Harmony("evdenia.broadside.camera")))
        Log.Error($"Build camera off: the game has no {missing}");
    }

    public static bool Serves() {
      // The dock search runs at most once every LookEvery seconds, and calls in between return the
      // cached answer.
      if (Time.time - lookedAt < LookEvery) return serves;
      lookedAt = Time.time;
      var station = KwBpShelf.Shelf.Station;
      // Only where the open table stands by a dock.
      serves = station != null && KwBpDock.Find(station.transform.position) != null;
      return serves;
    }

    public static void Enter(Player player, KwBpDockInfo dock) {
      // Enter stops at the first step that fails, first a missing hammer and then a camera that
      // will not come out. The shelf closes only after the flight has started.
      if (!BuildCamera.CameraTool.Hold(player, IsShipTool)) {
        Say(player, "You need a hammer to build the ship");
        return;
      }

      if (!BuildCamera.FreeCamera.Enter(player, Flight(dock))) {
        Say(player, "The build camera cannot come out now");
        return;
      }

      KwBpShelf.Shelf.Close();
      Say(player,
          "Build camera: $KEY_Forward $KEY_Left $KEY_Backward $KEY_Right fly, $KEY_Jump up, $KEY_Crouch down, $KEY_Run faster\nEsc or the table's Build ship comes back");
    }

    public static void Leave() => BuildCamera.FreeCamera.Leave();

    private static BuildCamera.CameraFlight Flight(KwBpDockInfo dock) {
      Transform frame = dock.Frame;
      // The flight is bounded by a segment from the dock frame to its far end, with radius Range.
      // For a dock 20 m long, the segment runs 20 m along the frame's forward direction.
      return new BuildCamera.CameraFlight(new BuildCamera.SegmentBounds(frame.position, frame.position + frame.forward * dock.Length, Range)) {
        Speed = Speed,
        RunMultiplier = RunMultiplier,
        Reach = _ => Reach,
        AboveGround = true,
        Stays = player => player.InPlaceMode(),
        WheelMoves = _ => KwForm.IsOpen,
        FliesWhile = _ => KwForm.IsOpen && !Hotkeys.Typing.Active,
        Ended = Ended
      };
    }

    // A hammer that can build this table.
    private static bool IsShipTool(ItemDrop.ItemData item) =>
        item.m_shared.m_buildPieces.m_pieces.Exists(piece => piece != null && piece.name == KwBlueprintStation.Prefab);

    /// <summary>
    /// Only the Hurt and HostRule reasons show a message, and every other reason ends without one.
    /// </summary>
    private static void Ended(BuildCamera.CameraEnd why) {
      var player = Player.m_localPlayer;
      if (player == null) return;
      if (why == BuildCamera.CameraEnd.Hurt) Say(player, "You were hurt: the view is back with you");
      else if (why == BuildCamera.CameraEnd.HostRule) Say(player, "The hammer is away: the view is back with you");
    }

    private static void Say(Player player, string text) =>
        player.Message(MessageHud.MessageType.Center, text);
  }

  /// <summary>A blueprint's price, part by part, and paying it from a player's inventory.</summary>
  public static class KwBpCost {
    private const string Wood = "Wood";
    private const string Planking = "KW_gen_planking";

    /// <summary>
    /// Each piece's parts are merged by item name, so two pieces that each cost (Wood, 1) give
    /// (Wood, 2). Items keep the order in which they first appeared.
    /// </summary>
    public static List<(string item, int amount)> Of(KwBlueprint blueprint) {
      var cost = new List<(string, int)>();
      foreach (KwBpPiece piece in blueprint.Pieces)
        foreach ((string item, int amount) in Part(blueprint, piece)) Add(cost, item, amount);

      return cost;
    }

    public static void Add(List<(string item, int amount)> cost, string item, int amount) {
      int at = cost.FindIndex(c => c.Item1 == item);
      if (at < 0) cost.Add((item, amount));
      else cost[at] = (item, cost[at].Item2 + amount);
    }

    /// <summary>
    /// The checks run in this order: a "KW_gen_" prefix first, so "KW_gen_rail" is priced with tool
    /// "rail", then rudder tiers, then the flat one-wood pieces. Anything else costs nothing.
    /// </summary>
    private static IEnumerable<(string item, int amount)> Part(KwBlueprint blueprint, KwBpPiece piece) {
      string prefab = piece.Prefab;
      if (prefab.StartsWith("KW_gen_", StringComparison.Ordinal))
        return Generated(blueprint, piece, prefab.Substring("KW_gen_".Length));
      var tier = KwRudderTiers.Of(prefab);
      if (tier != null) return KwRudderGear.Cost(tier, piece);
      // Caps, hatches, anchors, the nameboard and wheels cost one wood each.
      bool plank = prefab.StartsWith("KW_cap_", StringComparison.Ordinal) ||
                   prefab.StartsWith("KW_hatch_", StringComparison.Ordinal) ||
                   KwAnchor.Is(prefab) || prefab == "KW_nameboard" || KwWheel.Is(prefab);
      return plank ? new[] { (Wood, 1) } : Array.Empty<(string, int)>();
    }

    /// <summary>A generated piece is priced by its tool and its saved shape: a ladder, a mast and a bowsprit by the rigging, a cap by its spec or as one
    /// wood, the rest by its biome tier - a rail without its own tier takes the tier of the planking it runs along.</summary>
    private static List<(string item, int amount)> Generated(KwBlueprint blueprint, KwBpPiece piece, string tool) {
      string saved = KwShipParts.Saved(piece);
      if (tool == "ladder") return KwRigCost.Ladder(saved);
      if (tool == "sail") return KwRigCost.Mast(saved);
      if (tool == "bowsprit") return KwRigCost.Bowsprit(blueprint, piece);
      if (tool == "cap") {
        return KwCapSpec.TryParse(saved, out KwCapSpec cap)
            ? cap.Cost()
            : new List<(string, int)> { (Wood, 1) };
      }

      // A rail that has no tier of its own borrows one from planking through RailTier. Every other
      // tool reads its tier from the piece's own data.
      KwBiomeTier tier = tool == "rail" && !KwRailLooks.Tiered(piece.Data) ? RailTier(blueprint, piece, saved) : KwBiomeTiers.Of(piece.Data);
      return KwOpeningCost.With(KwBiomeCost.Of(tool, saved, tier), saved, tier);
    }

    private static KwBiomeTier RailTier(KwBlueprint blueprint, KwBpPiece rail, string saved) {
      string line = Line(saved);
      Vector3 along = rail.Rotation * Vector3.forward;
      foreach (KwBpPiece piece in blueprint.Pieces) {
        if (piece.Prefab != Planking) continue;
        string planked = KwShipParts.Saved(piece);
        Vector3 facing = piece.Rotation * Vector3.forward;
        // A plank is the same line as the rail when it lies within 0.05 m (the square root of
        // 0.0025), faces within about 2.6 degrees of the rail, and shares the first five saved
        // fields.
        bool same = (piece.Position - rail.Position).sqrMagnitude < 0.0025f && Vector3.Dot(facing, along) > 0.999f && Line(planked) == line;
        // The first plank that matches wins. Capture sorts the pieces by z, so this is the
        // matching plank nearest the stern.
        if (same || KwRailCut.Covers(rail.Position, along, saved, piece.Position, facing, planked)) return KwBiomeTiers.Of(piece.Data);
      }

      // When no plank matches, the rail is priced at the Meadows tier.
      return KwBiomeTiers.Meadows;
    }

    /// <summary>
    /// Keeps the first five '|' fields, so "a|b|c|d|e|f" becomes "a|b|c|d|e". A shorter string is
    /// kept whole.
    /// </summary>
    private static string Line(string saved) => string.Join("|", saved.Split('|').Take(5));

    /// <summary>As many items as the build hud shows become the piece's requirements; the rest come back as a list.</summary>
    public static (Piece.Requirement[] requirements, List<(string item, int amount)> rest) Split(List<(string item, int amount)> cost) {
      var found = new List<(ItemDrop drop, int amount)>();
      foreach ((string item, int amount) in cost) {
        ItemDrop drop = Drop(item);
        // Items with no prefab in ObjectDB, or with an amount of zero or less, are dropped here
        // and appear in neither list.
        if (drop != null && amount > 0) found.Add((drop, amount));
      }

      int slots = Slots();
      // The first slots items become requirements that are not refunded, and the rest go back by
      // their prefab names.
      return (found.Take(slots).Select(k => new Piece.Requirement { m_resItem = k.drop, m_amount = k.amount, m_recover = false }).ToArray(),
              found.Skip(slots).Select(k => (k.drop.gameObject.name, k.amount)).ToList());
    }

    private static int Slots() {
      Hud hud = Hud.instance;
      // One hud slot is held back. Five slots give four requirements, and with no hud, or with one
      // slot or fewer, four is used.
      return hud != null && hud.m_requirementItems.Length > 1 ? hud.m_requirementItems.Length - 1 : 4;
    }

    public static string Missing(Player player, List<(string item, int amount)> cost) {
      Inventory inventory = player.GetInventory();
      var missing = new List<string>();
      foreach ((string item, int amount) in cost) {
        ItemDrop drop = Drop(item);
        // Items are counted by their shared name. An item with no prefab counts as zero and is
        // never reported.
        int have = drop != null ? inventory.CountItems(drop.m_itemData.m_shared.m_name, -1, true) : 0;
        if (drop != null && have < amount) missing.Add($"{amount} {Shown(item)} (you have {have})");
      }

      // The result is null when nothing is short, otherwise a single line with every shortfall.
      return missing.Count > 0 ? string.Join(", ", missing) : null;
    }

    public static void Take(Player player, List<(string item, int amount)> cost) {
      foreach ((string item, int amount) in cost) {
        ItemDrop drop = Drop(item);
        // Items are removed without checking what the player holds. Missing is the check that
        // reports shortfalls.
        if (drop != null) player.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, amount, -1, true);
      }
    }

    public static string Words(List<(string item, int amount)> cost) =>
        cost.Count != 0 ? string.Join(", ", cost.Select(c => $"{c.amount} {Shown(c.item)}")) : "nothing";

    private static ItemDrop Drop(string item) =>
        ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;

    private static string Shown(string item) {
      ItemDrop drop = Drop(item);
      // When no prefab or no localization is found, the raw item name is shown.
      return drop == null || Localization.instance == null ? item : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
    }
  }
}
