using System.Collections.Generic;
using BepInEx.Logging;
using BlueprintShelf;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// The ship table's shelf: the shared blueprint shelf with this mod's words, its
/// own folder and its own shared pool folder.
public static class KwBpShelf {
    private static Shelf shelf;
    private static ShelfFolder files;

    /// The ship table's shelf, built the first time anything asks.
    public static Shelf Shelf => shelf ??= Make();

    /// A save, a delete or a rename in the ship folder: the shelf's folder is told
    /// and the hammer's ships are refreshed.
    public static void Changed() {
        // files is null until the shelf is made; the hammer is refreshed either way.
        files?.Changed();
        KwBpHammer.Refresh();
    }

    private static Shelf Make() {
        ShelfWords words = ShelfWords.English(ShipWords);
        // Only files that load as a blueprint are listed as ships.
        files = new ShelfFolder(KwBpLibrary.Folder, ".json", words, path => KwBpLibrary.Load(path) != null);
        // Outside edits are guarded so a failing rescan cannot break the folder watcher.
        files.Edited += () => PatchGuard.Guard.Run("Broadside ship list", Edited);
        // The canvas name, RPC prefix and pool folder must match on every player and the server
        // for sharing to reach the same shelf.
        return Shelf.Create(
            new ShelfSettings {
                Name = "Broadside ship table",
                CanvasName = "KW_ShipTable",
                RpcPrefix = "KW_Bench",
                PoolFolder = "Broadside.SharedShips",
                Extension = ".json",
                Files = files,
                Words = words,
                Log = BepInEx.Logging.Logger.CreateLogSource("Broadside ships"),
                Icon = kind => kind == ShelfKind.File ? KwBlueprintStation.Icon() : null,
                Buttons = KwBpStationActions.Buttons(),
            },
            new Harmony("evdenia.broadside.shelf"));
    }

    private static void Edited() {
        KwBpLibrary.Scan();
        KwBpHammer.Refresh();
    }

    /// <summary>
    /// "$1" and "$2" are filled by the shelf with a name or a count.
    /// </summary>
    private static readonly Dictionary<string, string> ShipWords = new() {
        ["title"] = "Ship blueprint table",
        ["yours"] = "Your ships",
        ["pool"] = "Shared ships",
        ["home"] = "Ships",
        ["hint"] = "Drag ships and folders across to share them or take a copy, onto a folder to move them. Double click opens, right click or F2 renames, Ctrl / Shift + click picks several.",
        ["deleteask"] = "Delete $1 from your ships? Folders go with everything in them.",
        ["removeask"] = "Remove $1 from the shared ships? Folders go with everything in them.",
        ["onlyown"] = "Ships are shared into your own part",
        ["nothing"] = "No ships in what you picked",
        ["shared"] = "Shared $1 ships",
        ["took"] = "Took $1 ships into $2",
        ["nottaken"] = "$1 ships could not be taken",
        ["notblueprint"] = "$1 is not a readable ship",
        ["full"] = "$1 not shared: a player can share at most $2 ships",
        ["removed"] = "Removed $1 from the shared ships ($2 ships)",
        ["noanswer"] = "The server did not answer (it needs Broadside)",
    };
}

/// Makes the ship table's shelf as soon as the network wakes, so its calls are
/// in place before anything asks for them.
[HarmonyPatch(typeof(ZNet), "Awake")]
public static class KwBpShelfWake {
    [HarmonyPostfix]
    private static void Postfix() {
        try {
            // Reading the property builds the shelf; a failure is logged so the network wake still
            // finishes.
            _ = KwBpShelf.Shelf;
        } catch (System.Exception e) {
            Log.Error($"Broadside ship table could not be made: {e}");
        }
    }
}
