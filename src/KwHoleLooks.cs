using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
/// <summary>
/// The hull's look, cut to show its holes: the hull's meshes combined into shared
/// chunks under the visual, plus parts handed in for single holes (<see cref="Own"/>).
/// Whenever the holes change, every part whose near holes changed is cut again, a
/// share of the work each frame.
/// </summary>
public sealed class KwHoleLooks : MonoBehaviour
{
    private readonly List<KwHolePart> chunks = new List<KwHolePart>();
    private readonly Dictionary<int, List<KwHolePart>> own = new Dictionary<int, List<KwHolePart>>();
    private readonly List<KwHolePart> waiting = new List<KwHolePart>();
    private readonly KwHoleCutLog log = new KwHoleCutLog();
    private KwHullHoles holes;
    private Transform ship;
    private int drawn = -1;

    /// <summary>Whether a prefab's look is one the holes are cut into.</summary>
    public static bool Takes(string prefab) => prefab == "KW_gen_planking" || prefab == "KW_gen_deck" || KwHouses.IsPart(prefab) || KwRailStretches.IsRail(prefab);

    public static void Keep(Transform holder, List<(KwBpPiece piece, Material material, Mesh mesh, Matrix4x4 world)> made)
    {
        // Rails get looks of their own; everything else is combined into the shared chunks holes are cut into.
        KwShipRailLooks.Keep(holder, made.FindAll(m => KwRailStretches.IsRail(m.piece.Prefab)));
        KwHoleLooks holeLooks = holder.gameObject.AddComponent<KwHoleLooks>();
        // Rails were handed off above, so each piece lands in exactly one of the two.
        foreach ((Material material, Mesh mesh) in KwHoleChunks.Combine(made.FindAll(m => !KwRailStretches.IsRail(m.piece.Prefab))))
            holeLooks.chunks.Add(holeLooks.Chunk(holder, material, mesh));
    }

    /// <summary>
    /// Hands the look under ship/visual its ship and that ship's holes, so it can
    /// start cutting for them.
    /// </summary>
    public static void Watch(Transform ship, KwHullHoles holes)
    {
        Transform visual = ship.Find("ship/visual");
        KwHoleLooks looks = visual == null ? null : visual.GetComponent<KwHoleLooks>();
        // With no look found nothing is set, and that ship's Update stays idle.
        if (looks != null) { looks.ship = ship; looks.holes = holes; }
    }

    /// <summary>
    /// Hands the look the parts made for hole <paramref name="index"/>, dropping
    /// whatever it held for that hole before, and has every part planned again.
    /// </summary>
    public static void Own(Transform visual, int index, List<KwHolePart> made)
    {
        KwHoleLooks looks = visual.GetComponent<KwHoleLooks>();
        if (looks == null) return;
        // The old parts are destroyed and taken out of the queue before the new ones take their
        // place.
        if (looks.own.TryGetValue(index, out List<KwHolePart> old)) old.ForEach(looks.Gone);
        looks.own[index] = made;
        looks.drawn = -1; // Planned again on the next update.
    }

    /// <summary>Every renderer drawing one of a hole's own parts.</summary>
    public static List<Renderer> Renderers(Transform visual, int index)
    {
        KwHoleLooks looks = visual.GetComponent<KwHoleLooks>();
        List<Renderer> renderers = new List<Renderer>();
        if (looks != null && looks.own.TryGetValue(index, out List<KwHolePart> all))
            all.ForEach(part => renderers.AddRange(part.Filter.GetComponents<Renderer>()));
        return renderers;
    }

    private void Gone(KwHolePart part)
    {
        waiting.Remove(part); // Destroy doesn't null the reference now holding it, and Work steps whatever the list still has.
        part.Let();
        if (part.Filter != null) Destroy(part.Filter.gameObject);
    }

    private KwHolePart Chunk(Transform holder, Material material, Mesh mesh)
    {
        GameObject piece = new GameObject("look_hull") { layer = holder.gameObject.layer };
        piece.transform.SetParent(holder, false);
        MeshFilter filter = piece.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = material;
        return new KwHolePart(filter, mesh);
    }

    private void Update()
    {
        if (holes == null || ship == null) { return; } // Not watched yet, or already gone.
        if (holes.Version != drawn) Plan();
        if (waiting.Count > 0) Work();
    }

    /// <summary>
    /// Matches every part against the holes there are now and queues each one
    /// whose set of near holes differs from what it was last cut for; a part whose
    /// set is unchanged is left alone.
    /// </summary>
    private void Plan()
    {
        drawn = holes.Version;
        List<KwHullHole> now = holes.Holes;
        // Maps from the ship's local space into this look's, where the parts' meshes live.
        Matrix4x4 into = transform.worldToLocalMatrix * ship.localToWorldMatrix;
        List<KwHoleShape> shapes = now.ConvertAll(h => KwHoleShape.Of(h).Moved(into.MultiplyPoint3x4, into.MultiplyVector));
        // A new stretch for the log only when nothing is still waiting from the last one.
        if (waiting.Count == 0) log.Start();
        foreach (KwHolePart chunk in chunks.Concat(own.Values.SelectMany(p => p)))
        {
            // The shapes' indices are kept in hole order, so the key string below follows that
            // order.
            List<int> near = shapes.Select((_, i) => i).Where(i => chunk.Near(shapes[i])).ToList();
            List<string> want = near.ConvertAll(i => now[i].Key);
            // Matched as an ordered string, so the same holes listed in another order would be cut
            // again.
            if (string.Join(";", want) == chunk.Wanted) continue; // Settled on exactly these holes already — re-queuing it would cut the whole shape again for nothing.
            chunk.Want(near.ConvertAll(i => shapes[i]), want);
            // A part already waiting just takes the new want and is not queued twice.
            if (!waiting.Contains(chunk)) waiting.Add(chunk);
        }
    }

    /// <summary>
    /// Steps waiting parts while this frame's share for looks is open, logging the
    /// time spent and dropping each part once its cut is done.
    /// </summary>
    private void Work()
    {
        // The share is checked before each step, so a closed share steps nothing this frame.
        for (int i = 0; i < waiting.Count && KwFrameShare.Looks.Open(); i++)
        {
            KwHolePart chunk = waiting[i];
            long mine = System.Diagnostics.Stopwatch.GetTimestamp();
            bool done = Stepped(chunk);
            long spent = System.Diagnostics.Stopwatch.GetTimestamp() - mine;
            KwFrameShare.Looks.Spend(spent);
            log.Step(spent);
            if (done)
            {
                log.Cut(chunk.TakeAway());
                // i-- stops the part that slides into slot i from being skipped.
                waiting.RemoveAt(i--);
            }
        }
        // Called on every frame there was work, so frames counts them. The log is written only
        // once the queue empties.
        log.Frame(waiting.Count == 0);
    }

    /// <summary>A part whose step throws is handed the error (<see cref="KwHolePart.Fail"/>) and counted as done, so it isn't left waiting for good.</summary>
    private static bool Stepped(KwHolePart chunk)
    {
        try { return chunk.Step(); }
        catch (Exception e) { chunk.Fail(e); return true; }
    }

    private void OnDestroy()
    {
        // Emptied first so nothing is stepped while its parts are being let go.
        waiting.Clear();
        chunks.ForEach(c => { c.Let(); });
        foreach (List<KwHolePart> p in own.Values) p.ForEach(part => { part.Let(); });
    }
}
}
