using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Gives the trigger-only parts of a rider a kinematic rigidbody of their own once it is parented
/// under a hull, so those triggers are kept apart from the hull's body.
public static class KwShipRiderTriggers {
    /// Adds a kinematic, gravity-free rigidbody to each object under the rider, the rider itself left
    /// out, that holds a trigger collider, has no rigidbody yet and carries only triggers.
    public static void Own(GameObject rider) {
        // Inactive children are included, so triggers switched on later are covered too.
        foreach (Collider c in rider.GetComponentsInChildren<Collider>(true)) {
            GameObject host = c.gameObject;
            // A holder that already has a rigidbody, or has any solid collider under it, is
            // skipped.
            if (!c.isTrigger || host == rider || host.TryGetComponent(out Rigidbody _) || !TriggersOnly(host)) continue;
            // A rigidbody on the holder makes its triggers belong to it rather than to the hull's
            // body.
            Rigidbody rb = host.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }
    }

    /// <summary>
    /// Scratch list reused between calls and cleared after each check.
    /// </summary>
    private static readonly List<Collider> under = [];

    /// Whether every collider on a holder and its children is a trigger.
    private static bool TriggersOnly(GameObject holder) {
        holder.GetComponentsInChildren(true, under);
        bool triggers = under.TrueForAll(c => c.isTrigger);
        under.Clear();
        return triggers;
    }
}
