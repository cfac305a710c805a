/*
 * Exercises the cannon pieces, their ammunition and their ammunition piles inside a running game.
 * Pieces are built through the hammer the way a player would build them: select the piece, aim at
 * the spot, then press and release the attack button. Each test then steps the engine loop and
 * checks inventories, HUD messages, cannon state and projectiles. All helpers drive the one shared
 * Startup player, changing its position, look and placement flags, so tests restore those in
 * finally blocks. Each ship is launched at its own x position so that tests in the shared world
 * don't overlap.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// The "game" collection makes xunit run these tests one at a time against the single shared world
/// and player.
/// </summary>
[Collection("game")]
public class CannonTests
{
    /// <summary>
    /// Base point on land for placements that must stand on ground or be refused there; tests
    /// offset it along x by a few metres so pieces don't meet.
    /// </summary>
    static readonly Vector3 Land = new(6000f, 31f, -20f);

    static Player Me => Startup.Player;

    /// <summary>
    /// Read afresh on each use from the item's shared data, so it lists whatever pieces are
    /// registered at that moment.
    /// </summary>
    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // The player stands back from the spot and looks at it; the game's camera follows the look.
    static void Aim(Vector3 spot, float back = 3f)
    {
        // The eye sits 1.6 above the feet. Example: spot (6004,31,-20) with back 3 gives eye
        // (6004,32.6,-23), feet (6004,31,-23) and a look along (0,-1.6,3), slightly downward.
        Vector3 eye = spot - Vector3.forward * back + Vector3.up * 1.6f;
        Me.transform.position = eye - Vector3.up * 1.6f;
        Look(spot - eye);
        // Two frames let the game update from the new pose before the caller presses anything.
        EngineLoop.Run(2);
    }

    // Turns the player's look as the mouse would.
    static void Look(Vector3 way)
    {
        Me.m_lookDir = way.normalized;
        // Yaw comes from the horizontal part of the way only, so pitch and yaw stay independent.
        Me.m_lookYaw = Quaternion.LookRotation(new Vector3(way.x, 0f, way.z));
        // Pitch is the negated angle of the look's height. Example: (0,-1.6,3) normalises to
        // y≈-0.47, asin gives about -28°, so pitch is about +28 when looking down.
        Me.m_lookPitch = -Mathf.Asin(Me.m_lookDir.y) * Mathf.Rad2Deg;
    }

    // The captain looks that way, and the game's camera with him.
    static void Face(Vector3 way)
    {
        Look(way);
        // The camera is turned directly too, so anything reading the camera's facing in the next
        // frame already sees the new way.
        GameCamera.instance.transform.rotation = Quaternion.LookRotation(way);
    }

    /// <summary>
    /// Adds by prefab. The result is discarded, so a full inventory goes unnoticed here.
    /// </summary>
    static void Give(string item, int amount) =>
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

    // Selects the piece on the hammer, aims at the spot and places it as the attack button would.
    static bool Place(string prefab, Vector3 spot)
    {
        Me.SetPlaceMode(Hammer);
        // SetSelectedPiece returns false if the piece isn't on the hammer; the prefab name becomes
        // the failure message.
        Assert.True(Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()), prefab);
        Aim(spot);
        // Success is judged by the global piece count growing, so a refused placement returns
        // false rather than throwing.
        int before = Piece.s_allPieces.Count;
        // Down for one step and up for the next, like a single click.
        Input.SetKey(KeyCode.Mouse0, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.Mouse0, false);
        EngineLoop.Step();
        return Piece.s_allPieces.Count > before;
    }

    /// <summary>
    /// Instantiated objects carry the "(Clone)" suffix. Only matches within 1 m count, and
    /// LastOrDefault yields null when none does, which the land test relies on.
    /// </summary>
    static T Near<T>(Vector3 spot, string prefab) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None)
            .Where(c => c.name == prefab + "(Clone)" && Vector3.Distance(c.transform.position, spot) < 1f).LastOrDefault();

    [Fact]
    public void CannonPiecesReachTheHammerByTierAndAreRefusedOnLand()
    {
        // The exact list means only bronze and small iron are offered. The large cannon's prefab
        // exists with four resources (checked below), but it is not on the hammer.
        var offered = Hammer.m_pieces.Select(p => p.name).Where(n => n.StartsWith("BS_cannon_")).ToArray();
        Assert.Equal(new[] { "BS_cannon_bronze", "BS_cannon_small_iron" }, offered);
        var bronze = ZNetScene.instance.GetPrefab("BS_cannon_bronze").GetComponent<Piece>();
        Assert.Equal(new[] { ("$item_bronze", 10), ("$item_finewood", 20) },
            bronze.m_resources.Select(r => (r.m_resItem.m_itemData.m_shared.m_name, r.m_amount)));
        Assert.NotNull(bronze.GetComponent<KwArm>());
        Assert.Equal(4, ZNetScene.instance.GetPrefab("BS_cannon_large").GetComponent<Piece>().m_resources.Length);

        // Cleared so that Contains sees only messages raised by this placement.
        MessageHud.Shown.Clear();
        Vector3 spot = Land + Vector3.right * 4f;
        Assert.False(Place("BS_cannon_bronze", spot));
        Assert.Contains("Center: Ship cannons are built on a launched ship's deck", MessageHud.Shown);
        Assert.Null(Near<KwArm>(spot, "BS_cannon_bronze"));
    }

    [Fact]
    public void CannonballsAndPowderAreItemsWithRecipesAtTheirStations()
    {
        // First recipe whose product prefab has that name, or null; the flametal check depends on
        // the null.
        Recipe Of(string item) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == item);
        foreach (var (item, station, level, cost) in new[]
        {
            ("BS_CannonballStone", "$piece_piece_workbench", 1, "$item_stone"),
            ("BS_CannonballIron", "$piece_forge", 2, "$item_iron"),
            ("BS_BlackPowder", "$piece_forge", 1, "$item_coal"),
        })
        {
            Recipe recipe = Of(item);
            Assert.True(recipe != null && recipe.m_enabled, item);
            Assert.Equal(4, recipe.m_amount);
            // Comparing as a tuple reports station and level together in one failure.
            Assert.Equal((station, level), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
            Assert.Equal(cost, recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name);
        }
        // Flametal balls share the cannonball ammo type yet have no recipe, so they can only come
        // from elsewhere.
        var flametal = ObjectDB.instance.GetItemPrefab("BS_CannonballFlametal").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("$bs_ammo_cannonball", flametal.m_ammoType);
        Assert.Null(Of("BS_CannonballFlametal"));
    }

    [Fact]
    public void AmmunitionPilesTakeOnlyTheirOwnKindAndShowHowFull()
    {
        Give("Wood", 8);
        Give("Stone", 4);
        Vector3 spot = Land + Vector3.right * 8f;
        Assert.True(Place("BS_pile_cannonballs", spot));
        // One extra step lets the newly placed pile finish setting up before its container is
        // read.
        EngineLoop.Step();
        var pile = Near<KwPile>(spot, "BS_pile_cannonballs");
        Inventory box = pile.GetComponent<Container>().GetInventory();

        // The pile refuses a different kind outright: AddItem returns false and nothing of it
        // lands in the box.
        Assert.False(box.AddItem(ObjectDB.instance.GetItemPrefab("BS_BlackPowder"), 5));
        Assert.True(box.AddItem(ObjectDB.instance.GetItemPrefab("BS_CannonballIron"), 20));
        Assert.Equal(20, box.CountItems("Iron cannonball"));
        Assert.Equal(0, box.CountItems("Black powder"));
        // 20 of a stack of 50 in 8 slots: one step of ten shows.
        var steps = Enumerable.Range(0, 10).Select(i => pile.transform.Find("pile/fill_" + i).gameObject.activeSelf).ToArray();
        // Only the first three fill steps are compared, enough to show that exactly the lowest one
        // is on.
        Assert.Equal(new[] { true, false, false }, steps.Take(3));
        // A second ball kind goes into the same pile, and the count of shown steps rises to four.
        Assert.True(box.AddItem(ObjectDB.instance.GetItemPrefab("BS_CannonballStone"), 150));
        Assert.Equal(4, Enumerable.Range(0, 10).Count(i => pile.transform.Find("pile/fill_" + i).gameObject.activeSelf));
    }

    static GameObject Ship(float x)
    {
        // Releases any cannon or helm and any attachment, so the player isn't tied to an earlier
        // ship when the next one launches at (x,30,30).
        Me.StopDoodadControl();
        Me.AttachStop();
        return Launched.Ship(new Vector3(x, 30f, 30f));
    }

    // Builds a piece by the hammer on the ship's deck at a point of the ship's own (turned by
    // notches of the wheel), the player standing back from it.
    static T Build<T>(GameObject ship, string prefab, Vector3 local, int turn = 0, bool free = true) where T : Component
    {
        // The player's no-cost flag is saved and forced for the build. The finally restores it,
        // but resets rotation to 0 rather than to its earlier value.
        bool was = Me.m_noPlacementCost;
        (Me.m_noPlacementCost, Me.m_placeRotation) = (free, turn);
        try { Assert.True(Place(prefab, ship.transform.TransformPoint(local)), prefab); }
        finally { (Me.m_noPlacementCost, Me.m_placeRotation) = (was, 0); }
        // Leaving place mode keeps later mouse presses from placing more pieces.
        Me.SetPlaceMode(null);
        EngineLoop.Step();
        // Takes the last child of that type whose name matches the prefab's clone name.
        return ship.GetComponentsInChildren<T>().Last(c => c.name == prefab + "(Clone)");
    }

    // The player steps onto the deck where the cannon's crew stands.
    static KwArm StandBy(KwArm arm)
    {
        // Puts the player at the crew spot the cannon reports for its current state.
        Me.transform.position = arm.StandPoint(arm.State);
        EngineLoop.Run(2);
        return arm;
    }

    // A launched ship in this area with a bronze cannon built on its deck, facing starboard.
    static KwArm Cannon(float x, bool free = true) =>
        Build<KwArm>(Ship(x), "BS_cannon_bronze", new Vector3(0.5f, 0.47f, 0f), 4, free);

    static void NoAmmo()
    {
        // Removes up to 999 of each by display name, so loading tests start from an empty pack.
        foreach (string name in new[] { "Stone cannonball", "Iron cannonball", "Black powder" })
            Me.GetInventory().RemoveItem(name, 999);
    }

    static void Press(KeyCode key)
    {
        // Held for one step and released for one step, one press in all.
        Input.SetKey(key, true);
        EngineLoop.Step();
        Input.SetKey(key, false);
        EngineLoop.Step();
    }

    [Fact]
    public void BronzeCannonIsBuiltAboardALaunchedShipAtItsCost()
    {
        // Emptying both materials first makes the zero counts below prove the build took exactly
        // 10 bronze and 20 fine wood, the cost listed in the first test.
        Me.GetInventory().RemoveItem("$item_bronze", 999);
        Me.GetInventory().RemoveItem("$item_finewood", 999);
        Give("Bronze", 10);
        Give("FineWood", 20);
        KwArm arm = Cannon(6000f, free: false);
        Assert.True(arm.Aboard);
        Assert.NotNull(arm.GetComponentInParent<KwShipRiders>());
        Assert.Equal(0, Me.GetInventory().CountItems("$item_bronze"));
        Assert.Equal(0, Me.GetInventory().CountItems("$item_finewood"));
    }

    [Fact]
    public void ManningACannonLoadsFromThePackFiresAndLetsGo()
    {
        // With no ammunition, the first shot must report what is missing instead of firing.
        NoAmmo();
        KwArm arm = StandBy(Cannon(6020f));
        Assert.Contains("Bronze ship cannon (Empty)", arm.GetHoverText());
        Assert.Contains("Man the bronze ship cannon", arm.GetHoverText());
        Assert.True(arm.Interact(Me, false, false));
        EngineLoop.Run(2);
        Assert.Same(arm, Me.GetDoodadController());
        Assert.Equal(Me.GetPlayerID(), arm.State.User);
        Assert.Contains("Let go", arm.GetHoverText());
        MessageHud.Shown.Clear();
        Press(KeyCode.Mouse0);
        Assert.Contains("Center: Out of ammunition: it takes 1 Stone cannonball a shot.", MessageHud.Shown);

        Give("BS_CannonballStone", 2);
        Give("BS_BlackPowder", 2);

        // Bounded at 2000 steps. Loading takes one ball and one powder from the pack, leaving 2→1
        // of each.
        for (int i = 0; i < 2000 && !arm.State.Loaded; i++) EngineLoop.Step();
        Assert.True(arm.State.Loaded);
        Assert.Equal(1, Me.GetInventory().CountItems("Stone cannonball"));
        Assert.Equal(1, Me.GetInventory().CountItems("Black powder"));

        // Mouse X held for 100 steps swings the barrel to its yaw limit. The next 100 let it
        // settle, and the check allows up to 1° short of the limit.
        Input.SetAxis("Mouse X", 2f);
        EngineLoop.Run(100);
        Input.SetAxis("Mouse X", 0f);
        EngineLoop.Run(100);
        Assert.InRange(Mathf.Abs(arm.State.Yaw), arm.Def.YawLimit - 1f, arm.Def.YawLimit + 0.01f);

        int shots = arm.State.Shots;
        Press(KeyCode.Mouse0);
        EngineLoop.Run(60);
        // One press fires once: Shots rises by one and the cannon is no longer loaded.
        Assert.Equal(shots + 1, arm.State.Shots);
        Assert.False(arm.State.Loaded);

        // Escape gives up control, and the user id returns to 0.
        Press(KeyCode.Escape);
        Assert.Null(Me.GetDoodadController());
        Assert.Equal(0L, arm.State.User);
    }

    [Fact]
    public void ACannonAboardIsMannedByLookingAtItAndPressingUse()
    {
        KwArm arm = StandBy(Cannon(6060f));
        GameCamera camera = GameCamera.instance;
        (camera.m_minDistance, camera.m_distance) = (1f, 4f);
        try
        {
            // Looking from the eye at the cannon's origin puts it under the player's hover.
            Look(arm.transform.position - Me.m_eye.position);
            EngineLoop.Run(2);
            Press(KeyCode.E);
            Assert.Same(arm, Me.GetDoodadController());
        }
        finally
        {
            (camera.m_minDistance, camera.m_distance) = (0f, 0f);
            // In the finally, so control is released even when the assertion fails.
            Press(KeyCode.Escape);
        }
    }

    [Fact]
    public void HaulingACannonHoldsThePlayerToAWalkAndLetsGoAgain()
    {
        KwArm arm = StandBy(Cannon(6040f));
        Assert.Contains("Haul it (slowly)", arm.GetHoverText());
        // Interact with the alternate flag set takes hold of the haul instead of manning the
        // cannon.
        arm.Interact(Me, false, true);
        EngineLoop.Run(2);
        Assert.Same(arm.Tow, KwArmTow.Mine);
        Assert.Equal(Me.GetZDOID(), arm.Tower);

        Input.SetAxis("Horizontal", -1f);
        try
        {
            // Waits up to 300 steps for the hitch to reach Holding before anything is measured.
            for (int i = 0; i < 300 && arm.Tow.Hitch.Phase != KwTowPhase.Holding; i++) EngineLoop.Step();
            // Half a second backing away from the muzzle: the player walks at the haul's pace and the cannon follows as far.
            Vector3 me = Me.transform.position, at = arm.transform.position;
            EngineLoop.Run(25);
            Assert.True(Me.m_walk);
            // 25 steps make half a second, so both player and cannon should move Pace/2 within
            // 0.03. For example, a pace of 1 gives 0.5 m each.
            Assert.Equal(arm.Tow.Spec.Pace / 2f, Vector3.Distance(me, Me.transform.position), 0.03f);
            Assert.Equal(arm.Tow.Spec.Pace / 2f, Vector3.Distance(at, arm.transform.position), 0.03f);
        }
        finally { Input.SetAxis("Horizontal", 0f); }

        // A second alternate interact lets go: the tow and the tower id clear, and walking ends.
        arm.Interact(Me, false, true);
        EngineLoop.Step();
        Assert.Null(KwArmTow.Mine);
        Assert.True(arm.Tower.IsNone());
        Assert.False(Me.m_walk);
    }

    [Fact]
    public void TakingTheHaulAgainRightAfterLettingGoKeepsThePlayerPassingThroughTheCannon()
    {
        KwArm arm = StandBy(Cannon(6080f));
        arm.Interact(Me, false, true);
        for (int i = 0; i < 300 && arm.Tow.Hitch.Phase != KwTowPhase.Holding; i++) EngineLoop.Step();
        // Let go and take hold again at once, before the body has cleared the carriage.
        arm.Interact(Me, false, true);
        arm.Interact(Me, false, true);
        for (int i = 0; i < 300 && arm.Tow.Hitch.Phase != KwTowPhase.Holding; i++) EngineLoop.Step();
        // Still holding, the player steps back clear of the carriage.
        Me.transform.position += (Me.transform.position - arm.transform.position).normalized * 0.8f;
        EngineLoop.Run(5);
        Assert.Same(arm.Tow, KwArmTow.Mine);
        // Every collider of the cannon, inactive ones included, must still ignore the player's
        // collider.
        Assert.All(arm.GetComponentsInChildren<Collider>(true), part => Assert.True(Physics.GetIgnoreCollision(Me.m_collider, part)));
        arm.Interact(Me, false, true);
        EngineLoop.Step();
    }

    static Projectile Shot(System.Func<bool> fire)
    {
        // Snapshot before firing; exactly one new projectile must appear, or Single throws.
        var before = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
        Assert.True(fire());
        return Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Except(before).Single();
    }

    static WearNTear Wall(Vector3 at)
    {
        // Spawned directly rather than built; the checks below take its starting health as 500.
        var wall = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_log"), at, Quaternion.identity).GetComponent<WearNTear>();
        EngineLoop.Step();
        return wall;
    }

    [Fact]
    public void CannonShotsFlyThroughTheirOwnShipAndStrikePiecesHarder()
    {
        KwArm arm = Cannon(6100f);
        KwShot shot = arm.Def.Primary;
        // Fires the primary shot with null in the third argument and a stone ball item, as the
        // manned cannon would.
        Projectile ball = Shot(() => KwShooter.Fire(shot, arm, null, KwArmReload.Item("BS_CannonballStone")));
        Assert.Equal("BS_shot_cannon_bronze(Clone)", ball.name);
        Vector3 from = ball.transform.position;
        EngineLoop.Run(10);
        Assert.False(ball.m_didHit);
        // After 10 steps the ball has travelled more than 5 m along the muzzle without hitting
        // anything.
        Assert.True(Vector3.Dot(ball.transform.position - from, arm.Muzzle.forward) > 5f);

        Collider hull = arm.GetComponentInParent<KwShipRiders>().GetComponentsInChildren<Collider>().First(c => c.name == "hull");
        // A hit on the cannon's own hull is ignored, and the ball stays live.
        ball.OnHit(hull, hull.bounds.center, false, Vector3.up);
        Assert.False(ball.m_didHit);
        WearNTear wall = Wall(new Vector3(6100f, 45f, 60f));
        ball.OnHit(wall.GetComponentInChildren<Collider>(), wall.transform.position, false, Vector3.up);
        // Expected health treats the shot's base damage on structures as 50, scaled by
        // KwCannons.OnStructures. A factor of 2, for example, leaves 400.
        Assert.Equal(500f - 50f * KwCannons.OnStructures, wall.GetHealth(), 3);
    }

    [Fact]
    public void CannonShotsDiveUnderWaterSlowingAndHittingSofter()
    {
        KwShot shot = KwArmory.Arm(KwCannons.Bronze).Primary;
        // Launched straight down from y 33 at the shot's speed, using the shooter's hit handler
        // and no owner.
        Projectile Dive() => Shot(() => MannedWeapons.WeaponShot.Launch(KwShots.Prefab(shot), new Vector3(6120f, 33f, 60f),
            Quaternion.LookRotation(Vector3.down), Vector3.down * shot.Speed, null, KwShooter.Hit(shot), null, 30f) != null);

        Projectile ball = Dive();
        var water = ball.GetComponent<KwShotWater>();
        for (int i = 0; i < 50 && !water.Under; i++) EngineLoop.Step();
        Assert.True(water.Under);
        Assert.False(ball.m_didHit);
        WearNTear wall = Wall(new Vector3(6120f, 20f, 70f));
        // A partial share between 0.01 and 0.99 scales the hit. For example, 0.4 lands 40% of the
        // dry-land damage.
        float share = water.Share;
        Assert.InRange(share, 0.01f, 0.99f);
        ball.OnHit(wall.GetComponentInChildren<Collider>(), wall.transform.position, false, Vector3.up);
        Assert.Equal(500f - 50f * KwCannons.OnStructures * share, wall.GetHealth(), 2);

        ball = Dive();
        float deepest = 99f;
        // Tracks the lowest height until the ball is destroyed; Unity's null check then ends the
        // loop.
        for (int i = 0; i < 100 && ball != null; i++, EngineLoop.Step()) deepest = Mathf.Min(deepest, ball.transform.position.y);
        Assert.True(ball == null);
        // Taking 30 as the surface, the deepest point must lie within KwWaterFlight.Deep plus 1 m
        // below it.
        Assert.InRange(deepest, 30f - KwWaterFlight.Deep - 1f, 30f);
    }

    [Fact]
    public void BroadsideAtTheHelmLoadsFromPilesAndPackFiresTheSideLookedAtAndReloads()
    {
        NoAmmo();
        GameObject ship = Ship(6140f);
        KwArm arm = Build<KwArm>(ship, "BS_cannon_bronze", new Vector3(0.5f, 0.47f, 0f), 4);
        KwPile balls = Build<KwPile>(ship, "BS_pile_cannonballs", new Vector3(-0.6f, 0.47f, 1.2f));
        KwPile powder = Build<KwPile>(ship, "BS_pile_powder", new Vector3(-0.6f, 0.47f, -1.2f));
        balls.Box.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BS_CannonballStone"), 1);
        powder.Box.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BS_BlackPowder"), 1);
        Give("BS_CannonballStone", 1);
        Give("BS_BlackPowder", 1);

        // Taking the helm starts loading. Both piles end empty while the pack keeps its ball, so
        // piles are drawn on first.
        Assert.True(ship.GetComponentInChildren<ShipControlls>().Interact(Me, false, false));
        for (int i = 0; i < 1000 && !arm.State.Loaded; i++) EngineLoop.Step();
        Assert.True(arm.State.Loaded);
        Assert.Equal((0, 0), (balls.Count("Stone cannonball"), powder.Count("Black powder")));
        Assert.Equal(1, Me.GetInventory().CountItems("Stone cannonball"));
        EngineLoop.Run(10);
        KwPanelLine row = KwShipPanel.Row("cannons.starboard");
        Assert.True(row.Shown);
        // The panel row reports one of one starboard cannon ready.
        Assert.Equal(("Starboard guns", "<color=#FFB65C>1/1 ready</color>"), (row.Label, row.Value));

        Look(Vector3.right);
        KwShotArcs.On = false;
        // J toggles the arc display, which must then draw between 2 and 160 points.
        Press(KeyCode.J);
        Assert.True(KwShotArcs.On);
        EngineLoop.Run(3);
        Assert.InRange(ship.transform.Find("Broadside_ShotArcLines").GetComponentInChildren<LineRenderer>().positionCount, 2, 160);
        MessageHud.Shown.Clear();
        Face(Vector3.left);
        // Facing port, the broadside reports that there are no cannons on that side.
        Press(KeyCode.U);
        Assert.Contains("TopLeft: Port broadside: no cannons on the port side.", MessageHud.Shown);
        Face(Vector3.right);
        int shots = arm.State.Shots;
        // Facing starboard, the same key fires the one cannon and starts its reload.
        Press(KeyCode.U);
        EngineLoop.Run(5);
        Assert.Contains("TopLeft: Starboard broadside: 1 of 1 cannon fired, 1 reloading.", MessageHud.Shown);
        Assert.Equal(shots + 1, arm.State.Shots);

        // The reload, bounded at 3000 steps, takes the pack's last ball and powder because the
        // piles are empty.
        for (int i = 0; i < 3000 && !arm.State.Loaded; i++) EngineLoop.Step();
        Assert.True(arm.State.Loaded);
        Assert.Equal(0, Me.GetInventory().CountItems("Stone cannonball"));
        Assert.Equal(0, Me.GetInventory().CountItems("Black powder"));
        // Turns the arcs off and releases the helm for the tests that follow.
        KwShotArcs.On = false;
        Me.StopDoodadControl();
        Me.AttachStop();
    }

    // The ready-made skiff saved again with a square port cut in its starboard planking, amidships.
    static GameObject Gunboat(float x)
    {
        // Planking is the exact text of the skiff's planking entry up to the start of the deck
        // entry. The opening spec is inserted before that entry closes. If the text were not
        // found, Replace would leave the blueprint unchanged and no port would exist.
        string skiff = System.IO.File.ReadAllText(System.IO.Path.Combine(KwBpLibrary.Folder, "Ready-made", "Skiff.json"));
        const string Planking = "round|2|2|8|q@4:1:2.85/q@4:1:2.85\" } },\n    { \"prefab\": \"KW_gen_deck\"";
        string text = skiff.Replace("\"name\": \"Skiff\"", "\"name\": \"Gunboat\"").Replace(Planking,
            Planking.Replace("\" }", "|open=1,s,square,4,0.85,0.5,0.5,plain,none\" }"));
        string file = System.IO.Path.Combine(KwBpLibrary.Folder, "Gunboat.json");
        // Written into the library so the launch can load it by name, then deleted in the finally
        // once launched.
        System.IO.File.WriteAllText(file, text);
        Me.StopDoodadControl();
        try { return Launched.Ship(new Vector3(x, 30f, 30f), "Gunboat"); }
        finally { System.IO.File.Delete(file); }
    }

    [Fact]
    public void AltPlaceSetsACannonAtTheNearestGunportFacingOut()
    {
        GameObject ship = Gunboat(6160f);
        // Single requires the plan to yield exactly one gunport.
        KwGunport port = KwGunports.Of(ship.GetComponent<KwShipOpenings>().Plan, ship.GetComponent<KwShipBody>().Blueprint).Single();
        // Holding LeftShift makes this build the alternate placement; it is released even if the
        // build fails.
        Input.SetKey(KeyCode.LeftShift, true);
        KwArm arm;
        try { arm = Build<KwArm>(ship, "BS_cannon_bronze", new Vector3(0.6f, 0.47f, 0.5f)); }
        finally { Input.SetKey(KeyCode.LeftShift, false); }
        // In ship space the cannon must share the port's z, sit between x 0.3 and the port's x,
        // and face along the port's outward way (dot ≈ 1).
        Vector3 at = ship.transform.InverseTransformPoint(arm.transform.position);
        Assert.Equal(port.At.z, at.z, 2);
        Assert.InRange(at.x, 0.3f, port.At.x);
        Assert.Equal(1f, Vector3.Dot(arm.transform.forward, ship.transform.TransformDirection(port.Way)), 2);
    }
}
