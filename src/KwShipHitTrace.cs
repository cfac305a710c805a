using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The ray through a ship and the meets it makes with the ship's own
/// spaces, folded where one space was met more than once.
/// </summary>
public static class KwShipHitTrace
{
    /// <summary>How far behind the point the ray starts.</summary>
    const float Back = 1f;

    /// <summary>How close two meets must lie to fold into one.</summary>
    const float Beside = 0.5f;

    /// <summary>The layers the ray can land on.</summary>
    static int mask;

    /// <summary>Lazily resolved layer mask.</summary>
    static int Mask => mask == 0
        ? mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox",
            "character_noenv", "vehicle")
        : mask;

    /// <summary>
    /// The ray, and every met space with its owning ship's answer.
    /// </summary>
    public static List<KwShipHitMeet> Through(KwShipHitRouter ship, Vector3 at, Vector3 way,
        ZDOID shooter)
    {
        // From a little behind the point, so a hit starting inside a
        // collider still meets it.
        var hits = Physics.RaycastAll(at - way * Back, way,
            Back + Reach(ship), Mask, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first to give the
        // walk its path order.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        var path = new List<KwShipHitMeet>();
        foreach (RaycastHit hit in hits)
        {
            // Hits are taken from the ray's real start, so a hit at distance zero is given that
            // start as its point.
            if (KwShipHitClass.Of(ship, Started(hit, at - way * Back), way, shooter) is KwShipHitMeet meet
                && !Again(path, meet)) path.Add(meet);
        }

        // Trimming after folding means a body behind the last ship part is never charged.
        Trim(path);
        return path;
    }

    /// <summary>A hit with nowhere behind it carries its contact point.</summary>
    static RaycastHit Started(RaycastHit hit, Vector3 from)
    {
        // Unity reports a zero point for a ray that starts inside a collider, so the ray's origin
        // stands in for it.
        if (hit.distance <= 0f) hit.point = from;
        return hit;
    }

    /// <summary>
    /// Whether a meet is the same space as the one met just before it.
    /// </summary>
    public static bool Again(List<KwShipHitMeet> path, KwShipHitMeet meet)
    {
        // Only the meet just before this one is compared, so a space met again after a different
        // space is counted again.
        if (path.Count == 0) return false;
        KwShipHitMeet last = path[path.Count - 1];
        // Meets within half a unit of the last one count as the same place.
        bool same = meet.Distance - last.Distance < Beside;
        if (meet.Kind == KwShipHitRouter.Rail && last.Kind == KwShipHitRouter.Rail)
            return same && meet.Piece == last.Piece && meet.Part / 1000 == last.Part / 1000;
        if (meet.Kind == KwShipHitRouter.Character || meet.Kind == KwShipHitRouter.Rider)
            return last.Same(meet);
        return same && meet.Kind == last.Kind && meet.Piece == last.Piece && meet.Part == last.Part;
    }

    /// <summary>
    /// Drop the living bodies past the last of this ship's own parts.
    /// </summary>
    public static void Trim(List<KwShipHitMeet> path)
    {
        // When no ship part is met, last is -1 and every meet is removed, leaving an empty path.
        int last = path.FindLastIndex(m => m.Kind != KwShipHitRouter.Character);
        path.RemoveRange(last + 1, path.Count - last - 1);
    }

    /// <summary>How far past the point the ray runs.</summary>
    static float Reach(KwShipHitRouter ship) => ship.Size + 2f;
}

/// <summary>
/// The classification of a struck collider: which of the ship's spaces it
/// is — a living body, a rider, a tagged timber, a hull box, a rudder or a
/// fitting.
/// </summary>
public static class KwShipHitClass
{
    public static KwShipHitMeet? Of(KwShipHitRouter ship, RaycastHit hit, Vector3 way, ZDOID shooter)
    {
        Collider collider = hit.collider;
        // Bodies are checked before the ship test, so a character on any ship or none still meets
        // the shot.
        var body = collider.GetComponentInParent<Character>();
        if (body != null)
        {
            // The shooter and dead bodies take nothing.
            return body.GetZDOID() != shooter && !body.IsDead()
                ? Meet(hit, KwShipHitRouter.Character, -1, -1, body) : null;
        }

        // Only this ship's own colliders answer.
        if (collider.attachedRigidbody != ship.Body && !collider.transform.IsChildOf(ship.transform))
            return null;
        // Every tagged timber answers as its builder's tagging directs.
        var part = collider.GetComponentInParent<KwShipHitPart>();
        // Tags take precedence over riders and hull boxes.
        if (part != null) return Meet(hit, part.Kind, part.Piece, part.Part, part);
        var rider = collider.GetComponentInParent<KwShipRider>();
        if (rider != null) return Meet(hit, KwShipHitRouter.Rider, -1, -1, rider);
        // Untagged colliders under ship/colliders are hull boxes; anything else of the ship's is a
        // fitting or a rudder.
        Transform colliders = ship.transform.Find("ship/colliders");
        if (colliders != null && collider.transform.IsChildOf(colliders)) return Box(ship, hit, way);
        return Fitting(ship, hit);
    }

    /// <summary>
    /// A hull-box hit's blueprint piece. A hit on the hull box has its
    /// normal cross-sectioned about the ship's length first.
    /// </summary>
    static KwShipHitMeet Box(KwShipHitRouter ship, RaycastHit hit, Vector3 way)
    {
        // The hull box's raw normal can point along the length; removing that part makes the map
        // pick the plank facing across the hull.
        if (hit.collider.name == "hull")
            hit.normal = Sectioned(ship.Body.rotation * Vector3.forward, hit.normal);
        Matrix4x4 frame = Matrix4x4.TRS(ship.Body.position, ship.Body.rotation, Vector3.one);
        Matrix4x4 local = frame.inverse;
        Vector3 turn = hit.normal.sqrMagnitude > 0.5f ? hit.normal : way;
        if (!ship.Map.Struck(local.MultiplyPoint3x4(hit.point), local.MultiplyVector(turn),
            out int index, out _, out _)) return Meet(hit, KwShipHitRouter.Hull, -1, -1, ship);
        return Meet(hit, KindOf(ship.Blueprint.Pieces[index].Prefab), index, -1, ship);
    }

    /// <summary>
    /// A normal with its part along the given axis removed, or the normal as
    /// it was where little is left.
    /// </summary>
    public static Vector3 Sectioned(Vector3 along, Vector3 normal)
    {
        Vector3 across = normal - along * Vector3.Dot(normal, along);
        // If less than 0.2 of the normal lies across the axis (0.04 squared), the normal is kept
        // as it was rather than normalizing a near-zero vector.
        return across.sqrMagnitude > 0.04f ? across.normalized : normal;
    }

    /// <summary>A hull box's kind: the blueprint's timber type.</summary>
    public static string KindOf(string prefab)
    {
        return prefab == "KW_gen_deck" ? KwShipHitRouter.Deck
            : KwHouses.IsPart(prefab) ? KwShipHitRouter.Cabin
            : KwShipHitRouter.Hull;
    }

    /// <summary>A rudder's blade answers as the rudder; anything else as a fitting.</summary>
    static KwShipHitMeet Fitting(KwShipHitRouter ship, RaycastHit hit)
    {
        Transform node = hit.collider.transform;
        // The walk up stops at the ship's own transform, so a blade is only recognized inside this
        // ship.
        for (; node != null && node != ship.transform; node = node.parent)
        {
            if (node.name == "blade" && node.parent != null && node.parent.name == "rudder")
                return Meet(hit, KwShipHitRouter.Rudder, Piece(ship, node.parent), -1, node.parent);
        }

        // A fitting's owner is the collider's parent.
        return Meet(hit, KwShipHitRouter.Fitting, -1, -1, hit.collider.transform.parent);
    }

    /// <summary>The blueprint rudder piece at a transform's spot.</summary>
    static int Piece(KwShipHitRouter ship, Transform fitting)
    {
        var pieces = ship.Blueprint.Pieces;
        for (int i = 0; i < pieces.Count; i++)
        {
            // The rudder piece is matched by position to within 0.1 units (0.01 squared); no match
            // yields piece -1, which counts as tier 0.
            if (KwRudder.Is(pieces[i].Prefab) && (pieces[i].Position - fitting.localPosition).sqrMagnitude < 0.01f)
                return i;
        }
        return -1;
    }

    /// <summary>A meet at the struck collider.</summary>
    static KwShipHitMeet Meet(RaycastHit hit, string kind, int piece, int part, UnityEngine.Object owner) =>
        new KwShipHitMeet(hit.collider, hit.point, hit.normal, hit.distance, kind, piece, part, owner);
}
