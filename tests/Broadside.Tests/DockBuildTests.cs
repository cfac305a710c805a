/*
 * Tests the land-built ship tools, driving them as a player would. Place selects a hammer piece
 * and calls TryPlacePiece with the cost lifted. A tool piece never places; clicking it opens a
 * form, which Choose, Type and Fill set and Enter takes. Results are read from the last message
 * shown and from each built piece's kw_span ZDO text. Helpers stack: Block lays a guide and keel
 * block, Keel adds a keel, Ribs adds ribs, and Decks and Cabin build on those. Each test works at
 * its own spot offset from Land.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// All tests share the single player and engine loop, so they run one at a time in this collection.
/// </summary>
[Collection("game")]
public class DockBuildTests
{
    /// <summary>
    /// Tests offset this point by steps of 10 m in x and -60 m in z, or use their own x, so their
    /// builds stay apart.
    /// </summary>
    static readonly Vector3 Land = new(1000f, 31f, -20f);

    /// <summary>
    /// The one shared player: each Aim moves it, so every position depends on the last helper
    /// called.
    /// </summary>
    static Player Me => Startup.Player;

    /// <summary>
    /// The hammer's piece table, read fresh from the item prefab each time it is used.
    /// </summary>
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // The player stands back from the spot and looks at it; the game's camera follows the look.
    static void Aim(Vector3 spot, float back = 2f, float up = 1.6f)
    {
        // The eye always looks from the -z side in world axes. A negative back puts it on the +z
        // side looking back, as the fore-end clicks use.
        Vector3 eye = spot - Vector3.forward * back + Vector3.up * up;
        // The feet go 1.6 m below the eye, so the eye sits where it was placed.
        Me.transform.position = eye - Vector3.up * 1.6f;
        Vector3 look = (spot - eye).normalized;
        Me.SetLookDir(look);
        // With the default back of 2 m and up of 1.6 m, the look falls about 38.7° below level
        // (asin of about -0.625), giving a pitch of +38.7.
        Me.m_lookPitch = -Mathf.Asin(look.y) * Mathf.Rad2Deg;
        EngineLoop.Run(2);
    }

    // Selects a piece on the hammer, aims at the spot and clicks as the attack button would.
    static bool Place(string prefab, Vector3 spot, float back = 2f, float up = 1.6f)
    {
        // Build mode and rotation are set afresh on every call, so a tool left selected or a turn
        // from an earlier test doesn't carry over.
        Me.SetPlaceMode(Hammer);
        Me.m_placeRotation = 0;
        // The prefab name is the assert's message, so a failed selection names the piece.
        Assert.True(Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()), prefab);
        Aim(spot, back, up);
        Me.m_noPlacementCost = true;
        // The finally restores placement cost even if placing throws.
        try { return Me.TryPlacePiece(Me.GetSelectedPiece()); }
        finally { Me.m_noPlacementCost = false; }
    }

    /// <summary>
    /// Each key gets a frame down and a frame up, so the game reads one press.
    /// </summary>
    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        EngineLoop.Step();
        Input.SetKey(key, false);
        EngineLoop.Step();
    }

    static Piece[] Near(Vector3 spot, string prefab, float reach = 1f)
    {
        var all = new System.Collections.Generic.List<Piece>();
        Piece.GetAllPiecesInRadius(spot, reach, all);
        // The placement ghost is a Piece of the same prefab near the aim while build mode is on,
        // so it is left out.
        return all.Where(p => Utils.GetPrefabName(p.gameObject) == prefab && p.gameObject != Me.m_placementGhost).ToArray();
    }

    // The top of a piece's collider, a way along it: the physics stand-in hits boxes.
    static Vector3 Top(Piece piece, float along)
    {
        // The point is taken along the piece's own forward axis.
        Vector3 at = piece.transform.position + piece.transform.forward * along;
        // The height is the top of the world bounds of the first collider found in the piece's
        // children.
        return new Vector3(at.x, piece.GetComponentInChildren<Collider>().bounds.max.y, at.z);
    }

    /// <summary>
    /// This is empty when the piece has no kw_span text.
    /// </summary>
    static string Saved(Piece piece) => piece.GetComponent<ZNetView>().GetZDO().GetString("kw_span", "");

    [Fact]
    public void DockGuidesSnapEndToEndAndBlocksSeatOnThem()
    {
        Vector3 spot = Land;
        Assert.True(Place("KW_dockguide", spot));
        Piece first = Near(spot, "KW_dockguide").Single();
        // The second guide is aimed 4 m ahead plus an offset of 0.6 m and 0.5 m, and it must snap
        // to exactly 4 m ahead with the same rotation.
        Assert.True(Place("KW_dockguide", first.transform.TransformPoint(Vector3.forward * 4f) + new Vector3(0.6f, 0f, 0.5f)));
        Piece second = Near(spot, "KW_dockguide", 8f).Single(p => p != first);
        Assert.Equal(first.transform.rotation, second.transform.rotation);
        Assert.True((second.transform.position - first.transform.TransformPoint(Vector3.forward * 4f)).magnitude < 0.01f);
        Vector3 seat = second.transform.TransformPoint(Vector3.forward * 1.5f);
        // A keel block aimed 0.2 m off in x and z from the seat 1.5 m along must land on the seat,
        // within 0.01 m.
        Assert.True(Place("KW_keelcradle", seat + new Vector3(0.2f, 0f, 0.2f)));
        Assert.Single(Near(seat, "KW_keelcradle", 0.01f));
    }

    // A guide with a keel block on its first seat.
    static Piece Block(Vector3 spot)
    {
        Assert.True(Place("KW_dockguide", spot));
        // The first seat is 0.5 m along the guide.
        Vector3 seat = Near(spot, "KW_dockguide").Single().transform.TransformPoint(Vector3.forward * 0.5f);
        Assert.True(Place("KW_keelcradle", seat));
        return Near(seat, "KW_keelcradle", 0.01f).Single();
    }

    // Clicks a tool at a spot; the form it opens, if any, is taken with Enter.
    static string Click(string tool, Vector3 spot, bool ok = true, float back = 2f, float up = 1.6f)
    {
        // Messages are cleared first, so Said only sees what this click produced.
        MessageHud.Shown.Clear();
        // A tool piece never places, so the click must return false. Any form it opens stays open
        // for the caller unless ok takes it with Enter.
        Assert.False(Place("KW_tool_" + tool, spot, back, up));
        if (ok && global::Broadside.KwForm.IsOpen) Press(KeyCode.Return);
        return Said;
    }

    // The last message shown, leaving out a cleared tip.
    static string Said => MessageHud.Shown.LastOrDefault(m => m.Trim() != "Center:");

    // Steps a choice of the open form (the last one by default) on until it shows the option.
    static void Choose(string option, int row = -1)
    {
        var form = Object.FindObjectsByType<global::Broadside.KwFormTicker>(FindObjectsSortMode.None).Single();
        var shown = form.GetComponentsInChildren<Transform>().Where(t => t.name == "Option").ToArray();
        var next = form.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name == "Next").ToArray();
        // A row of -1 means the last row.
        if (row < 0) row = shown.Length - 1;
        // Next is pressed at most ten times. If the option never shows, the loop stops quietly and
        // the caller's later asserts fail instead.
        for (int i = 0; i < 10 && shown[row].GetComponentInChildren<TMPro.TMP_Text>(true).text != option; i++)
            next[row].onClick.Invoke();
    }

    // Fills the open form's number boxes in order, then takes it with Enter.
    static void Fill(params string[] numbers)
    {
        // The numbers go into the form's input fields in the order they are found, then Enter
        // takes the form.
        for (int i = 0; i < numbers.Length; i++) Type(i, numbers[i]);
        Press(KeyCode.Return);
    }

    // A keel laid with the keel tool on a new block, running +z, in the given material.
    static Piece Keel(Vector3 spot, string tier = "Meadows", string length = "4")
    {
        Piece block = Block(spot);
        // The click lands 0.45 m to the side of the block and 0.9 m up, and the form is left open
        // so its choices can be set.
        Click("keel", block.transform.position + new Vector3(0.45f, 0.9f, 0f), ok: false);
        // Row 0 is set to Quick, and the last row then picks the tier.
        Choose("Quick", 0);
        Choose(tier);
        Fill(length, "0", "1", "0.3", "0.35");
        Assert.Equal($"Center: {tier} keel built", Said);
        // One frame runs before the search, and the keel is found 0.9 m above the block within 0.1
        // m.
        EngineLoop.Step();
        return Near(block.transform.position + Vector3.up * 0.9f, "KW_gen_keel", 0.1f).Single();
    }

    [Fact]
    public void KeelToolLaysMirrorsAndJoinsKeelsAndSaysWhyNot()
    {
        Vector3 spot = Land + new Vector3(10f, 0f, -60f);
        Piece keel = Keel(spot);
        // A 4 m keel's saved text begins with that length.
        Assert.Equal("keel|4|0|q|1|1|0.3|0.35", Saved(keel));
        Mesh mesh = keel.transform.Find("model").GetComponent<MeshFilter>().sharedMesh;
        // Its mesh runs 4 to 4.5 m in z, a little over the keel's length.
        Assert.InRange(mesh.bounds.size.z, 4f, 4.5f);
        Assert.Contains(keel.transform.Cast<Transform>(), t => t.name == "Keel joint");

        Vector3 block = keel.transform.position + new Vector3(0.45f, 0f, 0f);
        // A second click on the same block lays a keel facing the opposite way.
        Click("keel", block);
        Piece mirror = Near(keel.transform.position, "KW_gen_keel", 0.1f).Single(p => p != keel);
        Assert.Equal(-keel.transform.forward, mirror.transform.forward);
        // A third click is refused, and Escape must then close the form it leaves open.
        Assert.Equal("Center: This keel block already has a keel each way", Click("keel", block, ok: false));
        Press(KeyCode.Escape);
        Assert.False(global::Broadside.KwForm.IsOpen);

        Piece ahead = Keel(spot + Vector3.forward * 10f);
        // Joining takes two clicks: the first picks this keel, and the second on the keel 10 m
        // ahead joins them.
        Assert.StartsWith("Center: Keel picked", Click("keel", keel.transform.position + Vector3.forward * 2f));
        Click("keel", ahead.transform.position + Vector3.forward * 2f);
        Piece joined = Near(keel.transform.position, "KW_gen_keel", 0.1f).Single(p => p != keel && p != mirror);
        // The joined keel's first number reads 10 where a single 4 m keel's read 4.
        Assert.StartsWith("keel|10|0|", Saved(joined));

        Piece far = Keel(spot + Vector3.forward * 60f);
        Click("keel", keel.transform.position + Vector3.forward * 2f);
        // A keel 60 m off is refused, and the message gives the distance.
        Assert.StartsWith("Center: Those ends are 60 m apart", Click("keel", far.transform.position + Vector3.forward * 2f));
    }

    // Types into the open form's nth number box.
    static void Type(int box, string text) =>
        Object.FindObjectsByType<global::Broadside.KwFormTicker>(FindObjectsSortMode.None).Single()
            .GetComponentsInChildren<TMPro.TMP_InputField>()[box].text = text;

    [Fact]
    public void RibToolStandsRibsOnAKeelAndSpreadsARowPastTakenPoints()
    {
        Piece keel = Keel(Land + new Vector3(20f, 0f, -60f));
        // Clicking the keel's side rather than its top is refused.
        Assert.Equal("Center: Click a keel where the rib should stand", Click("rib", keel.transform.position + new Vector3(0.45f, 0f, 0f)));

        Rib(Top(keel, 2f), 1);
        Assert.Equal("Center: Meadows rib built", Said);
        EngineLoop.Step();
        Piece rib = Near(keel.transform.position + Vector3.forward * 2f, "KW_gen_rib", 0.5f).Single();
        Assert.Equal("viking|4x1.6", Saved(rib));
        Assert.True(rib.transform.Find("model").GetComponent<MeshFilter>().sharedMesh.bounds.size.x > 2f);

        Rib(Top(keel, 4f), 3);
        // Asking for three ribs at 4 m builds only two, because the rib already at 2 m takes one
        // point; three ribs then stand within 2.1 m of the keel's middle.
        Assert.Equal("Center: 2 ribs built, spread evenly along the keel", Said);
        Assert.Equal(3, Near(keel.transform.position + Vector3.forward * 2f, "KW_gen_rib", 2.1f).Length);
    }

    // A keel with a rib at each end, 4 m apart.
    static (Piece keel, Piece aft, Piece fore) Ribbed(Vector3 spot)
    {
        Piece[] ribs = Ribs(spot, "4", 2);
        // Ribs puts the keel first and then the ribs sorted by z, so the aft rib comes before the
        // fore.
        return (ribs[0], ribs[1], ribs[2]);
    }

    // The rib tool on a keel: viking ribs 4 m wide and 1.6 m high, as many as asked.
    static void Rib(Vector3 spot, int count)
    {
        Click("rib", spot, ok: false);
        // Row 0 is set to the first shape; the last row is set to Meadows.
        Choose(KwShapeTool.Shapes[0], 0);
        Choose("Meadows");
        // The three boxes are width, height and count, as the saved text "viking|4x1.6" bears out
        // for 4 and 1.6.
        Fill("4", "1.6", count.ToString());
    }

    // A keel with a row of ribs spread along it, the keel first.
    static Piece[] Ribs(Vector3 spot, string length, int count)
    {
        Piece keel = Keel(spot, length: length);
        // The rib tool is clicked at the keel's top at its full length along.
        Rib(Top(keel, float.Parse(length)), count);
        EngineLoop.Step();
        // Ribs are searched within the keel's length plus 1 m and sorted by z, so the order is aft
        // to fore.
        Piece[] ribs = Near(keel.transform.position, "KW_gen_rib", float.Parse(length) + 1f).OrderBy(r => r.transform.position.z).ToArray();
        Assert.Equal(count, ribs.Length);
        return ribs.Prepend(keel).ToArray();
    }

    /// <summary>
    /// The point is 1.5 m to world +x of the rib and the given height up, off its side.
    /// </summary>
    static Vector3 Side(Piece rib, float up) => rib.transform.position + new Vector3(1.5f, up, 0f);

    [Fact]
    public void SpanToolsLayPlankingDeckAndRailBetweenRibsThroughTheFormAndPreview()
    {
        var (keel, aft, fore) = Ribbed(Land + new Vector3(30f, 0f, -60f));
        // A click on bare ground, 20 m from the ribs, is refused.
        Assert.Equal("Center: Click a rib or a keel end piece", Click("planking", Land + new Vector3(30f, 0f, -40f)));
        Assert.StartsWith("Center: Planking from", Click("planking", Side(aft, 0.5f)));
        // Clicking the same rib again cancels the span that was started.
        Assert.Equal("Center: Planking cancelled", Click("planking", Side(aft, 0.5f)));

        Click("planking", Side(aft, 0.5f));
        // The second click leaves the form open, and its preview must already show a mesh.
        Click("planking", Side(fore, 0.5f), ok: false);
        var preview = Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Single(m => m.name == "KwPreview");
        Assert.True(preview.gameObject.activeSelf && preview.sharedMesh.vertexCount > 0);
        Choose("Meadows", 0);
        Choose("Red", 1);
        Fill("2", "1", "0");
        // Taking the form hides the preview.
        Assert.False(preview.gameObject.activeSelf);
        Assert.Equal("Center: Meadows planking built", Said);
        Piece planking = Near(aft.transform.position, "KW_gen_planking", 0.1f).Single();
        Assert.Equal("viking|4x1.6|4x1.6|4|rib|0.54|0.54|paint=2-2:red", Saved(planking));
        // The model mesh is checked one frame after the build.
        EngineLoop.Step();
        Assert.True(planking.transform.Find("model").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

        KwSpan Deck(bool slant)
        {
            Click("deck", Side(aft, 1.2f));
            // Shift is held only through the second click, which makes the deck slanted rather
            // than level.
            Input.SetKey(KeyCode.LeftShift, slant);
            Click("deck", Side(fore, 0.4f), back: -2f);
            Input.SetKey(KeyCode.LeftShift, false);
            Piece deck = Near(aft.transform.position, "KW_gen_deck", 0.1f).Last();
            Assert.True(KwSpan.TryParse(Saved(deck), out KwSpan span));
            return span;
        }
        KwSpan level = Deck(false), slanted = Deck(true);
        Assert.Equal(level.DeckA, level.DeckB);
        // A slanted deck rises at its A end and falls at its B end against the level one.
        Assert.True(slanted.DeckA > level.DeckA && slanted.DeckB < level.DeckB);

        Click("rail", Side(aft, 1.5f));
        // The fore rib is clicked with back -2, so the eye sits ahead of it looking back.
        Click("rail", Side(fore, 1.5f), ok: false, back: -2f);
        Choose("Meadows", 0);
        Choose(KwRailBow.Labels[0]);
        Fill("2");
        Assert.Equal("Center: Meadows railing built", Said);
        Assert.Equal("viking|4x1.6|4x1.6|4|rib|1.54|1.54|posts=2", Saved(Near(aft.transform.position, "KW_gen_rail", 0.1f).Single()));
        // The planking under the railing, clicked with the rail tool, opens that railing to change.
        Click("rail", (aft.transform.position + fore.transform.position) / 2f + new Vector3(1.5f, 0.5f, 0f), ok: false, back: 0.5f);
        // Only the posts box is filled; the single railing found afterwards shows the existing one
        // was changed, not a second laid.
        Fill("3");
        Assert.Equal("viking|4x1.6|4x1.6|4|rib|1.54|1.54|posts=3", Saved(Near(aft.transform.position, "KW_gen_rail", 0.1f).Single()));
    }

    [Fact]
    public void SailToolStepsAMastOnAKeelAndUseHoistsItsSail()
    {
        Piece keel = Keel(Land + new Vector3(40f, 0f, -60f));
        Assert.Equal("Center: Click a deck, a cabin's roof or a keel where the mast should stand",
            Click("sail", keel.transform.position + new Vector3(0.45f, 0f, 0f)));
        Click("sail", Top(keel, 2f), ok: false);
        // The boxes are typed without Enter, and the preview must already be showing.
        foreach (var (box, value) in new[] { (0, "10"), (1, "4"), (2, "3") }) Type(box, value);
        Assert.True(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Single(m => m.name == "KwPreview").gameObject.activeSelf);
        Press(KeyCode.Return);
        Assert.Equal("Center: Mast and sail built (4 × 3 m sail)", Said);
        EngineLoop.Step();
        Piece mast = Near(Top(keel, 2f), "KW_gen_sail", 0.5f).Single();
        Assert.True(KwMastSpec.TryParse(Saved(mast), out KwMastSpec spec));
        // The mast length of 10 is the first box, and the form gives one sail.
        Assert.Equal((10f, 1), (spec.Mast, spec.Sails.Count));

        var rig = mast.GetComponent<KwSailRig>();
        Assert.StartsWith("Sail (fully raised)", rig.GetHoverText());
        // Two uses with alt set take the sail from fully raised to a quarter raised.
        rig.Interact(Me, false, true);
        rig.Interact(Me, false, true);
        Assert.StartsWith("Sail (a quarter raised)", rig.GetHoverText());
        // A plain use then stores 2 in the ZDO and gives a drive of 0.5.
        rig.Interact(Me, false, false);
        Assert.Equal(2, mast.GetComponent<ZNetView>().GetZDO().GetInt(KwSailRig.Key));
        Assert.Equal(0.5f, rig.Drive);
    }

    [Fact]
    public void BowspritToolSetsASparOnTheStemPostAndCountsItsJibs()
    {
        Piece keel = Keel(Land + new Vector3(50f, 0f, -60f));
        // A click on the keel's side is refused; the bowsprit wants the stem post's top.
        Assert.Equal("Center: Click the top of the bow's stem post", Click("bowsprit", keel.transform.position + new Vector3(0.45f, 0f, 0f)));
        // A mast is stepped 1 m along first.
        Click("sail", Top(keel, 1f), ok: false);
        Fill("8", "6", "5");
        // The bowsprit is clicked at the keel's top 3.9 m along.
        Click("bowsprit", Top(keel, 3.9f), ok: false);
        Choose("One jib", 0);
        Fill("3", "12");
        Assert.Equal("Center: Bowsprit built with 1 jib(s) (7 m² of sail)", Said);
        Piece sprit = Near(Top(keel, 4f), "KW_gen_bowsprit", 1f).Single();
        Assert.True(KwBowsprit.TryParse(Saved(sprit), out KwBowsprit spec));
        // The spar's length of 3 is the first box filled.
        Assert.Equal(3f, spec.Length);
    }

    [Fact]
    public void CapToolCapsAPostInItsKeelsTierInTheStyleTheWheelPicks()
    {
        // The second offered tier is used, so the cap test can show the cap takes the keel's tier
        // rather than the first.
        string tier = KwBiomeTiers.Offered[1].Name;
        Piece keel = Keel(Land + new Vector3(60f, 0f, -60f), tier);
        Assert.Equal("Center: Aim at the top of a stem or stern post", Click("cap", keel.transform.position + new Vector3(0.45f, 0f, 0f)));

        // Turning the placement once and running a frame makes the tool report the style it has
        // moved to as "(n/N)".
        Me.m_placeRotation++;
        EngineLoop.Step();
        var step = System.Text.RegularExpressions.Regex.Match(Said, @"\((\d+)/(\d+)\)$");
        // N must equal the number of cap styles.
        Assert.Equal(KwCaps.Styles.Length.ToString(), step.Groups[2].Value);
        Assert.EndsWith(": post cap built", Click("cap", Top(keel, 3.9f)));
        Piece cap = Near(Top(keel, 3.9f), "KW_gen_cap", 1f).Single();
        Assert.True(KwCapSpec.TryParse(Saved(cap), out KwCapSpec spec));
        // n counts from 1, so the built style is at index n - 1.
        Assert.Equal(KwCaps.Styles[int.Parse(step.Groups[1].Value) - 1].Id, spec.Style);
        // The cap's tier id is copied from the keel.
        Assert.Equal(KwBiomeTiers.Offered[1].Id, cap.GetComponent<ZNetView>().GetZDO().GetString("kw_tier"));
        // The keel by the capped post top, clicked with the cap tool, opens that cap to change.
        Click("cap", Top(keel, 2.5f), ok: false);
        Fill("1.7");
        Assert.True(KwCapSpec.TryParse(Saved(Near(Top(keel, 3.9f), "KW_gen_cap", 1f).Single()), out spec));
        Assert.Equal(1.7f, spec.Length);
    }

    // An 8 m keel with ribs at 0, 4 and 8 m: a high deck over the aft half, a low one over the fore half.
    static (Piece[] ribs, Piece high, Piece low) Decks(Vector3 spot)
    {
        // The ribs sit at indices 1 to 3, since index 0 is the keel.
        Piece[] ribs = Ribs(spot, "8", 3);
        // The low deck runs from rib 2 to rib 3, 0.5 m up.
        Click("deck", Side(ribs[2], 0.5f));
        Click("deck", Side(ribs[3], 0.5f), back: -2f);
        // The high deck runs from rib 1 to rib 2, 1.3 m up.
        Click("deck", Side(ribs[1], 1.3f));
        Click("deck", Side(ribs[2], 1.3f), back: -2f);
        EngineLoop.Step();
        // The high deck is found by its start at rib 1 and the low deck by its start at rib 2.
        return (ribs, Near(ribs[1].transform.position, "KW_gen_deck", 0.1f).Single(), Near(ribs[2].transform.position, "KW_gen_deck", 0.1f).Single());
    }

    [Fact]
    public void LadderToolStandsALadderFromAnOpenDeckEndToTheDeckBelow()
    {
        var (ribs, high, low) = Decks(Land + new Vector3(80f, 0f, -60f));
        Assert.Equal("Center: Aim at a hatch, or at the open edge of a deck or a cabin's roof",
            Click("ladder", ribs[0].transform.position + new Vector3(0.45f, -0.4f, 0f)));
        Assert.Equal("Center: Nothing to stand a ladder on within 6 m below that edge (a deck, a cabin or the hold's floor)",
            Click("ladder", Top(low, 0.4f) + Vector3.right * 0.5f, back: -2f));
        // From the high deck's open fore end, the ladder falls to the low deck: 1.3 m - 0.5 m
        // gives the 0.8 m reported.
        Assert.Equal("Center: Ladder built (0.8 m)", Click("ladder", Top(high, 3.6f) + Vector3.right * 0.5f));
        Piece ladder = Near(ribs[2].transform.position, "KW_gen_ladder", 2f).Single();
        Assert.Equal("ladder|0.80", Saved(ladder));
        // The ladder stands at the low deck's z, where the high deck ends.
        Assert.Equal(low.transform.position.z, ladder.transform.position.z, 2);
    }

    /// <summary>A Meadows cabin built from its form on the high deck of the decks laid at a point, planked at its sides.</summary>
    static Piece Cabin(Vector3 at)
    {
        var (ribs, high, _) = Decks(at);
        // Planking between ribs 1 and 2 gives the cabin its sides.
        Click("planking", Side(ribs[1], 0.5f));
        Click("planking", Side(ribs[2], 0.5f), back: -2f);
        // Aimed from inside the planking's box, which the box physics would hit first.
        Vector3 floor = Top(high, 2f) + Vector3.right * 0.5f;
        // The eye is only 0.4 m back and 0.2 m up, so the aim starts inside the planking's box.
        Click("cabin", floor, back: 0.4f, up: 0.2f);
        Click("cabin", floor, ok: false, back: 0.4f, up: 0.2f);
        Choose("Meadows");
        // The form is taken with a first box of 2 and four zeros.
        Fill("2", "0", "0", "0", "0");
        Assert.Equal("Center: Meadows cabin built", Said);
        EngineLoop.Step();
        return Near(high.transform.position, "KW_gen_cabin", 0.1f).Single();
    }

    [Fact]
    public void RoofRailToolRailsACabinRoofOnceLeavingGapsForItsLadders()
    {
        Piece cabin = Cabin(Land + new Vector3(90f, 0f, -60f));
        // The ladder is laid before the railing, so the railing must leave it a gap.
        Assert.Equal("Center: Ladder built (2.8 m)", Click("ladder", Top(cabin, 3.7f) + Vector3.right * 0.5f));
        Click("rail", Top(cabin, 2f), ok: false);
        Choose("Meadows");
        Fill("1");
        Assert.Equal("Center: Meadows railing built", Said);
        // The railing is found 3.34 m above the cabin's origin.
        Piece rail = Near(cabin.transform.position + Vector3.up * 3.34f, "KW_gen_rail", 0.1f).Single();
        Assert.Equal("roofrail|1|faps|a:0:-1.905:0:1.905;p:0:1.905:4:1.905;f:4:1.905:4:-1.905;s:4:-1.905:0:-1.905|4:-0.5", Saved(rail));
        // From inside the railing's box, so the aim meets the roof.
        Assert.Equal("Center: This roof has its railing already", Click("rail", Top(cabin, 2f) + Vector3.right * 0.5f, back: 0.4f, up: 0.3f));
    }

    [Fact]
    public void LadderToolHangsALadderThroughAHatch()
    {
        var (ribs, _, low) = Decks(new Vector3(1710f, 31f, -60f));
        // Two more decks at 1.3 m over the fore half give an upper deck above the low one.
        Click("deck", Side(ribs[2], 1.3f), back: -2f);
        Click("deck", Side(ribs[3], 1.3f), back: -2f);
        EngineLoop.Step();
        // The upper deck is the one starting at rib 2 that isn't the low deck.
        Piece upper = Near(ribs[2].transform.position, "KW_gen_deck", 0.1f).Single(p => p != low);
        Assert.True(Place("KW_hatch_small", Top(upper, 2f)));
        EngineLoop.Step();
        KwHatchCover hatch = KwHatchCover.Nearest(Top(upper, 2f), 1f);
        // The ladder through the hatch drops 0.8 m, the same fall as from 1.3 m to 0.5 m.
        Assert.Equal("Center: Ladder built (0.8 m)", Click("ladder", hatch.transform.position + new Vector3(0.4f, 0f, 0f)));
        Piece ladder = Near(hatch.transform.position, "KW_gen_ladder", 1f).Single();
        Assert.Equal("ladder|0.80", Saved(ladder));
        // The ladder hangs 0.5 m to +x of the hatch's centre.
        Assert.Equal(hatch.transform.position.x + 0.5f, ladder.transform.position.x, 2);
    }

    [Fact]
    public void LadderToolCutsAGapInARoofRailStandingAtItsEdge()
    {
        Piece cabin = Cabin(new Vector3(1730f, 31f, -60f));
        Vector3 aim = Top(cabin, 3.7f) + Vector3.right * 0.5f;
        // The plan is taken while the roof is still bare, before the railing exists.
        KwLadderPlan plan = KwLadderTool.Plan(new KwLadderAim(cabin, null, aim), out _);
        Click("rail", Top(cabin, 2f), ok: false);
        Choose("Meadows");
        Fill("1");
        Assert.Equal("Center: Meadows railing built", Said);
        // The box physics takes the rail's box for something standing on the edge, so the tool's build is
        // driven with the plan its aim gave before the rail.
        Assert.Equal(1, KwLadderGaps.Build(Me, plan));
        EngineLoop.Step();
        // The ladder stands at the plan's top with a 2.8 m drop.
        Assert.Equal("ladder|2.80", Saved(Near(plan.Top, "KW_gen_ladder", 0.1f).Single()));
        Piece rail = Near(cabin.transform.position + Vector3.up * 3.34f, "KW_gen_rail", 0.1f).Single();
        // The railing's text matches the one laid after the ladder, so cutting a gap afterwards
        // gives the same railing as leaving one from the start.
        Assert.Equal("roofrail|1|faps|a:0:-1.905:0:1.905;p:0:1.905:4:1.905;f:4:1.905:4:-1.905;s:4:-1.905:0:-1.905|4:-0.5", Saved(rail));
    }
}
