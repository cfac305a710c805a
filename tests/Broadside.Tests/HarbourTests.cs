/*
 * Drives harbour pieces with the same input a player gives: each test stands the player, points
 * the eye and camera at a spot with Aim, picks a hammer piece with Hold, and clicks or presses
 * keys with Press, Wheel or the key-holding Hold, stepping the engine one frame at a time so every
 * input is seen in its own frame. The shared target lets Step re-aim on every frame. Results are
 * read back from the game's lists of loaded pieces, the last centre message and the items on the
 * ground. Each test works at its own x near 7000, so what one test builds stays clear of the
 * others.
 */
using System.Linq;
using Broadside;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// Sharing the "game" collection makes xUnit run these tests one after another against the one
/// running world, never side by side.
/// </summary>
[Collection("game")]
public class HarbourTests
{
    static Player Me => Startup.Player;

    /// <summary>
    /// The point the eye keeps looking at; Step aims at it on every frame, so Aim must set it
    /// before Step is used on its own.
    /// </summary>
    static Vector3 target;

    /// Stands the player at a point looking at a target through the camera at the eye.
    static void Aim(Vector3 stand, Vector3 at)
    {
        Me.transform.position = stand;
        target = at;
        Step();
    }

    static void Step()
    {
        // The aim is taken from the eye's current position each frame, so a player who has moved
        // or fallen still looks at the target.
        Me.SetLookDir(target - Me.m_eye.position);
        GameCamera.instance.transform.SetPositionAndRotation(Me.m_eye.position, Quaternion.LookRotation(target - Me.m_eye.position));
        EngineLoop.Step();
    }

    static Piece Hold(string name)
    {
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (!Me.InPlaceMode()) Me.SetPlaceMode(hammer);
        // First throws when no hammer piece has that name, so a missing prefab fails the test
        // here.
        Piece piece = hammer.m_pieces.First(p => p.name == name).GetComponent<Piece>();
        Assert.True(Me.SetSelectedPiece(piece));
        EngineLoop.Step();
        return piece;
    }

    static void Press(KeyCode key)
    {
        // The key is down for exactly one frame and up for the next, so the game sees a single
        // press and its release.
        Input.SetKey(key, true);
        Step();
        Input.SetKey(key, false);
        Step();
    }

    static void Wheel(int notches, bool alt = false)
    {
        // LeftAlt stays down through the scroll frame and the frame after, then is released
        // whether or not it was pressed; each call costs three frames.
        if (alt) Input.SetKey(KeyCode.LeftAlt, true);
        Input.mouseScrollDelta = new Vector2(0f, notches);
        Step();
        Input.mouseScrollDelta = Vector2.zero;
        Step();
        Input.SetKey(KeyCode.LeftAlt, false);
        Step();
    }

    /// <summary>
    /// Counts by the item's shared name, so every stack of that item in the inventory is added
    /// together.
    /// </summary>
    static int Count(string item) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    /// Puts what a piece costs into the player's inventory.
    static void Afford(Piece piece)
    {
        // Gives exactly the amount of each resource, so placing the piece spends it all and those
        // counts drop back to zero.
        foreach (var r in piece.m_resources) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
    }

    /// <summary>
    /// LastOrDefault gives null when no message has been shown and ?. passes that on, so Said is
    /// then null and not an empty string.
    /// </summary>
    static string Said => MessageHud.Shown.LastOrDefault()?.Replace("Center: ", "");

    /// Builds a dock with the dock tool from the shore at x out to z = 6 and gives its sections.
    static System.Collections.Generic.List<KwPier> Dock(float x)
    {
        // The first click on the shore at z −0.5 starts the dock; the second, one metre lower at z
        // 6, ends it on the water.
        Hold("BS_tool_pier");
        // 300 wood so that any material and length the tool picks can be paid for.
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 300);
        Aim(new Vector3(x, 31f, -4f), new Vector3(x, 31f, -0.5f));
        Press(KeyCode.Mouse0);
        Aim(new Vector3(x, 31f, -4f), new Vector3(x, 30f, 6f));
        Press(KeyCode.Mouse0);
        // Sections within 3 m of x are sorted by z from the shore outward, so Last is the
        // outermost section.
        return KwPier.Loaded.Where(p => p.Spec != null && Mathf.Abs(p.transform.position.x - x) < 3f).OrderBy(p => p.transform.position.z).ToList();
    }

    [Fact]
    public void DockLadderHangsOnTheDocksSideAndFallsWithIt()
    {
        var dock = Dock(7020f);
        KwPier end = dock.Last();
        Hold("KW_tool_ladder");
        int wood = Count("Wood");
        // Aim at the dock's far end, from beside it.
        Vector3 tip = end.transform.position + end.transform.forward * end.Spec.Length;
        // Stands 3 m back from the tip and 0.2 m up, and aims 0.2 m short of the tip and 0.1 m
        // down, at the end of the deck.
        Aim(tip - end.transform.forward * 3f + Vector3.up * 0.2f, tip - end.transform.forward * 0.2f + Vector3.down * 0.1f);
        int ladders = KwPierLadder.Loaded.Count;
        Press(KeyCode.Mouse0);
        // Said is the failure message, so a refused placement shows the tool's reason.
        Assert.True(KwPierLadder.Loaded.Count == ladders + 1, Said);
        Assert.StartsWith("Wood dock ladder built", Said);
        KwPierLadder ladder = KwPierLadder.Loaded.Last();
        Assert.True(ladder.Spec.OnDock);
        // The ladder's cost is taken from the wood left over after the dock.
        Assert.True(Count("Wood") < wood);

        // A floor laid on the deck rests on the dock.
        var floor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), end.Middle + Vector3.up * 0.3f, end.transform.rotation);
        Assert.True(KwPierRest.On(floor.GetComponent<WearNTear>()));

        // With the dock gone, the ladder loses its support.
        ZNetScene.instance.Destroy(end.gameObject);
        EngineLoop.Step();
        var wear = ladder.GetComponent<WearNTear>();
        // Called directly so support is worked out now, with the dock already gone.
        wear.UpdateSupport();
        Assert.Equal(0f, wear.m_support);
        // The floor is removed here so it does not stay in the world for other tests.
        ZNetScene.instance.Destroy(floor);
        // Put the ship-building tool away, so its tool-switch tip is let go here.
        Hold("BS_tool_pier");
        // The frames give the tip time to go after the tool is put away.
        EngineLoop.Run(30);
    }

    [Fact]
    public void DockLanternStandsBesideADockDownToTheSeabedAndLightsAtNight()
    {
        var dock = Dock(7040f);
        KwPier pier = dock.Last();
        Piece lantern = Hold("BS_dock_lantern");
        // 0.1 m in from the side edge: for a 2 m wide dock that is 0.9 m out from the middle line.
        Vector3 side = pier.Middle + pier.transform.right * (pier.Spec.Width * 0.5f - 0.1f);
        Aim(side + new Vector3(3f, 0f, -2f), side);
        int lanterns = KwDockLanternPiece.Loaded.Count;
        // Checked before Afford, so the placement below also shows that a cost was asked for and
        // paid.
        Assert.True(lantern.m_resources.Length > 0, Said);
        Afford(lantern);
        Press(KeyCode.Mouse0);
        Assert.True(KwDockLanternPiece.Loaded.Count == lanterns + 1, Said);
        KwDockLanternPiece placed = KwDockLanternPiece.Loaded.Last();
        // The post reaches from the deck down to the seabed 3 m under the sea.
        Assert.InRange(placed.transform.position.y - placed.Spec.Length, 26.5f, 27.5f);

        var lamp = placed.GetComponentsInChildren<Light>(true).Single().gameObject;
        // Night is flipped directly, and 150 frames give the lamp time to follow before and after.
        EnvMan.instance.m_night = true;
        EngineLoop.Run(150);
        Assert.True(lamp.activeSelf);
        EnvMan.instance.m_night = false;
        EngineLoop.Run(150);
        Assert.False(lamp.activeSelf);
    }

    /// Spawns a piece near x = 7000.
    static GameObject Spawn(string prefab, Vector3 at)
    {
        var made = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        // One step so the new object's components have started before the test reads them.
        EngineLoop.Step();
        return made;
    }

    [Fact]
    public void DockBellRingsForEveryoneAndSwings()
    {
        Aim(new Vector3(7060f, 31f, -8f), new Vector3(7060f, 31f, -4f));
        var bell = Spawn("BS_dock_bell", new Vector3(7060f, 31f, -4f));
        Transform swinging = bell.transform.Find("dock/bell");
        Assert.Contains("Ring", bell.GetComponent<KwDockBell>().GetHoverText());
        // Counts the bell sound objects already in the world, so the check below measures only
        // this pull.
        int sounds = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v.name.StartsWith("sfx_fader_bell"));
        Assert.True(bell.GetComponent<KwDockBell>().Interact(Me, false, false));
        EngineLoop.Run(20);
        Assert.Equal(sounds + 1, Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v.name.StartsWith("sfx_fader_bell")));
        // Any turn over 1° from rest shows the bell is swinging.
        Assert.True(Quaternion.Angle(swinging.localRotation, Quaternion.identity) > 1f);
        // Within the cooldown a second pull does not ring again.
        bell.GetComponent<KwDockBell>().Interact(Me, false, false);
        EngineLoop.Step();
        Assert.Equal(sounds + 1, Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v.name.StartsWith("sfx_fader_bell")));
        ZNetScene.instance.Destroy(bell);
    }

    [Fact]
    public void MooringPostSnapsOntoADocksPiling()
    {
        KwPier pier = Dock(7080f).Last();
        Piece post = Hold("BS_dock_mooringpost");
        Afford(post);
        // 0.3 m in from the side and 0.37 m along the section from its origin, where the snap
        // looks for a piling.
        Vector3 aim = pier.Middle + pier.transform.right * (pier.Spec.Width * 0.5f - 0.3f) + pier.transform.forward * 0.37f;
        Aim(aim + new Vector3(3f, 0f, -2f), aim);
        // Snap is called directly to get the expected spot; the ghost and the placed post must
        // both match it, so hovering and building agree.
        var snapped = KwDockMooring.Snap(aim, "BS_dock_mooringpost");
        Assert.NotNull(snapped);
        Assert.True(Vector3.Distance(Me.m_placementGhost.transform.position, snapped.Value.position) < 0.01f);
        int posts = KwDockMooring.Loaded.Count;
        Press(KeyCode.Mouse0);
        Assert.Equal(posts + 1, KwDockMooring.Loaded.Count);
        var placed = KwDockMooring.Loaded.Last();
        Assert.True(Vector3.Distance(placed.transform.position, snapped.Value.position) < 0.01f);
        // Its outward side faces off the dock's side.
        Assert.True(Vector3.Dot(placed.Outward, pier.transform.right) > 0.99f);
        // Away from any dock nothing snaps.
        Assert.Null(KwDockMooring.Snap(new Vector3(7080f, 31f, -10f), "BS_dock_mooringpost"));
    }

    /// A crane as built at start-up, on the shore: its model's boom reaches 3 m out, its hook 2.8 m up.
    static GameObject Crane(Vector3 at)
    {
        var crane = Object.Instantiate(ZNetScene.instance.GetPrefab(KwCargo.CranePrefab), at, Quaternion.identity);
        // One step so the crane has started before it is used.
        EngineLoop.Step();
        return crane;
    }

    static void Hold(KeyCode key, int frames)
    {
        // Held for the given number of frames, then released with one more frame for the release
        // to be seen.
        Input.SetKey(key, true);
        EngineLoop.Run(frames);
        Input.SetKey(key, false);
        EngineLoop.Step();
    }

    static void Steer(string axis, float value, int frames)
    {
        // The axis is zeroed with no further step, so the next call's first frame already sees it
        // at rest.
        Input.SetAxis(axis, value);
        EngineLoop.Run(frames);
        Input.SetAxis(axis, 0f);
    }

    [Fact]
    public void CraneIsMannedTurnsBoomsAndHoistsACrate()
    {
        Vector3 at = new Vector3(7100f, 31f, -12f);
        // Leaves place mode so the mouse clicks below are not taken as building.
        Me.SetPlaceMode(null);
        var crane = Crane(at).GetComponent<KwCrane>();
        // The crate stands 3 m out in z, where the boom's hook hangs at rest, so the hook can be
        // lowered straight onto it.
        var crate = Object.Instantiate(ZNetScene.instance.GetPrefab(KwCargo.CratePrefab), at + new Vector3(0f, 0f, 3f), Quaternion.identity).GetComponent<KwCrate>();
        Me.transform.position = at + new Vector3(0f, 0f, -1.5f);
        EngineLoop.Step();
        Assert.Contains(KwCrane.Label, crane.GetHoverText());

        // E mans it.
        Assert.True(crane.Interact(Me, false, false));
        EngineLoop.Step();
        Assert.True(crane.Operating);
        Assert.Same(crane, Me.GetDoodadController());
        Assert.Equal(Me.GetZDOID(), crane.Operator);

        // Sideways turns the turntable, forward runs the boom out; both come back.
        Transform turn = crane.transform.Find("model/turn"), hook = crane.Rig.Hook;
        Vector3 rest = hook.position;
        // Fifty frames of full right turn the turntable 25–35°; fifty of full left bring it back.
        Steer("Horizontal", 1f, 50);
        Assert.InRange(Quaternion.Angle(Quaternion.identity, turn.localRotation), 25f, 35f);
        Steer("Horizontal", -1f, 50);
        Steer("Vertical", 1f, 25);
        // Twenty-five frames forward run the hook 0.4–0.8 m out along z.
        Assert.InRange(hook.position.z - rest.z, 0.4f, 0.8f);
        Steer("Vertical", -1f, 25);
        // After both reversals the hook must be back within 0.25 m of where it started.
        Assert.True(Vector3.Distance(hook.position, rest) < 0.25f, hook.position.ToString());

        // Nothing under the hook yet: the pick says so. Lowered onto the crate, it takes it.
        Press(KeyCode.Mouse0);
        Hold(KeyCode.LeftControl, 40);
        Press(KeyCode.Mouse0);
        EngineLoop.Step();
        // The link is held on both sides: the crane names the crate and the crate names the crane.
        Assert.Equal(crate.Id, crane.Crate);
        Assert.Equal(crane.Id, crate.Crane);

        // Hoisted, the crate rises with the hook; the release sets it free.
        float low = crate.transform.position.y;
        Hold(KeyCode.Space, 40);
        Assert.True(crate.transform.position.y > low + 0.5f, crate.transform.position.ToString());
        // The right button lets the crate go, after which the crane holds no crate.
        Press(KeyCode.Mouse1);
        EngineLoop.Step();
        Assert.True(crane.Crate.IsNone());

        // E again leaves the seat.
        crane.Interact(Me, false, false);
        EngineLoop.Step();
        Assert.False(crane.Operating);
        Assert.Null(Me.GetDoodadController());
    }

    [Fact]
    public void CargoCrateDroppedFromHighBreaksAndSpills()
    {
        Me.SetPlaceMode(null);
        Vector3 at = new Vector3(7110f, 31f, -12f);
        var crane = Crane(at).GetComponent<KwCrane>();
        var crate = Object.Instantiate(ZNetScene.instance.GetPrefab(KwCargo.CratePrefab), at + new Vector3(0f, 0f, 3f), Quaternion.identity).GetComponent<KwCrate>();
        Me.transform.position = at + new Vector3(0f, 0f, -1.5f);
        EngineLoop.Step();
        // Twenty stone go in, so the spill can be counted back after the fall.
        crate.Box.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 20);
        crane.Interact(Me, false, false);
        EngineLoop.Step();
        Hold(KeyCode.LeftControl, 40);
        Press(KeyCode.Mouse0);
        Hold(KeyCode.Space, 100);
        // Over 33.2, more than 2.2 m above the ground at 31, high enough for the drop to break it.
        Assert.True(crate.transform.position.y > at.y + 2.2f, crate.transform.position.ToString());
        Press(KeyCode.Mouse1);
        // One hundred frames for the crate to fall, break and drop its contents.
        EngineLoop.Run(100);
        // Unity's == null is true for a destroyed object, so this shows the crate was destroyed.
        Assert.True(crate == null);
        // All twenty stone must be on the ground within 8 m, stacks added up, so nothing was lost
        // in the break.
        Assert.Equal(20, ItemDrop.s_instances.Where(d => d.m_itemData.m_shared.m_name == "$item_stone"
            && Vector3.Distance(d.transform.position, at) < 8f).Sum(d => d.m_itemData.m_stack));
        // Leaves the crane so the player is free for the next test.
        crane.Interact(Me, false, false);
        EngineLoop.Step();
    }

    [Fact]
    public void HammockHangsBetweenAPostAndAHookInTwoClicks()
    {
        // A bare collider 0.4 × 3 × 4 centred at x 7123.2, y 32.5: its near face is at x 7123.0
        // and runs from y 31 to 34 and z −10 to −6.
        var wall = new GameObject("harbour_wall");
        wall.AddComponent<BoxCollider>().size = new Vector3(0.4f, 3f, 4f);
        wall.transform.position = new Vector3(7123.2f, 32.5f, -8f);
        Piece hammock = Hold("BS_hammock");
        Afford(hammock);
        Vector3 stand = new Vector3(7121.5f, 31f, -11f);

        // Two ends too close together are refused and the first end stays.
        Aim(stand, new Vector3(7122f, 31f, -8f));
        Press(KeyCode.Mouse0);
        Assert.NotNull(KwHammockTool.Pending);
        Aim(stand, new Vector3(7123f, 32.2f, -8f));
        Press(KeyCode.Mouse0);
        Assert.NotNull(KwHammockTool.Pending);
        Assert.StartsWith("Too close", Said);
        // Drops the pending first end so the next click starts a new hammock.
        KwHammockTool.Cancel(null);

        // A post on the ground, then a hook on the wall: the hammock is hung.
        Aim(stand, new Vector3(7120f, 31f, -8f));
        Press(KeyCode.Mouse0);
        Aim(stand, new Vector3(7123f, 32.2f, -8f));
        int hung = Piece.s_allPieces.Count(p => p.GetComponent<KwHammock>() != null);
        Press(KeyCode.Mouse0);
        Assert.True(KwHammockTool.Pending == null, Said);
        var made = Piece.s_allPieces.Last(p => p.GetComponent<KwHammock>() != null);
        Assert.Equal(hung + 1, Piece.s_allPieces.Count(p => p.GetComponent<KwHammock>() != null));
        // A hammock hung between two chosen ends does not get the standard spec.
        Assert.NotEqual(KwHammockSpec.Standard, made.GetComponent<KwHammock>().Spec);

        // Held by the wall it stays; with the wall gone it comes down.
        EngineLoop.Run(600);
        Assert.True(made != null);
        // The wall is a plain GameObject with no network view, so it is destroyed with
        // Object.Destroy and not through ZNetScene.
        Object.Destroy(wall);
        EngineLoop.Run(300);
        Assert.True(made == null);
    }

    /// The pieces in the world, leaving out ghosts.
    static int Built() => Piece.s_allPieces.Count(p => p.GetComponent<ZNetView>() is ZNetView v && v.IsValid());

    static void Until(System.Func<bool> done, int frames = 2000)
    {
        // Steps until done is true or the frames run out, then checks done once more and fails
        // with the last message.
        for (int i = 0; i < frames && !done(); i++) Step();
        Assert.True(done(), Said);
    }

    [Fact]
    public void AutoDecorateReadsLaysOutRerollsPlacesAndUndoes()
    {
        // The tool wears a dockside piece's icon on the hammer.
        Assert.True(Hold(KwDecorTool.Prefab).m_icon != null);
        Vector3 stand = new Vector3(7160f, 31f, -12f), site = new Vector3(7160f, 31f, -8f);
        Aim(stand, site);
        // The driver's aim matches the site in x to one decimal place.
        Assert.Equal(site.x, KwDecorDriver.Aim.Value.x, 1);

        // The first click reads the area and lays out scenes.
        Press(KeyCode.Mouse0);
        // Locked is set at once by the click, before the layout has finished.
        Assert.True(KwDecorSession.Locked);
        Until(() => KwDecorSession.Ready);
        var first = KwDecorSession.Shown().Select(p => p.Position).ToList();
        Assert.NotEmpty(first);

        // N lays out another.
        int version = KwDecorSession.Version;
        Press(KeyCode.N);
        Until(() => KwDecorSession.Ready && KwDecorSession.Version != version);
        var shown = KwDecorSession.Shown();

        // Without a workbench in range, or not paid for: nothing goes down.
        int pieces = Built();
        Press(KeyCode.Mouse0);
        Assert.Equal("Needs a $piece_piece_workbench in range", Said);
        var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), stand + new Vector3(-3f, 0f, -3f), Quaternion.identity);
        // The bench is one more built piece, so it is added to the count the batch is measured
        // against.
        pieces++;
        Press(KeyCode.Mouse0);
        Assert.StartsWith("Not enough for all", Said);
        // Not busy means the refused click started nothing.
        Assert.False(KwDecorPlacer.Busy);

        // Paid for, the second click places the batch and takes its cost.
        var cost = KwDecorCost.Sum(shown);
        foreach (var r in cost) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
        // Adds up how much of each cost item the player holds; the same sum after placing must be
        // smaller.
        int paid = cost.Sum(r => Me.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name));
        Press(KeyCode.Mouse0);
        Until(() => !KwDecorPlacer.Busy);
        // The number of pieces placed is read from the first word of the message.
        int placed = int.Parse(Said.Split(' ')[0]);
        Assert.True(placed > 0);
        // Every piece the message claims was placed is now in the world.
        Assert.Equal(pieces + placed, Built());
        Assert.True(cost.Sum(r => Me.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)) < paid);

        // Ctrl+Z takes the batch back.
        Input.SetKey(KeyCode.LeftControl, true);
        Press(KeyCode.Z);
        Input.SetKey(KeyCode.LeftControl, false);
        EngineLoop.Step();
        Assert.True(pieces == Built(), Said);
        ZNetScene.instance.Destroy(bench);
    }

    [Fact]
    public void HammerIconsAreRenderedForEveryPieceAndKeptInTheCache()
    {
        // Only prefabs whose model holds a mesh can be drawn, so only those are checked.
        var drawn = KwPrefabs.All.Where(p => p.transform.Find("model")?.GetComponentInChildren<MeshFilter>(true)?.sharedMesh != null).ToList();
        Assert.NotEmpty(drawn);
        foreach (GameObject prefab in drawn)
        {
            Sprite icon = prefab.GetComponent<Piece>().m_icon;
            Assert.True(icon != null, prefab.name);
            // At least one pixel not fully transparent, so the icon is not blank.
            Assert.Contains(icon.texture.GetPixels32(), c => c.a > 0);
            // A painted icon shipped with the plug-in is taken as it is; the rest are drawn and kept.
            if (KwPaintedIcons.For(prefab.name) != null) continue;
            Sprite kept = KwIconCache.Find(prefab.name, null);
            Assert.True(kept != null, prefab.name);
            // The cached icon must match the one in use pixel for pixel.
            Assert.Equal(icon.texture.GetPixels32(), kept.texture.GetPixels32());
        }

        // A spoilt cache file is not read: the icon is drawn again and kept afresh.
        GameObject one = drawn.First(p => KwPaintedIcons.For(p.name) == null);
        string dir = System.IO.Path.Combine(BepInEx.Paths.CachePath, "Broadside.Icons");
        // Single fails when there are no files or several for this prefab.
        string file = System.IO.Directory.GetFiles(dir, one.name + "@*.icon").Single();
        byte[] good = System.IO.File.ReadAllBytes(file);
        // Three bytes stand in for a broken file that must not be read.
        System.IO.File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Null(KwIconCache.Find(one.name, null));
        Assert.Equal(1, KwIcons.RenderAll(new[] { one }));
        // The file written afresh is the same as before, byte for byte, so drawing gives the same
        // result each time.
        Assert.Equal(good, System.IO.File.ReadAllBytes(file));
    }

    /// A PNG's signature and header chunk for a picture of the given size.
    static byte[] Png(int width, int height)
    {
        // 33 bytes hold the 8-byte signature and a full IHDR chunk: 4 for length, 4 for type, 13
        // of data and 4 for its CRC, left at zero.
        var bytes = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        // Width and height go big-endian at bytes 16 and 20, the first fields of the IHDR data.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(System.MemoryExtensions.AsSpan(bytes, 16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(System.MemoryExtensions.AsSpan(bytes, 20), height);
        // Bytes 24 and 25 are IHDR's bit-depth and colour-type fields; the file has no image data,
        // so the tests expect the size to be taken from this header.
        bytes[24] = 8;
        bytes[25] = 6;
        return bytes;
    }

    [Fact]
    public void SailPicturesAreReadFromTheSailsFolder()
    {
        string flag = System.IO.Path.Combine(KwSailEmblems.Folder, "harbour_flag.png");
        string junk = System.IO.Path.Combine(KwSailEmblems.Folder, "harbour_junk.png");
        // The finally deletes both files whether or not the asserts pass, so the sails folder is
        // left as it was found.
        try
        {
            System.IO.Directory.CreateDirectory(KwSailEmblems.Folder);
            System.IO.File.WriteAllBytes(flag, Png(1024, 256));
            System.IO.File.WriteAllBytes(junk, new byte[] { 1, 2, 3 });
            var choices = KwSailEmblems.Choices();
            // A picture's id is "img/" plus the file name, and its label is "Picture: " plus the
            // name without its extension.
            Assert.Contains(("img/harbour_flag.png", "Picture: harbour_flag"), choices);
            Assert.Contains(choices, c => c.id == "piece_banner01");

            // Read shrunk to 512 on its longer side, keeping its shape.
            KwEmblemArt art = KwSailEmblems.Art("img/harbour_flag.png");
            // 1024 × 256 is scaled so its longer side is 512, giving 512 × 128 and an aspect of
            // 1024 / 256 = 4.
            Assert.Equal((512, 128, 4f), (art.Width, art.Height, art.Aspect));
            // One entry per pixel: 512 × 128 = 65,536.
            Assert.Equal(512 * 128, art.Pixels.Length);
            // A file that is not a PNG, and a name reaching out of the folder, give nothing.
            Assert.Null(KwSailEmblems.Art("img/harbour_junk.png"));
            // A name that climbs out of the folder with ".." is refused even though the file
            // exists.
            Assert.Null(KwSailEmblems.Art("img/../harbour_flag.png"));

            // A changed file is read again.
            System.IO.File.WriteAllBytes(flag, Png(100, 200));
            // The write time is moved a minute on, so the change shows in the file's time as well
            // as in its bytes.
            System.IO.File.SetLastWriteTimeUtc(flag, System.DateTime.UtcNow.AddMinutes(1));
            // 100 × 200 is under 512 on both sides, so it is kept at its own size.
            Assert.Equal((100, 200), (KwSailEmblems.Art("img/harbour_flag.png").Width, KwSailEmblems.Art("img/harbour_flag.png").Height));
        }
        finally
        {
            System.IO.File.Delete(flag);
            System.IO.File.Delete(junk);
        }
    }

    [Fact]
    public void StorageCrateIsPlacedAtItsCostHoldsItsSizeAndOpensItsLid()
    {
        Piece piece = Hold("BS_crate_large");
        Aim(new Vector3(7180f, 31f, -11.5f), new Vector3(7180f, 31f, -8f));
        Afford(piece);
        Press(KeyCode.Mouse0);
        var crate = Piece.s_allPieces.Last(p => p.name.StartsWith("BS_crate_large") && p.GetComponent<ZNetView>().IsValid());
        // Within 0.6 m of the aimed point, allowing for where the ghost settled.
        Assert.True(Vector3.Distance(crate.transform.position, new Vector3(7180f, 31f, -8f)) < 0.6f);
        // Afford gave exactly the cost, so every resource is now at zero.
        Assert.All(piece.m_resources, r => Assert.Equal(0, Me.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)));
        Inventory box = crate.GetComponent<Container>().GetInventory();
        Assert.Equal((6, 3), (box.GetWidth(), box.GetHeight()));
        Assert.Equal("Large storage crate", crate.GetComponent<Container>().GetHoverName());

        Transform lid = crate.transform.Find("crate/lid");
        Quaternion shut = lid.localRotation;
        Assert.True(crate.GetComponent<Container>().Interact(Me, false, false));
        EngineLoop.Run(100);
        // A hundred frames after opening, the lid has turned more than 30° from shut.
        Assert.True(Quaternion.Angle(shut, lid.localRotation) > 30f);
    }

    [Fact]
    public void TrawlWinchCastsCatchesHaulsAndLandsFishOnDeck()
    {
        // Launched at x 7260, away from the shore pieces of the other tests.
        var ship = Launched.Ship(new Vector3(7260f, 30f, 30f));
        Piece winch = Hold("BS_trawl_winch");
        Afford(winch);
        // Reset to 0 at the end of the test.
        Me.m_placeRotation = 4;
        // Stands on the deck and aims 2 m along x at the same height, where the winch goes.
        Aim(new Vector3(7259f, 30.15f, 30.2f), new Vector3(7261f, 30.15f, 30.2f));
        Press(KeyCode.Mouse0);
        // Single fails unless exactly one winch was placed as part of this ship.
        var placed = ship.GetComponentsInChildren<KwTrawlWinch>().Single();
        EngineLoop.Run(30);
        Assert.Contains("Trawl net winch", placed.GetHoverText());

        // E casts it; it runs out while the ship makes way.
        Assert.True(placed.Interact(Me, false, false));
        Assert.Equal("You cast the trawl net", Said);
        // Moves the ship by hand at 3 m/s along its heading: at a frame time of 0.1 that is 0.3 m
        // per frame.
        void Sail(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                ship.transform.position += ship.transform.forward * 3f * EngineLoop.FrameTime;
                EngineLoop.Step();
            }
        }
        Sail(300);
        Assert.Equal(KwTrawlStep.Out, KwTrawlState.Step(placed.Zdo));
        Assert.True(placed.InWater > 0f);
        // Forty seconds of towing, in longer frames.
        float frame = EngineLoop.FrameTime;
        EngineLoop.FrameTime = 0.1f;
        try { Sail(400); }
        finally { EngineLoop.FrameTime = frame; }
        int caught = KwTrawlState.Count(placed.Zdo);
        Assert.True(caught > 0);
        // Every fish caught here is one of these three.
        Assert.All(KwTrawlState.Catch(placed.Zdo), f => Assert.Contains(f, new[] { "Fish3", "Fish8", "Fish12" }));

        // The net in the water drags the ship.
        var body = ship.GetComponent<Rigidbody>();
        // Sets the ship to 3 m/s ahead, runs one frame and returns the forward speed left: the
        // more drag, the lower it is.
        float Kept()
        {
            body.linearVelocity = ship.transform.forward * 3f;
            EngineLoop.Step();
            return Vector3.Dot(body.linearVelocity, ship.transform.forward);
        }
        float dragged = Kept();

        // Towed over a bed that rises, it snags, and those aboard are told.
        Me.transform.position = ship.transform.position + Vector3.up * 0.5f;
        float bed = ZoneSystem.instance.m_seabedHeight;
        // The seabed is raised to 29, a metre under the height the ship was launched at; the
        // finally restores it.
        ZoneSystem.instance.m_seabedHeight = 29f;
        try { Sail(100); }
        finally { ZoneSystem.instance.m_seabedHeight = bed; }
        Assert.Equal(KwTrawlFare.Snagged, KwTrawlState.Fare(placed.Zdo));
        Assert.Contains("Center: " + KwTrawlWords.SnaggedNow, MessageHud.Shown);

        // Filled to its twelve, the net reads full, those aboard are told, and it catches no more.
        while (KwTrawlState.Count(placed.Zdo) < 12) KwTrawlState.Add(placed.Zdo, "Fish3");
        Me.transform.position = ship.transform.position + Vector3.up * 0.5f;
        Sail(100);
        Assert.Equal(KwTrawlFare.Full, KwTrawlState.Fare(placed.Zdo));
        Assert.Contains("Center: " + KwTrawlWords.FullNow, MessageHud.Shown);
        EngineLoop.FrameTime = 0.1f;
        try { Sail(350); }
        finally { EngineLoop.FrameTime = frame; }
        // Assigns 12 to caught and checks it together; the landed fish are later counted against
        // it.
        Assert.Equal(caught = 12, KwTrawlState.Count(placed.Zdo));
        Me.transform.position = ship.transform.position + Vector3.up * 0.5f;

        // E again hauls it in; the catch lands on the deck and the net is stowed.
        Assert.True(placed.Interact(Me, false, false));
        Assert.Equal("You haul in the trawl net", Said);
        // Seven hundred frames for the haul to finish and the catch to land.
        EngineLoop.Run(700);
        Assert.Equal(KwTrawlStep.Stowed, KwTrawlState.Step(placed.Zdo));
        Assert.Equal(0, KwTrawlState.Count(placed.Zdo));
        // Only drops marked as landed from the trawl, within 4 m of the winch, are counted.
        var fish = ItemDrop.s_instances.Where(d => d.GetComponent<KwTrawlDeck>() != null && Vector3.Distance(d.transform.position, placed.transform.position) < 4f).ToList();
        Assert.Equal(caught, fish.Count);
        // With the net stowed the ship keeps more speed than it did towing it.
        Assert.True(Kept() > dragged);
        Me.m_placeRotation = 0;
    }

    [Fact]
    public void SteamBoxHearthBurnsALowFireAndSteams()
    {
        var box = Spawn("BS_dock_steambox", new Vector3(7190f, 31f, -8f));
        Transform fire = box.transform.Find("dock/fire"), steam = box.transform.Find("dock/steam");
        Light flame = fire.GetComponentInChildren<Light>(true);
        Assert.NotNull(flame);
        Assert.True(flame.gameObject.activeInHierarchy);
        // The light is checked for range, intensity and no shadows in one tuple.
        Assert.Equal((3f, 1.5f, LightShadows.None), (flame.range, flame.intensity, flame.shadows));
        Assert.Equal("steam", steam.GetChild(0).name);
        Assert.True(steam.GetChild(0).gameObject.activeInHierarchy);
        // The prefab itself stays unlit.
        Assert.Null(ZNetScene.instance.GetPrefab("BS_dock_steambox").transform.Find("dock/fire").GetComponentInChildren<Light>(true));
        ZNetScene.instance.Destroy(box);
    }

    [Fact]
    public void HarbourBeaconBurnsTheBraziersFireAtItsModelsFirePoint()
    {
        // The beacon as built at start-up, off the standing brazier, whose lit fire sat on its bed.
        var brazier = ZNetScene.instance.GetPrefab("piece_brazierfloor01").GetComponent<Fireplace>();
        // Where the brazier's lit fire sat: its local position raised 0.32 m above the bed.
        Vector3 fromBed = brazier.m_enabledObject.transform.localPosition + new Vector3(0f, 0.32f, 0f);
        var beacon = Spawn("BS_dock_beacon", new Vector3(7065f, 31f, -8f));
        var fire = beacon.GetComponent<Fireplace>();
        GameObject lit = fire.m_enabledObject;

        // The lit fire sits as far above its model's fire point, high on the post, as it sat above the brazier's bed.
        Assert.Same(beacon.transform.Find("dock/fire"), lit.transform.parent);
        // Within a millimetre of that spot, measured from the beacon's own fire point.
        Assert.True(Vector3.Distance(fromBed, lit.transform.localPosition) < 0.001f, lit.transform.localPosition.ToString());
        Assert.NotNull(lit.GetComponentInChildren<Light>(true));
        // Both offsets are compared to three decimal places.
        Assert.Equal(4.1f, fire.m_coverCheckOffset, 3);
        Assert.Equal(3.9f, fire.m_checkTerrainOffset, 3);
        // The ignite capsule starts 4.22 m above the brazier's.
        Assert.True(Vector3.Distance(brazier.m_igniteCapsuleStart + new Vector3(0f, 4.22f, 0f), fire.m_igniteCapsuleStart) < 0.001f);
        Assert.Equal("Harbour beacon", fire.m_name);

        // Unfed it stands dark; fed a coal by looking at it and pressing E, it burns there.
        Assert.False(lit.activeSelf);
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 1);
        // Aiming at the centre of the beacon's collider makes it the thing E acts on.
        Aim(new Vector3(7065f, 31f, -10.5f), beacon.GetComponentInChildren<Collider>().bounds.center);
        Press(KeyCode.E);
        Assert.True(lit.activeInHierarchy);
        ZNetScene.instance.Destroy(beacon);
    }

    [Fact]
    public void CraneLoadsACrateOntoACartThatCarriesItAndUnloadsItBeside()
    {
        Me.SetPlaceMode(null);
        Vector3 at = new Vector3(7130f, 31f, -20f);
        var crane = Crane(at).GetComponent<KwCrane>();
        var crate = Object.Instantiate(ZNetScene.instance.GetPrefab(KwCargo.CratePrefab), at + new Vector3(0f, 0f, 3f), Quaternion.identity).GetComponent<KwCrate>();
        // The cart stands 3 m to the side in x, turned 90° about y, a quarter turn of the crane
        // away from the crate.
        var cart = Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), at + new Vector3(3f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
        Me.transform.position = at + new Vector3(0f, 0f, -1.5f);
        EngineLoop.Step();
        var bed = cart.GetComponent<KwCartBed>();
        Assert.NotNull(bed);
        var store = cart.GetComponentInChildren<Container>();
        // The cart's store takes nothing in; used empty, it is the cart that is used.
        Assert.False(store.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 1));
        Assert.Contains("Carries crates", store.GetHoverText());
        // Used while empty, the store attaches the player to the cart; the second use lets go.
        Assert.True(store.Interact(Me, false, false));
        Assert.Same(Me, cart.GetComponent<Vagon>().m_attachedTo);
        store.Interact(Me, false, false);

        // Hooked, hoisted, swung a quarter round over the cart and let go: the crate rides the cart.
        crane.Interact(Me, false, false);
        EngineLoop.Step();
        Hold(KeyCode.LeftControl, 40);
        Press(KeyCode.Mouse0);
        Hold(KeyCode.Space, 30);
        // 150 frames of full right swing the boom the quarter turn over the cart.
        Steer("Horizontal", 1f, 150);
        Press(KeyCode.Mouse1);
        // Sixty frames for the crate to settle onto the bed.
        EngineLoop.Run(60);
        var rider = crate.GetComponent<KwCartRider>();
        Assert.True(rider != null && rider.On == bed, crate.transform.position.ToString());
        Assert.Contains(crate.GetComponent<KwCartRider>(), bed.Riders);
        crane.Interact(Me, false, false);
        EngineLoop.Step();

        // It goes where the cart goes.
        Vector3 offset = crate.transform.position - cart.transform.position;
        // The cart is moved 4 m back in z with one frame for the crate to follow.
        cart.transform.position += new Vector3(0f, 0f, -4f);
        EngineLoop.Step();
        Assert.True(Vector3.Distance(crate.transform.position - cart.transform.position, offset) < 0.01f);

        // Alt+E on it unloads it beside the cart.
        Me.transform.position = cart.transform.position + new Vector3(2.5f, 0f, 0f);
        // The third argument is true, so this is the Alt+E use and not a plain open.
        Assert.True(crate.Box.Interact(Me, false, true));
        EngineLoop.Run(150);
        Assert.Null(crate.GetComponent<KwCartRider>()?.On);
        Assert.Empty(bed.Riders);
        Assert.InRange(Vector3.Distance(crate.transform.position, cart.transform.position), 1f, 4f);
        // Set down within 0.1 m of the ground at 31.
        Assert.InRange(crate.transform.position.y, 30.9f, 31.1f);
    }

    [Fact]
    public void CrateLoweredOntoAShipRidesIt()
    {
        var ship = Launched.Ship(new Vector3(7300f, 30f, 6f));
        Me.SetPlaceMode(null);
        Vector3 at = new Vector3(7300f, 31f, -1f);
        var crane = Crane(at).GetComponent<KwCrane>();
        // The crate stands 3 m to −x, away from the ship at z 6.
        var crate = Object.Instantiate(ZNetScene.instance.GetPrefab(KwCargo.CratePrefab), at + new Vector3(-3f, 0f, 0f), Quaternion.identity).GetComponent<KwCrate>();
        Me.transform.position = at + new Vector3(0f, 0f, -1.5f);
        EngineLoop.Step();
        crane.Interact(Me, false, false);
        EngineLoop.Step();

        // Swung round to the crate, hooked and hoisted, swung back and run out over the deck.
        Steer("Horizontal", -1f, 150);
        Hold(KeyCode.LeftControl, 40);
        Press(KeyCode.Mouse0);
        Hold(KeyCode.Space, 40);
        // Swung back and run out towards the ship, which lies 7 m out in z from the crane.
        Steer("Horizontal", 1f, 150);
        Steer("Vertical", 1f, 100);
        Assert.Equal(crane.Id, crate.Crane);
        // Lowered for 30 frames before letting go above the deck.
        Hold(KeyCode.LeftControl, 30);
        Press(KeyCode.Mouse1);
        EngineLoop.Run(100);
        Assert.True(crate.Riding, crate.transform.position.ToString());
        // The crate's rider names the id of this ship's rider list.
        Assert.Equal(ship.GetComponent<KwShipRiders>().Id, crate.GetComponent<KwShipRider>().Ship);

        // It goes where the ship goes.
        Vector3 offset = crate.transform.position - ship.transform.position;
        ship.transform.position += new Vector3(0f, 0f, 5f);
        // Five frames to follow, within 5 cm.
        EngineLoop.Run(5);
        Assert.True(Vector3.Distance(crate.transform.position - ship.transform.position, offset) < 0.05f);
        crane.Interact(Me, false, false);
        EngineLoop.Step();
    }

    [Fact]
    public void HammockHungAboardSwingsAsTheShipRolls()
    {
        var ship = Launched.Ship(new Vector3(7340f, 30f, 6f));
        Piece hammock = Hold("BS_hammock");
        Afford(hammock);
        // Both ends lie on the deck at 30.15, about 3.1 m apart along z.
        Vector3 stand = new Vector3(7341.8f, 30.15f, 5.8f);
        Aim(stand, new Vector3(7340f, 30.15f, 4.3f));
        Press(KeyCode.Mouse0);
        Aim(stand, new Vector3(7340f, 30.15f, 7.4f));
        Press(KeyCode.Mouse0);
        var hung = ship.GetComponentsInChildren<KwHammock>().SingleOrDefault();
        Assert.True(hung != null, Said);
        EngineLoop.Run(60);
        // Hung aboard, the hammock rides the ship.
        Assert.NotNull(hung.Rider?.On);

        // As the ship heels, the sling hangs plumb against the roll.
        Transform sling = hung.GetComponentsInChildren<Transform>().First(t => t.name == KwHammockModel.SlingName);
        Quaternion rest = sling.localRotation;
        // World up as seen in the sling's own frame before the roll, to compare with after.
        Vector3 plumb = sling.InverseTransformDirection(Vector3.up);
        // Rolls the ship 15° about z.
        ship.transform.rotation = Quaternion.Euler(0f, 0f, 15f);
        // Step keeps the player aimed while the sling swings for 200 frames.
        for (int i = 0; i < 200; i++) Step();
        // The sling turns 10–20° against the ship, taking up the 15° roll.
        Assert.InRange(Quaternion.Angle(rest, sling.localRotation), 10f, 20f);
        // Up seen from the sling stays within 3° of where it was, so it still hangs plumb.
        Assert.True(Vector3.Angle(plumb, sling.InverseTransformDirection(Vector3.up)) < 3f);
        ship.transform.rotation = Quaternion.identity;
    }

    [Fact]
    public void LanternPoleSeatedOnAPilingLosesItsLowTimbers()
    {
        KwPier pier = Dock(7195f).Last();
        var prefab = ZNetScene.instance.GetPrefab("BS_dock_lanternpole");
        // A box 0.6 × 0.4 × 0.6 m, reaching from 0 to 0.4 m up, is put on the prefab as foot when
        // it has none, so there is always a low collider to watch.
        if (prefab.transform.Find("foot") == null)
        {
            var foot = new GameObject("foot").AddComponent<BoxCollider>();
            foot.transform.SetParent(prefab.transform, false);
            (foot.center, foot.size) = (new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 0.6f));
        }
        Piece pole = Hold("BS_dock_lanternpole");
        // The same spot the mooring post snaps to: 0.3 m in from the side, 0.37 m along the
        // section.
        Vector3 aim = pier.Middle + pier.transform.right * (pier.Spec.Width * 0.5f - 0.3f) + pier.transform.forward * 0.37f;
        Aim(aim + new Vector3(3f, 0f, -2f), aim);
        Afford(pole);
        var snapped = KwDockMooring.Snap(aim, "BS_dock_lanternpole");
        Assert.NotNull(snapped);
        Press(KeyCode.Mouse0);
        var seated = Piece.s_allPieces.Last(p => p.name.StartsWith("BS_dock_lanternpole") && p.GetComponent<ZNetView>().IsValid());
        Assert.True(Vector3.Distance(seated.transform.position, snapped.Value.position) < 0.01f);
        EngineLoop.Run(5);
        // Five frames after being seated on a piling, the foot collider is off.
        Assert.False(seated.transform.Find("foot").GetComponent<BoxCollider>().enabled);

        // On open ground it keeps them.
        var loose = Object.Instantiate(prefab, new Vector3(7190f, 31f, -6f), Quaternion.identity);
        EngineLoop.Run(60);
        // Spawned on open ground with no piling, the foot stays on after 60 frames.
        Assert.True(loose.transform.Find("foot").GetComponent<BoxCollider>().enabled);
        ZNetScene.instance.Destroy(loose);
    }

    [Fact]
    public void WeatherVaneTurnsWithTheWind()
    {
        Aim(new Vector3(7070f, 31f, -10f), new Vector3(7070f, 31f, -4f));
        var vane = Spawn("BS_dock_vane", new Vector3(7070f, 31f, -4f));
        Transform arm = vane.transform.Find("dock/vane");
        // The wind before the test, put back after it.
        var (dir, force) = (EnvMan.instance.m_windDir, EnvMan.instance.m_windIntensity);
        EnvMan.instance.SetWind(Vector3.right, 0.5f);
        EngineLoop.Run(500);
        Vector3 east = arm.forward;
        // The absolute value takes the arm pointing either with or against the wind along x.
        Assert.True(Mathf.Abs(east.x) > 0.95f, east.ToString());
        EnvMan.instance.SetWind(Vector3.forward, 0.5f);
        EngineLoop.Run(500);
        Assert.True(Mathf.Abs(arm.forward.z) > 0.95f, arm.forward.ToString());
        EnvMan.instance.SetWind(dir, force);
        ZNetScene.instance.Destroy(vane);
    }

    [Fact]
    public void DockToolRefusesAStartOnTheWaterAndADockNotPaidFor()
    {
        Hold("BS_tool_pier");
        var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // All wood is removed, so the dock below cannot be paid for.
        Me.GetInventory().RemoveItem(wood, Me.GetInventory().CountItems(wood));
        Vector3 stand = new Vector3(7175f, 31f, -4f);
        int docks = KwPier.Loaded.Count;

        // Aimed on the water at y 30, the first click is refused and nothing is pending.
        Aim(stand, new Vector3(7175f, 30f, 4f));
        Press(KeyCode.Mouse0);
        Assert.Null(KwPierTool.Pending);
        Assert.Equal("Start the dock on the shore or on a dock, then click the water where it ends", Said);

        Aim(stand, new Vector3(7175f, 31f, -0.5f));
        Press(KeyCode.Mouse0);
        Aim(stand, new Vector3(7175f, 30f, 6f));
        Press(KeyCode.Mouse0);
        // Start and end are both good, but the cost is refused; the start stays pending and no
        // dock is built.
        Assert.StartsWith("This dock needs", Said);
        Assert.NotNull(KwPierTool.Pending);
        Assert.Equal(docks, KwPier.Loaded.Count);
        // Escape clears the pending start before the next test.
        Press(KeyCode.Escape);
    }

    [Fact]
    public void DockToolBuildsFromShoreToWaterChargesAndRefunds()
    {
        Hold("BS_tool_pier");
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 300);
        Vector3 stand = new Vector3(7000f, 31f, -4f);

        // The wheel steps the material, Alt+wheel the width.
        float width = KwPierTool.Width;
        var kind = KwPierTool.Kind;
        Aim(stand, new Vector3(7000f, 31f, -0.5f));
        Wheel(1);
        Assert.NotEqual(kind, KwPierTool.Kind);
        Wheel(-1);
        Assert.Equal(kind, KwPierTool.Kind);
        Wheel(1, alt: true);
        // Alt+wheel up narrows the dock by half a metre.
        Assert.Equal(width - 0.5f, KwPierTool.Width);
        Wheel(-1, alt: true);

        // First click on the shore starts it; Esc cancels.
        Press(KeyCode.Mouse0);
        Assert.True(KwPierTool.Pending != null, Said);
        Assert.StartsWith("Dock started from the shore", Said);
        Press(KeyCode.Escape);
        Assert.Null(KwPierTool.Pending);
        Assert.Equal("Dock cancelled", Said);

        // Start again, then click the water: the dock is built and charged.
        Press(KeyCode.Mouse0);
        int before = Count("Wood"), docks = KwPier.Loaded.Count;
        Aim(stand, new Vector3(7000f, 30f, 6f));
        Press(KeyCode.Mouse0);
        Assert.True(KwPierTool.Pending == null, Said);
        // Sections within 5 m of x 7000, all from this dock.
        var built = KwPier.Loaded.Where(p => p.Spec != null && Mathf.Abs(p.transform.position.x - 7000f) < 5f).ToList();
        Assert.True(KwPier.Loaded.Count > docks, Said);
        // The cost adds every resource of every section, and it is checked against wood alone, so
        // this holds only while sections cost wood and nothing else.
        int cost = built.Sum(p => p.GetComponent<Piece>().m_resources.Sum(r => r.m_amount));
        Assert.True(cost > 0);
        Assert.Equal(before - cost, Count("Wood"));
        // Each section keeps its layout as a non-empty "bs_pier" string on its network object.
        Assert.NotEmpty(built[0].GetComponent<ZNetView>().GetZDO().GetString("bs_pier", ""));

        // Removing a section drops back all it cost.
        var first = built.OrderBy(p => p.transform.position.z).First();
        // The refund expected is the section's first resource amount.
        int refund = first.GetComponent<Piece>().m_resources[0].m_amount;
        Vector3 at = first.transform.position;
        Aim(new Vector3(7000f, 31f, -1f), first.Middle);
        // The middle button on the nearest section removes it.
        Press(KeyCode.Mouse2);
        Assert.True(first == null);
        // A single drop of wood of exactly the refunded amount lies within 2 m of where the
        // section stood.
        Assert.Contains(ItemDrop.s_instances, d => d.m_itemData.m_shared.m_name == "$item_wood" && d.m_itemData.m_stack == refund
            && Vector3.Distance(d.transform.position, at) < 2f);
    }
}
