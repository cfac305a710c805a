using UnityEngine;

namespace Broadside;

/// <summary>Fixes what a cart points at, so a crate riding it can be aimed at.</summary>
public static class KwCartHover
{
    /// <summary>
    /// Up to 32 hits are read; any beyond that are dropped by RaycastNonAlloc.
    /// </summary>
    private const int Cast = 32;

    private static readonly RaycastHit[] hits = new RaycastHit[Cast];

    /// <summary>
    /// Points the hover at a crate riding the cart when one is aimed at and
    /// nothing else stands nearer in the way, so the crate is used rather
    /// than the cart or its store.
    /// </summary>
    public static bool Pick(Player player, ref GameObject hover)
    {
        var bed = Bed(hover);
        if (bed == null || bed.Riders.Count == 0 || GameCamera.instance == null) return false;

        var aimed = Nearest(player, bed);
        if (aimed == null) return false;

        hover = aimed.gameObject;
        return true;
    }

    /// <summary>The cart a hover stands for: the cart itself, or the cart its store belongs to.</summary>
    private static KwCartBed Bed(GameObject hover)
    {
        if (hover.TryGetComponent(out KwCartBed bed)) return bed;
        // A store reaches its cart through m_wagon; a store without one stands for no cart.
        if (hover.TryGetComponent(out Container box) && box.m_wagon != null && box.m_wagon.TryGetComponent(out KwCartBed stored)) return stored;
        return null;
    }

    /// <summary>
    /// The nearest collider of a crate riding this cart, unless something that
    /// is neither such a crate nor the cart's own body stands nearer, or it is
    /// out of reach.
    /// </summary>
    private static Collider Nearest(Player player, KwCartBed bed)
    {
        var eye = GameCamera.instance.transform;
        // Cast from the camera, not the eye, so reach is checked separately from the player's eye
        // below.
        var found = Physics.RaycastNonAlloc(eye.position, eye.forward, hits, 50f, player.m_interactMask);
        var score = float.MaxValue;

        Collider best = null;
        var firm = score;
        var stop = firm;
        var at = Vector3.zero;

        for (var at1 = 0; at1 < found; at1++)
        {
            var hit = hits[at1].collider;
            var body = hit != null ? hit.attachedRigidbody : null;

            // Never the player's own body.
            if (hit == null || body != null && body.gameObject == player.gameObject) continue;

            var rider = hit.GetComponentInParent<KwCartRider>();

            if (rider != null && rider.On == bed)
            {
                // Keeps only the nearest hit on a crate of this cart; later hits at equal distance
                // do not replace it.
                if (!(hits[at1].distance < firm)) continue;

                (best, firm, at) = (hit, hits[at1].distance, hits[at1].point);
                continue;
            }

            // Anything that is no crate and not the cart's own body stands in the way.
            if (rider == null && (body == null || body.gameObject != bed.gameObject)) stop = Mathf.Min(stop, hits[at1].distance);
        }

        // The crate must be strictly nearer than every blocker, and within the player's interact
        // distance of where the ray struck it.
        return best != null && firm < stop && Vector3.Distance(player.m_eye.position, at) < player.m_maxInteractDistance ? best : null;
    }
}
