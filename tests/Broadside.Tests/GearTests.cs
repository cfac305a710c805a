/*
 * Builds a small test ship from a blueprint in code and checks the steering gear that joins its
 * wheel to its rudder. Deep lays out two keels, hull and deck, puts a rudder on the aft keel's
 * rudder socket and a wheel on the deck, and can add one more piece that may be in the gear's way;
 * it then saves and launches the ship. The ship field holds the one launched ship: each Deep call
 * and Dispose destroy it, and Dispose also frees the input and the player's controls. The tests
 * read linked or refused from the rudder's children and the wheel's hover text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

[Collection("game")]
public class GearTests : System.IDisposable
{
    /// <summary>
    /// Counts launches across tests and spaces them: x = 8060 + 60 × (slot mod 7), so slots 0–6
    /// land from 8060 to 8420 and the eighth reuses 8060.
    /// </summary>
    static int slot;
    GameObject ship;

    /// <summary>
    /// A null span gives an empty value list, otherwise a single value keyed by the stable hash of
    /// "kw_span"; a null turn means no rotation.
    /// </summary>
    static KwBpPiece Piece(string prefab, Vector3 at, string span = null, Quaternion? turn = null) =>
        new(prefab, at, turn ?? Quaternion.identity, span == null ? new List<KwBpValue>() : new List<KwBpValue> { new("kw_span".GetStableHashCode(), span) });

    /// <summary>The Skiff's keels under a deep frame (6 m wide, 2.2 m tall), the rudder on the aft keel's socket,
    /// the wheel on the deck 3.5 m ahead of it and a piece more on the middle line at a given z.</summary>
    GameObject Deep(string name, string prefab = null, float z = 0f, string span = null)
    {
        // The same keel string feeds both keel pieces and KwKeelSpec.TryParse, so the rudder
        // socket is read off the shape that is built.
        const string keel = "keel|4|1|q|1|2|0.3|0.35", hullSpan = "round|5|5|8|q@4:1:2.85/q@4:1:2.85";
        var bp = new KwBlueprint(name);
        // Same place as the next keel but turned 180° about y by the quaternion (0, 1, 0, 0);
        // being Pieces[0], it is the one taken as aft below.
        bp.Pieces.Add(Piece("KW_gen_keel", new Vector3(0f, 0.9f, 4.5f), keel, new Quaternion(0f, 1f, 0f, 0f)));
        bp.Pieces.Add(Piece("KW_gen_keel", new Vector3(0f, 0.9f, 4.5f), keel));
        bp.Pieces.Add(Piece("KW_gen_planking", new Vector3(0f, 1.25f, 0.5f), hullSpan));
        bp.Pieces.Add(Piece("KW_gen_deck", new Vector3(0f, 1.25f, 0.5f), hullSpan));
        KwKeelSpec.TryParse(keel, out KwKeelSpec spec);
        KwDef def = KwKeel.Custom(spec);
        KwBpPiece aft = bp.Pieces[0];
        // The rudder snap's offset from the keel pivot (pivot x and y used as x and z) is turned
        // by the aft keel's rotation and added to its position, so the rudder sits on that socket.
        bp.Pieces.Add(Piece("KW_rudder_meadows", aft.Position + aft.Rotation * (def.Snaps.First(s => s.prefab == "Rudder").position - new Vector3(def.Pivot.x, 0f, def.Pivot.y)).ToUnity()));
        KwBpHull hull = KwBpHull.Measure(bp);
        // The world height of the deck top, so the wheel and the extra piece stand on the deck and
        // not inside the hull.
        float deck = hull.Origin.y + hull.DeckTop;
        bp.Pieces.Add(Piece("KW_helm", new Vector3(0f, deck, 4f)));
        if (prefab != null) bp.Pieces.Add(Piece(prefab, new Vector3(0f, deck, z), span));
        Launched.Save(bp);
        // Only one test ship exists at a time; the refusal test's loop relies on this to read the
        // new ship alone.
        if (ship != null) ZNetScene.instance.Destroy(ship);
        return ship = Launched.Ship(new Vector3(8060f + 60f * (slot++ % 7), 30f, 80f), name);
    }

    public void Dispose()
    {
        Player player = Startup.Player;
        // Steering and control are let go before the ship is destroyed, so a failing test does not
        // leave the player at the helm for the next one.
        Input.SetAxis("Horizontal", 0f);
        player.StopDoodadControl();
        player.AttachStop();
        if (ship != null) ZNetScene.instance.Destroy(ship);
        EngineLoop.Step();
    }

    [Fact]
    public void SteeringGearLinksTheWheelToTheRudderOnAHullWithRoom()
    {
        Deep("GearTestsDeep");
        Transform rudder = ship.transform.Find("ship/fittings/rudder");
        KwRudderGearLook look = rudder.GetComponent<KwRudderGearLook>();
        KwShipWheel wheel = ship.GetComponentInChildren<KwShipWheel>();
        // The gear's refusal words go into the failure message.
        Assert.True(look.Gear.Linked, "refused: " + look.Gear.Words);
        Assert.NotNull(rudder.Find("gear/fixed"));
        Assert.Null(rudder.Find("link/helm"));
        Transform shaft = rudder.Find("gear/shaft1");
        Quaternion still = shaft.localRotation;
        // Linked, the wheel holds the helm: its hover is the helm's card and the helmsman stands at it.
        Assert.DoesNotContain("Not linked", wheel.GetHoverText());
        ShipControlls helm = ship.GetComponentInChildren<ShipControlls>();
        Assert.True(Vector3.Distance(wheel.transform.Find("stand").position, helm.m_attachPoint.position) < 0.01f);

        Player player = Startup.Player;
        player.transform.position = ship.transform.TransformPoint(new Vector3(0f, ship.GetComponent<KwShipBody>().Hull.DeckTop + 0.05f, 0f));
        EngineLoop.Step();
        Assert.True(helm.Interact(player, false, false));
        Input.SetAxis("Horizontal", 1f);
        EngineLoop.Run(100);
        Ship game = ship.GetComponent<Ship>();
        float turned = game.GetRudderValue();
        Assert.True(turned > 0.9f, "rudder " + turned);
        // The rudder turns −35° per unit of rudder value: at 1.0 eulerAngles reads 325°, which
        // DeltaAngle folds back to −35 so the 1° check holds.
        Assert.Equal(0f, Mathf.DeltaAngle(-35f * turned, game.m_rudderObject.transform.localRotation.eulerAngles.y), 1f);
        Assert.True(Quaternion.Angle(still, shaft.localRotation) > 45f);
        // The wheel turns −280° per unit of rudder value about z, so at 1.0 it has gone 280°
        // round.
        Assert.Equal(0f, Mathf.DeltaAngle(-280f * turned, wheel.transform.Find("wheel").localRotation.eulerAngles.z), 1f);
    }

    [Fact]
    public void SteeringGearIsRefusedWithItsReasonWhereTheShaftCannotPass()
    {
        // A ladder hanging through the deck ahead of the stern post leaves no way for the shaft;
        // a hatch over the post takes the deck the shaft comes up under.
        foreach (var (name, prefab, z, span, reason) in new[]
        {
            ("GearTestsLadder", "KW_gen_ladder", 2f, "ladder|2", "No clear way under its deck for the steering shaft"),
            ("GearTestsHatch", "KW_hatch_small", 1.4f, null, "Its deck does not reach back to the stern post"),
        })
        {
            // Each pass replaces the previous pass's ship, so the lookups below read only the ship
            // just built.
            Deep(name, prefab, z, span);
            Transform rudder = ship.transform.Find("ship/fittings/rudder");
            Assert.Contains("Not linked to the rudder: " + reason, ship.GetComponentInChildren<KwShipWheel>().GetHoverText());
            Assert.Null(rudder.Find("gear"));
            Assert.NotNull(rudder.Find("link/helm"));
        }
    }
}
