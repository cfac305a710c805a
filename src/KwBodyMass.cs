using UnityEngine;

namespace Broadside;

/// A rigidbody's mass, centre of mass and inertia, taken before a child is parented or unparented and
/// put back after, so the change leaves them where they were.
public readonly struct KwBodyMass {
    /// <summary>
    /// False in default, so Put with a value taken from no rigidbody does nothing.
    /// </summary>
    private readonly bool known;
    private readonly float mass;
    private readonly Vector3 centre;
    private readonly Vector3 tensor;
    private readonly Quaternion tensorTurn;

    private KwBodyMass(Rigidbody body) {
        float mass = body.mass;
        Vector3 centre = body.centerOfMass;
        Vector3 tensor = body.inertiaTensor;
        Quaternion tensorTurn = body.inertiaTensorRotation;
        this.known = true;
        this.mass = mass;
        this.centre = centre;
        this.tensor = tensor;
        this.tensorTurn = tensorTurn;
    }

    /// The bookkeeping a rigidbody carries this frame, empty where it has none to take.
    public static KwBodyMass Of(Rigidbody body) => body != null ? new(body) : default;

    /// Writes the mass, centre of mass and inertia back onto a rigidbody.
    public void Put(Rigidbody body) {
        // Writing the taken values back undoes what reparenting changed. A body destroyed since Of
        // is skipped.
        if (!this.known || body == null) return;
        body.mass = this.mass;
        body.centerOfMass = this.centre;
        body.inertiaTensor = this.tensor;
        body.inertiaTensorRotation = this.tensorTurn;
    }
}
