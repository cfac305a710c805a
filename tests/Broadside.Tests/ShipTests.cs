/*
 * Tests ships launched at sea as the player meets them: how they build, sail, anchor, carry cargo,
 * flood, steer and show themselves, and how pieces and fittings aboard behave. Each test launches
 * the plain Skiff or the Rich blueprint at its own spot from Sea. Rich is built once from the
 * Skiff with many fittings and saved to the library. Helpers stand the player aboard, take the
 * helm, press keys through the Input double and place hammer pieces. The tests then step the
 * engine and check positions, components, messages and saved data. Launched ships go into made,
 * and Dispose lets go of every control, resets the wind and destroys them, so each test starts
 * from a quiet sea.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// The shared "game" collection makes xUnit run these tests one at a time, since they all move the
/// same player, camera, wind and input.
/// </summary>
[Collection("game")]
public class ShipTests : System.IDisposable
{
    const string RichName = "ShipTestsRich";
    /// <summary>
    /// Spots grow without wrapping: x = 4000, 4040, 4080 and so on, with y 30 and z 100.
    /// </summary>
    static int slot;
    /// <summary>
    /// Set on Rich's first call, which builds and saves the blueprint. Later calls only launch it.
    /// </summary>
    static bool richMade;

    /// <summary>A fresh spot of open sea in this class's area, 40 m from the last.</summary>
    static Vector3 Sea() => new(4000f + 40f * slot++, 30f, 100f);

    /// <summary>The Skiff with a rail, a rudder, a wheel, a hatch, a mast with a top and a gaff sail, a bowsprit with a jib, a windlass and a name board, saved to the library.</summary>
    static GameObject Rich()
    {
        if (!richMade)
        {
            richMade = true;
            KwBlueprint skiff = KwBpLibrary.Load(KwReadyShips.Folder + "/Skiff");
            // Starts an empty blueprint under RichName and copies the Skiff's pieces in. The
            // rebuilt planking keeps its position and rotation but carries only the one joined
            // kw_span value.
            var rich = new KwBlueprint(RichName);
            // The planking gets a shuttered window on the port side.
            foreach (KwBpPiece piece in skiff.Pieces)
                rich.Pieces.Add(piece.Prefab != "KW_gen_planking" ? piece : new KwBpPiece(piece.Prefab, piece.Position, piece.Rotation,
                    new List<KwBpValue> { new("kw_span".GetStableHashCode(), KwOpeningText.Join(KwShipParts.Saved(piece),
                        KwOpeningText.Write(new[] { new KwOpening(1, KwOpening.Port, KwOpening.Square, 4f, 0.9f, 0.4f, 0.35f, KwOpening.Plain, KwOpening.Shutters) }))) }));
            // The rail gets the span text of the Skiff's last piece.
            string span = KwShipParts.Saved(skiff.Pieces.Last());
            KwBpHull hull = KwBpHull.Measure(skiff);
            // Pieces meant to stand on the deck take this sum, the measured origin's y plus
            // DeckTop, as their y.
            float deck = hull.Origin.y + hull.DeckTop;
            // Adds a piece on the centre line with no rotation. A key gives one value stored under
            // the key's stable hash, and no key gives an empty value list.
            void Add(string prefab, float y, float z, string key = null, string value = null) =>
                rich.Pieces.Add(new KwBpPiece(prefab, new Vector3(0f, y, z), Quaternion.identity,
                    key == null ? new List<KwBpValue>() : new List<KwBpValue> { new(key.GetStableHashCode(), value) }));
            Add("KW_gen_rail", 1.25f, 0.5f, "kw_span", span);
            Add("KW_rudder_meadows", 0.9f, 0.4f);
            Add("KW_helm", deck, 1.6f);
            Add("KW_hatch_small", deck, 3f);
            Add("KW_gen_sail", deck, 4.5f, "kw_span", KwMastSpec.Lone(new KwSailSpec(2, 6f, 3f, 3f, "")).With(new KwMastTops(false, 0f, 1, 4f, "")).ToString());
            Add("KW_anchor", deck, 7f);
            Add("KW_nameboard", 1.6f, 0.6f, "kw_name", "Tern");
            // The stem is the post with the greatest top z. The bowsprit sits on that post's top,
            // turned to look along the post's axis.
            KwSeaPost stem = KwSeaRigSites.Posts(skiff).OrderBy(p => p.Top.z).Last();
            rich.Pieces.Add(new KwBpPiece("KW_gen_bowsprit", stem.Top, Quaternion.LookRotation(stem.Axis),
                new List<KwBpValue> { new("kw_span".GetStableHashCode(), new KwBowsprit(2f, 10f, 1, "").ToString()) }));
            // The side ladder stands 1.3 m off the centre line at deck height, turned 90 degrees
            // about y.
            rich.Pieces.Add(new KwBpPiece("KW_gen_ladder", new Vector3(1.3f, deck, 5.5f), Quaternion.Euler(0f, 90f, 0f),
                new List<KwBpValue> { new("kw_span".GetStableHashCode(), "ladder|2") }));
            Launched.Save(rich);
        }
        // Each call launches a new ship at the next spot and keeps it for Dispose.
        return Kept(Launched.Ship(Sea(), RichName));
    }

    static GameObject Skiff() => Kept(Launched.Ship(Sea()));

    /// <summary>Ships this test launched, taken away after it so later frames stay quick.</summary>
    static readonly List<GameObject> made = new();

    static GameObject Kept(GameObject ship)
    {
        made.Add(ship);
        return ship;
    }

    /// <summary>
    /// Leave runs first, so the player lets go of any helm or attachment before the ships are
    /// destroyed. The wind goes back to forward at 0.5 after the tests that changed it.
    /// </summary>
    public void Dispose()
    {
        Leave();
        EnvMan.instance.SetWind(Vector3.forward, 0.5f);
        foreach (GameObject ship in made)
            if (ship != null) ZNetScene.instance.Destroy(ship);
        made.Clear();
        EngineLoop.Step();
    }

    /// <summary>Stands the player on the deck amidships and lets the ship see who is aboard.</summary>
    static Player Aboard(GameObject ship)
    {
        Player player = Startup.Player;
        // Leave first, so moving the player never drags along a hold on a previous helm or seat.
        // The single step afterwards lets the ship take note of the player aboard.
        Leave();
        player.transform.position = ship.transform.TransformPoint(new Vector3(0f, ship.GetComponent<KwShipBody>().Hull.DeckTop + 0.05f, 0f));
        EngineLoop.Step();
        return player;
    }

    /// <summary>Looks at a part from where the player stands and presses E.</summary>
    static void Use(Player player, Collider part)
    {
        // Both the player's look and the camera run from the eye to the centre of the part's
        // bounds, so the use press targets that collider. E is down for exactly one step.
        Vector3 look = part.bounds.center - player.m_eye.position;
        player.SetLookDir(look);
        GameCamera.instance.transform.SetPositionAndRotation(player.m_eye.position, Quaternion.LookRotation(look));
        Input.SetKey(KeyCode.E, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.E, false);
    }

    /// <summary>Takes the helm as the use key does: looks at it from the deck and presses E.</summary>
    static ShipControlls TakeHelm(GameObject ship)
    {
        Player player = Aboard(ship);
        ShipControlls helm = ship.GetComponentInChildren<ShipControlls>();
        Use(player, helm.GetComponent<Collider>());
        // The assert proves the press gave the player this helm. One more step follows before the
        // helm is returned.
        Assert.Same(helm, player.GetDoodadController());
        EngineLoop.Step();
        return helm;
    }

    /// <summary>
    /// Stops doodad control and any attachment and zeroes both movement axes, so no held input
    /// carries into the next test.
    /// </summary>
    static void Leave()
    {
        Player player = Startup.Player;
        player.StopDoodadControl();
        player.AttachStop();
        Input.SetAxis("Vertical", 0f);
        Input.SetAxis("Horizontal", 0f);
    }

    [Fact]
    public void LaunchedShipBuildsItselfInStages()
    {
        GameObject ship = Rich();
        Transform fittings = ship.transform.Find("ship/fittings");
        Assert.True(ship.GetComponent<KwShipBody>().Built);
        Assert.NotEmpty(ship.transform.Find("ship/colliders").GetComponentsInChildren<BoxCollider>());
        Ship game = ship.GetComponent<Ship>();
        // After the build, the steering force offset must lie below -3 and the sail force offset
        // at 0.5 or more.
        Assert.True(game.m_stearForceOffset < -3f && game.m_sailForceOffset >= 0.5f);
        Assert.Same(fittings.Find("rudder/blade").gameObject, game.m_rudderObject);
        Assert.NotNull(fittings.Find("sail").GetComponent<KwShipSail>());
        Assert.NotNull(fittings.Find("wheel").GetComponent<KwShipWheel>());
        Assert.NotNull(fittings.Find("hatch0").GetComponent<KwShipHatch>());
        Assert.NotNull(fittings.Find("windlass").GetComponent<KwShipWindlass>());
        Assert.NotNull(fittings.Find("name_board").GetComponent<KwShipNameBoard>());
        // At least one shield hook must exist among the fittings.
        Assert.Contains(fittings.GetComponentsInChildren<KwShieldHook>(), h => h != null);
        Assert.Contains(ship.transform.Find("ship/visual").GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0);
        Assert.NotNull(ship.GetComponent<KwHullHoles>());
    }

    [Fact]
    public void FullSailBeforeTheWindDrivesTheShipAhead()
    {
        GameObject ship = Rich();
        Ship game = ship.GetComponent<Ship>();
        EnvMan.instance.SetWind(ship.transform.forward, 1f);
        TakeHelm(ship);
        // The cloth's height and the jib's bounds diagonal, read before any sail is set, serve as
        // the furled baselines.
        Mesh cloth = ship.transform.Find("ship/fittings/sail/cloth0").GetComponent<MeshFilter>().sharedMesh;
        float furled = cloth.bounds.size.y;
        MeshFilter jib = ship.transform.Find("ship/fittings/bowsprit").GetComponentsInChildren<Transform>().First(t => t.name == "jib0").GetComponentInChildren<MeshFilter>();
        float jibFurled = jib.sharedMesh.bounds.size.magnitude;
        // Forward held for four frames must bring the speed setting to Full, which the assert
        // below checks. The axis is then released.
        Input.SetAxis("Vertical", 1f);
        EngineLoop.Run(4);
        Input.SetAxis("Vertical", 0f);
        Assert.Equal(Ship.Speed.Full, game.GetSpeedSetting());
        // After 100 frames the speed is taken along the ship's own forward axis.
        EngineLoop.Run(100);
        float ahead = Vector3.Dot(game.m_body.linearVelocity, ship.transform.forward);
        Leave();
        Assert.True(ahead > 1f, "speed " + ahead);
        // The set sail must stand over 1 m taller than furled, and the jib's diagonal must grow by
        // over 0.5 m.
        Assert.True(ship.transform.Find("ship/fittings/sail/cloth0").GetComponent<MeshFilter>().sharedMesh.bounds.size.y > furled + 1f);
        Assert.True(jib.sharedMesh.bounds.size.magnitude > jibFurled + 0.5f, $"{jibFurled} {jib.sharedMesh.bounds.size.magnitude}");
    }

    [Fact]
    public void WindlassDropsAndWeighsTheAnchorWhichHoldsTheShip()
    {
        GameObject ship = Rich();
        Ship game = ship.GetComponent<Ship>();
        EnvMan.instance.SetWind(ship.transform.forward, 1f);
        TakeHelm(ship);
        KwShipWindlass windlass = ship.GetComponentInChildren<KwShipWindlass>();
        KwShipAnchor anchor = ship.GetComponent<KwShipAnchor>();
        // With the anchor up, the windlass use returns true and lets it go.
        Assert.True(windlass.Interact(Startup.Player, false, false));
        Assert.True(anchor.Down);
        Assert.Contains("(at anchor)", windlass.GetHoverText());
        Assert.Equal("Center: You let go the anchor", MessageHud.Shown.Last());
        // The same full-sail order as the sailing test. With the anchor down, the forward speed
        // must stay under 0.5 after 100 frames, and the refusal message must show.
        Input.SetAxis("Vertical", 1f);
        EngineLoop.Run(4);
        Input.SetAxis("Vertical", 0f);
        EngineLoop.Run(100);
        Assert.True(Vector3.Dot(game.m_body.linearVelocity, ship.transform.forward) < 0.5f, "v=" + game.m_body.linearVelocity);
        Assert.Contains("Center: The anchor is down: weigh it at the windlass to sail", MessageHud.Shown);
        windlass.Interact(Startup.Player, false, false);
        Assert.False(anchor.Down);
        Assert.Equal("Center: You weigh the anchor", MessageHud.Shown.Last());
        Leave();
    }

    [Fact]
    public void CargoAboardWeighsTheShipDownAndWarnsWhenOverloaded()
    {
        GameObject ship = Skiff();
        Rigidbody body = ship.GetComponent<Rigidbody>();
        KwShipCargo cargo = ship.GetComponent<KwShipCargo>();
        float unladen = body.mass;
        Player player = Aboard(ship);
        Inventory pack = player.GetInventory();
        // 600 iron go into the player's pack while aboard. After the frames below, the ship's
        // cargo load must reach 5990 or more.
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 30 * 20);
        try
        {
            EngineLoop.Run(320);
            Assert.True(cargo.Load >= 5990f, "load " + cargo.Load);
            // The mass rises by Most, not by Load, within 5. That, together with the overloaded
            // flag, shows the added weight is capped at Most.
            Assert.Equal(unladen + cargo.Most, body.mass, 5f);
            Assert.True(cargo.Overloaded, "most " + cargo.Most);
            Assert.Contains("Center: The ship is overloaded: it sits as low as it can and crawls", MessageHud.Shown);
        }
        finally { pack.RemoveItem("$item_iron", 30 * 20); }
    }

    [Fact]
    public void BailingWithBScoopsWaterFromTheFloodedHoldOnly()
    {
        GameObject ship = Rich();
        KwShipFlood flood = ship.GetComponent<KwShipFlood>();
        // Adds 0.3 to every hold the flood tracks.
        for (int k = 0; k < flood.Holds.Holds; k++) flood.Holds.Add(k, 0.3f);
        Player player = Aboard(ship);
        EngineLoop.Run(10);
        MessageHud.Shown.Clear();
        // B pressed for one step while standing on deck, out of the hold, only gives the refusal
        // message.
        Input.SetKey(KeyCode.B, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.B, false);
        EngineLoop.Step();
        Assert.Equal("Center: Stand in the flooded hold to bail", MessageHud.Shown.Last());
        // The hatch is opened with E from the deck, and the player goes down through it to the hold floor under the opening's midship end, below the sea's level.
        Transform hatch = ship.transform.Find("ship/fittings/hatch0");
        Use(player, hatch.Find("leaf0").GetComponent<Collider>());
        EngineLoop.Run(30);
        Assert.True(hatch.GetComponent<KwShipHatch>().IsOpen);
        // The point lies ahead of the hatch by half the opening's y extent less 0.1 m, which keeps
        // it inside the opening. For an extent of 1 m it is 0.4 m ahead.
        Vector3 opening = hatch.position + ship.transform.forward * (KwHatch.Opening("KW_hatch_small").Value.y / 2f - 0.1f);
        // The ray reaches down at most 1 m and leaves out the Water layer, so it hits the hold
        // floor instead of the sea surface.
        Assert.True(Physics.Raycast(opening, Vector3.down, out RaycastHit floor, 1f, Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water")));
        // The hit must belong to the ship and lie below the water level. A player standing there
        // is down in the flooded hold.
        Assert.True(floor.collider.transform.IsChildOf(ship.transform) && floor.point.y < ZoneSystem.instance.m_waterLevel);
        float before = flood.Volume;
        player.transform.position = floor.point;
        Input.SetKey(KeyCode.B, true);
        // B is held for 120 frames, and the flood volume must fall by more than 0.02.
        EngineLoop.Run(120);
        Input.SetKey(KeyCode.B, false);
        EngineLoop.Step();
        Assert.True(flood.Volume < before - 0.02f);
        Assert.StartsWith("Center: Bailing: the hold is ", MessageHud.Shown.Last());
    }

    [Fact]
    public void HPushesTheSteeredShipOffUpAndUpright()
    {
        GameObject ship = Skiff();
        Rigidbody body = ship.GetComponent<Rigidbody>();
        TakeHelm(ship);
        // The ship is tipped 60 degrees about z and spun. One H press must then raise its vertical
        // speed by more than 3 and bring the tilt under 35 degrees.
        ship.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
        body.angularVelocity = Vector3.up;
        float rising = body.linearVelocity.y;
        Input.SetKey(KeyCode.H, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.H, false);
        Leave();
        Assert.Equal("Center: You push the ship off", MessageHud.Shown.Last());
        Assert.True(body.linearVelocity.y - rising > 3f);
        Assert.True(Vector3.Angle(ship.transform.up, Vector3.up) < 35f);
    }

    [Fact]
    public void HelmKeyHintsShowWhileSteering()
    {
        GameObject ship = Skiff();
        TakeHelm(ship);
        EngineLoop.Step();
        // The helm's key hint list must be active while steering and inactive after Leave and a
        // step.
        Transform list = KeyHints.instance.transform.Find(KwHelmKeys.Container);
        Assert.True(list.gameObject.activeSelf);
        Assert.Equal("Push off", list.Find("Broadside_Nudge/Text").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("B", list.Find("Broadside_Bail/key_bkg/Key").GetComponent<TMPro.TMP_Text>().text);
        Leave();
        EngineLoop.Step();
        Assert.False(list.gameObject.activeSelf);
    }

    [Fact]
    public void HelmsmanWalksToTheHelmAndTheRudderWheelAndTillerTurnTogether()
    {
        GameObject ship = Rich();
        Ship game = ship.GetComponent<Ship>();
        ShipControlls helm = TakeHelm(ship);
        Player player = Startup.Player;
        Assert.True(KwHelmsman.Mine != null && KwHelmsman.Mine.Steers);
        Vector3 toHelm = helm.m_attachPoint.position - player.transform.position;
        toHelm.y = 0f;
        // A dot product over 0.9 puts the move direction within about 26 degrees of the flat line
        // to the helm's attach point.
        Assert.True(Vector3.Dot(player.m_moveDir.normalized, toHelm.normalized) > 0.9f, "walks " + player.m_moveDir);
        // A second on, the helmsman stands still at the tiller, holding the helm.
        EngineLoop.Run(50);
        // After 50 frames the player must be within 0.2 m of the attach point and no longer
        // moving.
        Assert.True(Vector3.Distance(helm.m_attachPoint.position, player.transform.position) < 0.2f && player.m_moveDir == Vector3.zero);
        Assert.Same(game, player.GetControlledShip());
        Transform blade = game.m_rudderObject.transform, tiller = ship.transform.Find("ship/fittings/rudder/link/helm");
        KwShipWheel deckWheel = ship.GetComponentInChildren<KwShipWheel>();
        // The wheel stands just aft of the deck, so the tiller keeps the helm.
        Assert.Contains("Not linked to the rudder: Stand it on a deck or a cabin's roof", deckWheel.GetHoverText());
        Transform wheel = deckWheel.transform.Find("wheel");
        Quaternion tillerWas = tiller.localRotation;
        // Full right rudder for 100 frames. The rudder value must exceed 0.9 and the tiller must
        // turn more than 10 degrees.
        Input.SetAxis("Horizontal", 1f);
        EngineLoop.Run(100);
        float rudder = game.GetRudderValue();
        Leave();
        Assert.True(rudder > 0.9f, "rudder " + rudder);
        // The blade's yaw must equal -m_rudderRotationMax times the rudder value, and the wheel's
        // roll -280 times it. DeltaAngle compares modulo 360, so a reading of 330 matches -30.
        Assert.Equal(0f, Mathf.DeltaAngle(-game.m_rudderRotationMax * rudder, blade.localRotation.eulerAngles.y), 1f);
        Assert.Equal(0f, Mathf.DeltaAngle(-280f * rudder, wheel.localRotation.eulerAngles.z), 1f);
        Assert.True(Quaternion.Angle(tillerWas, tiller.localRotation) > 10f);
    }

    [Fact]
    public void CameraGoesToTheEyesBelowDeckAndPullsBackAtTheHelm()
    {
        GameObject ship = Skiff();
        Player player = Startup.Player;
        Leave();
        // The eye's local offset is subtracted so that the eye, not the feet, lands at ship-local
        // (0, 0.2, 1.1) under the deck.
        player.transform.position = ship.transform.TransformPoint(new Vector3(0f, 0.2f, 1.1f)) - player.m_eye.localPosition;
        EngineLoop.Step();
        // Below deck the camera sits at the eye within 0.01 m, with a near clip plane of 0.05.
        Assert.True(Vector3.Distance(player.m_eye.position, GameCamera.instance.transform.position) < 0.01f);
        Assert.Equal(0.05f, GameCamera.instance.GetComponent<Camera>().nearClipPlane, 3);
        TakeHelm(ship);
        player.SetLookDir(ship.transform.forward);
        EngineLoop.Step();
        // At the helm the boat camera distance is the larger of 12 and 1.5 times the hull length.
        // A 6 m hull gives 12, and a 10 m hull gives 15. It returns to 6 after leaving.
        Assert.Equal(Mathf.Max(12f, ship.GetComponent<KwShipBody>().Hull.Length * 1.5f), GameCamera.instance.m_maxDistanceBoat);
        Leave();
        EngineLoop.Step();
        Assert.Equal(6f, GameCamera.instance.m_maxDistanceBoat);
    }

    [Fact]
    public void BoardingLadderLandsTheSwimmerOnTheDeck()
    {
        GameObject ship = Skiff();
        Player player = Startup.Player;
        Leave();
        Ladder ladder = ship.GetComponentInChildren<Ladder>();
        // The player starts in the water, 1.5 m in front of the ladder and 1.5 m below it.
        player.transform.position = ladder.transform.position + ladder.transform.forward * 1.5f + Vector3.down * 1.5f;
        Assert.True(ladder.Interact(player, false, false));
        // Interact does not put the player at the target position straight away. One step later
        // the ship counts the player aboard.
        Assert.NotEqual(ladder.m_targetPos.position, player.transform.position);
        EngineLoop.Step();
        Assert.True(ship.GetComponent<Ship>().IsPlayerInBoat(player));
    }

    [Fact]
    public void MastClimbGoesUpToTheTopAndBackDown()
    {
        GameObject ship = Rich();
        Player player = Aboard(ship);
        KwMastClimb mast = ship.GetComponentInChildren<KwMastClimb>();
        // The player starts 0.8 m to the ship's right of the mast's parent, at deck height.
        player.transform.position = mast.transform.parent.position + ship.transform.right * 0.8f;
        Assert.Contains("Climb up to the fighting top", mast.GetHoverText());
        float deck = player.transform.position.y;
        mast.Interact(player, false, false);
        // The first use must lift the player over 3.5 m. The second use, with alt set, must bring
        // the player back within 0.5 m of the starting height.
        Assert.True(player.transform.position.y > deck + 3.5f, "at " + player.transform.position.y);
        Assert.Contains("Climb down to the deck", mast.GetHoverText());
        mast.Interact(player, false, true);
        Assert.True(Mathf.Abs(player.transform.position.y - deck) < 0.5f, "at " + player.transform.position.y);
    }

    [Fact]
    public void SideLadderClimbsFromTheWaterOntoTheDeckAndBackDown()
    {
        GameObject ship = Rich();
        Player player = Startup.Player;
        Leave();
        KwLadderClimb ladder = ship.transform.Find("ship/fittings").GetComponentInChildren<KwLadderClimb>();
        // The player starts 0.6 m in front of the side ladder and 1.8 m below it. The first use
        // puts the player aboard, and the second drops the player over 1 m below the ladder.
        player.transform.position = ladder.transform.position + ladder.transform.forward * 0.6f + Vector3.down * 1.8f;
        ladder.Interact(player, false, false);
        EngineLoop.Step();
        Assert.True(ship.GetComponent<Ship>().IsPlayerInBoat(player), "at " + ship.transform.InverseTransformPoint(player.transform.position));
        ladder.Interact(player, false, false);
        Assert.True(player.transform.position.y < ladder.transform.position.y - 1f, "at " + ship.transform.InverseTransformPoint(player.transform.position));
    }

    /// <summary>Builds a hammer piece on the deck at a ship-local point, aimed at from amidships as the player would.</summary>
    static bool Build(GameObject ship, string prefab, Vector3 local, float side = 1f)
    {
        Player player = Aboard(ship);
        // Off the middle line, so the aim down to the deck clears the player's own body.
        player.transform.position += ship.transform.right * side;
        player.SetPlaceMode(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        Assert.True(player.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()));
        return Click(ship, local);
    }

    /// <summary>Aims at a ship-local point from where the player stands and places the selected piece.</summary>
    static bool Click(GameObject ship, Vector3 local, Vector3? camera = null, bool free = true)
    {
        Player player = Startup.Player;
        Vector3 at = ship.transform.TransformPoint(local);
        Vector3 eye = camera.HasValue ? ship.transform.TransformPoint(camera.Value) : player.m_eye.position;
        GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye));
        player.UpdatePlacementGhost(false);
        player.m_noPlacementCost = free;
        try { return player.TryPlacePiece(player.GetSelectedPiece()); }
        finally { player.m_noPlacementCost = false; }
    }

    [Fact]
    public void PiecesBuiltOnTheDeckRideTheShipAndOthersAreRefused()
    {
        GameObject ship = Skiff();
        KwShipRiders riders = ship.GetComponent<KwShipRiders>();
        float deck = ship.GetComponent<KwShipBody>().Hull.DeckTop;
        // The crate must become the only rider, carried by this ship's riders.
        Assert.True(Build(ship, "BS_crate_small", new Vector3(0f, deck, 2f)));
        EngineLoop.Step();
        KwShipRider crate = Assert.Single(riders.Riders);
        Assert.Same(riders, crate.On);
        // Moving the ship 3 m sideways must carry the crate along, keeping it within 0.5 m of its
        // ship-local spot.
        ship.transform.position += Vector3.right * 3f;
        EngineLoop.Step();
        Assert.True(Vector3.Distance(ship.transform.TransformPoint(new Vector3(0f, deck, 2f)), crate.transform.position) < 0.5f);
        // A chest is refused on the deck with the cannons-only message, and the rider count stays
        // at one.
        Assert.False(Build(ship, "piece_chest_wood", new Vector3(0f, deck, 2.5f)));
        Assert.Equal("Center: " + KwShipRiderRules.OnlyCannons, MessageHud.Shown.Last());
        Assert.Single(riders.Riders);
    }

    [Fact]
    public void HammockAboardKeepsTheSpawnPointAndTheRespawnWithTheShip()
    {
        GameObject ship = Skiff();
        float deck = ship.GetComponent<KwShipBody>().Hull.DeckTop;
        Build(ship, "BS_hammock", new Vector3(0f, deck, -1.5f));
        // If this placement fails, the assert prints the last two hud messages.
        Assert.True(Click(ship, new Vector3(0f, deck, 1.5f)), string.Join(";", MessageHud.Shown.Skip(MessageHud.Shown.Count - 2)));
        EngineLoop.Step();
        Bed bed = ship.GetComponent<KwShipRiders>().Riders.Single().GetComponentInChildren<Bed>();
        Player player = Startup.Player;
        player.SetPlaceMode(null);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // The custom spawn point is cleared first, so the bed's Interact is what sets it.
        profile.m_customSpawnPoint = null;
        bed.Interact(player, false, false);
        Assert.Equal(bed.GetSpawnPoint(), profile.GetCustomSpawnPoint());
        ship.transform.position += Vector3.right * 5f;
        EngineLoop.Step();
        // After the ship moves 5 m, the bed stays current and the saved spawn point follows it
        // within 0.1 m.
        Assert.True(bed.IsCurrent());
        Assert.True(Vector3.Distance(bed.GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 0.1f);
        // Dead, the player waits for the search until the spawn point has followed the ship again.
        ship.transform.position += Vector3.forward * 5f;
        Game.instance.m_respawnAfterDeath = true;
        Vector3 point = Vector3.zero;
        bool found = false;
        // Up to 60 tries, with one engine step after each, until FindSpawnPoint reports a point.
        for (int i = 0; i < 60 && !found; i++, EngineLoop.Step()) found = Game.instance.FindSpawnPoint(out point, out _, 0.02f);
        // The respawn flag, the custom spawn point and the bed spawn memory are cleared before the
        // asserts, so a failing assert cannot leave them set.
        Game.instance.m_respawnAfterDeath = false;
        profile.m_customSpawnPoint = null;
        KwBedSpawn.Forget();
        Assert.True(found);
        Assert.True(Vector3.Distance(bed.GetSpawnPoint(), point) < 0.1f, $"{point} {bed.GetSpawnPoint()}");
    }

    [Fact]
    public void LoggingOutAboardPutsThePlayerBackOnTheShip()
    {
        GameObject ship = Skiff();
        Player player = Aboard(ship);
        Vector3 local = ship.transform.InverseTransformPoint(player.transform.position);
        // The player is saved aboard. The ship then moves 6 m to the right and the player 10 m to
        // the left before OnSpawned runs.
        player.Save(new ZPackage());
        ship.transform.position += Vector3.right * 6f;
        player.transform.position += Vector3.left * 10f;
        player.OnSpawned();
        EngineLoop.Run(5);
        // After spawning, the player must be back at the same ship-local spot within 0.3 m.
        Assert.True(Vector3.Distance(ship.transform.TransformPoint(local), player.transform.position) < 0.3f);
        Assert.Contains("[Info: Broadside] Broadside: back on the ship you logged off on.", BepInEx.Logging.ManualLogSource.Lines);
        // Spawned more than 40 m from where he logged off, the player is left where he is.
        player.Save(new ZPackage());
        Vector3 elsewhere = player.transform.position + Vector3.right * 50f;
        player.transform.position = elsewhere;
        player.OnSpawned();
        EngineLoop.Run(5);
        Assert.Equal(elsewhere, player.transform.position);
    }

    [Fact]
    public void ShipPinsOnTheMapFollowTheLaunchedShip()
    {
        GameObject ship = Skiff();
        Leave();
        // 260 frames let the ship's pin appear on the map within 0.5 m of the ship.
        EngineLoop.Run(260);
        Minimap.PinData pin = Minimap.instance.m_pins.Single(p => (p.m_pos - ship.transform.position).magnitude < 0.5f);
        Assert.Equal("Skiff", pin.m_name);
        ship.transform.position += Vector3.forward * 3f;
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        // Both the transform and the ZDO position move 3 m forward before the pins update again.
        zdo.SetPosition(ship.transform.position);
        EngineLoop.Run(260);
        Assert.True((pin.m_pos - ship.transform.position).magnitude < 0.5f, "pin " + pin.m_pos);
    }

    [Fact]
    public void SeaRemovalTakesTheLadderOffTheShipAndRefundsIt()
    {
        GameObject ship = Rich();
        Player player = Startup.Player;
        Inventory pack = player.GetInventory();
        // The wood count is taken before removal, so the refund is measured against it.
        int wood = pack.CountItems("$item_wood");
        Transform ladder = ship.transform.Find("ship/fittings").GetComponentInChildren<KwLadderClimb>().transform;
        Aboard(ship);
        Vector3 local = ship.transform.InverseTransformPoint(ladder.position);
        // The player stands on deck 2 m to one side of the ladder and 1.5 m ahead of it, in
        // ship-local terms.
        player.transform.position = ship.transform.TransformPoint(new Vector3(local.x - 2f, ship.GetComponent<KwShipBody>().Hull.DeckTop + 0.05f, local.z + 1.5f));
        player.SetPlaceMode(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        // The aim is 0.15 m above the ladder's origin.
        Vector3 at = ladder.position + Vector3.up * 0.15f;
        GameCamera.instance.transform.SetPositionAndRotation(player.m_eye.position, Quaternion.LookRotation(at - player.m_eye.position));
        MessageHud.Shown.Clear();
        player.RemovePiece();
        EngineLoop.Run(5);
        Assert.Equal("Center: Ladder removed\nGot back 2 $item_wood", MessageHud.Shown.Last());
        Assert.Equal(wood + 2, pack.CountItems("$item_wood"));
        Assert.DoesNotContain(ship.GetComponent<KwShipBody>().Blueprint.Pieces, p => p.Prefab == "KW_gen_ladder");
        Assert.Null(ship.transform.Find("ship/fittings").GetComponentInChildren<KwLadderClimb>());
        // The 2 refunded wood are taken back, so the shared pack ends as it began.
        pack.RemoveItem("$item_wood", 2);
    }

    [Fact]
    public void HatchLeavesSwingOpenAndShut()
    {
        GameObject ship = Rich();
        Player player = Aboard(ship);
        KwShipHatch hatch = ship.GetComponentInChildren<KwShipHatch>();
        Transform leaf = hatch.transform.Find("leaf0");
        Assert.Contains("Open", hatch.GetHoverText());
        Assert.True(hatch.Interact(player, false, false));
        EngineLoop.Run(40);
        Assert.True(hatch.IsOpen);
        Assert.Contains("Shut", hatch.GetHoverText());
        // Open leaves stand at 110 degrees within 1, and shut ones at 0.
        Assert.Equal(110f, Quaternion.Angle(Quaternion.identity, leaf.localRotation), 1f);
        hatch.Interact(player, false, false);
        EngineLoop.Run(40);
        Assert.False(hatch.IsOpen);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, leaf.localRotation), 1f);
    }

    [Fact]
    public void NameBoardRenamesTheShipAndTheHelmShowsIt()
    {
        GameObject ship = Rich();
        Player player = Aboard(ship);
        KwShipNameBoard board = ship.GetComponentInChildren<KwShipNameBoard>();
        ShipControlls helm = ship.GetComponentInChildren<ShipControlls>();
        Assert.Equal("Tern", board.GetText());
        Assert.StartsWith("<noparse>Tern</noparse>\n", helm.GetHoverText());
        EngineLoop.Run(260);
        Minimap.PinData pin = Minimap.instance.m_pins.Single(p => (p.m_pos - ship.transform.position).magnitude < 0.5f);
        Assert.True(board.Interact(player, false, false));
        // Interact queues the board as the text input's sign. The test sets the sign's text and
        // checks the board, the ship name and the helm's card three frames later, and the map pin
        // 260 frames after that.
        Assert.Same(board, TextInput.instance.m_queuedSign);
        TextInput.instance.m_queuedSign.SetText("Gull");
        EngineLoop.Run(3);
        Assert.Equal("Gull", board.GetText());
        Assert.Equal("Gull", ship.GetComponent<KwShipName>().Name);
        Assert.StartsWith("<noparse>Gull</noparse>\n", helm.GetHoverText());
        EngineLoop.Run(260);
        Assert.Equal("Gull", pin.m_name);
    }

    [Fact]
    public void HelmHoverCardTellsHullCargoAndWind()
    {
        GameObject ship = Rich();
        Aboard(ship);
        // With the wind straight from ahead, the card must show the sails drawing 0%.
        EnvMan.instance.SetWind(-ship.transform.forward, 1f);
        string card = ship.GetComponentInChildren<ShipControlls>().GetHoverText();
        Assert.Contains("Meadows hull", card);
        Assert.Contains("Cargo ", card);
        Assert.Contains("Wind right ahead: sails drawing 0%", card);
    }

    [Fact]
    public void ShipPanelShowsOnTheHudWhileAboard()
    {
        GameObject ship = Skiff();
        Aboard(ship);
        EngineLoop.Run(30);
        Transform panel = Hud.instance.m_rootObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "KW_ShipPanel");
        Assert.True(panel.gameObject.activeSelf);
        string texts = string.Join("\n", panel.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text));
        Assert.Contains("<b>Skiff</b>", texts);
        Assert.Contains("Hull: 100%", texts);
        Leave();
        // Twenty metres off to the side, no longer aboard, the panel must be hidden after 30
        // frames.
        Startup.Player.transform.position = ship.transform.position + Vector3.right * 20f;
        EngineLoop.Run(30);
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void ShieldHooksHangAndGiveBackAShieldAndDropItWhenTheShipBreaks()
    {
        GameObject ship = Rich();
        Player player = Aboard(ship);
        Inventory pack = player.GetInventory();
        KwShieldHook hook = ship.GetComponentInChildren<KwShieldHook>();
        // With no shield held, Interact still returns true but only tells the player to hold one.
        Assert.True(hook.Interact(player, false, false));
        Assert.Equal("Center: Hold a shield to hang it here", MessageHud.Shown.Last());
        pack.AddItem(ObjectDB.instance.GetItemPrefab("ShieldWood"), 1);
        ItemDrop.ItemData shield = pack.GetAllItems().Single(i => i.m_shared.m_name == "$item_shieldwood");
        Assert.True(hook.UseItem(player, shield));
        EngineLoop.Run(3);
        // Hanging takes the shield from the pack, and a second Interact gives it back. It is then
        // hung again before the break.
        Assert.Equal(0, pack.CountItems("$item_shieldwood"));
        Assert.True(hook.Interact(player, false, false));
        EngineLoop.Run(3);
        Assert.Equal(1, pack.CountItems("$item_shieldwood"));
        hook.UseItem(player, pack.GetAllItems().Single(i => i.m_shared.m_name == "$item_shieldwood"));
        EngineLoop.Run(3);
        // The shield drops already in the scene are counted, so the one the break makes is the
        // first after them.
        int before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("ShieldWood"));
        Vector3 hung = hook.transform.position;
        // Two frames after the ship is destroyed, a new shield drop must lie within 1 m of where
        // the hook hung.
        ship.GetComponent<WearNTear>().Destroy();
        EngineLoop.Run(2);
        ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("ShieldWood")).Skip(before).Single();
        Assert.True(Vector3.Distance(dropped.transform.position, hung) < 1f, $"{dropped.transform.position} {hung}");
    }

    [Fact]
    public void BoomAndJibSwingToTheSideAwayFromTheWind()
    {
        GameObject ship = Rich();
        TakeHelm(ship);
        Input.SetAxis("Vertical", 1f);
        EngineLoop.Run(4);
        Input.SetAxis("Vertical", 0f);
        Transform boom = ship.transform.Find("ship/fittings/sail/boom0");
        Transform jib = ship.transform.Find("ship/fittings/bowsprit").GetComponentsInChildren<Transform>().First(t => t.name == "jib0");
        // The jib's rotation after setting sail is the rest pose its later swing is measured from.
        Quaternion jibAtRest = jib.localRotation;
        (float, float) Swung(Vector3 wind)
        {
            // Sets the wind at full strength and runs 150 frames. It returns the boom's yaw and
            // the jib's yaw relative to rest, both as signed angles between -180 and 180.
            EnvMan.instance.SetWind(wind, 1f);
            EngineLoop.Run(150);
            return (Mathf.DeltaAngle(0f, boom.localRotation.eulerAngles.y),
                Mathf.DeltaAngle(0f, (Quaternion.Inverse(jibAtRest) * jib.localRotation).eulerAngles.y));
        }
        // First a wind along the ship's left with a 0.2 forward part, then its mirror along the
        // right. The boom must swing over 10 degrees, to opposite sides each time, and the jib
        // over 5 degrees with opposite signs.
        var (boomStarboard, jibStarboard) = Swung(-ship.transform.right + ship.transform.forward * 0.2f);
        var (boomPort, jibPort) = Swung(ship.transform.right + ship.transform.forward * 0.2f);
        Leave();
        Assert.True(Mathf.Abs(boomStarboard) > 10f && Mathf.Abs(boomPort) > 10f, $"{boomStarboard} {boomPort}");
        Assert.True(Mathf.Sign(boomStarboard) != Mathf.Sign(boomPort));
        Assert.True(Mathf.Abs(jibStarboard) > 5f && Mathf.Sign(jibStarboard) != Mathf.Sign(jibPort), $"{jibStarboard} {jibPort}");
    }

    [Fact]
    public void SeaCapToolCapsTheStemPostOnlyWhenItsCostIsMet()
    {
        GameObject ship = Skiff();
        KwShipBody body = ship.GetComponent<KwShipBody>();
        KwSeaPost stem = KwSeaRigSites.Posts(body.Blueprint).Single(p => p.Top.z > 0f);
        Player player = Startup.Player;
        Inventory pack = player.GetInventory();
        // All wood is removed, so the first cap click cannot be paid for.
        pack.RemoveItem("$item_wood", pack.CountItems("$item_wood"));
        // Build stands the player aboard and selects the cap tool. The result of its own click is
        // not used.
        Build(ship, "KW_tool_cap", Vector3.zero);
        player.transform.position = ship.transform.TransformPoint(new Vector3(0.8f, body.Hull.DeckTop + 0.05f, stem.Top.z - 1.5f));
        // Seen from above and astern of the post, as the camera behind the player sees it.
        Vector3 camera = stem.Top + new Vector3(0f, 1.2f, 2.5f);
        // free is false, so the cost applies. With 0 wood the cap is refused and no cap piece is
        // added.
        Click(ship, stem.Top, camera, false);
        Assert.Equal("Center: That needs 1 $item_wood (you have 0)", MessageHud.Shown.Last());
        Assert.DoesNotContain(body.Blueprint.Pieces, p => p.Prefab == "KW_gen_cap");
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
        // After one wood is added, the same click builds the cap. It uses that wood and puts the
        // cap in both the blueprint and the ship data saved in the ZDO.
        Click(ship, stem.Top, camera, false);
        EngineLoop.Run(5);
        Assert.EndsWith(": post cap built\nUsed 1 $item_wood", MessageHud.Shown.Last());
        Assert.Equal(0, pack.CountItems("$item_wood"));
        Assert.Contains(body.Blueprint.Pieces, p => p.Prefab == "KW_gen_cap");
        string saved = ship.GetComponent<ZNetView>().GetZDO().GetString(KwShipBody.Key, "");
        Assert.Contains(KwShipData.Unpack(saved).Pieces, p => p.Prefab == "KW_gen_cap");
    }

    [Fact]
    public void ShutterLeavesOpenAndShutOnTheHull()
    {
        GameObject ship = Rich();
        Player player = Aboard(ship);
        // The first opening leaf on the ship, which the Rich planking's shutters provide.
        KwShipOpeningLeaf leaf = ship.GetComponentsInChildren<KwShipOpeningLeaf>().First();
        Quaternion shut = leaf.transform.localRotation;
        Assert.EndsWith("] Open", leaf.GetHoverText());
        Assert.True(leaf.Interact(player, false, false));
        EngineLoop.Run(60);
        Assert.DoesNotContain("] Open", leaf.GetHoverText());
        // Open means turned over 45 degrees from the shut pose. Shutting again must bring it back
        // within 1 degree.
        Assert.True(Quaternion.Angle(shut, leaf.transform.localRotation) > 45f);
        leaf.Interact(player, false, false);
        EngineLoop.Run(60);
        Assert.EndsWith("] Open", leaf.GetHoverText());
        Assert.True(Quaternion.Angle(shut, leaf.transform.localRotation) < 1f);
    }
}
