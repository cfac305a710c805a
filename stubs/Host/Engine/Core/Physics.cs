// Stand-in for the Unity engine's physics queries: rays, casts and overlaps tested against the colliders' boxes in the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    /// Layer names by index; the game fills in its own.
    public static readonly string[] Names = Table();

    private static string[] Table()
    {
        var names = Enumerable.Repeat("", 32).ToArray();
        (names[0], names[1], names[2], names[4], names[5]) = ("Default", "TransparentFX", "Ignore Raycast", "Water", "UI");
        string[] more = { "piece", "vehicle", "static_solid", "Default_small", "terrain", "piece_nonsolid", "item", "hitbox",
            "ghost", "character", "character_net", "character_noenv" };
        for (int i = 0; i < more.Length; i++) names[8 + i] = more[i];
        return names;
    }

    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };
    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
            if (NameToLayer(n) is int layer and >= 0) mask |= 1 << layer;
        return mask;
    }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public Transform transform => collider != null ? collider.transform : null;
}

/// An oriented box in world space.
internal struct Box
{
    public Vector3 c, h;
    public Vector3[] axes;

    public Box(Vector3 center, Vector3 half, Quaternion turn)
    {
        c = center;
        h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
        axes = new[] { turn * Vector3.right, turn * Vector3.up, turn * Vector3.forward };
    }

    public float Reach(Vector3 way) => Math.Abs(Vector3.Dot(axes[0], way)) * h.x + Math.Abs(Vector3.Dot(axes[1], way)) * h.y
        + Math.Abs(Vector3.Dot(axes[2], way)) * h.z;

    public Vector3 Closest(Vector3 p)
    {
        Vector3 d = p - c, at = c;
        for (int i = 0; i < 3; i++) at += axes[i] * Mathf.Clamp(Vector3.Dot(d, axes[i]), -h[i], h[i]);
        return at;
    }

    /// Where a ray first enters the box; false when it starts inside, misses, or meets it beyond max.
    public bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out bool inside)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        t = 0f; normal = default; inside = false;
        Vector3 p = o - c;
        for (int i = 0; i < 3; i++)
        {
            float po = Vector3.Dot(axes[i], p), dd = Vector3.Dot(axes[i], d);
            if (Math.Abs(dd) < 1e-9f)
            {
                if (Math.Abs(po) > h[i] + 1e-4f) return false; // a ray along a face meets the box
                continue;
            }
            float t1 = (-h[i] - po) / dd, t2 = (h[i] - po) / dd;
            Vector3 n = dd > 0f ? -axes[i] : axes[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; normal = n; }
            far = Math.Min(far, t2);
            if (near > far || far < 0f) return false;
        }
        inside = near < 0f;
        t = near;
        return !inside && near <= max;
    }

    /// Separating-axis test; on overlap gives the shortest way and depth that move this box out of the other.
    public bool Overlap(Box o, out Vector3 way, out float depth)
    {
        way = default; depth = float.PositiveInfinity;
        var tests = new List<Vector3>(axes.Concat(o.axes));
        foreach (Vector3 a in axes)
            foreach (Vector3 b in o.axes)
                if (Vector3.Cross(a, b) is var x && x.sqrMagnitude > 1e-8f) tests.Add(x.normalized);
        Vector3 d = c - o.c;
        foreach (Vector3 l in tests)
        {
            float dist = Vector3.Dot(d, l), overlap = Reach(l) + o.Reach(l) - Math.Abs(dist);
            if (overlap <= 0f) return false;
            if (overlap < depth) { depth = overlap; way = dist < 0f ? -l : l; }
        }
        return true;
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;

    internal static readonly HashSet<Collider> colliders = new();
    private static readonly HashSet<(Collider, Collider)> ignored = new();

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
        else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

    /// <summary>
    /// The body is empty; in Unity this pushes pending transform changes into the physics scene
    /// before queries.
    /// </summary>
    public static void SyncTransforms() { }

    private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) => colliders.Where(c =>
        c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
        && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)).ToArray();

    /// Every collider met by a box of the given half size swept along a ray; zero half size is a ray.
    private static RaycastHit[] Cast(Vector3 origin, Vector3 half, Quaternion turn, Vector3 direction, float maxDistance, int mask,
        QueryTriggerInteraction q, bool startsCount)
    {
        Vector3 d = direction.normalized;
        var hits = new List<RaycastHit>();
        var shape = new Box(origin, half, turn);
        foreach (Collider c in Candidates(mask, q))
        {
            Box b = c.World();
            // Adding the shape's reach to each half size turns the sweep into a ray against a
            // grown box; this is exact only when the shape and box axes line up.
            for (int i = 0; i < 3; i++) b.h[i] += shape.Reach(b.axes[i]);
            if (b.Ray(origin, d, maxDistance, out float t, out Vector3 n, out bool inside))
                hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = c.World().Closest(origin + d * t) });
            else if (inside && startsCount)
                hits.Add(new RaycastHit { collider = c, normal = -d });
        }
        return hits.OrderBy(h => h.distance).ToArray();
    }

    private static int Fill<T>(T[] found, T[] into)
    {
        int n = Math.Min(found.Length, into.Length);
        Array.Copy(found, into, n);
        return n;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = Cast(origin, Vector3.zero, Quaternion.identity, direction, maxDistance, layerMask, queryTriggerInteraction, false).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, Vector3.zero, Quaternion.identity, direction, maxDistance, layerMask, queryTriggerInteraction, false);

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, Vector3.one * radius, Quaternion.identity, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

    public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(center, halfExtents, orientation, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

    /// <summary>
    /// Spheres are tested against each collider's box rather than its real shape, unlike Unity.
    /// </summary>
    private static Collider[] Spheres(IEnumerable<Vector3> centres, float radius, int mask, QueryTriggerInteraction q) =>
        Candidates(mask, q).Where(c => c.World() is var b && centres.Any(p => (b.Closest(p) - p).sqrMagnitude <= radius * radius)).ToArray();

    private static IEnumerable<Vector3> Segment(Vector3 a, Vector3 b, float radius)
    {
        // A capsule is sampled as spheres spaced half a radius apart, at least two, rather than
        // tested exactly as Unity does; for a segment 2 long with radius 1 that gives n = 4, five
        // spheres.
        int n = Math.Max(1, (int)Math.Ceiling((b - a).magnitude / Math.Max(radius * 0.5f, 1e-3f)));
        for (int i = 0; i <= n; i++) yield return Vector3.Lerp(a, b, i / (float)n);
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Spheres(new[] { position }, radius, layerMask, queryTriggerInteraction), results);

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Spheres(new[] { position }, radius, layerMask, queryTriggerInteraction).Length > 0;

    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Spheres(Segment(point0, point1, radius).ToArray(), radius, layerMask, queryTriggerInteraction), results);

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Spheres(Segment(start, end, radius).ToArray(), radius, layerMask, queryTriggerInteraction).Length > 0;

    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var box = new Box(center, halfExtents, orientation);
        return Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => box.Overlap(c.World(), out _, out _)).ToArray(), results);
    }

    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
        Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        bool met = colliderA.World(positionA, rotationA).Overlap(colliderB.World(positionB, rotationB), out direction, out distance);
        if (!met) distance = 0f;
        return met;
    }
}
