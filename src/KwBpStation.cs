using System;
using System.Collections.Generic;
using System.IO;
using BlueprintShelf;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// The ship blueprint table: hovering it shows its dry dock and the saved ships,
/// using it opens the ship shelf.
public sealed class KwBpStation : MonoBehaviour, Hoverable, Interactable {
    /// Hover text keeps its last composition this long.
    private const float HoverEvery = 0.5f;

    private void Awake() => view = GetComponent<ZNetView>();

    private bool Valid => view != null && view.IsValid();

    public string GetHoverText() =>
        PatchGuard.Guard.Run("Broadside blueprint table hover", Hover);

    public string GetHoverName() => "Ship blueprint table";

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && PatchGuard.Guard.Run("Broadside blueprint table", Use, user);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private string Hover() {
        if (!Valid) return "";
        // The hover text is rebuilt at most twice a second, as Compose scans the dock and the
        // library.
        if (Time.time < hoverUntil) return hover;
        hoverUntil = Time.time + HoverEvery;
        hover = Localization.instance.Localize(KwBpStationText.Compose(transform.position));
        return hover;
    }

    private bool Use(Humanoid user) {
        // Only the local player, with access under any ward, may open the table.
        if (!Valid || user == null || user != Player.m_localPlayer || !PrivateArea.CheckAccess(transform.position)) return false;
        KwBpShelf.Shelf.Open(this);
        KwBpFiguresPanel.Opened();
        // Clearing the cache makes the next hover rebuild at once after use.
        hoverUntil = 0f;
        return true;
    }

    private ZNetView view;
    private string hover = "";
    private float hoverUntil;
}

/// What the ship blueprint table's buttons do with the dry dock and the ship
/// library; each reports back through the game's centre message.
public static class KwBpStationActions {
    /// The name box's limit.
    private const int NameLimit = 40;

    /// The shelf's buttons in their order: save, build, clear and the ship camera.
    public static List<ShelfButton> Buttons() =>
        new List<ShelfButton> {
            new ShelfButton("Save the dock's ship", () => !KwBpJobs.Busy, () => Act(Save)),
            new ShelfButton("Build on the dock", () => !KwBpJobs.Busy &&
                KwBpShelf.Shelf.PickedFiles.Count == 1, () => Act(Build)),
            new ShelfButton("Clear the dock", () => !KwBpJobs.Busy, () => Act(Clear)),
            new ShelfButton("Build ship", () => KwBpCamera.Out || KwBpCamera.Serves(), () => Act(BuildShip)),
        };

    /// Runs the table's button action with its player and the table's place, none
    /// when either has gone.
    private static void Act(Action<Player, Vector3> action) {
        Component station = KwBpShelf.Shelf.Station;
        Player player = Player.m_localPlayer;
        // The shelf may outlive its table or player; the action is then skipped.
        if (station != null && player != null) action(player, station.transform.position);
    }

    /// Asks for a name to save the dry dock's ship under, after a check that
    /// there is one to save; the picked file's name is offered.
    private static void Save(Player player, Vector3 at) {
        KwBpDockInfo dock = Dock(player, at);
        if (dock == null) return;
        List<string> picked = KwBpShelf.Shelf.PickedFiles;
        string name = picked.Count == 1 ? ShelfPaths.Leaf(picked[0]) : "ship";
        // The dock is checked before the prompt so an empty dock never asks for a name.
        if (KwBpDock.Ship(dock).Count == 0) Say(player, "There is no ship on the dock to save");
        else if (!ShelfPrompt.Ask("Save the ship on the dock as", name, NameLimit,
            typed => PatchGuard.Guard.Run("Broadside ship save", () => SaveAs(player, at, typed)))) Say(player, "The game's text box is not ready");
    }

    /// Saves the ship on the dock under the typed name in the shelf's current
    /// folder, saying whether an older file was replaced.
    private static void SaveAs(Player player, Vector3 at, string typed) {
        // The dock is looked up again after typing, as it may have changed while the box was open.
        KwBpDockInfo dock = Dock(player, at);
        // Only pieces standing on the hull are saved, so strays near the dock stay out.
        List<Piece> pieces = dock != null ? KwBpStrays.Aboard(dock) : new List<Piece>();
        if (dock == null || pieces.Count == 0) {
            Say(player, "There is no ship on the dock to save");
            return;
        }
        string name = ShelfPaths.Join(KwBpShelf.Shelf.Folder, KwBpLibrary.SafeName(typed));
        // Checked before saving, since afterwards the file always exists.
        bool replaced = File.Exists(KwBpLibrary.PathOf(name));
        string error = KwBpLibrary.Save(KwBlueprint.Capture(name, dock.Frame, pieces));
        if (error != null) {
            Say(player, name + " could not be saved: " + error);
            return;
        }
        KwBpShelf.Changed();
        Say(player, $"Saved {name}{(replaced ? " (replaced)" : "")}: {pieces.Count} pieces, in the hammer to build");
    }

    /// Builds the picked ship on the dry dock, after a check that there is
    /// one picked, an empty dock to build it on and no build still running.
    private static void Build(Player player, Vector3 at) {
        List<string> picked = KwBpShelf.Shelf.PickedFiles;
        KwBpDockInfo dock = Dock(player, at);
        if (dock == null || picked.Count != 1) return;
        // A build needs an empty dock and no running job, checked in that order.
        if (KwBpDock.Ship(dock).Count > 0) Say(player, "The dock is not empty: clear it first");
        else if (KwBpJobs.Busy) Say(player, "Still building the last ship");
        else Start(player, dock, picked[0]);
    }

    /// Loads the picked ship and starts building it, shaped to the dock.
    private static void Start(Player player, KwBpDockInfo dock, string name) {
        KwBlueprint blueprint = KwBpLibrary.Load(name);
        if (blueprint == null) {
            Say(player, name + " could not be read (the log says why)");
            return;
        }
        KwBlueprint shaped = KwBpBuildBack.Shaped(player, blueprint, dock);
        // A null shape comes from KwBpBuildBack, which tells the player itself.
        if (shaped == null) return;
        Say(player, $"Building {name}{KwBpBuildBack.Words}: {shaped.Pieces.Count} pieces");
        KwBpJobs.Build(player, shaped, dock.Frame.position,
            dock.Frame.rotation);
    }

    /// Clears the dry dock after a confirmation naming the count to be
    /// removed; the removing is KwBpJobs's, and nothing is refunded.
    private static void Clear(Player player, Vector3 at) {
        KwBpDockInfo dock = Dock(player, at);
        // The count is read for the question; the list is taken again on confirm so it matches the
        // dock then.
        int count = dock != null ? KwBpDock.Ship(dock).Count : 0;
        if (dock == null) return;
        if (count == 0) Say(player, "The dock is already empty");
        else KwBpShelf.Shelf.Confirm("Clear the dock",
            $"Remove all {count} ship pieces from the dock? Nothing is refunded.",
            () => KwBpJobs.Remove(player, KwBpDock.Ship(dock), "Dock cleared"));
    }

    /// The ship camera: left when it is out, else entered on the table's dry dock.
    private static void BuildShip(Player player, Vector3 at) {
        if (KwBpCamera.Out) {
            KwBpCamera.Leave();
            return;
        }
        KwBpDockInfo dock = Dock(player, at);
        if (dock != null) KwBpCamera.Enter(player, dock);
    }

    /// The dry dock near the table, with a word to the player when there is none.
    private static KwBpDockInfo Dock(Player player, Vector3 at) {
        KwBpDockInfo dock = KwBpDock.Find(at);
        if (dock == null)
            Say(player, "No dry dock (a keel block guide or a row of keel blocks) within 12 m of the table");
        return dock;
    }

    /// A message in the middle of the player's screen, when there is a player.
    private static void Say(Player player, string text) {
        if (player != null) player.Message(MessageHud.MessageType.Center, text);
    }
}

/// Refuses placing the ship blueprint table away from a dry dock: the ghost turns
/// invalid, and a placement that still goes through is stopped with a message.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwBpStationRule {
    /// How long one dock scan is reused, in seconds.
    private const float Every = 0.1f;

    /// When the next scan is due and what the last one found.
    private static float nextScan;
    private static bool near;

    [HarmonyPostfix]
    private static void Postfix(Player __instance) =>
        PatchGuard.Guard.Run("Broadside blueprint table placement", Check, __instance);

    private static void Check(Player player) {
        GameObject ghost = player.m_placementGhost;
        if (player != Player.m_localPlayer || ghost == null || ghost.name != "KW_bpstation" ||
             player.m_placementStatus != Player.PlacementStatus.Valid || DockNear(ghost.transform.position))
            return;
        player.m_placementStatus = Player.PlacementStatus.Invalid;
        player.SetPlacementGhostValid(false);
    }

    private static bool DockNear(Vector3 at) {
        // The scan is reused for a tenth of a second, as this runs every frame.
        if (Time.time < nextScan) return near;
        nextScan = Time.time + Every;
        near = KwBpDock.NearestPiece(at, 12f) != null;
        return near;
    }
}

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class KwBpStationClick {
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result) {
        // Every other piece goes on to the game unchanged.
        if (piece == null || piece.name != "KW_bpstation") return true;
        bool allowed = PatchGuard.Guard.Run("Broadside blueprint table place", DockInRange, __instance);
        // A refused or failed check skips the game's placing and reports no placement.
        if (!allowed) __result = false;
        return allowed;
    }

    private static bool DockInRange(Player player) {
        GameObject ghost = player.m_placementGhost;
        // With no ghost there is nothing to check, so placing goes on.
        if (ghost == null || KwBpDock.NearestPiece(ghost.transform.position,
            12f) != null) return true;
        ((Character)player).Message(MessageHud.MessageType.Center,
            "The blueprint table must stand within 12 m of a dry dock (a keel block guide or a row of keel blocks)");
        return false;
    }
}
