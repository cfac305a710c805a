using UnityEngine;

namespace Broadside;

// Casts down for what is under a point or a crate, and the water level at a point.
public static class KwCargoCast
{
    public const float Far = 500f;
    private const float Start = 0.3f;
    private const float Radius = 0.12f;

    /// <summary>
    /// -1 means not looked up yet; a missing layer also gives -1, so the lookup repeats.
    /// </summary>
    private static int Items
    {
        get
        {
            if (items < 0)
            {
                items = LayerMask.NameToLayer("item");
            }
            return items;
        }
    }

    public static float FreeBelow(Vector3 at, Transform crane)
    {
        // The cast starts Start above the point so a surface at the point itself is hit; taking
        // Start back gives the gap below the point. Nothing hit gives Far - Start.
        return Nearest(Physics.SphereCastNonAlloc(at + Vector3.up * Start, Radius, Vector3.down, hits, Far, KwCargo.Solid, QueryTriggerInteraction.Ignore), crane, null, out _) - Start;
    }

    // The crate's own footprint cast down, so a corner over something counts.
    public static float FreeBelow(Vector3 centre, Vector3 half, Quaternion turn, Transform own, Transform crane) => FreeBelow(centre, half, turn, own, crane, out _);
    public static float FreeBelow(Vector3 centre, Vector3 half, Quaternion turn, Transform own, Transform crane, out Collider under)
    {
        // The item layer is added only if it exists.
        var mask = KwCargo.Solid | (Items >= 0 ? 1 << Items : 0);
        return Nearest(Physics.BoxCastNonAlloc(centre + Vector3.up * Start, half, Vector3.down, hits, turn, Far, mask, QueryTriggerInteraction.Ignore), own, crane, out under) - Start;
    }

    // On the item layer only a container riding a cart counts; every other item is passed through.
    private static bool Passed(Collider found)
    {
        return found.gameObject.layer == Items && (!found.TryGetComponent<Container>(out var box) || box.m_wagon == null);
    }

    // The nearest hit that is neither the crate's own nor the other's.
    private static float Nearest(int count, Transform own, Transform other, out Collider under)
    {
        var best = KwCargoCast.Far;
        under = null;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            var found = hit.collider;
            // A sweep that begins inside a collider reports distance 0 at the zero point; those
            // are skipped.
            var missed = hit.distance <= 0f && hit.point == Vector3.zero;
            if (found == null || missed || found.transform.IsChildOf(own) || (other != null && found.transform.IsChildOf(other)) || hit.distance >= best || Passed(found))
            {
                continue;
            }
            best = hit.distance;
            under = found;
        }
        return best;
    }

    // The water's surface at a point, if there is water there.
    public static float? Water(Vector3 at, float waves)
    {
        // Sampled at sea level for this x and z; with no zone system, 30 stands in. A level of
        // -1000 or below counts as no water.
        var level = Floating.GetLiquidLevel(new Vector3(at.x, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f, at.z), waves, LiquidType.Water);
        return level > -1000f ? level : null;
    }

    private static readonly RaycastHit[] hits = new RaycastHit[32];
    private static int items = -1;
}
