using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Cuts each sail's holes off main thread. A cut finished for holes no longer asked for is dropped
/// and a new one begun; the sail takes the cut only once it is done and still asked for.
internal sealed class KwSailHoling
{
    private sealed class Holed
    {
        public Material Made;
        public KwOffMainJob<Color32[]> Job;
        public string Key = "";
        public string Cutting = "";
        public Holed(Material worn) => Worn = worn;
        public Material Worn { get; }
    }

    /// Each sail's resting material, its holed one and its cut in progress, by the sail's index.
    private readonly Dictionary<int, Holed> sails = new Dictionary<int, Holed>();

    /// `false` while the sail does not yet wear the holes asked for; it is to be asked again.
    public bool Wear(Transform fitting, int i, KwSailSpec spec, List<KwRigMark> holes)
    {
        Transform cloth = fitting.Find(KwSailDress.Cloth(i));
        Renderer renderer = cloth != null ? cloth.GetComponent<Renderer>() : null;
        if (renderer == null) return true;
        // The material first seen is kept as the resting one and is never destroyed here.
        if (!sails.TryGetValue(i, out Holed was)) sails[i] = was = new Holed(renderer.sharedMaterial);
        // The same holes listed in another order make another key and a new cut.
        string key = string.Join(";", holes);
        // While a cut runs none other begins, and the answer stays false until it is taken.
        if (was.Job != null) return was.Job.Done && Took(renderer, was, key);
        if (key == was.Key) return true;
        return holes.Count == 0 ? Plain(renderer, was) : Begin(renderer, was, key, spec, holes);
    }

    private static bool Begin(Renderer cloth, Holed was, string key, KwSailSpec spec, List<KwRigMark> holes)
    {
        if (!KwOffMain.Free) return false;
        Color32[] pixels = KwSailDamageHoles.Pixels(was.Worn);
        // With no pixels to cut, the sail stays plain and the key is recorded, so the same holes
        // are not tried again.
        if (pixels == null) { Plain(cloth, was); was.Key = key; return true; }
        float height = spec.Height;
        // Copied so the job cuts the holes asked for now.
        var cut = new List<KwRigMark>(holes);
        KwSailFrame frame = KwSailFrame.Of(spec.Shape, spec.Width, spec.Height);
        was.Job = KwOffMain.Start(() => KwSailDamageHoles.Cut(pixels, KwSailHide.Size, frame, height, cut));
        was.Cutting = key;
        return false;
    }

    private static bool Took(Renderer cloth, Holed was, string key)
    {
        KwOffMainJob<Color32[]> job = was.Job;
        // Cleared first, so a failed or stale job never blocks the next.
        was.Job = null;
        // The key is recorded so the same holes are not retried; the sail keeps what it wore.
        if (job.Error != null) { Log.Warn("Broadside: a sail's holes could not be cut: " + job.Error.Message); was.Key = key; return true; }
        // A stale cut is dropped; false makes the next call begin one for the current holes.
        if (was.Cutting != key) return false;
        Forget(was.Made);
        was.Made = KwSailDamageHoles.Made(was.Worn, job.Result);
        was.Key = key;
        cloth.sharedMaterial = was.Made;
        return true;
    }

    private static bool Plain(Renderer cloth, Holed was)
    {
        Forget(was.Made);
        was.Made = null; was.Key = "";
        cloth.sharedMaterial = was.Worn;
        return true;
    }

    private static void Forget(Material material)
    {
        if (material == null) return;
        // Each holed material owns its texture, so both go together.
        Object.Destroy(material.mainTexture); Object.Destroy(material);
    }

    /// Destroys every sail's holed material and its texture.
    public void Forget() { foreach (Holed was in sails.Values) Forget(was.Made); }
}
