using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Where a barrel can be set at a gunport: the nearest port with a deck of the
// ship under its stand, at a height the barrel fits the opening, and with no
// barrel already standing there.
public static class KwGunports
{
    // How far across the deck a port still answers.
    public const float Reach = 2.5f;

    // Slack allowed below a deck and above a port's top.
    const float Below = 0.3f;

    const float Above = 0.3f;

    // How far the barrel's bracket and the truck keep off the skin.
    const float Bracket = 0.12f;
    const float Truck = 0.06f;

    // How far below a stand a deck is looked for.
    const float Drop = 2.5f;

    // How close a barrel already at a port may stand before the port is taken.
    const float Occupied = 0.6f;

    // The plan the ports below were worked out for, kept until it changes.
    static KwShipOpeningPlan planned;

    // What is being pointed at, for the order among the near ones.
    static Vector3 aim;

    static int mask;

    public static List<KwGunport> Of(KwShipOpeningPlan plan, KwBlueprint blueprint)
    {
        // Only a different plan object recomputes. The same plan changed in place returns the
        // ports of before.
        if (ReferenceEquals(plan, planned)) return ports;

        ports.Clear();
        foreach (var item in plan.Openings)
        {
            var port = Port(item, blueprint);
            if (port != null) ports.Add(port);
        }

        planned = plan;
        return ports;
    }

    // The nearest port to the point with a deck under its stand that the point
    // is on, that the barrel fits at that deck, and that no barrel holds; the
    // answer is the port and its deck.
    public static (KwGunport port, float deck)? Nearest(List<KwGunport> all,
        Vector3 at, KwShipRiders ship, KwShipSpec spec, Transform ghost)
    {
        // Closer reads aim, so it has to be set before the sort below.
        aim = at;
        var near = Near(all, at);
        // near and ports are shared lists, reused on every call. Callers must not hold them across
        // calls.
        near.Sort(Closer);

        foreach (var port in near)
        {
            // The deck is looked for under where a barrel would stand at the sill, cast from the
            // port's own height.
            var deck = Deck(ship, Stand(port, spec, port.Sill), port.At.y, ghost);
            // A point more than Below under the deck is on a lower deck and does not pick this
            // port.
            if (deck == null || at.y < deck.Value - Below) continue;

            if (!Reaches(port, spec, deck.Value)) continue;

            // The taken check uses the stand on the deck actually found, which can differ from the
            // sill stand above.
            if (Taken(ship, Stand(port, spec, deck.Value))) continue;

            return (port, deck.Value);
        }

        return null;
    }

    static bool Reaches(KwGunport port, KwShipSpec spec, float deck)
    {
        var at = deck + spec.Height;
        // Both bounds are strict: a barrel exactly at sill or top height does not fit.
        return at > port.Sill && at < port.Top;
    }

    // Whether a barrel of the ship already stands near this spot.
    static bool Taken(KwShipRiders ship, Vector3 spot)
    {
        foreach (var rider in ship.Riders)
        {
            if (rider == null || Across(rider.transform.localPosition, spot) >= Occupied
                || rider.GetComponent<KwArm>() == null) continue;

            return true;
        }

        return false;
    }

    // Where a barrel stands at a port on this deck: as far out along the
    // port's way as its bracket clears the skin at barrel height and its truck
    // clears it low down.
    public static Vector3 Stand(KwGunport port, KwShipSpec spec, float deck)
    {
        var overhang = spec.FrontAxle + spec.Front;
        var ways = port.Inside(deck + spec.Height) - Bracket - spec.BracketFront;
        // Each low height is checked for the truck, and the tightest of these and the bracket
        // wins. The stand is set back as far as the skin bulges anywhere from 0.1 to 0.5 above the
        // deck.
        foreach (var low in Low) ways = Mathf.Min(ways, port.Inside(deck + low) - Truck - overhang);

        var at = new Vector3(port.At.x, deck, port.At.z);
        return at + port.Way * ways;
    }

    // The gunport a plan's opening makes, or null for doorways and openings
    // that do not face outward.
    static KwGunport Port(KwShipOpening item, KwBlueprint blueprint)
    {
        var opening = item.Opening;
        var surface = opening.Surface;
        // A piece index outside the blueprint gives no port rather than throwing.
        if (opening.IsDoorway || surface == null || item.Piece < 0 || item.Piece >= blueprint.Pieces.Count)
        {
            return null;
        }

        var middle = surface.Fit(opening, new Vector2(opening.U, opening.Sill + opening.Height / 2f));
        var port = new KwGunport(blueprint.Pieces[item.Piece], surface, middle, item.Lowest);
        // Openings that face too far up or down are dropped here.
        return port.Upright ? port : null;
    }

    static readonly float[] Low = [0.1f, 0.2f, 0.3f, 0.4f, 0.5f];
    static readonly List<KwGunport> ports = [];
    static readonly List<KwGunport> near = [];
    static readonly RaycastHit[] hits = new RaycastHit[16];

    static readonly IComparer<RaycastHit> Nearer = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

    static readonly Comparison<KwGunport> Closer = (a, b) => Across(a.At, aim).CompareTo(Across(b.At, aim));

    static List<KwGunport> Near(List<KwGunport> all, Vector3 at)
    {
        near.Clear();
        foreach (var port in all)
        {
            // Distance is taken across the deck only. Height only rules out points more than Below
            // above a port's top.
            if (Across(port.At, at) <= Reach && at.y <= port.Top + Below) near.Add(port);
        }
        return near;
    }

    /// <summary>
    /// Height is ignored, so decks above and below one another are equally near.
    /// </summary>
    static float Across(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // The topmost deck of the ship under a point, in the ship's own space.
    static float? Deck(KwShipRiders ship, Vector3 spot, float from, Transform ghost)
    {
        // The mask is looked up once. Zero stands for not yet set.
        mask = mask != 0 ? mask
            : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var pose = ship.Pose;
        var structure = pose.position;
        var rotation = pose.rotation;

        var world = structure + rotation * new Vector3(spot.x, from, spot.z);
        var count = Physics.RaycastNonAlloc(world, rotation * Vector3.down, hits,
            Drop + from - spot.y, mask, QueryTriggerInteraction.Ignore);

        // RaycastNonAlloc returns hits in no set order, and at most 16. Sorting by distance makes
        // the first own hit the topmost deck.
        Array.Sort(hits, 0, count, Nearer);

        for (var i = 0; i < count; i++)
        {
            if (!Own(hits[i].collider, ship, ghost)) continue;

            // The hit is taken back into the ship's own space, the same space as the stand.
            return (Quaternion.Inverse(rotation) * (hits[i].point - structure)).y;
        }

        return null;
    }

    // A collider is the ship's only when its rigidbody is the ship's, it is
    // not the ghost's, and no rider of the ship carries it.
    static bool Own(Collider collider, KwShipRiders ship, Transform ghost)
    {
        var body = collider != null ? collider.attachedRigidbody : null;
        if (body == null || body.transform != ship.transform
            || ghost != null && collider.transform.IsChildOf(ghost)) return false;

        return collider.GetComponentInParent<KwShipRider>() == null;
    }
}
