using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One ghost piece per saved blueprint.
/// </summary>
public sealed class KwBpEntry
{
    public KwBpEntry(GameObject prefab, KwBlueprint blueprint)
    {
        Prefab = prefab;
        Blueprint = blueprint;
    }

    public GameObject Prefab { get; }
    public KwBlueprint Blueprint { get; set; }
    public KwBpHull Hull { get; set; } = new();

    /// <summary>
    /// The point the stored coordinates are relative to: the measured hull's
    /// origin.
    /// </summary>
    public Vector3 Anchor => Hull.Origin;

    public string Source { get; set; } = "";
    public List<(string name, int amount)> Cost { get; set; } = new();
    public List<(string name, int amount)> Rest { get; set; } = new();
    // Meshes this build generated; kept so they can be destroyed when the
    // ghost is rebuilt or the file changes.
    public List<Mesh> Meshes { get; } = new();
    // The file's stamp when the entry was last made ready, so an unchanged
    // file is not read again.
    public DateTime Written { get; set; }
    // Whether the piece already carries the file's render.
    public bool Iconed { get; set; }
    public bool Looked { get; set; }
}

/// <summary>
/// The saved-blueprint entries, one per library file, kept under a hidden
/// holder object.
/// </summary>
public static class KwBpEntries
{
    public static KwBpEntry? Of(Piece? piece) =>
        piece != null && byObject.TryGetValue(piece.gameObject, out var entry) ? entry : null;
    public static bool IsEntry(GameObject? prefab) => prefab != null && byObject.ContainsKey(prefab);

    /// <summary>
    /// The saved ships the catalogue lists - discovered from the files,
    /// reading only the ones whose stamp moved since they were last made ready,
    /// and pruning entries whose file is gone.
    /// </summary>
    public static List<GameObject> Current()
    {
        var names = KwBpLibrary.Names();
        // The keys are copied with ToList because Drop removes from byName during the loop.
        foreach (var stale in byName.Keys.Where(n => !names.Contains(n)).ToList())
            Drop(stale);
        var prefabs = new List<GameObject>();
        foreach (var name in names)
        {
            var entry = Get(name);
            if (entry != null) prefabs.Add(entry.Prefab);
        }
        return prefabs;
    }

    private static KwBpEntry? Get(string name)
    {
        var written = KwBpLibrary.WrittenOf(name);
        byName.TryGetValue(name, out var entry);
        // An unchanged stamp reuses the entry as it stands, and the file is not read again.
        if (entry != null && entry.Written == written) return entry;
        // A file that would not read keeps its stamp: re-reading it on every
        // pass floods the log, and a fixed file carries a fresh stamp anyway.
        if (unreadable.TryGetValue(name, out var failed) && failed == written) return null;

        var blueprint = KwBpLibrary.Load(name, out var text);
        if (blueprint == null)
        {
            // The failed stamp is remembered, and any earlier entry for the name is removed so the
            // catalogue never lists a stale ship.
            unreadable[name] = written;
            Drop(name);
            return null;
        }

        // An existing entry keeps its prefab and only has its contents refilled, so the catalogue
        // object is not replaced.
        if (entry == null) entry = Make(name, blueprint);
        // Source is a hash of the file text. It keys the cached render, so a changed file finds a
        // fresh icon.
        entry.Source = KwIconCache.Hash(text ?? "");
        Fill(entry, blueprint, written);
        return entry;
    }

    /// <summary>
    /// A new entry: its hidden game object with the piece the catalogue lists.
    /// </summary>
    private static KwBpEntry Make(string name, KwBlueprint blueprint)
    {
        var prefab = new GameObject("KW_bp_" + KwBpLibrary.SafeName(name))
        {
            layer = Mathf.Max(0, LayerMask.NameToLayer("piece"))
        };
        // The holder is inactive, so this prefab stays hidden while it is still a template.
        prefab.transform.SetParent(Holder(), false);
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "Ship: " + name;
        piece.m_icon = KwBlueprintStation.Icon();
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage = Piece.UsageTagFlags.BlueprintPrefab;
        piece.m_resources = Array.Empty<Piece.Requirement>();
        piece.m_canBeRemoved = false;
        ShipRules(piece);
        // A tiny collider gives the piece something to be hit by without affecting placement.
        prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;

        var entry = new KwBpEntry(prefab, blueprint);
        byName[name] = entry;
        byObject[prefab] = entry;
        return entry;
    }

    /// <summary>
    /// The measured half of an entry as a file settles or changes: its hull,
    /// its price and its description.
    /// </summary>
    private static void Fill(KwBpEntry entry, KwBlueprint blueprint, DateTime written)
    {
        entry.Blueprint = blueprint;
        entry.Written = written;
        entry.Hull = KwBpHull.Measure(blueprint);
        entry.Cost = KwBpCost.Of(blueprint);
        var piece = entry.Prefab.GetComponent<Piece>();
        (piece.m_resources, entry.Rest) = KwBpCost.Split(entry.Cost);
        piece.m_extraPlacementDistance = Reach(entry.Hull);
        piece.m_description =
            $"A saved ship: {blueprint.Pieces.Count} pieces, {entry.Hull.Length:0.#} m long. " +
            "Built on the water like the game's ships, near a workbench. It costs what its parts do: " +
            $"{KwBpCost.Words(entry.Cost)}. Broken up with the hammer near a workbench, it gives them back in floating crates.";

        // The saved ship's render where one can be had, else the station's icon.
        var render = KwIcons.CanRender ? KwIconCache.Find(entry.Prefab.name, entry.Source) : null;
        entry.Iconed = render != null;
        piece.m_icon = render != null ? render : KwBlueprintStation.Icon();

        // The ghost is cleared after every refill, so it is rebuilt from the new hull.
        KwBpGhost.Clear(entry);
    }

    /// <summary>
    /// Every entry that does not wear its render yet asks for one.
    /// </summary>
    public static void WantIcons()
    {
        foreach (var entry in byName.Values.Where(e => !e.Iconed)) KwBpGhost.Want(entry);
    }

    /// <summary>
    /// Readies every library file's entry, one file per frame, so the first
    /// open never decodes all files in one go.
    /// </summary>
    public static IEnumerator Warm()
    {
        var files = KwBpLibrary.Names().ToList();
        foreach (var name in files)
        {
            Get(name);
            // Each file is read on its own frame. Get skips files that are already ready, so this
            // costs nothing for them.
            yield return null;
        }
    }

    /// <summary>
    /// How far past the usual reach the piece may be placed, grown with the
    /// hull's length and beam.
    /// </summary>
    private static int Reach(KwBpHull hull) => Mathf.CeilToInt(hull.Length * 0.6f + hull.Beam * 0.5f);

    /// <summary>
    /// Ship pieces are water pieces and use the Karve's crafting station.
    /// </summary>
    private static void ShipRules(Piece piece)
    {
        piece.m_waterPiece = true;
        // With no scene, or no Karve prefab, the piece has no crafting station.
        var karve = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Karve") : null;
        piece.m_craftingStation = karve != null ? karve.GetComponent<Piece>().m_craftingStation : null;
    }

    private static void Drop(string name)
    {
        if (!byName.TryGetValue(name, out var entry)) return;
        byName.Remove(name);
        byObject.Remove(entry.Prefab);
        KwBpGhost.Clear(entry);
        UnityEngine.Object.Destroy(entry.Prefab);
    }

    private static Transform Holder()
    {
        if (holder == null)
        {
            holder = new GameObject("KwBlueprintEntries");
            // The holder is inactive, so every prefab under it stays out of the world.
            // DontDestroyOnLoad keeps it across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        return holder.transform;
    }

    private static readonly Dictionary<string, KwBpEntry> byName = new();
    private static readonly Dictionary<GameObject, KwBpEntry> byObject = new();
    private static readonly Dictionary<string, DateTime> unreadable = new();
    private static GameObject? holder;
}
