/*
 * Drives the ship-blueprint feature end to end as a player would: the one shared Player places
 * pieces with the hammer, the table's window is worked by invoking its buttons' onClick, and
 * results are read from MessageHud.Shown, the files KwBpLibrary keeps and the pieces KwBpDock
 * finds on a dock. All tests sit in the "game" collection, so xUnit runs them one after another
 * over one world, and each puts its dock at its own x (2940 to 3060) so docks never overlap.
 * Queued building and removal advance only as EngineLoop steps, which Finish waits out, and files
 * a test writes are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Broadside;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Broadside.Tests;

[Collection("game")]
public class BlueprintTests
{
    static Player Me => Startup.Player;

    /// <summary>
    /// The hammer item's table of build pieces, which Place and Entry put the player into before
    /// choosing a piece.
    /// </summary>
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // The player stands back from the spot, looks at it, and clicks as the attack button would.
    static bool Place(string prefab, Vector3 spot)
    {
        Me.SetPlaceMode(Hammer);
        // Placement normally costs materials; the cost is off only for this one try and on again
        // after it, so later placements pay as usual.
        Me.m_noPlacementCost = true;
        Assert.True(Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()), prefab);
        // Two metres back along −z, so the look set next points along +z at the spot.
        Me.transform.position = spot - Vector3.forward * 2f;
        Look(spot);
        // Six steps let the game take up the new position and aim before the placement is tried.
        EngineLoop.Run(6);
        bool placed = Me.TryPlacePiece(Me.GetSelectedPiece());
        Me.m_noPlacementCost = false;
        return placed;
    }

    static void Look(Vector3 at)
    {
        Vector3 look = (at - Me.m_eye.position).normalized;
        Me.SetLookDir(look);
        // A positive pitch looks down, so it is the negated arcsine of the look's height: a look
        // 30° below level has y = −0.5, asin gives −30°, and the pitch set is 30.
        Me.m_lookPitch = -Mathf.Asin(look.y) * Mathf.Rad2Deg;
    }

    // A keel block guide with the blueprint table beside it; the table as placed.
    static KwBpStation Dock(float x)
    {
        // y = 31 is the ground on the land side of the shore (z ≤ 0); the table goes 4 m along x
        // from the guide, inside the 12 m the table needs (see the second test).
        Assert.True(Place("KW_dockguide", new Vector3(x, 31f, -30f)));
        Assert.True(Place("KW_bpstation", new Vector3(x + 4f, 31f, -30f)));
        // Only networked copies have a ZDO, and the 1 m distance picks this test's table out of
        // those other tests left at other x; Single fails the test if none or several match.
        return Object.FindObjectsByType<KwBpStation>(FindObjectsSortMode.None).Single(s => s.GetComponent<ZNetView>().GetZDO() != null && Vector3.Distance(s.transform.position, new Vector3(x + 4f, 31f, -30f)) < 1f);
    }

    /// <summary>
    /// The table's window hangs under the same parent as the inventory GUI.
    /// </summary>
    static Transform Window => InventoryGui.instance.transform.parent.Find("KW_ShipTable/Window");

    // A row of the player's own list (0) or of the shared list (1).
    static Transform Row(int side, int row) => Enumerable.Range(0, Window.childCount).Select(Window.GetChild).Where(c => c.name == "List").ElementAt(side).Find("Row" + row);

    /// <summary>
    /// Only rows 0 to 11 are searched; a name not shown in them makes First throw and fails the
    /// test.
    /// </summary>
    static int RowOf(int side, string name) => Enumerable.Range(0, 12).First(i => Row(side, i).Find("Name").GetComponent<TMPro.TMP_Text>().text == name);

    /// <summary>
    /// Calls the button's handler directly, with no pointer event or raycast.
    /// </summary>
    static void Pick(int side, string name) => Row(side, RowOf(side, name)).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

    static void Click(string path) => Window.Find(path).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

    // Opens the table and picks a file in the player's own list, folder by folder.
    static void Open(KwBpStation table, params string[] path)
    {
        Assert.True(table.Interact(Me, false, false));
        while (KwBpShelf.Shelf.Folder.Length > 0) Click("List/Row0");
        foreach (string name in path)
        {
            Pick(0, name);
            // Picking a folder may only select it, so when the shelf's folder does not yet end
            // with that name it is picked again to go in; the last name, the file, is picked once.
            // For "Ready-made", "Skiff": Ready-made up to twice, Skiff once.
            if (name != path.Last() && !KwBpShelf.Shelf.Folder.EndsWith(name)) Pick(0, name);
        }
    }

    /// <summary>
    /// The pieces found on the dock at the table's own spot, which most checks count.
    /// </summary>
    static List<Piece> OnDock(KwBpStation table) => KwBpDock.Ship(KwBpDock.Find(table.transform.position));

    // A plain row of ship caps along the dock's length, saved as a blueprint.
    static void SaveRow(string name, int count)
    {
        var row = new KwBlueprint(name);
        // Caps go at z = 1, 1.5, 2, … along the row: 30 of them end at z = 15.5.
        for (int i = 0; i < count; i++) row.Pieces.Add(new KwBpPiece("KW_cap_plain", new Vector3(0f, 1f, 1f + i * 0.5f), Quaternion.identity, new List<KwBpValue>()));
        // A successful Save gives null, so any other value fails the test and shows as its
        // message.
        Assert.Null(KwBpLibrary.Save(row));
        KwBpShelf.Changed();
    }

    static void Forget(string name)
    {
        File.Delete(KwBpLibrary.PathOf(name));
        // Scan runs after the delete and before Changed, so the shelf is refreshed from a library
        // that no longer holds the file.
        KwBpLibrary.Scan();
        KwBpShelf.Changed();
    }

    // The player's eye level with the dock's row of pieces, looking along it from astern.
    static void AimAlong(KwBpStation table)
    {
        // The lowest z is the stern end of the row; the player stands 2 m further back from it to
        // look along the row.
        Vector3 aim = OnDock(table).OrderBy(p => p.transform.position.z).First().transform.position;
        Me.transform.position = aim - Vector3.forward * 2f - Vector3.up * 1.6f;
        Look(aim);
        EngineLoop.Run(2);
    }

    /// <summary>
    /// Inventories count and remove items by this shared name, not by the prefab name that Cost
    /// lists, hence this lookup for each item.
    /// </summary>
    static string Named(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    static void Finish()
    {
        // At most 500 steps while KwBpJobs is busy, so a job that never ends makes the later
        // checks fail instead of hanging the run; three more steps follow once it is idle.
        for (int i = 0; i < 500 && KwBpJobs.Busy; i++) EngineLoop.Step();
        EngineLoop.Run(3);
    }

    static void Press(KeyCode key)
    {
        // The key is down for one step and up for the next, so one key-down is seen and the key is
        // never left held for later tests.
        Input.SetKey(key, true);
        EngineLoop.Step();
        Input.SetKey(key, false);
        EngineLoop.Step();
    }

    // The player stands at a spot and looks at a point on the sea.
    static void AimAtSea(Vector3 stand, Vector3 at)
    {
        Me.transform.position = stand;
        Look(at);
        EngineLoop.Run(2);
    }

    static Piece Entry(string name)
    {
        Me.SetPlaceMode(Hammer);
        // Entries are matched by the "Ship: " prefix and the blueprint's name; SetPlaceMode runs
        // first so the hammer lists entries for the files there are now.
        Piece entry = Hammer.m_pieces.Select(p => p.GetComponent<Piece>()).First(p => KwBpEntries.IsEntry(p.gameObject) && p.m_name == "Ship: " + name);
        Assert.True(Me.SetSelectedPiece(entry));
        return entry;
    }

    [Fact]
    public void PlacingABlueprintLaunchesTheShipTakesTheCostAndStoresTheBlueprint()
    {
        Piece entry = Entry("Ready-made/Skiff");
        KwBpEntry bp = KwBpEntries.Of(entry);
        // Cost on, then every unit of each item the blueprint costs is taken out, so the first
        // click must fail.
        Me.m_noPlacementCost = false;
        foreach ((string item, int amount) in bp.Cost) Me.GetInventory().RemoveItem(Named(item), Me.GetInventory().CountItems(Named(item)));
        // The aim point at z = 9 lies in the shallows (z 0 to 20), with ground at 27 under a sea
        // at 30.
        AimAtSea(new Vector3(3000f, 30f, 6f), new Vector3(3000f, 30f, 9f));
        var before = Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None);
        Press(KeyCode.Mouse0);
        Assert.Equal("Center: $msg_missingrequirement", MessageHud.Shown.Last());
        Assert.Empty(Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None).Except(before));

        // amount + 5 of each item: the launch takes amount, so exactly 5 must remain, e.g. a cost
        // of 10 wood, 15 added, 5 left.
        foreach ((string item, int amount) in bp.Cost) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount + 5);
        MessageHud.Shown.Clear();
        Press(KeyCode.Mouse0);

        Assert.Contains("Center: " + bp.Blueprint.Name + " is on the water", MessageHud.Shown);
        KwShipBody ship = Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None).Except(before).Single();
        // The launched ship carries its whole blueprint packed in the "kw_ship" string of its ZDO.
        KwBlueprint stored = KwShipData.Unpack(ship.GetComponent<ZNetView>().GetZDO().GetString("kw_ship", ""));
        Assert.Equal(bp.Blueprint.Pieces.Count, stored.Pieces.Count);
        // Within 3 m of the point the player aimed at.
        Assert.True(Mathf.Abs(ship.transform.position.z - 9f) < 3f);
        foreach ((string item, int amount) in bp.Cost)
            Assert.Equal(5, Me.GetInventory().CountItems(Named(item)));
        // Destroyed through ZNetScene, with one step after, so the ship is gone before the next
        // test runs.
        ZNetScene.instance.Destroy(ship.gameObject);
        EngineLoop.Step();
    }

    [Fact]
    public void BlueprintTableStandsOnlyNearADryDockAndItsHoverShowsTheDock()
    {
        MessageHud.Shown.Clear();
        // z = −70 has no dock guide near it, so this placement is refused.
        Assert.False(Place("KW_bpstation", new Vector3(2960f, 31f, -70f)));
        Assert.Contains("Center: The blueprint table must stand within 12 m of a dry dock (a keel block guide or a row of keel blocks)", MessageHud.Shown);
        Assert.Equal(Player.PlacementStatus.Invalid, Me.m_placementStatus);
        KwBpStation table = Dock(2960f);
        string hover = table.GetHoverText();
        Assert.Contains("Dry dock: 1 keel block guide, 4 m, empty", hover);
        // Follows the library's count, which other tests change, so the text reads "1 ship" or "N
        // ships".
        Assert.Contains((KwBpLibrary.Names().Count == 1 ? "1 ship" : KwBpLibrary.Names().Count + " ships") + " saved", hover);
    }

    [Fact]
    public void BuildOnTheDockBuildsThePickedShipReshapedTwelvePiecesAFrameAndClearTakesItDown()
    {
        KwBpStation table = Dock(2980f);
        // A second keel block guide, 12 m further along z, beside the same table.
        Assert.True(Place("KW_dockguide", new Vector3(2980f, 31f, -18f)));
        SaveRow("BlueprintTests/Row", 30);
        try
        {
            Open(table, "Ready-made", "Skiff");
            KwBlueprint saved = KwBpLibrary.Load("Ready-made/Skiff");
            TMPro.TMP_InputField scale = Window.Find("KW_ShipFigures/Box2").GetComponent<TMPro.TMP_InputField>();
            // 400 in Box2 is refused before anything is built, as the empty dock below confirms.
            scale.text = "400";
            MessageHud.Shown.Clear();
            Click("Build on the dock");
            Assert.StartsWith("Center: Ready-made/Skiff cannot be built so:", MessageHud.Shown.Last());
            Assert.Empty(OnDock(table));

            scale.text = "100";
            // Box1 at 50 builds the ship half again as wide (the figures test shows "50% wider"),
            // so the beam check asks for more than 1.4 times the saved beam, leaving slack under
            // 1.5.
            Window.Find("KW_ShipFigures/Box1").GetComponent<TMPro.TMP_InputField>().text = "50";
            Click("Build on the dock");
            Finish();
            Assert.Contains("Center: Building Ready-made/Skiff (" + KwBpFiguresPanel.Shape.Label + "): " + saved.Pieces.Count + " pieces", MessageHud.Shown);
            Assert.Equal("Center: Built Ready-made/Skiff: " + saved.Pieces.Count + " pieces", MessageHud.Shown.Last());
            Assert.Equal(saved.Pieces.Count, OnDock(table).Count);
            Assert.True(KwBpHull.Measure(KwBlueprint.Capture("dock", KwBpDock.Find(table.transform.position).Frame, OnDock(table))).Beam > KwBpHull.Measure(saved).Beam * 1.4f);
            Click("Build on the dock");
            Assert.Equal("Center: The dock is not empty: clear it first", MessageHud.Shown.Last());

            Click("Clear the dock");
            // Clear first asks to confirm, and until Yes nothing is removed.
            Assert.Equal(saved.Pieces.Count, OnDock(table).Count);
            Click("Confirm/Yes");
            Finish();
            Assert.Equal("Center: Dock cleared: " + saved.Pieces.Count + " pieces removed", MessageHud.Shown.Last());
            Assert.Empty(OnDock(table));
            Click("Clear the dock");
            Assert.Equal("Center: The dock is already empty", MessageHud.Shown.Last());

            KwBpShelf.Shelf.Close();
            Open(table, "BlueprintTests", "Row");
            Click("Build on the dock");
            // The counts start at 0 and right after the click, then one per step while jobs run;
            // each rise must be 0 to 12, so 30 caps take at least three steps.
            var seen = new List<int> { 0, OnDock(table).Count };
            for (int i = 0; i < 100 && KwBpJobs.Busy; i++)
            {
                EngineLoop.Step();
                seen.Add(OnDock(table).Count);
            }
            Assert.All(seen.Zip(seen.Skip(1)), step => Assert.InRange(step.Second - step.First, 0, 12));
            Assert.Equal(30, seen.Last());
            // Removed straight through KwBpJobs, without the confirm dialog.
            KwBpJobs.Remove(Me, OnDock(table), "Dock cleared");
            Finish();
        }
        finally
        {
            // Runs even after a failed check, so other tests find neither the window open nor the
            // row file.
            KwBpShelf.Shelf.Close();
            Forget("BlueprintTests/Row");
        }
    }

    // Two rows of ribs on two flat keels: lengthened, each row gets a rib in every gap of its own;
    // shortened, both rows keep ribs at the same places.
    [Fact]
    public void ReshapingLongerOrShorterFillsAndThinsEachRowOfRibsAlike()
    {
        var ship = new KwBlueprint("BlueprintTests/Rows");
        // Each piece's saved state is one value under the stable hash of "kw_span".
        List<KwBpValue> saved(string text) => new List<KwBpValue> { new("kw_span".GetStableHashCode(), text) };
        string rib = KwRibs.Save("round", new KwFrame(1.6f, 1f));
        foreach (float x in new[] { -1f, 1f })
        {
            ship.Pieces.Add(new KwBpPiece("KW_gen_keel", new Vector3(x, 0.5f, 0f), Quaternion.identity, saved("keel|8|0|f|0|1|0.3|0.35")));
            // Eleven ribs per row at z = 1 to 7, 0.6 m apart, which leaves ten gaps.
            for (int i = 0; i <= 10; i++) ship.Pieces.Add(new KwBpPiece("KW_gen_rib", new Vector3(x, 0.6f, 1f + i * 0.6f), Quaternion.identity, saved(rib)));
        }
        List<float> row(KwBlueprint blueprint, float x) => blueprint.Pieces
            .Where(p => p.Prefab == "KW_gen_rib" && Mathf.Approximately(p.Position.x, x)).Select(p => p.Position.z).ToList();

        KwBlueprint longer = KwBpReshape.Apply(ship, new KwBpShape(100f, 0f, 100f), out string error);
        Assert.Null(error);
        // With the first figure at 100, each of the ten gaps gets one rib: 11 + 10 = 21.
        Assert.Equal(21, row(longer, -1f).Count);
        Assert.Equal(row(longer, -1f), row(longer, 1f));

        KwBlueprint shorter = KwBpReshape.Apply(ship, new KwBpShape(-50f, 0f, 100f), out error);
        Assert.Null(error);
        // With it at −50 every other rib stays, positions 0, 2, …, 10: six of eleven.
        Assert.Equal(6, row(shorter, -1f).Count);
        Assert.Equal(row(shorter, -1f), row(shorter, 1f));
    }

    [Fact]
    public void SaveWritesTheDocksShipUnderTheTypedNameInTheBlueprintFolder()
    {
        KwBpStation table = Dock(3020f);
        // Opened at the root with no file picked; saving works from the dock alone.
        Open(table);
        MessageHud.Shown.Clear();
        Click("Save the dock's ship");
        Assert.Equal("Center: There is no ship on the dock to save", MessageHud.Shown.Last());

        // Built straight through KwBpJobs at the dock's frame, without the window.
        KwBpJobs.Build(Me, KwBpLibrary.Load("Ready-made/Skiff"), KwBpDock.Find(table.transform.position).Frame.position, Quaternion.identity);
        Finish();
        int count = OnDock(table).Count;
        string path = KwBpLibrary.PathOf("My_Skiff");
        // A file left from an earlier run would make the first save read "(replaced)".
        if (File.Exists(path)) File.Delete(path);
        Click("Save the dock's ship");
        // The typed name " My Skiff! " is saved as My_Skiff: the ends trimmed, the inner space
        // made an underscore and the "!" dropped.
        TextInput.instance.m_queuedSign.SetText(" My Skiff! ");
        Assert.Equal("Center: Saved My_Skiff: " + count + " pieces, in the hammer to build", MessageHud.Shown.Last());
        Assert.Equal(count, KwBpLibrary.Load("My_Skiff").Pieces.Count);
        Assert.Contains("My_Skiff", KwBpLibrary.Names());
        Click("Save the dock's ship");
        TextInput.instance.m_queuedSign.SetText("My_Skiff");
        Assert.Equal("Center: Saved My_Skiff (replaced): " + count + " pieces, in the hammer to build", MessageHud.Shown.Last());
        // Deleted first so the blank-name save below, which falls back to "ship", is not reported
        // as a replacement.
        File.Delete(KwBpLibrary.PathOf("ship"));
        Click("Save the dock's ship");
        TextInput.instance.m_queuedSign.SetText("  ");
        Assert.Equal("Center: Saved ship: " + count + " pieces, in the hammer to build", MessageHud.Shown.Last());
        Forget("ship");
        KwBpJobs.Remove(Me, OnDock(table), "Dock cleared");
        Finish();
        KwBpShelf.Shelf.Close();
        File.Delete(path);
        KwBpShelf.Changed();
    }

    [Fact]
    public void HammerListsOneEntryPerSavedShipAndItsGhostRefusesShallowWater()
    {
        SaveRow("BlueprintTests/Listed", 3);
        Me.SetPlaceMode(Hammer);
        // One entry, named from the blueprint path with "/" turned into "_".
        Assert.Single(Hammer.m_pieces, p => p.name == "KW_bp_BlueprintTests_Listed");
        Forget("BlueprintTests/Listed");
        Me.SetPlaceMode(Hammer);
        Assert.DoesNotContain(Hammer.m_pieces, p => p.name == "KW_bp_BlueprintTests_Listed");

        Piece entry = Entry("Ready-made/Skiff");
        // Aimed 2.5 m off the shore line at z = 0, beyond which the ground rises to 31, above the
        // sea at 30.
        AimAtSea(new Vector3(3040f, 30f, 0.5f), new Vector3(3040f, 30f, 2.5f));
        var before = Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None).Length;
        MessageHud.Shown.Clear();
        Press(KeyCode.Mouse0);
        Me.UpdatePlacementGhost(false);
        // The ghost floats at the sea level less the hull's draught, checked to three decimal
        // places.
        Assert.Equal(ZoneSystem.instance.m_waterLevel - KwShipTuning.Draught(KwBpEntries.Of(entry).Hull), Me.m_placementGhost.transform.position.y, 3);
        Assert.Equal(Player.PlacementStatus.Invalid, Me.m_placementStatus);
        Assert.Equal("Center: Too shallow here: the hull would sit on the sea floor", MessageHud.Shown.Last());
        Assert.Equal(before, Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void AltRemovingOnePieceRemovesTheWholeShipItWasBuiltWith()
    {
        KwBpStation table = Dock(3040f);
        SaveRow("BlueprintTests/Removed", 10);
        // The file is forgotten before the build finishes, yet the removal below still finds the
        // whole ship.
        KwBpJobs.Build(Me, KwBpLibrary.Load("BlueprintTests/Removed"), KwBpDock.Find(table.transform.position).Frame.position, Quaternion.identity);
        Forget("BlueprintTests/Removed");
        Finish();
        Assert.Equal(10, OnDock(table).Count);
        Me.SetPlaceMode(Hammer);
        AimAlong(table);
        // Mouse2 is the remove button: one piece goes and nine stay.
        Press(KeyCode.Mouse2);
        Assert.Equal(9, OnDock(table).Count);
        AimAlong(table);
        MessageHud.Shown.Clear();
        Input.SetKey(KeyCode.LeftAlt, true);
        // The alt key is let go in finally, so it is never left held for other tests.
        try { Press(KeyCode.Mouse2); }
        finally { Input.SetKey(KeyCode.LeftAlt, false); }
        Finish();
        Assert.Empty(OnDock(table));
        // All nine left go, and the message reports 8 removed.
        Assert.Equal("Center: Whole ship removed: 8 pieces removed", MessageHud.Shown.Last());
    }

    [Fact]
    public void ReadyMadeShipsAreWrittenOnceAndAPlayersOwnFileIsLeftAlone()
    {
        string folder = Path.Combine(KwBpLibrary.Folder, KwReadyShips.Folder), skiff = Path.Combine(folder, "Skiff.json");
        byte[] mine;
        using (var stream = typeof(KwReadyShips).Assembly.GetManifestResourceStream("Broadside.ships.Skiff.json"))
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            mine = copy.ToArray();
        }
        // The installed Skiff.json must match the copy embedded in the assembly byte for byte, and
        // the record lists it with its hash.
        Assert.Equal(mine, File.ReadAllBytes(skiff));
        Assert.Contains("Skiff.json|" + KwReadyShips.Hash(mine), File.ReadAllLines(Path.Combine(folder, KwReadyShips.Record)));
        try
        {
            File.WriteAllText(skiff, "{ \"name\": \"my own\" }");
            // A file whose content differs is kept as the player wrote it.
            KwReadyShips.Install();
            Assert.Equal("{ \"name\": \"my own\" }", File.ReadAllText(skiff));
            File.Delete(skiff);
            KwReadyShips.Install();
            // Once recorded, a deleted file is not written again.
            Assert.False(File.Exists(skiff));
        }
        finally
        {
            // Restores the file, reinstalls and rescans, so the next test finds the Skiff as
            // before.
            File.WriteAllBytes(skiff, mine);
            KwReadyShips.Install();
            KwBpLibrary.Scan();
        }
        Assert.Equal(mine, File.ReadAllBytes(skiff));
    }

    [Fact]
    public void BuildShipButtonFliesTheCameraUntilEscHurtDeathTeleportOrLeavingBuildMode()
    {
        KwBpStation table = Dock(2940f);
        void Enter()
        {
            // With the hammer out and the table open, Build ship takes the view out and closes the
            // window, and the view stays out two steps later.
            Me.SetPlaceMode(Hammer);
            Open(table);
            Click("Build ship");
            Assert.True(KwBpCamera.Out);
            Assert.False(KwBpShelf.Shelf.IsOpen);
            EngineLoop.Run(2);
            Assert.True(KwBpCamera.Out);
        }
        try
        {
            Enter();
            Transform view = GameCamera.instance.transform;
            Vector3 from = view.position, ahead = BuildCamera.CameraPose.Rotation * Vector3.forward;
            Input.SetKey(KeyCode.W, true);
            EngineLoop.Run(10);
            Input.SetKey(KeyCode.W, false);
            // Forward along the dock at 10 m/s for 0.2 s (held above the ground), and the view is drawn from there.
            Assert.Equal(from.z + ahead.z * 2f, view.position.z, 2);
            Press(KeyCode.Escape);
            // Esc brings the view back.
            Assert.False(KwBpCamera.Out);

            Enter();
            // A single point of damage is enough to end it.
            Me.Damage(new HitData { m_damage = { m_damage = 1f } });
            EngineLoop.Step();
            Assert.False(KwBpCamera.Out);
            Assert.Equal("Center: You were hurt: the view is back with you", MessageHud.Shown.Last());

            Enter();
            Me.SetPlaceMode(null);
            EngineLoop.Step();
            Assert.False(KwBpCamera.Out);
            Assert.Equal("Center: The hammer is away: the view is back with you", MessageHud.Shown.Last());

            Enter();
            // Teleporting, or being dead, for one step is enough; each flag is cleared again at
            // once.
            Me.m_teleporting = true;
            EngineLoop.Step();
            Me.m_teleporting = false;
            Assert.False(KwBpCamera.Out);

            Enter();
            Me.m_dead = true;
            EngineLoop.Step();
            Me.m_dead = false;
            Assert.False(KwBpCamera.Out);
        }
        finally
        {
            // Clears the flags, restores health after the damage above and brings the view back,
            // whatever check failed.
            Me.m_dead = Me.m_teleporting = false;
            Me.m_health = 25f;
            KwBpCamera.Leave();
            KwBpShelf.Shelf.Close();
        }
    }

    [Fact]
    public void ShelfSharesAShipIntoTheServersPoolTakesItBackAndRemovesIt()
    {
        KwBpStation table = Dock(3060f);
        // The shared pool sits under the loader's config folder, one folder per player.
        string pool = Path.Combine(BepInEx.Paths.ConfigPath, "Broadside.SharedShips");
        string status() => Window.Find("Status").GetComponent<TMPro.TMP_Text>().text;
        Directory.CreateDirectory(Path.Combine(pool, "Mara"));
        // Another player's share, used at the end to check it cannot be removed from here.
        File.WriteAllText(Path.Combine(pool, "Mara", "Dory.json"), "{}");
        try
        {
            Open(table, "Ready-made", "Skiff");
            Click("Share >");
            EngineLoop.Step();
            Assert.Equal("Shared 1 ships", status());
            // Sharing copies the file's text unchanged into the player's own folder of the pool.
            Assert.Equal(File.ReadAllText(KwBpLibrary.PathOf("Ready-made/Skiff")), File.ReadAllText(Path.Combine(pool, Me.GetPlayerName(), "Skiff.json")));

            // Goes back up out of Ready-made in the own list, so the taken ship lands at its root,
            // "Ships".
            Click("List/Row0");
            // The player's pool folder is picked twice, to select it and then go in, as Open does
            // for folders.
            Pick(1, Me.GetPlayerName());
            Pick(1, Me.GetPlayerName());
            Pick(1, "Skiff");
            Click("< Take");
            EngineLoop.Step();
            Assert.Equal("Took 1 ships into Ships", status());
            // Taken under its bare name, with the same pieces as the original.
            Assert.Equal(KwBpLibrary.Load("Ready-made/Skiff").Pieces.Count, KwBpLibrary.Load("Skiff").Pieces.Count);

            Pick(1, "Skiff");
            Click("Delete");
            Click("Confirm/Yes");
            EngineLoop.Step();
            Assert.StartsWith("Removed Skiff from the shared ships", status());
            Assert.False(File.Exists(Path.Combine(pool, Me.GetPlayerName(), "Skiff.json")));

            // Another player's ship stays, and the shelf says why.
            Pick(1, "..");
            // ".." goes up to the pool's top, and twenty steps pass before the other player's
            // folder is picked.
            EngineLoop.Run(20);
            Pick(1, "Mara");
            Click("Delete");
            Click("Confirm/Yes");
            EngineLoop.Step();
            // Deleting another player's ship is refused with this status, and the file stays.
            Assert.Equal("Ships are shared into your own part", status());
            Assert.True(File.Exists(Path.Combine(pool, "Mara", "Dory.json")));
        }
        finally
        {
            KwBpShelf.Shelf.Close();
            // Deletes the taken copy and the other player's folder even if a check failed.
            Forget("Skiff");
            Directory.Delete(Path.Combine(pool, "Mara"), true);
        }
    }

    [Fact]
    public void FiguresPanelShowsTheDocksShipAndThePickedOneAsItWouldBeBuilt()
    {
        KwBpStation table = Dock(3000f);
        string text(string part) => Window.Find("KW_ShipFigures/" + part).GetComponent<TMPro.TMP_Text>().text;
        try
        {
            Open(table, "Ready-made", "Skiff");
            // Thirty steps give the panel time to show the pick.
            EngineLoop.Run(30);
            KwBlueprint saved = KwBpLibrary.Load("Ready-made/Skiff");
            Assert.Contains("The dock is empty", text("DockHead"));
            Assert.Contains("Ready-made/Skiff", text("PickHead"));
            Assert.Contains(KwBpCost.Words(KwBpCost.Of(saved)), text("PickBody"));

            Window.Find("KW_ShipFigures/Box1").GetComponent<TMPro.TMP_InputField>().text = "50";
            // Box1 at 50 widens only the pick; the dock gets the saved ship as it is, so the two
            // bodies below differ.
            KwBpJobs.Build(Me, saved, KwBpDock.Find(table.transform.position).Frame.position, Quaternion.identity);
            Finish();
            EngineLoop.Run(30);
            Assert.Contains("The ship on the dock", text("DockHead"));
            Assert.Contains("Size", text("DockBody"));
            // The name sits inside TextMesh Pro's noparse tag, so it is shown as text and never
            // read as markup, and the widening follows it.
            Assert.Contains("Ready-made/Skiff</noparse>, 50% wider", text("PickHead"));
            Assert.NotEqual(text("DockBody"), text("PickBody"));
        }
        finally
        {
            KwBpShelf.Shelf.Close();
            KwBpJobs.Remove(Me, OnDock(table), "Dock cleared");
            Finish();
        }
    }
}
