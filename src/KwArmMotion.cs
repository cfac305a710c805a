using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A built gun's moving parts: the parts posed for firing and reloading, the grips the hands take,
/// and the cords laid between their two ends.</summary>
public sealed class KwArmMotion
{
    // ---- GRIPS (tools held in the arms) ---------------------------------------
    /// <summary>Where the left hand takes hold while firing.</summary>
    public Transform GripLeft { get; private set; }

    /// <summary>See <see cref="GripLeft"/>.</summary>
    public Transform GripRight { get; private set; }

    /// <summary>Where the left hand takes hold while reloading.</summary>
    public Transform ReloadLeft { get; private set; }

    /// <summary>See <see cref="ReloadLeft"/>.</summary>
    public Transform ReloadRight { get; private set; }

    /// <summary>Whether either hand has a grip.</summary>
    public bool HasGrips =>
        GripLeft != null || GripRight != null || ReloadLeft != null || ReloadRight != null;

    /// <summary>The motion of a made gun, read out of the look that was just spawned, or <c>null</c> when the
    /// gun has no moving parts, cords or grips.</summary>
    public static KwArmMotion Of(Transform root, KwArmDef def)
    {
        // All four empty means the gun has nothing to move, so no motion object is kept and
        // callers must allow a null result.
        if (def.Movers.Count == 0 && def.Cords.Count == 0 && def.Hands == null && def.ReloadHands == null)
        {
            return null;
        }
        // Names are taken as unique: a later node with the same name replaces an earlier one in
        // the lookup, so a duplicate name leaves only the deepest-listed node findable.
        Dictionary<string, Transform> named = new Dictionary<string, Transform>();
        // Inactive nodes are included, so a gun spawned hidden still finds all its parts.
        foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
        {
            named[node.name] = node;
        }
        KwArmMotion motion = new KwArmMotion();
        motion.Find(named, def);
        // A grip node that was never built stays null, and HasGrips then reports only the grips
        // that exist.
        motion.GripLeft = Named(named, KwArmMotionBuild.GripLeft);
        motion.GripRight = Named(named, KwArmMotionBuild.GripRight);
        motion.ReloadLeft = Named(named, KwArmMotionBuild.ReloadLeft);
        motion.ReloadRight = Named(named, KwArmMotionBuild.ReloadRight);
        return motion;
    }

    /// <summary>Puts a spawned gun at rest, in the end pose of its reload.</summary>
    public static void Rest(Transform root, KwArmDef def)
    {
        // Rest poses the reload track at its end, t = 1, which is the loaded look; a gun with no
        // motion is left untouched.
        Of(root, def)?.Apply(true, 1.0f);
    }

    /// <summary>Poses the gun for its state: the firing while a shot is young, the reload while it is busy,
    /// else the rest pose for loaded or empty.</summary>
    public void Pose(KwArm arm, in MannedWeapons.WeaponState s)
    {
        // Firing takes priority over reloading: a shot younger than FireTime is played even if a
        // reload has begun.
        if (s.ShotAge < arm.Def.FireTime)
        {
            // The firing track runs from 0 to 1 over FireTime; with FireTime 0.5 and ShotAge 0.2
            // the track is sampled at 0.4.
            Apply(false, s.ShotAge / arm.Def.FireTime);
        }
        else if (!s.Busy)
        {
            // A rest pose is applied only when it changes, so an idle gun does not rewrite its
            // transforms every frame.
            if ((s.Loaded ? 1 : 0) != posed)
            {
                Apply(s.Loaded, 1.0f);
            }
        }
        else
        {
            Apply(true, KwArmReload.Progress(arm, s));
        }
        // Firing and reloading set posed to -1 so that the next rest pose is always applied after
        // them, even if it matches the last rest pose.
        posed = s.ShotAge < arm.Def.FireTime || s.Busy ? -1 : (s.Loaded ? 1 : 0);
    }

    /// <summary>One part's orientation: yaw about the vertical, pitch about athwart, roll about the bore.</summary>
    public static Quaternion Turn(Vector3 kit)
    {
        // Kit angles are read as x roll, y pitch, z yaw; yaw and roll change sign to move from the
        // kit's frame to Unity's.
        Quaternion yaw = Quaternion.AngleAxis(-kit.z, Vector3.up);
        Quaternion pitch = Quaternion.AngleAxis(kit.y, Vector3.right);
        Quaternion roll = Quaternion.AngleAxis(-kit.x, Vector3.forward);
        // Roll is applied first, then pitch, then yaw, so a part is rolled about its own bore
        // before it is aimed.
        return yaw * pitch * roll;
    }

    private readonly List<Moving> movers = new List<Moving>();
    private readonly List<(Transform cord, Transform from, Transform to)> cords
        = new List<(Transform, Transform, Transform)>();

    /// <summary>The rest pose the gun was last put in: 1 loaded, 0 empty, -1 while firing or reloading.</summary>
    private int posed = -1;

    private void Find(Dictionary<string, Transform> named, KwArmDef def)
    {
        foreach (KwArmMover mover in def.Movers)
        {
            Transform node = Named(named, mover.Node);
            // The rest place is measured from the pivot of the part it rides on, matching how
            // KwArmMotionBuild placed the node.
            KwArmMover under = KwArmMotionBuild.Find(def, mover.Under);
            // A part that was left out when building has no node and is skipped here, so its
            // tracks are never played.
            if (node != null)
            {
                movers.Add(new Moving
                {
                    Def = mover,
                    Node = node,
                    Rest = KwMesh.ToUnity(mover.Pivot - (under?.Pivot ?? Vector3.zero)),
                    Looks = Looks(node)
                });
            }
        }
        foreach (KwArmCord cord in def.Cords)
        {
            Transform node = Named(named, cord.Node);
            // The cord's ends are found by the _a and _b suffixes that KwArmMotionBuild gives
            // them; a cord missing either end is not laid.
            Transform from = Named(named, $"{cord.Node}_a");
            Transform to = Named(named, $"{cord.Node}_b");
            if (node != null && from != null && to != null)
            {
                cords.Add((node, from, to));
            }
        }
    }

    /// <summary>A node's meshes: its children named by it and an underscore.</summary>
    private static Renderer[] Looks(Transform node)
    {
        List<Renderer> looks = new List<Renderer>();
        for (int i = 0; i < node.childCount; i++)
        {
            Transform child = node.GetChild(i);
            // Only direct children whose names begin with the node's name and an underscore count
            // as the part's meshes; grip, cord-end and child-part nodes under it are not hidden
            // with it.
            if (child.name.StartsWith(node.name + "_")
                && child.TryGetComponent(out Renderer renderer))
            {
                looks.Add(renderer);
            }
        }
        return looks.ToArray();
    }

    private void Apply(bool reload, float t)
    {
        foreach (Moving moving in movers)
        {
            // Parts are placed before cords are laid, so a cord end riding on a part reads that
            // part's new place.
            Place(moving, (reload ? moving.Def.Reload : moving.Def.Fire).Sample(t));
        }
        // After every part: a cord follows the ends the parts carry.
        foreach ((Transform cord, Transform from, Transform to) in cords)
        {
            Lay(cord, from, to);
        }
    }

    /// <summary>Places a part at its rest place moved, turned and scaled by the key, and shows or hides its meshes.</summary>
    private static void Place(Moving moving, KwKey key)
    {
        moving.Node.localPosition = moving.Rest + KwMesh.ToUnity(key.Move);
        moving.Node.localRotation = Turn(key.Turn);
        // The kit's x,y,z scale is reordered to Unity's z,x,y axes, matching the axis swap done by
        // ToUnity for positions.
        moving.Node.localScale = new Vector3(key.Scale.y, key.Scale.z, key.Scale.x);
        foreach (Renderer look in moving.Looks)
        {
            // Renderer.enabled is set only when it changes.
            if (look.enabled != key.Shown)
            {
                look.enabled = key.Shown;
            }
        }
    }

    /// <summary>Lays the cord from one end to the other in its parent's frame, stretched to the distance between them.</summary>
    private static void Lay(Transform cord, Transform from, Transform to)
    {
        Transform parent = cord.parent;
        // Both ends are taken into the cord's parent frame, so the cord's own place, turn and
        // stretch are all local.
        Vector3 a = parent.InverseTransformPoint(from.position);
        Vector3 d = parent.InverseTransformPoint(to.position) - a;
        cord.localPosition = a;
        // Ends that meet give no direction; identity is used so that LookRotation is never called
        // with a zero vector.
        cord.localRotation = d.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(d) : Quaternion.identity;
        // The cord mesh runs along local z over one unit, so scaling z by the distance spans the
        // two ends; the floor of 0.001 keeps the scale above zero.
        cord.localScale = new Vector3(1f, 1f, Mathf.Max(0.001f, d.magnitude));
    }

    private static Transform Named(Dictionary<string, Transform> named, string name)
    {
        return named.TryGetValue(name, out Transform node) ? node : null;
    }

    /// <summary>A moving part as the gun spawned it.</summary>
    private sealed class Moving
    {
        public KwArmMover Def;
        public Transform Node;
        public Vector3 Rest;
        public Renderer[] Looks;
    }
}
