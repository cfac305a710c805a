// Stand-in for the Unity engine's colliders and rigidbody: shapes kept and given as world boxes, forces turned into velocity; no simulation.
using System;

namespace UnityEngine;

public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

public class PhysicsMaterial : Object { }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicsMaterial sharedMaterial { get; set; }

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    /// The shape as a box in the collider's own space.
    internal virtual (Vector3 center, Vector3 half) Local() => (Vector3.zero, Vector3.zero);

    internal Box World() => World(transform.position, transform.rotation);

    internal Box World(Vector3 position, Quaternion rotation)
    {
        var (center, half) = Local();
        Vector3 scale = transform.lossyScale;
        return new Box(position + rotation * Vector3.Scale(scale, center), Vector3.Scale(scale, half), rotation);
    }

    public Bounds bounds
    {
        get
        {
            Box b = World();
            return new Bounds(b.c, 2f * new Vector3(b.Reach(Vector3.right), b.Reach(Vector3.up), b.Reach(Vector3.forward)));
        }
    }

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        Box b = World();
        bool met = b.Ray(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n, out _);
        hitInfo = met ? new RaycastHit { collider = this, distance = t, normal = n, point = ray.GetPoint(t) } : default;
        return met;
    }

    public Vector3 ClosestPoint(Vector3 position) => World().Closest(position);
    public Vector3 ClosestPointOnBounds(Vector3 position) => Vector3.Min(Vector3.Max(position, bounds.min), bounds.max);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override (Vector3, Vector3) Local() => (center, size * 0.5f);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    /// <summary>
    /// The sphere is held as a cube of half size radius, so Raycast, bounds and ClosestPoint treat
    /// it as a box, unlike Unity.
    /// </summary>
    internal override (Vector3, Vector3) Local() => (center, Vector3.one * radius);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// The axis the capsule runs along: 0 x, 1 y, 2 z.
    public int direction { get; set; } = 1;

    internal override (Vector3, Vector3) Local()
    {
        Vector3 half = Vector3.one * radius;
        half[direction] = Math.Max(radius, height * 0.5f);
        return (center, half);
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    /// <summary>
    /// A mesh collider is its mesh's bounding box, or a zero box with no mesh; Unity tests the
    /// triangles, or their hull when convex.
    /// </summary>
    internal override (Vector3, Vector3) Local() => sharedMesh == null ? default : (sharedMesh.bounds.center, sharedMesh.bounds.extents);
}

/// <summary>
/// Nothing is simulated here: gravity is never applied and velocity never moves the transform,
/// while AddForce changes velocity at once. Unity applies forces, gravity and motion in its physics
/// step.
/// </summary>
public class Rigidbody : Component
{
    private Vector3? centre;
    private bool sleeping;

    public Vector3 linearVelocity { get; set; }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;
    public RigidbodyInterpolation interpolation { get; set; }
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

    /// Set by hand, or the middle of the colliders under the body.
    public Vector3 centerOfMass
    {
        get
        {
            if (centre is Vector3 set) return set;
            // The automatic centre averages collider centres unweighted and takes colliders under
            // child bodies too; Unity weights by volume and counts only this body's colliders.
            Collider[] parts = GetComponentsInChildren<Collider>();
            Vector3 sum = Vector3.zero;
            foreach (Collider c in parts) sum += c.World().c;
            return parts.Length == 0 ? Vector3.zero : transform.InverseTransformPoint(sum / parts.Length);
        }
        set => centre = value;
    }

    public bool automaticCenterOfMass
    {
        get => centre == null;
        set => centre = value ? null : centerOfMass;
    }

    public bool automaticInertiaTensor { get; set; } = true;
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    public void WakeUp() => sleeping = false;
    public bool IsSleeping() => sleeping;

    public void Sleep()
    {
        sleeping = true;
        linearVelocity = angularVelocity = Vector3.zero;
    }

    /// The change of velocity a force gives over one fixed step, by mode.
    private Vector3 Change(Vector3 force, ForceMode mode, Vector3 perMass) => mode switch
    {
        ForceMode.Force => Vector3.Scale(force, perMass) * Time.fixedDeltaTime,
        ForceMode.Acceleration => force * Time.fixedDeltaTime,
        ForceMode.Impulse => Vector3.Scale(force, perMass),
        _ => force,
    };

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        sleeping = false;
        linearVelocity += Change(force, mode, Vector3.one / mass);
    }

    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        sleeping = false;
        Quaternion axes = rotation * inertiaTensorRotation;
        Vector3 t = inertiaTensor;
        Vector3 inverse = new(t.x == 0f ? 0f : 1f / t.x, t.y == 0f ? 0f : 1f / t.y, t.z == 0f ? 0f : 1f / t.z);
        angularVelocity += axes * Change(Quaternion.Inverse(axes) * torque, mode, inverse);
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
    {
        AddForce(force, mode);
        AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
    }

    public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
}
