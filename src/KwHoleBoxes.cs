/*
 * Replaces a ship's box colliders with smaller boxes that leave gaps where hull holes pass through
 * them. Add records each box under the colliders node as a slab in that node's space. When the
 * hole set's version changes, Update maps each hole into that space, finds which boxes it crosses
 * and where, and rebuilds only the boxes whose set of holes changed. Rebox swaps boxes out and in
 * between updates and keeps indices stable by nulling old entries instead of removing them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Broadside
{
public sealed class KwHoleBoxes : MonoBehaviour
{
    private readonly List<(BoxCollider, KwHoleSlab)> boxes = new();
    /// <summary>
    /// Per box index, this holds the hole-key string that produced its current pieces, and those
    /// pieces.
    /// </summary>
    private readonly Dictionary<int, (string, List<GameObject>)> cut = new();
    /// <summary>
    /// Per hole key, this holds each box index the hole crosses and the gap rectangles there. It is
    /// kept between updates so each hole is measured only once.
    /// </summary>
    private Dictionary<string, List<(int, List<Rect>)>> reached = new();
    private Transform holder;
    private KwHullHoles holes;
    /// <summary>
    /// Holds the last hole version handled; -1 forces the next Update to rebuild.
    /// </summary>
    private int done = -1;
    public static void Add(Transform ship, KwHullHoles holes)
    {
        // Without this node no component is added, so Rebox later finds nothing to do.
        var colliders = ship.Find("ship/colliders");
        if (colliders == null) return;
        var all = ship.gameObject.AddComponent<KwHoleBoxes>();
        (all.holder, all.holes) = (colliders, holes);
        // Only direct children with a BoxCollider are recorded.
        foreach (Transform part in colliders)
            if (part.TryGetComponent(out BoxCollider box))
                all.boxes.Add((box, Slab(part, box)));
    }
    public static void Rebox(Transform ship,
        List<BoxCollider> gone, List<BoxCollider> made)
    {
        var all = ship.GetComponent<KwHoleBoxes>();
        if (all != null && all.holder != null) all.Swap(gone, made);
    }
    private void Swap(List<BoxCollider> gone, List<BoxCollider> made)
    {
        var dirty = new HashSet<BoxCollider>(gone);
        for (var i = 0; i < boxes.Count; i++)
            if (boxes[i].Item1 != null && dirty.Contains(boxes[i].Item1))
            {
                // Clear runs before nulling so the old pieces are destroyed while the index still
                // names them.
                Clear(i);
                boxes[i] = (null, boxes[i].Item2);
            }
        // New boxes start at this index, so only they are measured against existing holes below.
        var slots = boxes.Count;
        foreach (var box in made) boxes.Add((box, Slab(box.transform, box)));
        var map = holder.worldToLocalMatrix * transform.localToWorldMatrix;
        // Only holes already in reached are extended here; holes not yet measured are handled in
        // full by the next Update.
        foreach (var hole in holes != null ? holes.Holes : new List<KwHullHole>())
            if (reached.TryGetValue(hole.Key, out var has))
                has.AddRange(Reach(KwHoleShape.Of(hole)
                    .Moved(map.MultiplyPoint3x4, map.MultiplyVector), slots));
        done = -1;
    }
    /// <summary>
    /// Builds the slab in the parent's space from the position, rotated axes and scaled half sizes.
    /// For example, a size of (2, 1, 0.2) at scale (1, 2, 1) gives half sizes (1, 1, 0.1).
    /// </summary>
    private static KwHoleSlab Slab(Transform at, BoxCollider box)
    {
        var rot = at.localRotation;
        return new KwHoleSlab(
            at.localPosition + rot * Vector3.Scale(box.center, at.localScale),
            rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward,
            Vector3.Scale(box.size, at.localScale) / 2f);
    }
    private void Update()
    {
        if (holes == null || holder == null || holes.Version == done) return;
        done = holes.Version;
        // Maps from the ship's local space into the colliders node's space, where the slabs live.
        var map = holder.worldToLocalMatrix * transform.localToWorldMatrix;
        var scan = new Dictionary<string, List<(int, List<Rect>)>>();
        // Rebuilding from the current holes drops the keys of holes that are gone, so their gaps
        // leave every box.
        foreach (var hole in holes.Holes)
            scan[hole.Key] = reached.TryGetValue(hole.Key, out var has)
                ? has : Reach(KwHoleShape.Of(hole)
                    .Moved(map.MultiplyPoint3x4, map.MultiplyVector));
        reached = scan;
        var body = GetComponent<Rigidbody>();
        var was = KwBodyMass.Of(body);
        var gaps = Gaps();
        var touched = false;
        // Every box is visited, not only boxes that are hit, so a box whose last hole went away
        // gets an empty key and is restored.
        for (var i = 0; i < boxes.Count; i++)
            touched |= Box(i,
                gaps.TryGetValue(i, out var mine)
                    ? mine : (new(), new List<Rect>()));
        // Puts back what KwBodyMass captured before the collider changes.
        if (touched) was.Put(body);
    }
    private List<(int, List<Rect>)> Reach(KwHoleShape shape, int from = 0)
    {
        var list = new List<(int, List<Rect>)>();
        for (var i = from; i < boxes.Count; i++)
        {
            if (boxes[i].Item1 == null) continue;
            var gaps = KwHoleGaps.Of(boxes[i].Item2, shape);
            if (gaps.Count > 0) list.Add((i, gaps));
        }
        return list;
    }
    private Dictionary<int, (System.Text.StringBuilder, List<Rect>)> Gaps()
    {
        var hit = new Dictionary<int, (System.Text.StringBuilder, List<Rect>)>();
        // Inverts reached into per-box data. The key is each crossing hole's key followed by ';',
        // for example "a;b;", and the rectangles from all of those holes are pooled.
        foreach (var entry in reached)
            foreach (var (i, gaps) in entry.Value)
            {
                if (!hit.TryGetValue(i, out var mine))
                    hit[i] = mine = (new System.Text.StringBuilder(), new());
                mine.Item1.Append(entry.Key).Append(';');
                mine.Item2.AddRange(gaps);
            }
        return hit;
    }
    private bool Box(int i, (System.Text.StringBuilder, List<Rect>) mine)
    {
        // A box with no holes gets "", which matches a box that was never cut.
        var key = mine.Item1.ToString();
        var have = cut.TryGetValue(i, out var had) ? had.Item1 : "";
        if (key == have) return false;
        Clear(i);
        if (mine.Item2.Count > 0) Split(i, mine.Item2, key);
        return true;
    }
    private void Clear(int i)
    {
        if (cut.TryGetValue(i, out var had))
        {
            foreach (var spare in had.Item2)
            {
                // Deactivating first takes the piece out of physics at once, because Destroy only
                // takes effect at the end of the frame.
                spare.SetActive(false);
                Destroy(spare);
            }
            cut.Remove(i);
        }
        if (boxes[i].Item1 != null) boxes[i].Item1.enabled = true;
    }
    private void Split(int i, List<Rect> gaps, string key)
    {
        var (part, slab) = boxes[i];
        if (part == null) return;
        part.enabled = false;
        var spare = new List<GameObject>();
        // Each remaining rectangle becomes one piece while the slab's own collider stays disabled.
        foreach (var piece in KwHoleGaps.Left(slab, gaps))
            spare.Add(Piece(part, slab, piece));
        cut[i] = (key, spare);
    }
    private GameObject Piece(BoxCollider box, KwHoleSlab slab, Rect r)
    {
        var part = new GameObject(box.name) { layer = box.gameObject.layer };
        part.transform.SetParent(holder, false);
        part.transform.SetLocalPositionAndRotation(
            slab.Centre + slab.Axis(slab.A) * r.center.x
                + slab.Axis(slab.B) * r.center.y,
            box.transform.localRotation);
        // The third axis keeps the slab's full thickness.
        var size = slab.Half * 2f;
        size[slab.A] = r.width;
        size[slab.B] = r.height;
        var col = part.AddComponent<BoxCollider>();
        (col.size, col.sharedMaterial) = (size, box.sharedMaterial);
        return part;
    }
}
}
