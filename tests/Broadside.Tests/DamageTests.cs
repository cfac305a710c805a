/*
 * Tests how a launched ship takes shot damage and is mended, by driving the running game through
 * shared helpers. Each test launches a ship at sea at its own z. Shots are made by building a
 * Projectile and stepping the engine until it hits. The player is aimed by setting its look
 * direction before a hammer repair or an interaction. Some helpers first write blueprint JSON into
 * the blueprint folder so the launch builds that ship. Results are read from the ship's hole,
 * flood, rig and rail components and from its ZDO, and Dispose clears build mode after each test.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Broadside.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, and these need that because they all move
/// the same player and step the same engine loop.
/// </summary>
[Collection("game")]
public class DamageTests : IDisposable
{
    /// <summary>
    /// One player is shared by every test and helper, so each position it takes is whatever the
    /// last helper set.
    /// </summary>
    static Player Me => Startup.Player;

    /// <summary>Each test leaves the player out of build mode.</summary>
    public void Dispose() => Me.SetPlaceMode(null);

    /// <summary>The player takes up the hammer's build mode.</summary>
    static void Hammer() => Me.SetPlaceMode(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);

    /// <summary>An item's name as the inventory counts it.</summary>
    static string Named(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    /// <summary>A ship launched in this area at sea, at the given z.</summary>
    static GameObject Ship(float z) => Launched.Ship(new Vector3(5000f, 30f, z));

    /// <summary>The skiff's pieces as a blueprint of a name, its planking's text carrying more, with more pieces.</summary>
    static string Plan(string name, string planking, string pieces) => $$"""
{ "name": "{{name}}", "format": 1, "pieces": [
  { "prefab": "KW_gen_keel", "pos": [0, 0.9, 4.5], "rot": [0, 1, 0, 0], "s": { "kw_span": "keel|4|1|q|1|2|0.3|0.35" } },
  { "prefab": "KW_gen_keel", "pos": [0, 0.9, 4.5], "rot": [0, 0, 0, 1], "s": { "kw_span": "keel|4|1|q|1|2|0.3|0.35" } },
  { "prefab": "KW_gen_planking", "pos": [0, 1.25, 0.5], "rot": [0, 0, 0, 1], "s": { "kw_span": "{{Span}}{{planking}}" } },
  { "prefab": "KW_gen_deck", "pos": [0, 1.25, 0.5], "rot": [0, 0, 0, 1], "s": { "kw_span": "{{Span}}" } }{{pieces}}
] }
""";

    /// <summary>
    /// Planking, deck and rail all use this same span text, and the planking appends its extra text
    /// straight after it.
    /// </summary>
    const string Span = "round|2|2|8|q@4:1:2.85/q@4:1:2.85";

    /// <summary>A 6 m mast carrying a square linen sail (piece 4), and a rudder (piece 5).</summary>
    const string Rig = """
,
  { "prefab": "KW_gen_sail", "pos": [0, 1.3, 5], "rot": [0, 0, 0, 1], "s": { "kw_span": "sail|square|6|3|3|linen" } },
  { "prefab": "KW_rudder_meadows", "pos": [0, 1.2, 0.4], "rot": [0, 0, 0, 1] }
""";

    /// <summary>A blueprint saved to the blueprint folder and launched at z.</summary>
    static GameObject Saved(string name, string text, float z)
    {
        // WriteAllText throws when the folder is absent, so the folder is made first; this does
        // nothing if it already exists.
        Directory.CreateDirectory(KwBpLibrary.Folder);
        // The file is named after the blueprint, so a later save under the same name replaces the
        // earlier file.
        File.WriteAllText(Path.Combine(KwBpLibrary.Folder, name + ".json"), text);
        return Launched.Ship(new Vector3(5000f, 30f, z), name);
    }

    /// <summary>The rigged skiff launched at z with its sails set full, as the helm's forward key sets them, the player aboard.</summary>
    static GameObject Rigged(float z)
    {
        // With Rig appended, the pieces are keel 0, keel 1, planking 2, deck 3, sail 4 and rudder
        // 5, which are the indices the rig tests read.
        GameObject ship = Saved("DamageRig", Plan("DamageRig", "", Rig), z);
        // The player goes aboard and one frame runs before the helm is used, so the forward
        // presses come from someone on deck.
        Me.transform.position = Deck(ship);
        EngineLoop.Step();
        for (int i = 0; i < 4; i++) ship.GetComponent<Ship>().Forward();
        EngineLoop.Run(30);
        return ship;
    }

    /// <summary>The player fires a ball of the given blunt damage from a point along a way and steps until it lands.</summary>
    static void Fire(Vector3 from, Vector3 way, float blunt, Vector3? stand = null)
    {
        // The shooter stands behind the gun, or where the test puts the player.
        Me.transform.position = stand ?? from - way.normalized * 2f;
        // The ball is a bare GameObject with a Projectile, so nothing but the blunt damage set
        // here reaches the ship.
        var ball = new GameObject("test ball");
        ball.transform.position = from;
        var shot = ball.AddComponent<Projectile>();
        shot.m_damage.m_blunt = blunt;
        // The velocity is 48 m/s along the normalised way. From the 8 m of Broadside, the ball
        // reaches the hull in about 0.17 s, roughly nine 0.02 s frames.
        shot.Setup(Startup.Player, way.normalized * 48f, 10f, null, null, null);
        // At most 60 frames are stepped, which is 1.2 s at the 0.02 s frame Pass restores. The
        // loop stops on the first frame that reports a hit.
        for (int i = 0; i < 60 && !shot.m_didHit; i++) EngineLoop.Step();
        Assert.True(shot.m_didHit, "the ball hit nothing");
    }

    /// <summary>A ball from 8 m off the port side, at a height over the ship's origin (0.4: above the waterline).</summary>
    static void Broadside(GameObject ship, float blunt, float up = 0.4f, float along = 0f) =>
        Fire(ship.transform.TransformPoint(new Vector3(-8f, up, along)), ship.transform.right, blunt);

    /// <summary>A ball from ahead through the sail, beside the mast, the player staying on deck so the sail stays set.</summary>
    static void ThroughTheSail(GameObject ship) =>
        Fire(On(ship, 0.8f, 4.2f, 8f), -ship.transform.forward, 60f, Deck(ship));

    /// <summary>Where the player stands on the skiff's deck, aft of the mast.</summary>
    static Vector3 Deck(GameObject ship) => On(ship, 0f, 0.45f, -2f);

    /// <summary>Runs frames of a given length, as time passing faster.</summary>
    static void Pass(float step, int frames, Func<bool> until)
    {
        (EngineLoop.FrameTime, Time.fixedDeltaTime) = (step, step);
        // Frame time and the physics step are set equal, so one frame advances the game by step
        // seconds. For example, Pass(1f, 600, …) covers up to ten minutes of game time. The
        // finally puts both back to 0.02 s even when a step or the condition throws, so later
        // tests run at the normal rate.
        try { for (int i = 0; i < frames && !until(); i++) EngineLoop.Step(); }
        finally { (EngineLoop.FrameTime, Time.fixedDeltaTime) = (0.02f, 0.02f); }
    }

    /// <summary>A point off a ship, in the ship's own frame.</summary>
    static Vector3 On(GameObject ship, float x, float y, float z) => ship.transform.TransformPoint(new Vector3(x, y, z));

    /// <summary>The player stands off a point and looks at it; the camera follows the look.</summary>
    static void Aim(Vector3 at, Vector3 from)
    {
        // The feet go 1.6 m below the eye point, so the eye ends up at from.
        Me.transform.position = from - Vector3.up * 1.6f;
        Vector3 way = (at - from).normalized;
        Me.m_lookDir = way;
        // Yaw is taken from the horizontal part of the way only, so at must not lie straight above
        // or below from.
        Me.m_lookYaw = Quaternion.LookRotation(new Vector3(way.x, 0f, way.z));
        // Pitch is the negated angle of the way above the horizon. Looking 30° down (way.y = -0.5)
        // gives a pitch of +30.
        Me.m_lookPitch = -Mathf.Asin(way.y) * Mathf.Rad2Deg;
        // Two frames let the camera and hover detection catch up with the new look before the
        // caller acts.
        EngineLoop.Run(2);
    }

    /// <summary>
    /// A 60 blunt ball cuts one hole at once, and the hole's part index points into the blueprint's
    /// piece list at the planking.
    /// </summary>
    [Fact]
    public void HeavyHitIsRoutedToOwnerAndPart()
    {
        GameObject ship = Ship(100f);
        var wear = ship.GetComponent<WearNTear>();
        float health = wear.GetHealth();
        Broadside(ship, 60f);
        KwHullHole hole = Assert.Single(ship.GetComponent<KwHullHoles>().Holes);
        Assert.Equal("KW_gen_planking", ship.GetComponent<KwHullHoles>().Blueprint.Pieces[hole.Part].Prefab);
        Assert.True(wear.GetHealth() < health);
        // A machine that doesn't own the ship only passes the shot on.
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        long mine = zdo.GetOwner();
        health = wear.GetHealth();
        // Setting the owner to any other id makes this machine a non-owner. The finally restores
        // the owner even if the shot's own assert fails.
        zdo.SetOwner(mine + 1);
        try { Broadside(ship, 60f, 0.4f, 1.5f); }
        finally { zdo.SetOwner(mine); }
        // The second shot, 1.5 m along from the first, adds no hole and costs no health while
        // another machine owns the ship.
        Assert.Single(ship.GetComponent<KwHullHoles>().Holes);
        Assert.Equal(health, wear.GetHealth());
    }

    /// <summary>
    /// Two 15 blunt balls are needed: the first only records wear in the ZDO, and the second,
    /// landing on that wear, opens the hole.
    /// </summary>
    [Fact]
    public void LightHitsWearTheHullThenCutAHoleInItsMeshAndColliders()
    {
        GameObject ship = Ship(130f);
        var holes = ship.GetComponent<KwHullHoles>();
        MeshFilter look = ship.transform.Find("ship/visual").GetComponentsInChildren<MeshFilter>().First(f => f.name == "look_hull");
        int triangles = look.sharedMesh.triangles.Length;
        // The inactive colliders are included and listed before the hit, so the later check can
        // find one that the hole has turned off.
        var boxes = ship.transform.Find("ship/colliders").GetComponentsInChildren<BoxCollider>(true);
        Broadside(ship, 15f);
        Assert.Empty(holes.Holes);
        Assert.NotEqual("", ship.GetComponent<ZNetView>().GetZDO().GetString(KwHullHoleText.WearHash, ""));
        Broadside(ship, 15f);
        Assert.Single(holes.Holes);
        // The mesh and collider cut is checked only after ten more frames have run.
        EngineLoop.Run(10);
        Assert.NotEqual(triangles, look.sharedMesh.triangles.Length);
        Assert.Contains(boxes, b => !b.enabled);
    }

    [Fact]
    public void WaterLeaksInBelowTheWaterlineSpillsOverTheBulkheadAndSinksTheShip()
    {
        GameObject ship = Ship(160f);
        var flood = ship.GetComponent<KwShipFlood>();
        // The shot is 0.15 m above the ship's origin, below the 0.4 m the helpers treat as above
        // the waterline.
        Broadside(ship, 60f, 0.15f);
        // The hold index comes from the hole's z along the ship. The later use of 1 - holed relies
        // on there being exactly two holds, 0 and 1.
        int holed = flood.Holds.At(Assert.Single(ship.GetComponent<KwHullHoles>().Holes).Place.z);
        EngineLoop.Run(100);
        Assert.True(flood.Holds.VolumeOf(holed) > 0f);
        // The hull settles with the water in it until its deck is under the sea.
        ship.transform.position += Vector3.down * 1.2f;
        Pass(1f, 100, () => false);
        Assert.True(flood.Holds.VolumeOf(1 - holed) > 0f);
        // The holds' text must match what is stored in the ZDO under the parts key's stable hash.
        Assert.Equal(flood.Holds.Text(), ship.GetComponent<ZNetView>().GetZDO().GetString(KwShipFlood.PartsKey.GetStableHashCode(), ""));
        // Up to 600 game seconds are allowed for the ship to sink. A destroyed Unity object
        // compares equal to null, which ends the loop.
        Pass(1f, 600, () => ship == null);
        Assert.True(ship == null);
    }

    [Fact]
    public void AnOpenPortholeBelowTheWaterlineLetsTheSeaIn()
    {
        GameObject ship = Saved("DamageOpen", Plan("DamageOpen", "|open=1,p,round,4,0.1,0.4,0.4,plain,lid", ""), 460f);
        var flood = ship.GetComponent<KwShipFlood>();
        KwShipOpeningLeaf lid = Assert.Single(ship.GetComponentsInChildren<KwShipOpeningLeaf>());
        Assert.Contains("Below the waterline", lid.GetHoverText());
        EngineLoop.Run(50);
        // With the lid shut, the ship first lies dry for 50 frames.
        Assert.True(flood.Volume < KwFloodHolds.Dry);
        Assert.True(lid.Interact(Me, false, false));
        EngineLoop.Run(50);
        float water = flood.Volume;
        Assert.True(water > 0.001f);
        Assert.True(lid.Interact(Me, false, false));
        EngineLoop.Run(50);
        // After the lid is shut again, the water already aboard stays put to three decimals:
        // closing stops the inflow but doesn't pump the water out.
        Assert.Equal(water, flood.Volume, 3);
    }

    [Fact]
    public void RepairKitPatchesAHoleAimedAtAndStopsItsLeak()
    {
        // The recipe is checked first: it is made at the workbench from 4 Wood and 2 Resin.
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == KwRepairKit.Name);
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        Assert.Equal(new[] { "Wood:4", "Resin:2" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        GameObject ship = Ship(190f);
        // The hole is made clear of the boarding ladder amidships, which would stand between it and the eye.
        Broadside(ship, 60f, 0.7f, 1.5f);
        KwHullHoles holes = ship.GetComponent<KwHullHoles>();
        Vector3 hole = ship.transform.TransformPoint(Assert.Single(holes.Holes).Place);
        Inventory pack = Me.GetInventory();
        // Every kit is cleared out of the pack so the first Interact runs with none.
        pack.RemoveItem(KwRepairKit.Label, pack.CountItems(KwRepairKit.Label));
        // The eye sits 2.5 m out to port and 0.6 m up from the hole, in the ship's frame, looking
        // back at it.
        Aim(hole, hole + ship.transform.TransformDirection(new Vector3(-2.5f, 0.6f, 0f)));
        MessageHud.Shown.Clear();
        // When nothing is hovered the chain yields null and IsType fails, so this also checks that
        // the aim lands on the hole.
        var spot = Assert.IsType<KwHullPatchSpot>(Me.GetHoverObject()?.GetComponent<KwHullPatchSpot>());
        Assert.False(spot.Interact(Me, false, false));
        Assert.Contains("Center: A Wooden Repair Kit patches the hole (made at a workbench)", MessageHud.Shown);
        Assert.Single(holes.Leaking);

        // Two kits are given so that the count afterwards shows exactly one was used.
        pack.AddItem(KwRepairKit.Prefab, 2);
        Assert.Contains("Patch the hole", spot.GetHoverText());
        Assert.True(spot.Interact(Me, false, false));
        EngineLoop.Run(2);
        Assert.Equal(1, pack.CountItems(KwRepairKit.Label));
        Assert.Empty(holes.Leaking);
        Assert.StartsWith("Patched hole", spot.GetHoverText());
        // A patched hole refuses a second patch, so no further kit is taken.
        Assert.False(spot.Interact(Me, false, false));
    }

    [Fact]
    public void HammerRepairMendsTheHoleAimedAt()
    {
        GameObject ship = Ship(220f);
        Broadside(ship, 60f, 0.7f);
        KwHullHoles holes = ship.GetComponent<KwHullHoles>();
        Vector3 hole = ship.transform.TransformPoint(Assert.Single(holes.Holes).Place);
        Hammer();
        Aim(hole, hole + ship.transform.TransformDirection(new Vector3(-2.5f, 0.6f, 0f)));
        MessageHud.Shown.Clear();
        // The hammer's repair removes the hole from the list entirely, whereas the kit only stops
        // its leak.
        Assert.True(ship.GetComponent<WearNTear>().Repair());
        Assert.Empty(holes.Holes);
        Assert.Contains("TopLeft: A hole in the hull is mended: nothing more to mend", MessageHud.Shown);
    }

    [Fact]
    public void BreakingUpIsRefusedWhileAboardElseSpillsMaterialsIntoCrates()
    {
        GameObject ship = Ship(250f);
        Hammer();
        // The workbench stands 4 m to port, within reach of the ship.
        Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), On(ship, -4f, 1f, 0f), Quaternion.identity);
        // A crate built aboard rides with the ship.
        Piece crate = ZNetScene.instance.GetPrefab("BS_crate_small").GetComponent<Piece>();
        Assert.Contains(crate.m_resources, r => r.m_resItem.name == "Wood");
        Assert.True(Me.SetSelectedPiece(crate));
        Aim(On(ship, 0f, 0.45f, 1.5f), On(ship, 0f, 2.65f, -1f));
        // Placement cost is lifted only around the click, so the crate's wood is not taken from
        // the pack.
        Me.m_noPlacementCost = true;
        // The press and the release each get a frame, so the game sees the button go down and then
        // up as one click.
        Input.SetKey(KeyCode.Mouse0, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.Mouse0, false);
        EngineLoop.Step();
        Me.m_noPlacementCost = false;
        KwShipRider rider = Assert.Single(ship.GetComponent<KwShipRiders>().Riders);
        Assert.True(rider.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 3));
        // The wood expected back is the blueprint's own wood cost plus the crate's wood, since the
        // crate is broken up with the ship.
        int wood = KwBpCost.Of(ship.GetComponent<KwShipBody>().Blueprint).Single(c => c.item == "Wood").amount
            + crate.m_resources.Where(r => r.m_resItem.name == "Wood").Sum(r => r.m_amount);
        // Jumping over the aft deck, looking at the deck ahead.
        Aim(On(ship, 0f, 0.45f, 1f), On(ship, 0f, 2.3f + 1.6f, -3.5f));
        EngineLoop.Run(15);
        MessageHud.Shown.Clear();
        // While the player is still over the deck, breaking up is refused and the reason is shown
        // both centred and as the hover name.
        Assert.False(Me.RemovePiece());
        Assert.Contains("Center: Everyone must leave the ship first", MessageHud.Shown);
        Assert.Equal("Everyone must leave the ship first", Hud.instance.m_hoverName.text);

        Vector3 side = On(ship, -0.9f, 0.6f, 0f);
        // The eye is 3.4 m out to port at 1.1 m, which puts the player off the ship while still
        // aiming at its side.
        Aim(side, On(ship, -3.4f, 1.1f, 0f));
        EngineLoop.Run(15);
        Assert.Contains("break up the ship", Hud.instance.m_hoverName.text);
        Assert.True(Me.RemovePiece());
        EngineLoop.Run(2);
        // Two frames after removal the ship object is destroyed, and the crate riding it goes too
        // (rider == null).
        Assert.True(ship == null);
        // Only cargo crates within 15 m of the struck side are counted, so crates left by other
        // tests elsewhere are not.
        var crates = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => c.name.StartsWith("CargoCrate") && (c.transform.position - side).magnitude < 15f).ToList();
        Assert.NotEmpty(crates);
        // Items are summed by drop prefab name across every spilled crate, so the split between
        // crates does not matter.
        int Held(string item) => crates.SelectMany(c => c.GetInventory().GetAllItems()).Where(i => i.m_dropPrefab?.name == item).Sum(i => i.m_stack);
        Assert.Equal(wood, Held("Wood"));
        Assert.Equal(3, Held("Iron"));
        Assert.True(rider == null);
    }

    [Fact]
    public void CreaturesAimAtAndSeeTheHullNotItsMiddle()
    {
        GameObject ship = Ship(280f);
        Me.transform.position = On(ship, -20f, 0f, 0f);
        var creature = new GameObject("test creature");
        // The creature stands 6 m to port facing the hull, with its eye 1 m up.
        creature.transform.SetPositionAndRotation(On(ship, -6f, 0.5f, 0f), Quaternion.LookRotation(ship.transform.right));
        var eye = new GameObject("eye").transform;
        eye.SetParent(creature.transform, false);
        eye.localPosition = Vector3.up;
        creature.AddComponent<Character>().m_eye = eye;
        BaseAI ai = creature.AddComponent<BaseAI>();
        var target = ship.GetComponent<StaticTarget>();
        Vector3 aim = target.FindClosestPoint(creature.transform.position);
        // The closest point must lie 0.7 to 1.7 m to port of the ship's centre line, on the hull's
        // side rather than at its origin.
        Assert.InRange(ship.transform.InverseTransformPoint(aim).x, -1.7f, -0.7f);
        Assert.True(ai.CanSeeTarget(target));
        var wall = new GameObject("test wall");
        wall.transform.SetPositionAndRotation(On(ship, -4f, 1f, 0f), ship.transform.rotation);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 4f, 4f);
        // One frame runs so physics knows the new wall before sight is tested through it.
        EngineLoop.Step();
        Assert.False(ai.CanSeeTarget(target));
        Object.Destroy(wall);
        Object.Destroy(creature);
    }

    [Fact]
    public void AShipAnotherMachineOwnsEasesToWhereItsOwnerPutIt()
    {
        GameObject ship = Ship(310f);
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        long mine = zdo.GetOwner();
        Vector3 start = ship.transform.position;
        zdo.SetOwner(mine + 1);
        try
        {
            // The owner's position is moved 2 m along world z, and only the ZDO is changed.
            zdo.SetPosition(start + Vector3.forward * 2f);
            EngineLoop.Step();
            float moved = ship.transform.position.z - start.z;
            // After one frame the ship has covered only 0.1 to 1 m of the 2 m gap, so it eases
            // rather than jumps.
            Assert.InRange(moved, 0.1f, 1f);
            EngineLoop.Run(50);
            // Fifty more frames bring it to within 1.9 to 2.01 m of its start, without
            // overshooting by more than 0.01 m.
            Assert.InRange(ship.transform.position.z - start.z, 1.9f, 2.01f);
            zdo.SetPosition(start + Vector3.forward * 12f);
            EngineLoop.Step();
            // A 12 m jump is taken within a single frame, to two decimals.
            Assert.Equal(start.z + 12f, ship.transform.position.z, 2);
        }
        finally { zdo.SetOwner(mine); }
    }

    [Fact]
    public void ShotsHoleTheSailCutTheRudderAndFellTheMast()
    {
        GameObject ship = Rigged(370f);
        var rig = ship.GetComponent<KwRigDamage>();
        var boat = ship.GetComponent<Ship>();
        float steering = boat.m_stearForce;
        ThroughTheSail(ship);
        // The ball through the sail leaves one hole in sail 0 of piece 4, and that sail keeps
        // between half and nearly all of its working share.
        Assert.Single(rig.Condition.Holes(4, 0));
        Assert.InRange(rig.Condition.Working(4, 0), 0.5f, 0.999f);
        Broadside(ship, 200f, 1f, -4.3f);
        // After the 200 blunt shot, steering is cut to exactly Floor times its undamaged force.
        Assert.Equal(steering * KwRigDamageDrive.Floor, boat.m_stearForce, 3);
        Broadside(ship, 60f, 1.8f, 0.5f);
        // A 60 blunt ball 1.8 m up and 0.5 m along fells the mast of piece 4, and a fallen mast's
        // sail works at zero.
        Assert.True(rig.Condition.Fallen(4));
        Assert.Equal(0f, rig.Condition.Working(4, 0));
        Assert.Equal(150f, ship.GetComponent<WearNTear>().GetHealth());
    }

    [Fact]
    public void HammerMendsTheSailAimedAtAndPutsBackTheMastOnlyAtItsCost()
    {
        GameObject ship = Rigged(400f);
        var rig = ship.GetComponent<KwRigDamage>();
        Hammer();
        var wear = ship.GetComponent<WearNTear>();
        ThroughTheSail(ship);
        // The eye is on deck looking at the holed sail beside the mast, so the repair strikes the
        // rig.
        Aim(On(ship, 0.8f, 4.2f, 0.95f), Deck(ship) + Vector3.up * 1.6f);
        MessageHud.Shown.Clear();
        Assert.True(wear.Repair());
        // One repair clears every mark on the rig.
        Assert.Empty(rig.Marks);
        Assert.Contains("TopLeft: The rig is mended where the hammer struck: nothing more to mend", MessageHud.Shown);

        Broadside(ship, 60f, 1.8f, 0.5f);
        Assert.True(rig.Condition.Fallen(4));
        Inventory pack = Me.GetInventory();
        var cost = rig.Parts.Get(4).Cost;
        // Whatever the pack holds of each cost item is removed by its inventory name, up to 999.
        foreach (var (item, _) in cost) pack.RemoveItem(Named(item), 999);
        Aim(On(ship, 0.3f, 0.45f, 1f), On(ship, 0f, 3.7f, -3f));
        // After the aim, 80 frames run before each repair.
        EngineLoop.Run(80);
        MessageHud.Shown.Clear();
        wear.Repair();
        // Without the materials the repair reports what is needed and leaves the mast down.
        Assert.Contains(MessageHud.Shown, m => m.StartsWith("Center: ") && m.Contains(" needs ") && m.EndsWith(" to put back"));
        Assert.True(rig.Condition.Fallen(4));
        // Exactly the listed cost is given, so the zero counts afterwards show the whole cost was
        // taken.
        foreach (var (item, amount) in cost) pack.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        EngineLoop.Run(80);
        Assert.True(wear.Repair());
        Assert.False(rig.Condition.Fallen(4));
        Assert.Empty(rig.Marks);
        foreach (var (item, _) in cost) Assert.Equal(0, pack.CountItems(Named(item)));
    }

    [Fact]
    public void AShotBreaksTheRailingAndTheHammerMendsIt()
    {
        // The railing is laid along the same span as the planking and deck.
        GameObject ship = Saved("DamageRail", Plan("DamageRail", "", $$"""
,
  { "prefab": "KW_gen_rail", "pos": [0, 1.25, 0.5], "rot": [0, 0, 0, 1], "s": { "kw_span": "{{Span}}" } }
"""), 430f);
        var rails = ship.GetComponent<KwShipRails>();
        // The ball 1.9 m up and 0.48 m along is high enough to strike the railing.
        Broadside(ship, 60f, 1.9f, 0.48f);
        Assert.True(rails.AnyBroken);
        Hammer();
        // The first stretch whose piece and part are listed as broken gives the board to aim at.
        KwRailStretch snapped = rails.Stretches.First(s => rails.Broken.Contains((s.Piece, s.Part)));
        // The aim point is the stretch's midpoint raised 0.39 m along its up direction, turned
        // from the ship's frame into world space.
        Vector3 board = ship.transform.TransformPoint((snapped.A + snapped.B) / 2f + snapped.Up * 0.39f);
        Aim(board, board + ship.transform.TransformDirection(new Vector3(-2.5f, 0.6f, 0f)));
        MessageHud.Shown.Clear();
        int broken = rails.Broken.Count;
        Assert.True(ship.GetComponent<WearNTear>().Repair());
        // Each hammer repair mends exactly one broken railing.
        Assert.Equal(broken - 1, rails.Broken.Count);
        Assert.Contains(MessageHud.Shown, m => m.StartsWith("TopLeft: A railing is mended"));
    }
}
