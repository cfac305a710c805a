/*
 * Builds the crane and crate prefabs on the first scene awake, registers them on every awake, and
 * then reapplies the hammer recipe. Each build fetches the base game piece and the bundle's model,
 * then copies and strips the piece and instances the model under it. It then dresses the model's
 * materials, sets the piece's name, description and icon, and adds the cargo components. A failure
 * in either build is logged and leaves that prefab null without stopping the other.
 */
using System;
using BundlePrefabs;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// Builds the crane and the crate as copies of a game piece (the crane off the workbench, the
// crate off the wooden chest), stripped down and wearing their own models.
public static class KwCargoPrefabs
{
    // What the two are built off.
    private const string Workbench = "piece_workbench";
    private const string WoodChest = "piece_chest_wood";

    // The game piece's renderer whose material each one wears.
    private const string WorkbenchBody = "high";
    private const string ChestBody = "woodchest";

    /// <summary>
    /// These stay null when their build failed; registration and the hammer patch skip a null
    /// prefab.
    /// </summary>
    private static GameObject crane;
    private static GameObject crate;
    private static bool tried;

    public static GameObject Crane => crane;
    public static GameObject Crate => crate;

    public static void Install(Harmony harmony)
    {
        NetPrefabs.OnSceneAwake(harmony, scene =>
        PatchGuard.Guard.Run("Broadside cargo pieces", () =>
        {
            Build(scene);
        }));
    }

    private static void Build(ZNetScene scene)
    {
        if (!tried)
        {
            // Set before building, so a build that failed or threw is not retried on later scene
            // awakes; the first results are reused.
            tried = true;
            crane = Make(KwCargo.CranePrefab, MakeCrane, scene);
            crate = Make(KwCargo.CratePrefab, MakeCrate, scene);
        }

        // Registration runs on each call, not only the first, so every scene that wakes gets both
        // prefabs that were built.
        foreach (var made in new[] { crane, crate })
        {
            if (made != null)
            {
                NetPrefabs.Register(scene, made);
            }
        }

        // Registered, so the recipe is applied now as well.
        KwCargoHammer.Refresh();
    }

    /// <summary>
    /// Catches any exception from a build so that one piece failing still lets the other be made.
    /// </summary>
    private static GameObject Make(string name, Func<ZNetScene, GameObject> make, ZNetScene scene)
    {
        try
        {
            return make(scene);
        }
        catch (Exception error)
        {
            Log.Error($"Broadside: {name} not built: {error}");
            return null;
        }
    }

    private static GameObject MakeCrane(ZNetScene scene)
    {
        var bench = Base(scene, Workbench);
        var model = KwCargoModel.Source(KwCargo.CraneBundle);
        // No base piece or no model means no crane, with the reason already logged by Base or
        // Source.
        if (bench == null || model == null)
        {
            return null;
        }

        // Stripped before Wear, so the model instanced next is not among the children Strip
        // destroys.
        var clone = Strip(PrefabBench.Copy(bench, KwCargo.CranePrefab));
        var mesh = KwCargoModel.Wear(clone, model);

        // The bundle's pivots.
        KwCraneRig.Arrange(mesh.transform);

        // The turntable and the arm's head move, so what hangs under them is dressed as moving.
        var turn = GameMaterials.Find(mesh.transform, "turn");
        var head = GameMaterials.Find(mesh.transform, "head");
        // A renderer counts as moving when it sits under the turn or head pivot; with neither
        // pivot found, nothing is dressed as moving.
        KwCargoModel.Dress(mesh, bench, WorkbenchBody, r =>
            (turn != null && r.transform.IsChildOf(turn)) ||
            (head != null && r.transform.IsChildOf(head)));

        // On a machine with no graphics device this adds nothing and returns null.
        KwCargoModel.Line(clone.transform, "kwc_rope", scene);

        Setup(clone, "Cargo crane", "A crane for loading and unloading ships. Work it with E like a ship's helm, one person at a time; it lifts cargo and storage crates with everything inside, off ships and onto them.", KwCargo.CraneBundle);
        clone.AddComponent<KwCraneRig>();
        clone.AddComponent<KwCrane>();
        Log.Info($"Broadside: {KwCargo.CranePrefab} built.");
        return clone;
    }

    private static GameObject MakeCrate(ZNetScene scene)
    {
        var chest = Base(scene, WoodChest);
        var model = KwCargoModel.Source(KwCargo.CrateBundle);
        // The crate also needs a Container, since its slots are set on the one Strip keeps.
        if (chest == null || model == null || chest.GetComponent<Container>() == null)
        {
            return null;
        }

        var clone = Strip(PrefabBench.Copy(chest, KwCargo.CratePrefab));
        KwCargoModel.Dress(KwCargoModel.Wear(clone, model), chest, ChestBody, null);

        Setup(clone, "Cargo crate", "A crate for cargo, 24 slots. Only a cargo crane can lift it, with everything inside.", KwCargo.CrateBundle);

        // Twenty-four slots, and no open or closed look.
        var box = clone.GetComponent<Container>();
        box.m_name = "Cargo crate";
        // 6 wide by 4 high gives the 24 slots the description promises.
        box.m_width = 6;
        box.m_height = 4;
        box.m_open = box.m_closed = null;

        var wear = clone.GetComponent<WearNTear>();
        wear.m_noSupportWear = false;
        wear.m_supports = false;

        clone.AddComponent<KwCrate>();
        clone.AddComponent<KwCrateLook>();
        clone.AddComponent<KwCrateLid>();
        Log.Info($"Broadside: {KwCargo.CratePrefab} built.");
        return clone;
    }

    /// <summary>
    /// Logs when the prefab is absent or lacks a Piece or WearNTear, and returns whatever was
    /// found.
    /// </summary>
    private static GameObject Base(ZNetScene scene, string name)
    {
        var found = scene.GetPrefab(name);
        if (found == null || found.GetComponent<Piece>() == null || found.GetComponent<WearNTear>() == null)
        {
            Log.Error($"Broadside: the game has no {name} piece to copy; that cargo piece is not built.");
        }
        return found;
    }

    // The copy keeps only its transform, view, piece, wear and container; its children and every
    // other component go.
    private static GameObject Strip(GameObject copy)
    {
        // Counts down because DestroyImmediate removes the child at once and shifts the indices of
        // those after it.
        for (var i = copy.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
        }
        foreach (var kept in copy.GetComponents<Component>())
        {
            if (kept is not Transform && kept is not ZNetView && kept is not Piece && kept is not WearNTear && kept is not Container)
            {
                UnityEngine.Object.DestroyImmediate(kept);
            }
        }
        return copy;
    }

    private static void Setup(GameObject copy, string label, string description, string bundle)
    {
        var piece = copy.GetComponent<Piece>();
        piece.m_name = label;
        piece.m_description = description;
        piece.m_category = Piece.PieceCategory.Misc;
        // When the bundle has no icon, the base piece's icon stays.
        var icon = KwCargoModel.Icon(bundle);
        if (icon != null)
        {
            piece.m_icon = icon;
        }
    }
}
