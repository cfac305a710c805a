/*
 * Drives the ship-building kit through the inputs a player would use (a held piece, camera aim,
 * placement clicks and key presses) and then checks the parts built, the form, and what the centre
 * of the screen said. The helpers lay a small hull on a dry dock (Build, Span), aim the camera
 * (AimDeck, AimSide, Place) and read results back (Parts, Saved, Box, Openings). Most facts follow
 * the same order: Stand, then Build, then Hold a tool, then click through TryPlacePiece, press
 * Return to accept the open form, and finally read with Parts and Said. The tests sit in one xUnit
 * collection, so they run one at a time on the shared Startup.Player. Each one builds at its own
 * spot along z, 30 m or more from the next.
 */
using System.Collections.Generic;
using System.Linq;
using Broadside;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Broadside.Tests;

[Collection("game")]
public class DockEditTests
{
    /// <summary>
    /// Every helper and fact acts through this one static player. State set on it (place mode,
    /// position, m_noPlacementCost) carries from one fact to the next, which is why Stand moves it
    /// and Place puts the cost flag back.
    /// </summary>
    static Player Me => Startup.Player;

    /// <summary>
    /// Read fresh from the hammer item prefab on each use. Hold puts the player in place mode with
    /// it, and the rudder fact lists its m_pieces to find every rudder offered.
    /// </summary>
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // Takes the hammer and puts the named piece in hand, as the build menu does.
    static Piece Hold(string prefab)
    {
        Me.SetPlaceMode(Hammer);
        Piece piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        // The prefab name is the assert's message, so a piece the table refuses to select fails
        // under its own name.
        Assert.True(Me.SetSelectedPiece(piece), prefab);
        return piece;
    }

    /// <summary>
    /// Presses a key with modifiers held, over two steps.
    /// </summary>
    static void Key(KeyCode key, params KeyCode[] held)
    {
        // Modifiers go down before the key and come up after it, so the step that sees the key
        // also sees them held.
        foreach (KeyCode k in held) Input.SetKey(k, true);
        Input.SetKey(key, true);
        EngineLoop.Step();
        Input.SetKey(key, false);
        foreach (KeyCode k in held) Input.SetKey(k, false);
        // The second step sees everything released, so the next Key starts from no keys down.
        EngineLoop.Step();
    }

    // What the centre of the screen said last: the tool hint's own line, or the game's message.
    static string Said()
    {
        var hint = Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "KwToolHint");
        // A non-empty hint wins; otherwise the last entry in MessageHud.Shown is used, with its
        // "Center: " prefix removed. For example, a last entry of "Center: Built" gives "Built".
        // When nothing was shown, the result is the empty string.
        return hint != null && hint.text.Length > 0 ? hint.text : (MessageHud.Shown.LastOrDefault() ?? "").Replace("Center: ", "");
    }

    /// <summary>
    /// Pieces of one prefab within reach of a point, 20 m by default.
    /// </summary>
    static List<Piece> Parts(string prefab, Vector3 near, float reach = 20f)
    {
        var found = new List<Piece>();
        Piece.GetAllPiecesInRadius(near, reach, found);
        // Drops destroyed entries and the placement ghost, since the ghost is itself a Piece near
        // the aim. It also drops other prefabs, matched by Utils.GetPrefabName on the object.
        return found.Where(p => p != null && p.gameObject != Me.m_placementGhost && Utils.GetPrefabName(p.gameObject) == prefab).ToList();
    }

    // A small hull on a dry dock as the tools lay it: a keel, ribs on it and the planking, deck and rail between the end ribs
    // (the planking in two parts when split).
    internal sealed class Hull
    {
        /// <summary>
        /// When split, Planking holds only the RibA-to-middle part; the middle-to-RibB part is not
        /// kept. Rail is kept so a fact can check it is destroyed.
        /// </summary>
        public Piece Keel, RibA, RibB, Planking, Deck, Rail;
    }

    /// <summary>
    /// Steps once after each spawn before the Piece is read. The rib spots and span clicks are then
    /// taken from pieces that have had that step.
    /// </summary>
    static Piece Spawned(GameObject made) { EngineLoop.Step(); return made.GetComponent<Piece>(); }

    static Hull Build(Vector3 at, bool split = false, bool dock = true)
    {
        var hull = new Hull();
        // Two keel blocks of a dry dock on the ground; the keel lies on the first one's rest.
        Transform rest = null;
        // With dock false the loop runs zero times, rest stays null, and the keel goes at `at`
        // itself. The planking fact uses this to show the off-dock refusal.
        foreach (float z in dock ? new[] { 0f, 5f } : new float[0])
        {
            // The blocks stand at y 31 whatever at.y is, at at.z and at.z + 5.
            var block = Object.Instantiate(ZNetScene.instance.GetPrefab("KW_keelcradle"), new Vector3(at.x, 31f, at.z + z), Quaternion.identity);
            // ??= keeps only the first block's rest, the one at at.z. The true argument also
            // searches inactive children.
            rest ??= block.GetComponentsInChildren<Transform>(true).First(t => t.name == "Keel rest");
        }
        // The keel is laid on the rest when there is one; the ribs and every span are then
        // measured from the keel.
        at = rest != null ? rest.position : at;
        string keel = new KwKeelSpec(8f, 0f, KwKeelCurve.Quick, true, 1f, KwKeel.Standard).ToString();
        hull.Keel = Spawned(KwTools.Spawn(Me, "keel", at, Quaternion.identity, keel, KwBiomeTiers.Meadows));
        // Three spots along the keel. Ribs always go on the first and last; the middle one is used
        // only to split the planking.
        var spots = KwRibRow.Spots(hull.Keel, Quaternion.identity, 3);
        string rib = KwRibs.Save("round", new KwFrame(3f, 1.6f, 0, 0.15f));
        hull.RibA = Spawned(KwTools.Spawn(Me, "rib", spots[0].position, spots[0].rotation, rib, KwBiomeTiers.Meadows));
        hull.RibB = Spawned(KwTools.Spawn(Me, "rib", spots[2].position, spots[2].rotation, rib, KwBiomeTiers.Meadows));
        if (split)
        {
            Piece middle = Spawned(KwTools.Spawn(Me, "rib", spots[1].position, spots[1].rotation, rib, KwBiomeTiers.Meadows));
            // Split planking runs RibA to middle and middle to RibB, as two parts of one line;
            // only the first is kept in the hull.
            hull.Planking = Span(hull.RibA, middle, "planking");
            Span(middle, hull.RibB, "planking");
        }
        else hull.Planking = Span(hull.RibA, hull.RibB, "planking");
        // Deck and rail always span the end ribs whole, split or not.
        hull.Deck = Span(hull.RibA, hull.RibB, "deck");
        hull.Rail = Span(hull.RibA, hull.RibB, "rail");
        return hull;
    }

    /// <summary>
    /// Lays one span of the given tool between two ribs by clicking a point one unit above each
    /// rib's origin.
    /// </summary>
    static Piece Span(Piece ribA, Piece ribB, string tool)
    {
        var a = new KwClick(ribA, ribA.transform.position + Vector3.up);
        var b = new KwClick(ribB, ribB.transform.position + Vector3.up);
        // Plans returns what it would say, and the plans through the out list.
        string said = KwSpans.Plans(a, b, false, tool, out List<KwPlan> plans, false);
        // Exactly one plan is required; on failure the message shows the tool and what Plans said.
        Assert.True(plans.Count == 1, tool + ": " + said);
        // Spawns at the plan's position, turned to face its direction, with the span's string form
        // as its data.
        return Spawned(KwTools.Spawn(Me, tool, plans[0].Position, Quaternion.LookRotation(plans[0].Direction), plans[0].Span.ToString()));
    }

    // The camera between the deck and the rail's top, looking down at the deck beside the keel.
    static void AimDeck(Hull hull, float along)
    {
        // A point `along` metres down the deck's forward axis and 0.6 m to the right of its
        // origin. For example, along 2 gives a point 2 m forward and 0.6 m right.
        Vector3 on = hull.Deck.transform.position + hull.Deck.transform.forward * along + Vector3.right * 0.6f;
        // The height is the top of the first collider found under the deck, so the point sits on
        // its surface.
        on.y = hull.Deck.GetComponentInChildren<Collider>().bounds.max.y;
        // The eye is 0.4 m above the point and 0.5 m back along the deck, so the look is steeply
        // down at it.
        Vector3 eye = on + Vector3.up * 0.4f - hull.Deck.transform.forward * 0.5f;
        GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(on - eye));
    }

    static void ClickDeck(Hull hull, float along)
    {
        AimDeck(hull, along);
        Me.TryPlacePiece(Me.GetSelectedPiece());
    }

    // The player walks up beside the spot, away from any window left open.
    static void Stand(Vector3 at)
    {
        // Closes any form or shelf left open by an earlier fact, so it can't take this one's
        // clicks or Return. The player then stands 4 m along +x.
        KwForm.Close();
        KwBpShelf.Shelf.Close();
        Me.transform.position = at + Vector3.right * 4f;
    }

    [Fact]
    public void CabinToolBuildsTheCabinFromTheFormAndCutsTheRail()
    {
        var at = new Vector3(2000f, 32f, -30f);
        Stand(at);
        Hull hull = Build(at);
        // The rail's span string is taken now, because once the cabin tool destroys hull.Rail
        // there is nothing left to read it from.
        string rail = Saved(hull.Rail);
        Hold("KW_tool_cabin");
        // Aimed from 3 m out and half a metre below the keel origin, looking along -x. This first
        // click only brings up the prompt.
        GameCamera.instance.transform.SetPositionAndRotation(hull.Keel.transform.position + new Vector3(3f, -0.5f, 1f), Quaternion.LookRotation(Vector3.left));
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Assert.Equal("Click a deck section, or a cabin's roof to build on it", Said());
        // The first deck click picks the section 2 m along; the second, 6 m along, picks the last
        // section and opens the form.
        ClickDeck(hull, 2f);
        Assert.Equal("Cabin from this deck section: now click its last section along the deck, or this one again", Said());
        ClickDeck(hull, 6f);
        Assert.True(KwForm.IsOpen);
        Key(KeyCode.Return);
        Assert.False(KwForm.IsOpen);
        Assert.Single(Parts("KW_gen_cabin", at));
        // Unity's == on a destroyed object is true against null, so this checks that the original
        // rail piece was destroyed.
        Assert.True(hull.Rail == null);
        // No rail near the spot still carries the old span string: the rail was cut and re-saved,
        // not left as it was.
        Assert.DoesNotContain(rail, Parts("KW_gen_rail", at).Select(Saved));
        Assert.Equal("Meadows cabin built\nThe railing taken from its sides at the hull (1 part changed)", Said());
    }

    // Clicks the top of a cabin twice with the cabin tool and keeps the form: a cabin on its roof.
    static Piece CabinOn(Piece cabin)
    {
        // Aims 0.3 m off the centre across the top of the cabin's boxed colliders.
        Bounds box = Box(cabin);
        Vector3 top = new Vector3(box.center.x + 0.3f, box.max.y, box.center.z);
        Hold("KW_tool_cabin");
        // Two clicks at the same roof point: the second one is the prompt's "this one again",
        // which opens the form.
        for (int i = 0; i < 2; i++)
        {
            // The look direction (0, -1, 0.5) is exactly top minus eye, so the ray lands on the
            // top point.
            GameCamera.instance.transform.SetPositionAndRotation(top + new Vector3(0f, 1f, -0.5f), Quaternion.LookRotation(new Vector3(0f, -1f, 0.5f)));
            Me.TryPlacePiece(Me.GetSelectedPiece());
        }
        Assert.True(KwForm.IsOpen, Said());
        Key(KeyCode.Return);
        // Single requires exactly one cabin near the lower one other than itself.
        return Parts("KW_gen_cabin", cabin.transform.position).Single(p => p != cabin);
    }

    static Bounds Box(Piece piece)
    {
        // The world bounds of every enabled collider, merged into one box. A piece with no enabled
        // collider throws at all[0].
        var all = piece.GetComponentsInChildren<Collider>().Where(c => c.enabled).Select(c => c.bounds).ToArray();
        Bounds box = all[0];
        foreach (Bounds b in all) box.Encapsulate(b);
        return box;
    }

    /// <summary>
    /// The deck-to-deck cabin of the first fact, between 2 m and 6 m along. Single requires it to
    /// be the only cabin near the deck.
    /// </summary>
    static Piece Cabin(Hull hull)
    {
        Hold("KW_tool_cabin");
        ClickDeck(hull, 2f);
        ClickDeck(hull, 6f);
        Assert.True(KwForm.IsOpen, Said());
        Key(KeyCode.Return);
        return Parts("KW_gen_cabin", hull.Deck.transform.position).Single();
    }

    [Fact]
    public void RemovingACabinTakesItsRidersAsOneUndoStep()
    {
        var at = new Vector3(2000f, 32f, -60f);
        Stand(at);
        Hull hull = Build(at);
        Piece lower = Cabin(hull);
        Piece upper = CabinOn(lower);
        Bounds box = Box(lower);
        Hold("KW_tool_cabin");
        // A point at mid height on the lower cabin's +x face; the camera is 2 m out from it
        // looking back along -x.
        Vector3 side = new Vector3(box.max.x, box.center.y, box.center.z);
        GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
        // The player stands 2.5 m out and 1 m down, close enough for RemovePiece to act.
        Me.transform.position = side + Vector3.right * 2.5f + Vector3.down;
        Assert.True(Me.RemovePiece());
        // One step before checking, by which time the cabin on the roof is gone with the lower
        // one.
        EngineLoop.Step();
        Assert.True(lower == null && upper == null);
        Key(KeyCode.Z, KeyCode.LeftControl);
        // A single Ctrl+Z brings both cabins back, so the removal was one undo step.
        Assert.Equal(2, Parts("KW_gen_cabin", at).Count);
        Assert.StartsWith("Undid: ", Said());
    }

    // The camera level with a point on the cabin's starboard side, looking at it from 2 m out.
    static void AimSide(Piece cabin, float up, float along = 0f)
    {
        Bounds box = Box(cabin);
        // `up` is measured from the bottom of the box and `along` from its centre along z, on the
        // +x face.
        Vector3 on = new Vector3(box.max.x, box.min.y + up, box.center.z + along);
        GameCamera.instance.transform.SetPositionAndRotation(on + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
    }

    [Fact]
    public void WindowToolCutsAWindowInACabinSideFromItsForm()
    {
        var at = new Vector3(2000f, 32f, -120f);
        Stand(at);
        Piece cabin = Cabin(Build(at));
        string before = Saved(cabin);
        Hold("KW_tool_window");
        AimSide(cabin, 2.2f);
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Assert.True(KwForm.IsOpen, Said());
        Key(KeyCode.Return);
        Assert.False(KwForm.IsOpen);
        // The clicked cabin piece was destroyed. The cabin found next is a new piece, whose saved
        // span differs from the one read before.
        Assert.True(cabin == null);
        Assert.NotEqual(before, Saved(Parts("KW_gen_cabin", at).Single()));
        Assert.Equal("Window cut", Said());
    }

    // Puts the piece in hand, lets the ghost follow the camera's aim for a frame, and places it as the attack button would.
    static bool Place(string prefab, Vector3 eye, Vector3 on)
    {
        Hold(prefab);
        // The player stands 2.5 m along +x and 1 m below the aimed point.
        Me.transform.position = on + new Vector3(2.5f, -1f, 0f);
        GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(on - eye));
        EngineLoop.Step();
        // Set again after the step, so the placing click aims from the same eye whatever that step
        // did to the camera.
        GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(on - eye));
        // Placing free of cost; finally clears the flag even if TryPlacePiece throws, since the
        // player is shared.
        Me.m_noPlacementCost = true;
        try { return Me.TryPlacePiece(Me.GetSelectedPiece()); }
        finally { Me.m_noPlacementCost = false; }
    }

    /// <summary>
    /// The same point AimDeck looks at, without moving the camera.
    /// </summary>
    static Vector3 DeckTop(Hull hull, float along)
    {
        Vector3 on = hull.Deck.transform.position + hull.Deck.transform.forward * along + Vector3.right * 0.6f;
        on.y = hull.Deck.GetComponentInChildren<Collider>().bounds.max.y;
        return on;
    }

    [Fact]
    public void HatchGoesOnlyOnADeckAndOpensAndShutsWithUse()
    {
        var at = new Vector3(2000f, 32f, -150f);
        Stand(at);
        Hull hull = Build(at);
        Vector3 on = DeckTop(hull, 4f);
        // Aimed 2 m over the deck at a point 2 m back from the keel origin, off the deck, so
        // placing is refused.
        Assert.False(Place("KW_hatch_small", on + new Vector3(0f, 2f, -0.5f), hull.Keel.transform.position + new Vector3(0f, 0f, -2f)));
        // From 0.4 m over the deck point itself, the hatch goes down.
        Assert.True(Place("KW_hatch_small", on + new Vector3(0f, 0.4f, -0.5f), on));
        EngineLoop.Step();
        // Nearest looks within 1 m of the aimed point; null would mean nothing was placed there.
        KwHatchCover hatch = KwHatchCover.Nearest(on, 1f);
        Assert.NotNull(hatch);
        Assert.EndsWith("Open", hatch.GetHoverText());
        Assert.True(hatch.Interact(Me, false, false));
        // Opening is checked only after 30 steps; shutting, below, after a single step.
        EngineLoop.Run(30);
        Assert.True(hatch.IsOpen);
        Assert.EndsWith("Shut", hatch.GetHoverText());
        hatch.Interact(Me, false, false);
        EngineLoop.Step();
        Assert.False(hatch.IsOpen);
    }

    [Fact]
    public void AnchorAndHelmStandOnlyOnADeckTheHelmAlsoOnACabinRoof()
    {
        var at = new Vector3(2000f, 32f, -180f);
        Stand(at);
        Hull hull = Build(at);
        Vector3 on = DeckTop(hull, 7f);
        Vector3 keel = hull.Keel.transform.position + new Vector3(0f, 0f, -2f);
        // A point behind the keel origin, off any deck: both pieces are refused there.
        Assert.False(Place("KW_anchor", keel + new Vector3(0f, 2f, -0.5f), keel));
        Assert.False(Place("KW_helm", keel + new Vector3(0f, 2f, -0.5f), keel));
        Assert.True(Place("KW_anchor", on + new Vector3(0f, 0.4f, -0.5f), on));
        Assert.Single(Parts("KW_anchor", on, 2f));

        // A second hull 15 m farther along z, with a cabin on it. On its roof the anchor is
        // refused and the helm is accepted.
        Piece cabin = Cabin(Build(at + new Vector3(0f, 0f, 15f)));
        Bounds box = Box(cabin);
        Vector3 roof = new Vector3(box.center.x + 0.3f, box.max.y, box.center.z);
        Assert.False(Place("KW_anchor", roof + new Vector3(0f, 1f, -0.5f), roof));
        Assert.True(Place("KW_helm", roof + new Vector3(0f, 1f, -0.5f), roof));
        // A 2 m reach around the roof point finds just the one helm placed.
        Assert.Single(Parts("KW_helm", roof, 2f));
    }

    [Fact]
    public void NameBoardTakesTheNameTypedAfterUse()
    {
        var at = new Vector3(2000f, 32f, -210f);
        Stand(at);
        Hull hull = Build(at);
        Vector3 on = DeckTop(hull, 4f);
        Assert.True(Place("KW_nameboard", on + new Vector3(0f, 0.4f, -0.5f), on));
        var board = Parts("KW_nameboard", on, 2f).Single().GetComponent<KwNameBoardPiece>();
        EngineLoop.Step();
        // Before any name is typed, the hover text ends with the use key's markup and "Name the
        // ship".
        Assert.EndsWith("</b></color>] Name the ship", board.GetHoverText());
        Assert.True(board.Interact(Me, false, false));
        // Use queues the board itself as the sign TextInput will write to.
        Assert.Same(board, TextInput.instance.m_queuedSign);
        // "  Sea\nWren  " comes back as "Sea Wren": trimmed at both ends, with the line break
        // turned into a space.
        TextInput.instance.m_queuedSign.SetText("  Sea\nWren  ");
        Assert.Equal("Sea Wren", board.GetText());
        // The name is wrapped in noparse in the hover text, and it also appears on one of the
        // board's own text children.
        Assert.StartsWith("Name board: <noparse>Sea Wren</noparse>", board.GetHoverText());
        Assert.Contains(board.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text == "Sea Wren");
    }

    [Fact]
    public void CtrlZTakesTheCabinBackWithItsRailAndCtrlYBuildsItAgain()
    {
        var at = new Vector3(2000f, 32f, -240f);
        Stand(at);
        Hull hull = Build(at);
        Cabin(hull);
        // Building the cabin took the hull's only rail part.
        Assert.Empty(Parts("KW_gen_rail", at));
        // Ctrl+Shift+Z is not an undo: the cabin is still there.
        Key(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.Single(Parts("KW_gen_cabin", at));
        // From 80 m away the undo is refused with a message, and nothing changes.
        Me.transform.position = at + Vector3.right * 80f;
        Key(KeyCode.Z, KeyCode.LeftControl);
        Assert.Equal("Too far from those parts to undo", Said());
        Stand(at);
        // Back beside the parts, the undo removes the cabin and brings the rail back, and Ctrl+Y
        // reverses that.
        Key(KeyCode.Z, KeyCode.LeftControl);
        Assert.StartsWith("Undid: ", Said());
        Assert.Empty(Parts("KW_gen_cabin", at));
        Assert.Single(Parts("KW_gen_rail", at));
        Key(KeyCode.Y, KeyCode.LeftControl);
        Assert.StartsWith("Redid: ", Said());
        Assert.Single(Parts("KW_gen_cabin", at));
        Assert.Empty(Parts("KW_gen_rail", at));
        Key(KeyCode.Y, KeyCode.LeftControl);
        // After the one redo, the redo list is empty.
        Assert.Equal("Nothing to redo", Said());
    }

    [Fact]
    public void BuildMenuListsTheKitUnderItsOwnTabAfterTransport()
    {
        Me.SetPlaceMode(Hammer);
        // The hammer's pieces and a boat, which the build menu files under Transport.
        var boat = new GameObject("raft").AddComponent<Piece>();
        boat.m_usage = Piece.UsageTagFlags.Transport;
        var table = new GameObject("table").AddComponent<PieceTable>();
        table.m_availablePieces.AddRange(Hammer.m_availablePieces.Append(boat));
        var list = new ByUsagePieceList();
        list.UpdateAvailableTags(table);
        int tab = list.m_availableTags.IndexOf(KwBuildMenu.TagId);
        // The kit's tab comes right after Transport: for example, Transport at index 3 puts the
        // kit at 4.
        Assert.Equal(list.m_availableTags.IndexOf(KwBuildMenu.Transport) + 1, tab);
        Assert.Equal(KwBuildMenu.Label, list.GetTagDisplayName(tab));
        // A second update keeps the kit's tag listed once, not twice.
        list.UpdateAvailableTags(table);
        Assert.Single(list.m_availableTags, KwBuildMenu.TagId);
        var kit = new List<Piece>();
        list.GetAvailablePiecesWithTag(KwBuildMenu.TagId, table, kit);
        Assert.Contains(kit, p => p.name == "KW_tool_cabin");
        Assert.Contains(kit, p => p.name == "KW_hatch_small");
        // The kit holds the cabin tool and the hatch but not the boat, and Transport holds only
        // the boat.
        Assert.DoesNotContain(boat, kit);
        var transport = new List<Piece>();
        list.GetAvailablePiecesWithTag(KwBuildMenu.Transport, table, transport);
        Assert.Equal(new[] { boat }, transport);
        var menu = new GameObject("menu").AddComponent<BuildUi>();
        var button = new GameObject("tab").AddComponent<BuildUiTagButton>();
        button.m_tagId = KwBuildMenu.TagId;
        menu.m_tagButtons.Add(button);
        // The kit's tab button is hidden while tag 0 is current and shown while Transport is.
        menu.SetCurrentTag(0);
        Assert.False(button.gameObject.activeSelf);
        menu.SetCurrentTag(KwBuildMenu.Transport);
        Assert.True(button.gameObject.activeSelf);
        // With every piece KwBuildMenu.Owns taken out of the table, the kit's tab is no longer
        // listed.
        table.m_availablePieces.RemoveAll(KwBuildMenu.Owns);
        list.UpdateAvailableTags(table);
        Assert.DoesNotContain(KwBuildMenu.TagId, list.m_availableTags);
    }

    [Fact]
    public void BuildViewReachesFartherAndPansWhileAKitPieceIsHeld()
    {
        Stand(new Vector3(2000f, 32f, -270f));
        Hold("wood_floor");
        EngineLoop.Step();
        // The camera's reach with a plain hammer piece in hand; holding a kit piece makes it three
        // times this.
        float game = GameCamera.instance.m_maxDistance;
        Hold("KW_tool_cabin");
        EngineLoop.Step();
        Assert.Equal(game * 3f, GameCamera.instance.m_maxDistance);
        Vector3 still = GameCamera.instance.transform.position;
        Input.SetKey(KeyCode.Mouse2, true);
        // At the eyes (distance 0) a delta of 400 pans 400 * 0.0025 * 2 = 2 units.
        Input.SetAxis("Mouse X", 400f);
        EngineLoop.Step();
        Input.SetKey(KeyCode.Mouse2, false);
        Input.SetAxis("Mouse X", 0f);
        // Expected to move about 2 units (see the figure above); anything over 1 passes.
        Assert.True(Vector3.Distance(still, GameCamera.instance.transform.position) > 1f);
        Hold("wood_floor");
        EngineLoop.Step();
        Assert.Equal(game, GameCamera.instance.m_maxDistance);
        // Going back to a plain piece restores the reach and puts the camera back exactly where it
        // stood before the pan.
        Assert.Equal(still, GameCamera.instance.transform.position);
    }

    [Fact]
    public void ToolPanelGrowsDownForAToolsTextAndIsPutBackForOthers()
    {
        // The rect below is first set to known values, so the check after the hatch can show they
        // were put back.
        TMPro.TMP_Text text = Hud.instance.m_pieceDescription;
        RectTransform r = text.rectTransform;
        (r.pivot, r.anchoredPosition, r.sizeDelta) = (new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(300f, 40f));
        Hud.instance.SetupPieceInfo(ZNetScene.instance.GetPrefab("wood_floor").GetComponent<Piece>());
        Hud.instance.SetupPieceInfo(ZNetScene.instance.GetPrefab("KW_tool_cabin").GetComponent<Piece>());
        // A tool's text moves the pivot to the top, sits 30 units up, grows from 40 to 132 tall,
        // and caps the font at 15.
        Assert.Equal((new Vector2(0.5f, 1f), new Vector2(0f, 30f), new Vector2(300f, 132f), 15f), (r.pivot, r.anchoredPosition, r.sizeDelta, text.fontSizeMax));
        // The hatch is a kit piece but not a tool, so its text gets the rect exactly as it was
        // set.
        Hud.instance.SetupPieceInfo(ZNetScene.instance.GetPrefab("KW_hatch_small").GetComponent<Piece>());
        Assert.Equal((new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(300f, 40f)), (r.pivot, r.anchoredPosition, r.sizeDelta));
    }

    [Fact]
    public void ToolHintTakesTheCentreMessageWhileAToolIsHeldAndFades()
    {
        // The HUD's centre line, on its canvas, for the hint to copy; taken away again after.
        var canvas = new GameObject("hud canvas", typeof(RectTransform)).AddComponent<Canvas>();
        var centre = new GameObject("centre", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        centre.transform.SetParent(canvas.transform, false);
        // The hint copies this centre text; the finally block unhooks it.
        MessageHud.instance.m_messageCenterText = centre;
        try
        {
            Stand(new Vector3(2000f, 32f, -300f));
            Hold("KW_tool_cabin");
            MessageHud.Shown.Clear();
            // With a tool held, the centre message goes to the hint, not into MessageHud.Shown.
            Me.Message(MessageHud.MessageType.Center, "Click a deck section");
            var hint = Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "KwToolHint");
            Assert.Equal("Click a deck section", hint.text);
            Assert.Empty(MessageHud.Shown);
            // After 150 steps the hint is still fully shown; after 70 more its text is empty.
            EngineLoop.Run(150);
            Assert.True(hint.alpha == 1f);
            EngineLoop.Run(70);
            Assert.Equal("", hint.text);
            Hold("wood_floor");
            Me.Message(MessageHud.MessageType.Center, "Built");
            // Once a plain piece is held, messages go through the game's centre line again.
            Assert.Equal("Center: Built", MessageHud.Shown.Single());
        }
        finally
        {
            MessageHud.instance.m_messageCenterText = null;
            // Removes every hint object, because Said prefers a non-empty hint and would otherwise
            // read this one in later facts.
            foreach (var t in Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).Where(t => t.name == "KwToolHint"))
                Object.DestroyImmediate(t.gameObject);
            Object.DestroyImmediate(canvas.gameObject);
        }
    }

    [Fact]
    public void WheelStepsTheWindowTypeInsteadOfTurningTheTool()
    {
        var at = new Vector3(2000f, 32f, -330f);
        Stand(at);
        Piece cabin = Cabin(Build(at));
        Hold("KW_tool_window");
        AimSide(cabin, 2.2f);
        // One step aimed at the cabin side before the window type is read.
        EngineLoop.Step();
        string type = KwOpeningCurrent.Window.Label;
        int rest = Me.m_placeRotation;
        // A turn of the wheel as the placement rotation sees it. After a step aimed at the cabin
        // side, the rotation is back and the window type has changed instead.
        Me.m_placeRotation += 1;
        AimSide(cabin, 2.2f);
        EngineLoop.Step();
        Assert.Equal(rest, Me.m_placeRotation);
        Assert.NotEqual(type, KwOpeningCurrent.Window.Label);
    }

    [Fact]
    public void EveryOfferedRudderSnapsToTheKeelsFreeRudderSocket()
    {
        var at = new Vector3(2000f, 32f, -360f);
        Stand(at);
        Hull hull = Build(at);
        // Cast<Transform> goes over the keel's direct children only, so the socket must sit
        // directly under the keel.
        Transform socket = hull.Keel.transform.Cast<Transform>().Single(t => t.name == "Rudder");
        // The eye is above and beside the socket; the aim is straight below it, at y 31.
        Vector3 eye = socket.position + new Vector3(2f, 1.5f, 0.5f), under = new Vector3(socket.position.x, 31f, socket.position.z);
        string[] offered = Hammer.m_pieces.Select(p => p.name).Where(KwRudder.Is).ToArray();
        Assert.NotEmpty(offered);
        foreach (string tier in offered)
        {
            // Every tier is placed from the same aim and must land within 0.01 m of the socket.
            Assert.True(Place(tier, eye, under), tier);
            EngineLoop.Step();
            Piece rudder = Parts(tier, socket.position, 1f).Single();
            Assert.True(Vector3.Distance(socket.position, rudder.transform.position) < 0.01f, tier);
            Assert.StartsWith(KwRudderTiers.Of(rudder.gameObject).Name, rudder.GetComponent<KwRudderBlade>().GetHoverText());
            // While the socket holds a rudder, another one is refused, whatever the tier.
            Assert.False(Place(offered[0], eye, under));
            // The rudder is destroyed and one step taken, so the socket is free for the next tier.
            ZNetScene.instance.Destroy(rudder.gameObject);
            EngineLoop.Step();
        }
        // Six metres along z, away from the socket, a rudder is refused even with the socket free.
        Assert.False(Place(offered[0], eye + Vector3.forward * 6f, under + Vector3.forward * 6f));
    }

    // Types into the open form's n-th number box, as the keyboard does.
    static void Type(int box, string text) =>
        Object.FindObjectsByType<TMPro.TMP_InputField>(FindObjectsSortMode.None).Where(f => f.name == "Number" && f.gameObject.activeInHierarchy).ElementAt(box).text = text;

    /// <summary>
    /// The span string a generated part saves under "kw_span", or empty if it saved none. Facts
    /// compare it before and after, because edits replace pieces.
    /// </summary>
    static string Saved(Piece piece) => piece.m_nview.GetZDO().GetString("kw_span", "");

    [Fact]
    public void PlankingToolOnBuiltPlankingPaintsItAndShiftPaintsTheWholeLine()
    {
        var at = new Vector3(2000f, 32f, -390f);
        Stand(at);
        Hull hull = Build(at, split: true);
        Hold("KW_tool_planking");
        // A point beside the first planking part, off the hull's side, clicked from 2 m out along
        // +x.
        Vector3 side = hull.Planking.transform.position + new Vector3(1.52f, 0.5f, 2f);
        GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Assert.True(KwForm.IsOpen, Said());
        // The first number box is given 2 before Return.
        Type(0, "2");
        Key(KeyCode.Return);
        var planks = Parts("KW_gen_planking", at).OrderBy(p => p.transform.position.z).ToList();
        Assert.Equal(2, planks.Count);
        Assert.True(KwSpan.TryParse(Saved(planks[0]), out KwSpan painted) && painted.Paint.Length > 0, Said());
        // Only the clicked part, the first along z, is painted; the other keeps an empty Paint.
        Assert.True(KwSpan.TryParse(Saved(planks[1]), out KwSpan plain) && plain.Paint.Length == 0);
        // A shift-click on the same part paints the whole line: both parts end with the same Paint
        // string.
        Input.SetKey(KeyCode.LeftShift, true);
        GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.True(KwForm.IsOpen, Said());
        Type(0, "3");
        Key(KeyCode.Return);
        Assert.All(Parts("KW_gen_planking", at), p => Assert.Equal("paint=3-3:red", KwSpan.TryParse(Saved(p), out KwSpan s) ? s.Paint : ""));

        // A hull 25 m along +x with no dry dock under it: the click is refused with a message and
        // no form opens.
        Hull off = Build(at + new Vector3(25f, 0f, 0f), dock: false);
        side = off.Planking.transform.position + new Vector3(1.52f, 0.5f, 2f);
        GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Assert.False(KwForm.IsOpen);
        Assert.Equal("Only parts on a dry dock can be changed", Said());
    }

    [Fact]
    public void AnotherToolOverBuiltPlankingHintsThenSwitchesToThePlankingEdit()
    {
        var at = new Vector3(2000f, 32f, -420f);
        Stand(at);
        Hull hull = Build(at);
        Vector3 side = hull.Planking.transform.position + new Vector3(1.52f, 0.5f, 2f);
        Hold("KW_tool_rib");
        MessageHud.Shown.Clear();
        // Ten steps with the camera held over the planking, so the rib tool's hint has time to
        // show.
        for (int i = 0; i < 10; i++)
        {
            GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
            EngineLoop.Step();
        }
        Assert.Equal("Click: change this planking part (switches to the " + KwToolWords.Name("planking") + ")", Said());
        GameCamera.instance.transform.SetPositionAndRotation(side + Vector3.right * 2f, Quaternion.LookRotation(Vector3.left));
        // The click changes the held piece to the planking tool and opens its form and edit
        // together. Closing the form closes the edit too.
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Assert.Equal("KW_tool_planking", Me.GetSelectedPiece().name);
        Assert.True(KwForm.IsOpen && KwEdit.IsOpen);
        KwForm.Close();
        Assert.False(KwEdit.IsOpen);
    }

    [Fact]
    public void DockWaterlineShowsOnAHullInTheDryDockWhileAKitPieceIsHeld()
    {
        var at = new Vector3(2000f, 32f, -450f);
        Stand(at);
        Build(at);
        Hold("KW_tool_deck");
        // After 40 steps holding a kit piece, the line is shown near the dock with a non-empty
        // mesh. After 40 steps holding a plain piece, it is hidden.
        EngineLoop.Run(40);
        var line = GameObject.Find("KW_dockwaterline");
        var shown = line.GetComponent<MeshRenderer>();
        Assert.True(shown.enabled);
        Assert.NotEmpty(line.GetComponent<MeshFilter>().sharedMesh.vertices);
        Assert.True(Vector3.Distance(line.transform.position, at) < 10f);
        Hold("wood_floor");
        EngineLoop.Run(40);
        Assert.False(shown.enabled);
    }

    static List<KwOpening> Openings(Vector3 at) =>
        KwOpeningReads.Walls(Parts("KW_gen_cabin", at).Single()).SelectMany(w => w.Openings).GroupBy(o => o.Id).Select(g => g.First()).ToList();

    static void ClickSide(Piece cabin, float up, float along, bool shift)
    {
        // Shift is held only for the click and released straight after.
        Input.SetKey(KeyCode.LeftShift, shift);
        AimSide(cabin, up, along);
        Me.TryPlacePiece(Me.GetSelectedPiece());
        Input.SetKey(KeyCode.LeftShift, false);
    }

    [Fact]
    public void DoorwayAndRowsOfWindowsAreCutAndTheRowIsEditedAsOne()
    {
        var at = new Vector3(2000f, 32f, -480f);
        Stand(at);
        Cabin(Build(at));
        Hold("KW_tool_doorway");
        // A doorway 2 m back from the centre; the window row goes 1.5 m forward of it.
        ClickSide(Parts("KW_gen_cabin", at).Single(), 2.2f, -2f, false);
        Assert.True(KwForm.IsOpen, Said());
        Key(KeyCode.Return);
        Assert.Equal("Doorway cut", Said());
        Assert.Single(Openings(at), o => o.IsDoorway);
        Hold("KW_tool_window");
        // A shift-click cuts a row of windows, so more than one window is counted.
        ClickSide(Parts("KW_gen_cabin", at).Single(), 2.2f, 1.5f, true);
        Assert.True(KwForm.IsOpen, Said());
        Key(KeyCode.Return);
        int row = Openings(at).Count(o => !o.IsDoorway);
        Assert.True(row > 1, Said());
        // A shift-click on the row opens its form, and the first box sets the count. For example,
        // a row of 3 typed as 2 leaves 2 windows.
        ClickSide(Parts("KW_gen_cabin", at).Single(), 2.2f, 1.5f, true);
        Assert.True(KwForm.IsOpen, Said());
        Type(0, (row - 1).ToString());
        Key(KeyCode.Return);
        Assert.Equal(row - 1, Openings(at).Count(o => !o.IsDoorway));
    }

    [Fact]
    public void AWindowCutFarFromTheNextFreeSpacingSlotStaysWhereItWasAimed()
    {
        var at = new Vector3(2000f, 32f, -510f);
        Stand(at);
        Cabin(Build(at));
        // A second on, the dock's parts have been read again and the new cabin is among them.
        EngineLoop.Run(50);
        // KwOpeningCurrent is shared static state that the wheel fact steps, so the window type is
        // reset here.
        KwOpeningCurrent.Window.Reset();
        Hold("KW_tool_window");
        ClickSide(Parts("KW_gen_cabin", at).Single(), 2.2f, -1.2f, false);
        Key(KeyCode.Return);
        // A metre along from the first, the free slot two metres on is out of the centre's reach.
        ClickSide(Parts("KW_gen_cabin", at).Single(), 2.2f, -0.2f, false);
        Key(KeyCode.Return);
        List<float> u = Openings(at).Select(o => o.U).OrderBy(x => x).ToList();
        Assert.Equal(2, u.Count);
        // The two positions differ by 1 when rounded to one decimal place, so the second window
        // was not moved to a spacing slot.
        Assert.Equal(1f, u[1] - u[0], 1);
    }
}
