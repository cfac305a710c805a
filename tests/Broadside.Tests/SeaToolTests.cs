/*
 * Tests the sea tools that add fittings and cut openings on a launched ship. Each test launches a
 * blueprint with Launch or Own, stands the player aboard with Hold, and aims and clicks with
 * Click. It then fills any form that opens through Type and Choose, and confirms it with Ok. Last,
 * it checks the centre message, the materials taken from the pack and the piece text that Saved
 * reads back from the ship's ZDO. The launched ships, the open form and the opening tools' current
 * types are shared across tests, and Dispose clears them before and after each test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Broadside.Tests;

/// <summary>
/// The shared "game" collection makes xUnit run these tests one at a time, never alongside others
/// in the collection, since they all drive the same player, camera and scene.
/// </summary>
[Collection("game")]
public class SeaToolTests : System.IDisposable
{
    /// <summary>
    /// Counts launches for the whole class. Only its value modulo 15 is used, so spots repeat after
    /// 15 launches.
    /// </summary>
    static int slot;
    /// <summary>
    /// Every ship this class launched, destroyed and cleared in Dispose.
    /// </summary>
    static readonly List<GameObject> made = new();

    static Player Me => Startup.Player;

    /// <summary>A blueprint launched on a fresh spot of this class's sea, 40 m from the last.</summary>
    static (GameObject, KwSeaShip) Launch(string blueprint = "Skiff")
    {
        // The x position is 9000 + 40·(slot mod 15). The first launch lands at 9000, the second at
        // 9040, and the sixteenth comes back to 9000. The y of 30 and the z of 80 never change.
        GameObject ship = Launched.Ship(new Vector3(9000f + 40f * (slot++ % 15), 30f, 80f), blueprint);
        made.Add(ship);
        return (ship, ship.GetComponent<KwSeaShip>());
    }

    /// <summary>
    /// Names already built and saved this run. HashSet.Add returns false for a repeat.
    /// </summary>
    static readonly HashSet<string> saved = new();

    /// <summary>The Skiff's hull in another family and frame, its deck at a height of its own or the frame's, with a small hatch or none: saved to the library and launched.</summary>
    static (GameObject, KwSeaShip) Own(string name, string hull, string deck, bool hatch)
    {
        // Only the first call with a name builds and saves it. A later call with the same name
        // goes straight to Launch, so its hull, deck and hatch arguments are not used.
        if (saved.Add(name))
        {
            KwBlueprint skiff = KwBpLibrary.Load(KwReadyShips.Folder + "/Skiff");
            var own = new KwBlueprint(name);
            // Keel pieces carry over as they are. Every other piece is rebuilt with a single
            // kw_span value: its saved text with each "round|2|2|" replaced by the hull text, plus
            // the deck text appended on deck pieces. Any other values a rebuilt piece had are
            // dropped.
            foreach (KwBpPiece piece in skiff.Pieces)
                own.Pieces.Add(piece.Prefab == "KW_gen_keel" ? piece : new KwBpPiece(piece.Prefab, piece.Position, piece.Rotation,
                    new List<KwBpValue> { new("kw_span".GetStableHashCode(), KwShipParts.Saved(piece).Replace("round|2|2|", hull)
                        + (piece.Prefab == "KW_gen_deck" ? deck : "")) }));
            // The rebuilt hull is measured before the hatch goes on, so the hatch sits at the new
            // deck: y = Origin.y + DeckTop, z 1 m ahead of Origin.z, x on the centre line.
            KwBpHull measured = KwBpHull.Measure(own);
            if (hatch)
                own.Pieces.Add(new KwBpPiece("KW_hatch_small", new Vector3(0f, measured.Origin.y + measured.DeckTop, measured.Origin.z + 1f), Quaternion.identity, new List<KwBpValue>()));
            Launched.Save(own);
        }
        return Launch(name);
    }

    // The doorway and window tools start from their first type, and leave it so for others.
    public SeaToolTests() => Dispose();

    /// <summary>
    /// Runs from the constructor as well as after each test. It closes any open form, puts the
    /// window and door tools back to their first type, destroys the launched ships and steps the
    /// engine once after the removals.
    /// </summary>
    public void Dispose()
    {
        if (KwForm.IsOpen) KwForm.Close();
        KwOpeningCurrent.Window.Reset();
        KwOpeningCurrent.Door.Reset();
        foreach (GameObject ship in made)
            if (ship != null) ZNetScene.instance.Destroy(ship);
        made.Clear();
        EngineLoop.Step();
    }

    /// <summary>Stands the player on the deck at a ship-local point with the tool on the hammer, 50 wood, resin and deer hide in the pack.</summary>
    static Inventory Hold(KwSeaShip ship, string tool, Vector3 stand)
    {
        // Stand points are ship-local and go through the ship's transform, so they hold wherever
        // Launch put the ship.
        Me.transform.position = ship.transform.TransformPoint(stand);
        Me.SetPlaceMode(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        // Place mode offers the hammer's build pieces. The assert fails unless "KW_tool_" plus the
        // tool name is among them.
        Assert.True(Me.SetSelectedPiece(ZNetScene.instance.GetPrefab("KW_tool_" + tool).GetComponent<Piece>()));
        Inventory pack = Me.GetInventory();
        // Each item is first removed by its shared name and then added as 50. The pack therefore
        // holds exactly 50 of each whatever it held before, and later cost checks count down from
        // 50.
        foreach (string item in new[] { "Wood", "Resin", "DeerHide" })
        {
            string name = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            pack.RemoveItem(name, pack.CountItems(name));
            pack.AddItem(ObjectDB.instance.GetItemPrefab(item), 50);
        }
        return pack;
    }

    /// <summary>Aims the camera from a ship-local eye at a ship-local point and clicks with the tool held.</summary>
    static bool Click(KwSeaShip ship, Vector3 at, Vector3 eye)
    {
        Vector3 a = ship.transform.TransformPoint(at), e = ship.transform.TransformPoint(eye);
        // The camera looks from the eye to the target, and the ghost is updated from that aim
        // before placing. Tests expect false when the tool opens a form instead of placing a
        // piece.
        GameCamera.instance.transform.SetPositionAndRotation(e, Quaternion.LookRotation(a - e));
        // Clearing the log first means Last and Contains only see messages from this click and its
        // form.
        MessageHud.Shown.Clear();
        Me.UpdatePlacementGhost(false);
        return Me.TryPlacePiece(Me.GetSelectedPiece());
    }

    /// <summary>Takes the open form with its OK button and lets the owner's answer come back.</summary>
    static void Ok()
    {
        // When no form is open, the assert fails with the last hud message as its text, which
        // shows what the click said instead.
        Assert.True(KwForm.IsOpen, MessageHud.Shown.LastOrDefault());
        Form.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "OK").onClick.Invoke();
        // Five engine frames let the answer come back before the test reads the pack or the saved
        // data.
        EngineLoop.Run(5);
    }

    /// <summary>
    /// Unpacks the ship data stored in the view's ZDO under KwShipBody.Key and returns the text of
    /// the one piece with that prefab. The result is null when there is none, and SingleOrDefault
    /// throws when there are two.
    /// </summary>
    static string Saved(KwSeaShip ship, string prefab) =>
        KwShipData.Unpack(ship.View.GetZDO().GetString(KwShipBody.Key, "")).Pieces.Where(p => p.Prefab == prefab).Select(KwSeaPiece.Text).SingleOrDefault();

    /// <summary>
    /// Single throws unless the scene holds exactly one form ticker.
    /// </summary>
    static KwFormTicker Form => Object.FindObjectsByType<KwFormTicker>(FindObjectsSortMode.None).Single();

    /// <summary>Types into the open form's nth number box.</summary>
    static void Type(int box, string text) => Form.GetComponentsInChildren<TMPro.TMP_InputField>()[box].text = text;

    /// <summary>Steps the open form's nth choice on until it shows the option.</summary>
    static void Choose(int row, string option)
    {
        // The nth "Option" label and the nth "Next" button are paired by their order in the
        // hierarchy.
        Transform shown = Form.GetComponentsInChildren<Transform>().Where(t => t.name == "Option").ElementAt(row);
        UnityEngine.UI.Button next = Form.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name == "Next").ElementAt(row);
        // At most 10 presses. If the option never shows, the assert below fails instead of the
        // loop running on.
        for (int i = 0; i < 10 && shown.GetComponentInChildren<TMPro.TMP_Text>(true).text != option; i++) next.onClick.Invoke();
        Assert.Equal(option, shown.GetComponentInChildren<TMPro.TMP_Text>(true).text);
    }

    [Fact]
    public void SeaRailToolAddsARailingOverThePlankSheerForItsCost()
    {
        var (_, ship) = Launch();
        // Takes the first sheer edge with a positive side and aims at the middle point of its
        // line.
        Vector3[] line = KwSeaRailSite.Edges(ship.Blueprint, ship.Keels).First(e => e.side > 0f).line;
        Vector3 sheer = line[line.Length / 2];
        Inventory pack = Hold(ship, "rail", new Vector3(0f, ship.Hull.DeckTop + 0.05f, sheer.z - 1.5f));
        // The target is 0.3 m in from the sheer, seen from 1.5 m in, 1.2 m up and 1.5 m aft. The
        // click opens the form, so nothing is placed yet.
        Assert.False(Click(ship, sheer + new Vector3(-0.3f, 0f, 0f), sheer + new Vector3(-1.5f, 1.2f, -1.5f)));
        Type(0, "2");
        Choose(0, "Port");
        Ok();
        Assert.Equal("Center: Railing built\nUsed 2 $item_wood, 1 $item_resin", MessageHud.Shown.Last());
        // From 50 of each, 2 wood and 1 resin leave 48 and 49.
        Assert.Equal((48, 49), (pack.CountItems("$item_wood"), pack.CountItems("$item_resin")));
        Assert.Equal("round|2|2|8|q@4:1:2.85/q@4:1:2.85|posts=2|sides=l", Saved(ship, "KW_gen_rail"));
        Assert.NotEmpty(ship.GetComponent<KwShipRails>().Stretches);
    }

    [Fact]
    public void SeaSailToolStepsAMastOnTheDeckFromItsForm()
    {
        var (_, ship) = Launch();
        float deck = ship.Hull.DeckTop;
        Inventory pack = Hold(ship, "sail", new Vector3(0.6f, deck + 0.05f, -1.5f));
        Assert.False(Click(ship, new Vector3(0f, deck, 0.5f), new Vector3(0.6f, deck + 1.8f, -1.5f)));
        Type(0, "6");
        Type(1, "3");
        Type(2, "2.5");
        Ok();
        Assert.Equal("Center: Mast built\nUsed 6 $item_wood, 4 $item_deerhide", MessageHud.Shown.Last());
        // From 50 of each, 6 wood and 4 deer hide leave 44 and 46.
        Assert.Equal((44, 46), (pack.CountItems("$item_wood"), pack.CountItems("$item_deerhide")));
        Assert.Equal("mast|6|square,3,2.5,rawhide", Saved(ship, "KW_gen_sail"));
        Assert.NotNull(ship.Fittings.GetComponentInChildren<KwShipSail>());
    }

    [Fact]
    public void SeaBowspritToolSetsASparOnTheStemPostFromItsForm()
    {
        var (_, ship) = Launch();
        KwSeaPost stem = KwSeaRigSites.Posts(ship.Blueprint).Single(p => p.Top.z > 0f);
        Inventory pack = Hold(ship, "bowsprit", new Vector3(0.8f, ship.Hull.DeckTop + 0.05f, stem.Top.z - 1.5f));
        Assert.False(Click(ship, stem.Top, stem.Top + new Vector3(0f, 1.2f, 2.5f)));
        Type(0, "3");
        Type(1, "8");
        Choose(0, "One jib");
        Ok();
        Assert.Equal("Center: Bowsprit built\nUsed 3 $item_wood", MessageHud.Shown.Last());
        // From 50 wood, the 3 used leave 47.
        Assert.Equal(47, pack.CountItems("$item_wood"));
        Assert.Equal("bowsprit|3|8|1|rawhide", Saved(ship, "KW_gen_bowsprit"));
        Assert.NotNull(ship.Visual.Find("rig" + ship.Blueprint.Pieces.FindIndex(p => p.Prefab == "KW_gen_bowsprit")));
    }

    [Fact]
    public void SeaWindowAndDoorwayToolsCutOpeningsInTheHullSidesFromTheirForms()
    {
        // Flat sides on a deep frame, the deck low in them: room inside for a doorway.
        var (_, ship) = Own("SeaToolTestsWalled", "flat|5|5|", "|0.4|0.4", false);
        float deck = ship.Hull.DeckTop;
        Inventory pack = Hold(ship, "window", new Vector3(0.5f, deck + 0.05f, 0f));
        Click(ship, new Vector3(2.5f, deck + 1f, 0f), new Vector3(4.5f, deck + 1.2f, 0f));
        Type(0, "0.5");
        Ok();
        Assert.Contains("Center: Window cut\nUsed 2 $item_wood", MessageHud.Shown);
        // From 50 wood, the window's 2 leave 48.
        Assert.Equal(48, pack.CountItems("$item_wood"));
        Assert.EndsWith("|open=1,s,square,4,1.2,0.5,0.5,plain,down", Saved(ship, "KW_gen_planking"));
        // Hold refills the pack to 50, so the doorway's 3 wood leave 47, not 45.
        Hold(ship, "doorway", new Vector3(-0.5f, deck + 0.05f, 0f));
        Click(ship, new Vector3(-2.5f, deck + 1f, 0f), new Vector3(-4.5f, deck + 1.2f, 0f));
        Type(0, "1.4");
        Ok();
        Assert.Contains("Center: Doorway cut\nUsed 3 $item_wood", MessageHud.Shown);
        Assert.Equal(47, pack.CountItems("$item_wood"));
        // The window's opening stays first and the doorway follows it after a semicolon in the
        // same planking text. The plan then holds both.
        Assert.EndsWith("|open=1,s,square,4,1.2,0.5,0.5,plain,down;2,p,door,4,0.4,1.4,2,plain,door", Saved(ship, "KW_gen_planking"));
        Assert.Equal(2, ship.GetComponent<KwShipOpenings>().Plan.Openings.Count);
    }

    [Fact]
    public void SeaLadderToolHangsALadderDownTheHatchForItsCost()
    {
        // On the deeper frame 4 the hold under the hatch is deep enough for a ladder.
        var (_, ship) = Own("SeaToolTestsHatch", "round|4|4|", "", true);
        float deck = ship.Hull.DeckTop;
        // The hatch Own added on the centre line, 1 m ahead of the hull origin.
        Vector3 hatch = ship.Blueprint.Pieces.Single(p => p.Prefab == "KW_hatch_small").Position;
        Inventory pack = Hold(ship, "ladder", new Vector3(-0.6f, deck + 0.05f, hatch.z - 1.2f));
        Click(ship, hatch + new Vector3(0.1f, 0f, 0.1f), new Vector3(0f, deck + 1.6f, hatch.z - 1.2f));
        // The ladder tool opens no form, so the engine runs five frames here instead of inside Ok.
        EngineLoop.Run(5);
        Assert.Equal("Center: Ladder built (0.7 m)\nUsed 1 $item_wood", MessageHud.Shown.Last());
        // From 50 wood, the 1 used leaves 49.
        Assert.Equal(49, pack.CountItems("$item_wood"));
        Assert.Equal("ladder|0.67", Saved(ship, "KW_gen_ladder"));
        Assert.NotNull(ship.Fittings.GetComponentInChildren<KwLadderClimb>());
    }
}
