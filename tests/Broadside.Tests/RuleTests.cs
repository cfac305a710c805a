/*
 * Checks the plugin's rules against a running game host, from logging and input gating through
 * blueprint files, generated meshes, the build camera, prefab registration and material dressing.
 * Every test shares one world, one player and the engine singletons. Each test that changes global
 * state (held keys, console or chat focus, camera mode, selected piece, remembered form choices,
 * temporary files) puts it back in a finally block, usually followed by EngineLoop.Step so the
 * next frame starts clean. Input is simulated by setting keys and advancing frames with
 * EngineLoop.Step or EngineLoop.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// xUnit runs tests in the same collection one after another; these share Startup.Player and the
/// game singletons, so parallel runs would disturb each other.
/// </summary>
[Collection("game")]
public class RuleTests
{
    /// <summary>
    /// Fixed world spot that the tests move the player to, so the ground and water heights the
    /// camera test expects are the same on every run.
    /// </summary>
    static readonly Vector3 Area = new Vector3(8000f, 31f, 0f);

    [Fact]
    public void GuardReportsAFailureToThePluginLogAndGivesTheDefault()
    {
        // ManualLogSource.Lines keeps output from earlier tests, so only lines added after this
        // count are checked.
        int before = ManualLogSource.Lines.Count;
        // A successful run returns the function's own result, 2 + 3 = 5, and logs nothing, as the
        // last assertion confirms.
        Assert.Equal(5, PatchGuard.Guard.Run("Rules sum", x => x + 3, 2));
        // A throwing function gives default(string), which is null, and the exception goes to the
        // log instead of the caller.
        Assert.Null(PatchGuard.Guard.Run<string>("Rules card", () => throw new InvalidOperationException("no card")));
        // 10 / 0 throws DivideByZeroException, so the default int 0 comes back, which looks the
        // same as a real zero result.
        Assert.Equal(0, PatchGuard.Guard.Run("Rules share", x => 10 / x, 0));
        // The overload without a return value also swallows and logs the exception.
        PatchGuard.Guard.Run("Rules tick", () => throw new InvalidOperationException("no tick"));
        var lines = ManualLogSource.Lines.Skip(before).ToList();
        // The expected line is "[Error: Broadside] <name> failed: <exception type>: <message>";
        // StartsWith is used because more text can follow the message.
        Assert.Contains(lines, l => l.StartsWith("[Error: Broadside] Rules card failed: System.InvalidOperationException: no card"));
        Assert.Contains(lines, l => l.StartsWith("[Error: Broadside] Rules share failed: System.DivideByZeroException"));
        Assert.Contains(lines, l => l.StartsWith("[Error: Broadside] Rules tick failed: System.InvalidOperationException: no tick"));
        Assert.DoesNotContain(lines, l => l.Contains("Rules sum"));
    }

    [Fact]
    public void HotkeysCountOnlyWhileNothingIsTyped()
    {
        Startup.Player.transform.position = Area;
        // H stays held for the whole test, so only the typing state changes between the
        // assertions.
        Input.SetKey(KeyCode.H, true);
        try
        {
            Assert.True(Hotkeys.Hotkey.Pressed(KeyCode.H) && Hotkeys.Hotkey.KeyHeld(KeyCode.H));
            // An open console counts as typing, so both checks read false even though H is still
            // down.
            global::Console.instance.m_visible = true;
            Assert.False(Hotkeys.Hotkey.Pressed(KeyCode.H) || Hotkeys.Hotkey.KeyHeld(KeyCode.H));
            global::Console.instance.m_visible = false;
            // The console is closed again first so that only chat focus can explain the second
            // false result.
            Chat.instance.m_wasFocused = true;
            Assert.False(Hotkeys.Hotkey.Pressed(KeyCode.H) || Hotkeys.Hotkey.KeyHeld(KeyCode.H));
        }
        finally
        {
            // Both flags are cleared and H released even if an assertion failed, then a frame is
            // stepped so the next test starts with H up.
            global::Console.instance.m_visible = false;
            Chat.instance.m_wasFocused = false;
            Input.SetKey(KeyCode.H, false);
            EngineLoop.Step();
        }
    }

    [Fact]
    public void OpenShelfTakesThePlayersInputAndEscapeClosesIt()
    {
        Startup.Player.transform.position = Area;
        // The shelf is a single shared instance, so this test must leave it closed.
        var shelf = KwBpShelf.Shelf;
        shelf.Open(Startup.Player);
        Assert.True(shelf.IsOpen);
        // While the shelf is open the player takes no input.
        Assert.False(Startup.Player.TakeInput());
        // Escape is pressed on one frame and released on the next, so the shelf sees the key go
        // down and the key is up again before the next test.
        Input.SetKey(KeyCode.Escape, true);
        EngineLoop.Step();
        Input.SetKey(KeyCode.Escape, false);
        EngineLoop.Step();
        Assert.False(shelf.IsOpen);
        Assert.True(Startup.Player.TakeInput());
    }

    [Fact]
    public void ShipShelfListsOnlyReadableShipsWithItsExtension()
    {
        var files = KwBpShelf.Shelf.Settings.Files;
        // Any library entry outside Rules supplies a readable ship to copy; First throws if the
        // library holds nothing else.
        string ship = files.Names.First(n => !n.StartsWith("Rules"));
        string dir = Path.Combine(KwBpLibrary.Folder, "Rules");
        // Creating Deep also creates the Rules folder it sits in.
        Directory.CreateDirectory(Path.Combine(dir, "Deep"));
        try
        {
            File.Copy(KwBpLibrary.PathOf(ship), Path.Combine(dir, "Ship.json"));
            File.Copy(KwBpLibrary.PathOf(ship), Path.Combine(dir, "Deep", "Ship.json"));
            // Ship.txt has valid content but the wrong extension, and Broken.json has the right
            // extension but cut-off JSON; neither may appear.
            File.Copy(KwBpLibrary.PathOf(ship), Path.Combine(dir, "Ship.txt"));
            File.WriteAllText(Path.Combine(dir, "Broken.json"), "{ \"name\": ");
            // The shelf only rescans the folder when Changed is called, so without this call the
            // new files would stay unseen.
            KwBpShelf.Changed();
            // Names are folder-relative with forward slashes and no ".json", in sorted order, so
            // "Rules/Deep/Ship" comes before "Rules/Ship".
            Assert.Equal(new[] { "Rules/Deep/Ship", "Rules/Ship" }, files.Names.Where(n => n.StartsWith("Rules/")));
            // With false only files directly in Rules are listed; with true the Deep subfolder is
            // included.
            Assert.Equal(new[] { "Rules/Ship" }, files.Files("Rules", false));
            Assert.Equal(new[] { "Rules/Deep/Ship", "Rules/Ship" }, files.Files("Rules", true));
        }
        finally
        {
            // The folder is removed recursively and the shelf rescanned, and the final assertion
            // confirms no Rules entry is left behind.
            Directory.Delete(dir, true);
            KwBpShelf.Changed();
        }
        Assert.DoesNotContain(files.Names, n => n.StartsWith("Rules/"));
    }

    [Fact]
    public void SolidBoxIsClosedBothSidedAndInItsCorners()
    {
        var b = new MeshBuilder(Vector3.zero);
        // Corner (0,0,0) and size (2,1,0.5) give Unity bounds x -1..0, y 0..0.5, z 0..2: the first
        // size component runs along z, the second along negative x, the third along y.
        Solid.Box(b, new Vector3(0f, 0f, 0f), new Vector3(2f, 1f, 0.5f));
        Mesh box = b.ToMesh("box");
        // Six faces, each a fan of four on either side.
        Assert.Equal(48, box.triangles.Length / 3);
        Assert.Equal(new Vector3(-1f, 0f, 0f), box.bounds.min);
        Assert.Equal(new Vector3(0f, 0.5f, 2f), box.bounds.max);
    }

    [Fact]
    public void SolidPrismEndsLeaveTheNotchOfTheirOutlineOpen()
    {
        // An L of area 3: its hull would be 3.5.
        var outline = new List<Vector2> { new(0f, 0f), new(2f, 0f), new(2f, 1f), new(1f, 1f), new(1f, 2f), new(0f, 2f) };
        // The outline is used in both windings; the end caps must come out the same either way.
        foreach (var turn in new[] { outline, Enumerable.Reverse(outline).ToList() })
        {
            var b = new MeshBuilder(Vector3.zero);
            // Outline x 0..2 maps to Unity x -2..0, outline y stays Unity y, and the prism runs
            // along z from 0 to 0.3, as the bounds below show.
            Solid.Prism(b, turn, 0f, 0.3f);
            Mesh prism = b.ToMesh("prism");
            Vector3[] v = prism.vertices;
            int[] t = prism.triangles;
            float end = 0f;
            // Adds up the areas of the triangles lying flat in the z = 0 end, each half the
            // cross-product length; a filled notch would raise the total above 6.
            for (int i = 0; i < t.Length; i += 3)
                if (v[t[i]].z == 0f && v[t[i + 1]].z == 0f && v[t[i + 2]].z == 0f)
                    end += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2f;
            // Both sides of the end at x0.
            Assert.Equal(6f, end, 3);
            Assert.Equal(new Vector3(-2f, 0f, 0f), prism.bounds.min);
            Assert.Equal(new Vector3(0f, 2f, 0.3f), prism.bounds.max);
        }
    }

    [Fact]
    public void RibTextReadsBackAsSavedAndWrongOnesAreRefused()
    {
        foreach (string saved in new[] { "galleon|3", "round|4.2x2.5", "flat|3x1.5x0.4" })
        {
            // Each saved string must parse and save back to exactly the same text; the string
            // itself is the failure message.
            Assert.True(KwRibs.TryRead(saved, out string family, out KwFrame frame), saved);
            Assert.Equal(saved, KwRibs.Save(family, frame));
        }
        // "deep|5" reads as a named preset, so the frame is compared with KwFrame.Preset(5) rather
        // than saved back.
        Assert.True(KwRibs.TryRead("deep|5", out _, out KwFrame preset) && preset.Same(KwFrame.Preset(5)));
        // All of these must be refused: null, empty, a family without a frame, an unknown family,
        // and frames with a bad value, too many parts or text in place of a number.
        foreach (string wrong in new[] { null, "", "round", "boat|3", "round|8", "round|3|1", "round|20x2", "round|3xtall" })
            Assert.False(KwRibs.TryRead(wrong, out _, out _), wrong ?? "null");
    }

    [Fact]
    public void OpeningFrameWidthsGoByKindAndADoorFrameStopsAtItsFloor()
    {
        // Each frame kind maps to a fixed pair of widths.
        Assert.Equal((0.05f, 0.03f), KwOpeningFrames.Width(KwOpening.Plain));
        Assert.Equal((0.09f, 0.05f), KwOpeningFrames.Width(KwOpening.Heavy));
        Assert.Equal((0.06f, 0.04f), KwOpeningFrames.Width(KwOpening.Iron));
        // The door and the window both start at 0.4 (the fifth argument). The window's frame grows
        // below it to 0.4 - 0.09 = 0.31, but the door frame's lowest point stays at 0.4 while its
        // top still grows past door.Top.
        var door = new KwOpening(1, KwOpening.Port, KwOpening.Door, 0f, 0.4f, 0.8f, 1.6f, KwOpening.Heavy, KwOpening.None);
        var window = new KwOpening(2, KwOpening.Port, KwOpening.Square, 2f, 0.4f, 0.5f, 0.5f, KwOpening.Heavy, KwOpening.None);
        Assert.Equal(0.4f, KwOpeningFrames.Grown(door, 0.09f).Min(p => p.y), 4);
        Assert.True(KwOpeningFrames.Grown(door, 0.09f).Max(p => p.y) > door.Top);
        Assert.Equal(0.4f - 0.09f, KwOpeningFrames.Grown(window, 0.09f).Min(p => p.y), 3);
    }

    [Fact]
    public void RailRowsShowTheSidesAndSpacingAndKeepTheLastChoice()
    {
        // LastSpacing and LastSides outlive the test, so the previous values are saved here and
        // put back in finally.
        float spacing = KwRailField.LastSpacing;
        string sides = KwRailField.LastSides;
        try
        {
            // "fp" turns on fore and port: rows come in the order fore, aft, port, starboard, with
            // index 1 for on and 0 for off.
            var rows = KwRailField.SideRows("fp");
            Assert.Equal(new[] { "fore", "aft", "port", "starboard" }, rows.Select(r => r.Key));
            Assert.Equal(new[] { 1, 0, 1, 0 }, rows.Select(r => r.Index));
            // The spacing row is added so the form carries both the sides and the spacing.
            rows.Add(KwRailField.Spacing(1.3f));
            var form = new KwFormValues(rows);
            Assert.Equal("fp", KwRailField.Sides(form));
            // Keep stores the form's choices, so the rail fields built next start from them: posts
            // at 1.3, then sides. A kind with no rail, such as keel, gets no fields.
            KwRailField.Keep(form);
            Assert.Equal("fp", KwRailField.LastSides);
            Assert.Equal(new[] { "posts", "sides" }, KwRailField.Fields("rail").Select(r => r.Key));
            Assert.Equal(1.3f, KwRailField.Fields("rail")[0].Value, 4);
            Assert.Empty(KwRailField.Fields("keel"));
        }
        finally
        {
            // The saved sides and spacing are rebuilt into a form and kept again, restoring the
            // earlier choices.
            var back = KwRailField.SideRows(sides);
            back.Add(KwRailField.Spacing(spacing));
            KwRailField.Keep(new KwFormValues(back));
        }
    }
    [Fact]
    public void BuildCameraFliesByTheKeysInsideItsBoundsAboveGroundAndWater()
    {
        Startup.Player.transform.position = Area;
        // One frame lets the game camera settle near the moved player before its position is taken
        // as the centre.
        EngineLoop.Step();
        GameCamera game = GameCamera.instance;
        Vector3 centre = game.transform.position;
        // The bounds ball is centred on the camera with radius centre.y - 25, so its lowest point
        // is at height 25.
        float r = centre.y - 25f;
        // Collision is off, so only the ball, the ground and the water limit where the camera can
        // go.
        var flight = new BuildCamera.CameraFlight(new BuildCamera.BallBounds(centre, r)) { Collide = false, AboveGround = true };
        Assert.True(BuildCamera.FreeCamera.Enter(Startup.Player, flight));
        // Holds the keys for one camera update of dt seconds, then releases them and returns the
        // new camera position.
        Vector3 Fly(float dt, params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.SetKey(key, true);
            game.GetCameraPosition(dt, out Vector3 at, out _);
            foreach (KeyCode key in keys) Input.SetKey(key, false);
            return at;
        }
        try
        {
            // Space for 0.1 s lifts the camera by 1, a climb of 10 per second.
            Assert.Equal(centre.y + 1f, Fly(0.1f, KeyCode.Space).y, 3);
            Assert.Equal(centre.y + 4f, Fly(0.1f, KeyCode.Space, KeyCode.LeftShift).y, 3);
            // Ten seconds of climbing stops exactly at the top of the ball, r above the centre.
            Assert.True((Fly(10f, KeyCode.Space) - (centre + Vector3.up * r)).magnitude < 0.001f);
            // Descending stops at 31.5, well above the ball's bottom at 25, so the ground and
            // water limit it; with AboveGround off the stop is one unit lower at 30.5.
            Assert.Equal(31.5f, Fly(10f, KeyCode.LeftControl).y, 3);
            flight.AboveGround = false;
            Assert.Equal(30.5f, Fly(10f, KeyCode.LeftControl).y, 3);
        }
        finally
        {
            // Leaving the free camera and stepping a frame hands control back to the normal camera
            // for later tests.
            BuildCamera.FreeCamera.Leave();
            EngineLoop.Step();
        }
    }

    [Fact]
    public void BuildCameraReachesWhatItLooksAtAndGivesTheLimitBack()
    {
        Player player = Startup.Player;
        player.transform.position = Area;
        // The floor piece sits 20 units from the player along negative z.
        GameObject floor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), Area + new Vector3(0f, 0f, -20f), Quaternion.identity);
        EngineLoop.Step();
        Transform eye = GameCamera.instance.transform;
        // Puts the camera 3 up and 2 behind the floor and points it at the floor; it is run again
        // after Enter so both removal attempts look from the same place.
        void Aim()
        {
            eye.position = floor.transform.position + new Vector3(0f, 3f, 2f);
            eye.rotation = Quaternion.LookRotation(floor.transform.position - eye.position);
        }
        float limit = player.m_maxPlaceDistance;
        Aim();
        // From the normal camera the floor at this distance cannot be removed.
        Assert.False(player.RemovePiece());
        Assert.True(BuildCamera.FreeCamera.Enter(player, new BuildCamera.CameraFlight(new BuildCamera.BallBounds(Area, 100f))));
        try
        {
            Aim();
            Assert.True(player.RemovePiece());
            // In free camera the removal succeeds, and the player's placing distance is back to
            // its value from before the call.
            Assert.Equal(limit, player.m_maxPlaceDistance);
        }
        finally
        {
            BuildCamera.FreeCamera.Leave();
            EngineLoop.Step();
        }
    }

    [Fact]
    public void LocalEffectsShareATemplatePerRoundedSizeAndThinTheirEmission()
    {
        var smoke = new GameObject("rules_smoke");
        smoke.AddComponent<ParticleSystem>();
        Transform muzzle = new GameObject("rules_muzzle").transform;
        // The fourth argument true leaves the copy inactive. Scales 2 and 2.01 share one template,
        // so both copies get the same scale; the last argument scales emission, so a rate of 10
        // times 0.5 gives the 5 checked below.
        GameObject held = LocalEffects.LocalEffect.AttachScaled(smoke, muzzle, Area, true, 2f, 0.52f);
        GameObject lit = LocalEffects.LocalEffect.AttachScaled(smoke, muzzle, Area, false, 2.01f, 0.5f);
        Assert.False(held.activeSelf);
        Assert.True(lit.activeSelf);
        Assert.Equal("rules_smoke", lit.name);
        Assert.Equal(held.transform.localScale, lit.transform.localScale);
        Assert.Equal(2f, lit.transform.localScale.x, 1);
        Assert.Equal(5f, lit.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier, 3);
        Assert.Equal(ParticleSystemScalingMode.Hierarchy, lit.GetComponent<ParticleSystem>().main.scalingMode);
        // The source prefab keeps its own rate of 10, so the thinning is applied to a copy, not to
        // smoke itself.
        Assert.Equal(10f, smoke.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier, 3);
        // Attach at scale 1 keeps unit scale, and a null prefab gives null instead of throwing.
        Assert.Equal(Vector3.one, LocalEffects.LocalEffect.Attach(smoke, muzzle, Area, false, 1f).transform.localScale);
        Assert.Null(LocalEffects.LocalEffect.Attach(null, muzzle, Area, false, 1f));
        UnityEngine.Object.Destroy(muzzle.gameObject);
        UnityEngine.Object.Destroy(smoke);
    }

    [Fact]
    public void OperatorRigNeedsEveryBoneAndLeansHalfAtSpineHalfAtChest()
    {
        Player player = Startup.Player;
        // The bones hang under the visual when there is one, otherwise under the player itself.
        Transform visual = player.m_visual != null ? player.m_visual.transform : player.transform;
        Transform Bone(string name, Transform parent)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            return bone;
        }
        Transform armature = Bone("RulesArmature", visual);
        try
        {
            Transform spine = Bone("Spine", armature), chest = Bone("Spine1", spine);
            // Builds Arm, ForeArm and Hand on each side under the chest bone.
            Transform[] hands = new[] { "Left", "Right" }.Select(side => Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", chest)))).ToArray();
            Bone("LeftHand_Attach", hands[0]);
            // With only the left hand's attach point present, Of returns null: a rig needs every
            // bone.
            Assert.Null(MannedWeapons.OperatorRig.Of(player, MannedWeapons.ElbowHint.Low));
            Bone("RightHand_Attach", hands[1]);
            var rig = MannedWeapons.OperatorRig.Of(player, MannedWeapons.ElbowHint.Square);
            Assert.NotNull(rig);
            Quaternion spine0 = spine.rotation, chest0 = chest.rotation;
            // A lean of 20 puts 10 on the spine and 10 more on the chest, so the chest turns 20 in
            // total. Calling it again leaves the spine at 10, so the lean is set rather than
            // added, and after the bones are reset it gives the same 20 again.
            rig.Lean(20f, player.transform);
            Assert.Equal(10f, Quaternion.Angle(spine0, spine.rotation), 2);
            Assert.Equal(20f, Quaternion.Angle(chest0, chest.rotation), 2);
            rig.Lean(20f, player.transform);
            Assert.Equal(10f, Quaternion.Angle(spine0, spine.rotation), 2);
            spine.localRotation = chest.localRotation = Quaternion.identity;
            rig.Lean(20f, player.transform);
            Assert.Equal(20f, Quaternion.Angle(chest0, chest.rotation), 2);
        }
        finally
        {
            // DestroyImmediate removes the test bones at once, so later rig lookups in the same
            // frame cannot find them.
            UnityEngine.Object.DestroyImmediate(armature.gameObject);
        }
    }

    [Fact]
    public void BundlePrefabsLoadOnceAndRegisterOnceKeepingHeldItems()
    {
        var assembly = typeof(KwBpShelf).Assembly;
        // A bundle loads once per name and later calls return the same object; a missing resource
        // throws FileNotFoundException.
        Assert.Same(BundlePrefabs.EmbeddedBundle.Load(assembly, "kw_heads"), BundlePrefabs.EmbeddedBundle.Load(assembly, "kw_heads"));
        Assert.Throws<FileNotFoundException>(() => BundlePrefabs.EmbeddedBundle.Load(assembly, "rules_none"));
        ZNetScene scene = ZNetScene.instance;
        // The copy is inactive so its components do not run in the scene.
        GameObject made = BundlePrefabs.PrefabBench.Copy(scene.GetPrefab("wood_floor"), "RULES_floor");
        Assert.False(made.activeInHierarchy);
        int prefabs = scene.m_prefabs.Count;
        // Registering the same prefab twice adds one entry, and lookup by name returns that
        // object.
        BundlePrefabs.NetPrefabs.Register(scene, made);
        BundlePrefabs.NetPrefabs.Register(scene, made);
        Assert.Equal(prefabs + 1, scene.m_prefabs.Count);
        Assert.Same(made, scene.GetPrefab("RULES_floor"));
        ObjectDB db = ObjectDB.instance;
        GameObject wood = db.GetItemPrefab("Wood");
        int items = db.m_items.Count;
        // A copy named like the existing "Wood" item does not replace it; only the new twig adds
        // an item, so the count grows by exactly one.
        BundlePrefabs.ItemPrefabs.Register(new HarmonyLib.Harmony("rules"), BundlePrefabs.PrefabBench.Copy(wood, "Wood"));
        GameObject twig = BundlePrefabs.PrefabBench.Copy(wood, "RULES_twig");
        BundlePrefabs.ItemPrefabs.Register(new HarmonyLib.Harmony("rules"), twig);
        Assert.Same(wood, db.GetItemPrefab("Wood"));
        Assert.Same(twig, db.GetItemPrefab("RULES_twig"));
        Assert.Equal(items + 1, db.m_items.Count);
    }
    [Fact]
    public void OpeningCutLeavesTheWallAroundEachHoleAndNothingInIt()
    {
        var wall = new List<Vector2> { new(0f, 0f), new(4f, 0f), new(4f, 3f), new(0f, 3f) };
        var square = new List<Vector2> { new(1f, 1f), new(2f, 1f), new(2f, 2f), new(1f, 2f) };
        var diamond = new List<Vector2> { new(3f, 0.5f), new(3.5f, 1f), new(3f, 1.5f), new(2.5f, 1f) };
        // The wall is 4 by 3, area 12. The square hole has area 1 and the diamond, with diagonals
        // of 1, has area 0.5, so the pieces must add up to 10.5.
        var pieces = KwOpeningCut.Apart(wall, p => p, Vector2.LerpUnclamped, new List<List<Vector2>> { square, diamond });
        Assert.Equal(12f - 1f - 0.5f, pieces.Sum(AreaOf), 3);
        // The points are the square's centre, the diamond's centre and a point inside the diamond,
        // because |3.2-3| + |1.1-1| = 0.3 ≤ 0.5.
        foreach (Vector2 inHole in new[] { new Vector2(1.5f, 1.5f), new Vector2(3f, 1f), new Vector2(3.2f, 1.1f) })
            Assert.DoesNotContain(pieces, piece => Inside(piece, inHole));
        // A hole entirely outside the wall leaves one piece equal to the wall.
        var away = KwOpeningCut.Apart(wall, p => p, Vector2.LerpUnclamped, new List<List<Vector2>> { new() { new(9f, 9f), new(10f, 9f), new(10f, 10f) } });
        Assert.Equal(wall, Assert.Single(away));
    }

    /// <summary>
    /// Shoelace formula: the sum of the edge cross products is twice the signed area, so the
    /// absolute value is halved to give the area for either winding.
    /// </summary>
    static float AreaOf(List<Vector2> ring)
    {
        float twice = 0f;
        for (int i = 0; i < ring.Count; i++) twice += ring[i].x * ring[(i + 1) % ring.Count].y - ring[(i + 1) % ring.Count].x * ring[i].y;
        return Mathf.Abs(twice) / 2f;
    }

    /// <summary>
    /// A point is inside a convex ring when no edge has it on the opposite side from another edge,
    /// which works for either winding; the 1e-4 margin counts points on an edge as inside.
    /// </summary>
    static bool Inside(List<Vector2> convex, Vector2 point)
    {
        int left = 0, right = 0;
        for (int i = 0; i < convex.Count; i++)
        {
            Vector2 a = convex[i], b = convex[(i + 1) % convex.Count];
            float cross = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
            if (cross > 1e-4f) left++;
            else if (cross < -1e-4f) right++;
        }
        return left == 0 || right == 0;
    }

    [Fact]
    public void DockWaterlineBandsBothSidesAtTheDraughtAndNoneUnderTheKeel()
    {
        // First throws if the library has no Skiff.
        KwBlueprint ship = KwBpLibrary.Load(KwBpLibrary.Names().First(n => n.EndsWith("Skiff")));
        KwBpHull hull = KwBpHull.Measure(ship);
        KwWaterline line = KwWaterlineLevel.OnDock(ship);
        Assert.True(line.Level > hull.Keel);
        KwWaterlineDraw draw = KwWaterlineShape.Of(ship, line);
        Assert.False(draw.Empty);
        // Every band point lies 0.03 above or below the waterline level.
        Assert.All(draw.Points, p => Assert.Equal(0.03f, Mathf.Abs(p.y - line.Level), 3));
        // The first half of the points is one side and the second half the other, mirrored about
        // hull.Origin.x at the same z, so each pair's x values add up to twice the origin.
        int half = draw.Points.Count / 2;
        for (int i = 0; i < half; i++)
        {
            Assert.Equal(2f * hull.Origin.x, draw.Points[i].x + draw.Points[half + i].x, 3);
            Assert.Equal(draw.Points[i].z, draw.Points[half + i].z, 3);
        }
        Assert.True(draw.Points.Max(p => p.x) - draw.Points.Min(p => p.x) > 0.5f);
        // A waterline below the keel gives an empty band.
        Assert.True(KwWaterlineShape.Of(ship, new KwWaterline(hull.Keel - 1f)).Empty);
    }
    [Fact]
    public void OffMainRunsOneJobAtATimeAndHandsBackItsFault()
    {
        // The gate keeps the first job running long enough to see that no second job can start.
        using var gate = new System.Threading.ManualResetEventSlim();
        var job = KwOffMain.Start(() => { gate.Wait(); return 7; });
        Assert.False(KwOffMain.Free);
        gate.Set();
        // Waits up to 5 s for both the result and the slot to be free again.
        Assert.True(System.Threading.SpinWait.SpinUntil(() => job.Done && KwOffMain.Free, 5000));
        Assert.Equal(7, job.Result);
        Assert.Null(job.Error);
        // A throwing job finishes with its exception in Error and the default result 0.
        var torn = KwOffMain.Start<int>(() => throw new InvalidOperationException("torn"));
        Assert.True(System.Threading.SpinWait.SpinUntil(() => torn.Done, 5000));
        Assert.Equal("torn", Assert.IsType<InvalidOperationException>(torn.Error).Message);
        Assert.Equal(0, torn.Result);
    }

    [Fact]
    public void CapFitsItsFootToThePostAndStretchesAboveIt()
    {
        // Draws one cap of the given style, width and length, with the 0.3 argument fixed, into a
        // fresh mesh.
        Mesh Cap(string style, float width, float length)
        {
            var b = new MeshBuilder(Vector3.zero);
            KwCaps.Draw(b, new KwCapSpec(style, width, 0.3f, length));
            return b.ToMesh("cap");
        }
        // Across the post is Unity x; up is Unity y.
        float Foot(Mesh m) => m.vertices.Where(v => Mathf.Abs(v.y) < 1e-4f).Max(v => v.x) * 2f;
        // The foot measured at y = 0 is 5% wider than the post (0.4 gives 0.42, 0.8 gives 0.84).
        // Only the part above FinialFoot stretches: twice the length doubles it, and twice the
        // width scales it by √2.
        float foot = KwCapSmall.FinialFoot;
        Mesh small = Cap("finial", 0.4f, 1f), wide = Cap("finial", 0.8f, 1f), tall = Cap("finial", 0.4f, 2f);
        Assert.Equal(0.42f, Foot(small), 3);
        Assert.Equal(0.84f, Foot(wide), 3);
        Assert.Equal(foot + (small.bounds.max.y - foot) * 2f, tall.bounds.max.y, 3);
        Assert.Equal(foot + (small.bounds.max.y - foot) * Mathf.Sqrt(2f), wide.bounds.max.y, 3);
        // A flat board keeps its height on a wider post.
        Assert.Equal(Cap("plain", 0.4f, 1f).bounds.max.y, Cap("plain", 0.8f, 1f).bounds.max.y, 4);
    }

    [Fact]
    public void SquareSailLashingsWindRoundTheYardWholeAndHurt()
    {
        // One mast with one square sail, damaged through the single true flag, so the whole and
        // hurt lashings can be compared.
        var sails = KwSailLayout.Of(KwMastSpec.Lone(new KwSailSpec(0, 6f, 3f, 3f, "")));
        var hurt = new MeshBuilder(Vector3.zero);
        KwSailDamageRings.Bind(hurt, sails[0], new[] { true });
        // The yard runs across the ship, Unity x: each turn goes round it, as deep fore and aft
        // (z) as it is high (y).
        foreach (Mesh lashings in new[] { KwSailShapes.Lashings(sails), hurt.ToMesh("hurt") })
            Assert.Equal(lashings.bounds.size.y, lashings.bounds.size.z, 3);
    }

    [Fact]
    public void ToolWheelTurnsTheHeldToolNotTheGhostWhicheverToolHadItBefore()
    {
        Player player = Startup.Player;
        player.transform.position = Area;
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (!player.InPlaceMode()) player.SetPlaceMode(hammer);
        // The selected piece and its rotation are saved; every wheel turn must leave the rotation
        // unchanged.
        Piece was = player.GetSelectedPiece();
        int rotation = player.m_placeRotation;
        void Hold(string name)
        {
            Assert.True(player.SetSelectedPiece(hammer.m_pieces.First(p => p.name == name).GetComponent<Piece>()));
            EngineLoop.Run(2);
        }
        // Alt is set one frame before the scroll so the modifier is already down when the wheel
        // notch arrives; the scroll lasts one frame, then two frames settle before Alt is
        // released.
        void Wheel(int notches, bool alt)
        {
            Input.SetKey(KeyCode.LeftAlt, alt);
            EngineLoop.Step();
            Input.mouseScrollDelta = new Vector2(0f, notches);
            EngineLoop.Step();
            Input.mouseScrollDelta = Vector2.zero;
            EngineLoop.Run(2);
            Input.SetKey(KeyCode.LeftAlt, false);
            EngineLoop.Step();
            Assert.Equal(rotation, player.m_placeRotation);
        }
        try
        {
            Hold("BS_tool_decorate");
            float half = KwDecorSession.Half;
            Wheel(1, true);
            // One notch with Alt moves Half by exactly 1 in either direction, and the opposite
            // notch after it undoes the change.
            Assert.Equal(1f, Mathf.Abs(KwDecorSession.Half - half));
            Wheel(-1, true);
            // Switching to the pier tool after the decorate tool makes sure the wheel goes to
            // whichever tool is held now.
            Hold("BS_tool_pier");
            var kind = KwPierTool.Kind;
            Wheel(1, false);
            Assert.NotEqual(kind, KwPierTool.Kind);
            Wheel(-1, false);
        }
        finally
        {
            Input.mouseScrollDelta = Vector2.zero;
            Input.SetKey(KeyCode.LeftAlt, false);
            // The earlier piece is selected again only if there was one.
            if (was != null) player.SetSelectedPiece(was);
            EngineLoop.Step();
        }
    }
    [Fact]
    public void BundleModelsWearAPlainCopyOfTheGameMaterialWithThePlaceholdersMetal()
    {
        var shine = new Texture2D(2, 2);
        var mask = new Texture2D(2, 2);
        // Materials without a shader are enough to hold the texture and float properties checked
        // here.
        var game = new Material((Shader)null) { name = "wood" };
        game.SetTexture("_MetallicTex", shine);
        game.SetFloat("_Metallic", 1f);
        game.SetFloat("_MetallicAlphaGloss", 0.5f);
        game.SetFloat("_Glossiness", 0.9f);
        var placeholder = new Material((Shader)null) { name = "rules_placeholder" };
        placeholder.SetTexture("_MetallicGlossMap", mask);
        // The result takes the placeholder's name, loses the metal texture and metallic value, and
        // gets glossiness 0.2, while the game material keeps its own values, so the changes land
        // on a copy.
        Material plain = BundlePrefabs.GameMaterials.Plain(BundlePrefabs.GameMaterials.Dress(game, placeholder), 0.2f);
        Assert.Equal("rules_placeholder", plain.name);
        Assert.Null(plain.GetTexture("_MetallicTex"));
        Assert.Equal(0f, plain.GetFloat("_Metallic"));
        Assert.Equal(0.2f, plain.GetFloat("_Glossiness"));
        Assert.Same(shine, game.GetTexture("_MetallicTex"));
        Assert.Equal(1f, game.GetFloat("_Metallic"));
        // Metal uses the placeholder's _MetallicGlossMap as _MetallicTex, sets metallic to 1 and
        // uses the given gloss.
        Material metal = BundlePrefabs.GameMaterials.Metal(plain, placeholder, 0.6f);
        Assert.Same(mask, metal.GetTexture("_MetallicTex"));
        Assert.Equal(1f, metal.GetFloat("_Metallic"));
        Assert.Equal(0.6f, metal.GetFloat("_MetallicAlphaGloss"));
        Material bare = BundlePrefabs.GameMaterials.Plain(game, 0.2f);
        // When the placeholder has no metal mask, Metal returns the same material unchanged.
        Assert.Same(bare, BundlePrefabs.GameMaterials.Metal(bare, new Material((Shader)null), 0.6f));
        Assert.Null(bare.GetTexture("_MetallicTex"));
    }
}
