using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>Keeps a ship's hull meshes cut to the holes in it.</summary>
public sealed class KwHoleLooks : MonoBehaviour
{
    /// <summary>How long a ship's holes may take before it is worth saying so.</summary>
    const double Slow = 8;

    /// <summary>Whether a piece's meshes are cut for holes.</summary>
    public static bool Takes(string prefab) => prefab == "KW_gen_planking" || prefab == "KW_gen_deck"
        || KwHouses.IsPart(prefab) || KwRailStretches.IsRail(prefab);

    /// <summary>
    /// Points a hull's new meshes at this, and moves what makes up a rail to
    /// somewhere the holes leave alone.
    /// </summary>
    public static void Keep(Transform holder, List<(KwBpPiece, Material, Mesh, Matrix4x4)> made)
    {
        // Rails are handed off first and left out of the hull chunks below, so no mesh is cut by
        // both.
        KwShipRailLooks.Keep(holder, made.FindAll(m => KwRailStretches.IsRail(m.Item1.Prefab)));
        KwHoleLooks looks = holder.gameObject.AddComponent<KwHoleLooks>();
        foreach ((Material material, Mesh mesh) in KwHoleChunks.Combine(made.FindAll(
            m => !KwRailStretches.IsRail(m.Item1.Prefab))))
            looks.chunks.Add(looks.Chunk(holder, material, mesh));
    }

    KwHullHoles holes;
    Transform ship;

    /// <summary>Ties the hull meshes under a ship to that ship's holes.</summary>
    public static void Watch(Transform ship, KwHullHoles holes)
    {
        KwHoleLooks looks = ship.Find("ship/visual")?.GetComponent<KwHoleLooks>();
        if (looks != null) { looks.ship = ship; looks.holes = holes; }
    }

    readonly List<KwHolePart> chunks = [];
    readonly Dictionary<int, List<KwHolePart>> own = [];

    /// <summary>Takes on the parts a stretch draws with, letting go of those it had before.</summary>
    public static void Own(Transform visual, int index, List<KwHolePart> made)
    {
        KwHoleLooks looks = visual.GetComponent<KwHoleLooks>();
        if (looks == null) return;
        // Old parts are let go and their objects destroyed before the new list is stored.
        if (looks.own.TryGetValue(index, out List<KwHolePart> gone)) gone.ForEach(Gone);
        looks.own[index] = made;
        // Forces the next Update to cut again, as the new parts have no cut yet.
        looks.drawn = -1;
    }

    /// <summary>Every renderer a stretch draws through, after its meshes change.</summary>
    public static List<Renderer> Renderers(Transform visual, int index)
    {
        KwHoleLooks looks = visual.GetComponent<KwHoleLooks>();
        List<Renderer> renderers = [];
        if (looks != null && looks.own.TryGetValue(index, out List<KwHolePart> made))
            made.ForEach(p => renderers.AddRange(p.Filter.GetComponents<Renderer>()));
        return renderers;
    }

    static void Gone(KwHolePart part)
    {
        part.Let();
        if (part.Filter != null) Destroy(part.Filter.gameObject);
    }

    KwHolePart Chunk(Transform holder, Material material, Mesh mesh)
    {
        GameObject obj = new("look_hull") { layer = holder.gameObject.layer };
        obj.transform.SetParent(holder, false);
        MeshFilter filter = obj.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        obj.AddComponent<MeshRenderer>().sharedMaterial = material;
        return new(filter, mesh);
    }

    int drawn = -1;

    void Update()
    {
        // Cuts again only when the holes' version moves on from the one last drawn.
        if (holes == null || ship == null || holes.Version == drawn) return;
        drawn = holes.Version;
        Stopwatch time = Stopwatch.StartNew();
        int changed = Refresh(holes.Holes);
        if (time.Elapsed.TotalMilliseconds > Slow)
            Log.Info($"Broadside: {changed} of a ship's hull meshes cut again for its holes in {
                time.Elapsed.TotalMilliseconds:0.0} ms");
    }

    /// <summary>Cuts each mesh again if a hole it stands near moved, opened or closed.</summary>
    int Refresh(List<KwHullHole> now)
    {
        // Brings the holes from the ship's space into this object's space, where the meshes lie.
        Matrix4x4 into = transform.worldToLocalMatrix * ship.localToWorldMatrix;
        List<KwHoleShape> shapes = now.ConvertAll(h => KwHoleShape.Of(h).Moved(into.MultiplyPoint3x4, into.MultiplyVector));
        int changed = 0;
        foreach (KwHolePart chunk in chunks.Concat(own.Values.SelectMany(p => p)))
        {
            List<int> near = [.. Enumerable.Range(0, shapes.Count).Where(i => chunk.Near(shapes[i]))];
            List<string> keys = near.ConvertAll(i => now[i].Key);
            // The key lists only holes near the chunk, so changes to far holes never cut it again.
            if (string.Join(";", keys) == chunk.Key) continue;
            Guarded(chunk, near.ConvertAll(i => shapes[i]), keys);
            changed++;
        }
        return changed;
    }

    /// <summary>Puts a chunk's hull back as it stood where a cut throws.</summary>
    static void Guarded(KwHolePart chunk, List<KwHoleShape> shapes, List<string> keys)
    {
        try { chunk.Cut(shapes, keys); }
        catch (Exception e)
        { Log.Warn("Broadside: a hole could not be cut into the hull: " + e.Message); chunk.Cut([], []); }
    }

    void OnDestroy()
    {
        // Destroys the mesh copies that every part holds.
        chunks.ForEach(c => c.Let());
        foreach (List<KwHolePart> parts in own.Values) parts.ForEach(p => p.Let());
    }
}
