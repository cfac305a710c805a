/*
 * Describes cannon arms as data and turns that data into runtime tuning and operator poses.
 * KwArmDef collects mesh parts, movers and cords through chaining adders, along with pivots, arcs,
 * speeds, health and shots. KwArmDesigns converts a definition into a WeaponDesign cached per
 * instance. KwArmHands blends the aim and reload hand positions and the body lean from the current
 * weapon state.
 */
using System;
using System.Collections.Generic;
using MannedWeapons;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One mesh-building step tied to a joint; the builder merges all parts sharing a joint and look
/// into one mesh child.
/// </summary>
public sealed class KwArmPart
{
    public KwArmPart(KwJoint joint, KwLook look, Action<MeshBuilder> shape)
    {
        Joint = joint;
        Look = look;
        Shape = shape;
    }

    public KwJoint Joint { get; }

    public KwLook Look { get; }

    public Action<MeshBuilder> Shape { get; }
}

public sealed class KwArmDef
{
    public const string Prefix = "BS_";

    public const string CannonPrefix = "BS_cannon_";

    public KwArmDef(string id, string label, int tier, KwShot primary)
    {
        Id = id;
        Label = label;
        Tier = tier;
        Primary = primary;
    }

    public string Id { get; }
    public string Label { get; }
    public int Tier { get; }
    /// <summary>
    /// For example, Id "x" gives the prefab name "BS_x".
    /// </summary>
    public string Prefab => Prefix + Id;
    public string Description { get; set; } = "";
    public List<(string, int)> Cost { get; } = new List<(string, int)>();

    public List<KwArmPart> Parts { get; } = new List<KwArmPart>();

    /// <summary>
    /// Returns the definition so calls can be chained; Mover instead returns the new mover, so a
    /// chain continues on that mover.
    /// </summary>
    public KwArmDef Part(KwJoint joint, KwLook look, Action<MeshBuilder> shape)
    {
        Parts.Add(new KwArmPart(joint, look, shape));
        return this;
    }

    public List<KwArmMover> Movers { get; } = new List<KwArmMover>();

    public List<KwArmCord> Cords { get; } = new List<KwArmCord>();

    public KwArmDef Cord(string name, KwLook look, float radius, KwArmPoint from, KwArmPoint to)
    {
        Cords.Add(new KwArmCord(name, look, radius, from, to));
        return this;
    }

    public KwArmMover Mover(string name, KwJoint joint, Vector3 pivot, string under = "")
    {
        var mover = new KwArmMover(name, joint, pivot, under);
        Movers.Add(mover);
        return mover;
    }

    /// <summary>
    /// These pivot and muzzle values are in kit coordinates, which the builder converts with
    /// KwMesh.ToUnity when it places the joints.
    /// </summary>
    public Vector3 YawPivot { get; set; } = new Vector3(0, 0, 0.05f);

    public Vector3 PitchPivot { get; set; } = new Vector3(0, 0, 0.6f);

    public Vector3 Muzzle { get; set; } = new Vector3(1, 0, 0);

    /// <summary>
    /// The lean used in Pose is clamped to 0 through MostLean; TiltLean scales the barrel's tilt in
    /// degrees.
    /// </summary>
    public float MostLean { get; set; } = 50;

    public float TiltLean { get; set; } = 0.8f;

    public float YawLimit { get; set; } = 180;
    public float PitchDown { get; set; } = -10;
    public float PitchUp { get; set; } = 25;

    public float TurnSpeed { get; set; } = 60;

    public float TiltSpeed { get; set; } = 30;

    public float Health { get; set; } = 400;

    public float FireTime { get; set; } = 0.25f;

    public Vector3 Stand { get; set; }

    public KwShipSpec Ship { get; set; }

    public float Facing { get; set; }

    public KwArmGrip Hands { get; set; }

    public KwArmGrip ReloadHands { get; set; }

    public float FireDelay { get; set; }

    public KwShot Primary { get; }
    public KwShot Alternate { get; set; }

    public Action<GameObject> Finish { get; set; }
}

public static class KwArmDesigns
{
    private const float Reach = 250;
    private const float HolderRange = 5;

    public const float RestPitch = 1f;

    /// <summary>
    /// Keyed by definition instance, so each definition builds its design once.
    /// </summary>
    private static readonly Dictionary<KwArmDef, WeaponDesign> Made = new Dictionary<KwArmDef, WeaponDesign>();

    /// <summary>
    /// Returned when Id resolves to no definition.
    /// </summary>
    private static readonly WeaponDesign Unknown = new WeaponDesign("Broadside cannon", KwArmLink.Keys);

    public static WeaponDesign Of(KwArmDef def)
    {
        if (def == null) return Unknown;
        if (!Made.TryGetValue(def, out var design)) Made[def] = design = Make(def);
        return design;
    }

    private static WeaponDesign Make(KwArmDef def)
    {
        var design = new WeaponDesign("Broadside " + def.Label.ToLowerInvariant(), KwArmLink.Keys);
        design.Aim = Arcs(def);
        // One reload step of Reload minus FireTime, at least 0.1 s, followed by FireTime of rest.
        // For example, Reload 3 and FireTime 0.25 give a 2.75 s step plus 0.25 s, which totals 3
        // s.
        design.Reload = new ReloadCycle(new[] { Mathf.Max(0.1f, def.Primary.Reload - def.FireTime) })
        {
            Rest = def.FireTime,
            FinishOnLetGo = false,
        };
        design.Rest = new WeaponRest(0, RestPitch);
        design.Body = new OperatorBody
        {
            Facing = def.Facing,
            Elbows = ElbowHint.Square,
        };
        design.Words = new WeaponWords { Name = def.Label, NoAmmo = "Out of ammunition." };
        design.UseRange = 4.5f;
        design.HolderRange = HolderRange;
        return design;
    }

    private static WeaponArcs Arcs(KwArmDef def)
    {
        return new WeaponArcs
        {
            YawLimit = def.YawLimit,
            PitchDown = def.PitchDown,
            PitchUp = def.PitchUp,
            TurnRate = def.TurnSpeed,
            TiltRate = def.TiltSpeed,
            ViewRate = def.YawLimit >= 180 ? 0 : def.TurnSpeed,
            Reach = Reach,
            StopAtSea = true,
        };
    }
}

public static class KwArmHands
{
    private const float Edge = 0.15f;

    private const float Clear = 0.15f;

    public static OperatorPose Pose(KwArm arm, in WeaponState s, OperatorRig rig)
    {
        var def = arm.Def;
        var reloading = Reloading(arm, in s);
        var aiming = def.Hands?.Lean ?? 0;
        var loading = def.ReloadHands?.Lean ?? aiming;
        // For example, aiming lean 10, loading lean 30, reload weight 0.5 and a 20° tilt with
        // TiltLean 0.8 give 20 + 16 = 36, which stays under the default MostLean of 50.
        var lean = Mathf.Lerp(aiming, loading, reloading) + Mathf.Clamp(Tilt(arm.Frame.Pitch) * def.TiltLean, -10f, 25f);
        // Recoil fades this from 1 at rest to 0 once the recoil reaches Edge, 0.15.
        var away = arm.Recoil == null ? 1 : 1 - Mathf.SmoothStep(0, 1, arm.Recoil.Recoiled(in s) / Edge);
        return new OperatorPose(
            Mathf.Clamp(lean, 0, def.MostLean),
            Fist(arm.Frame.GripLeft, arm.Motion?.ReloadLeft, reloading, rig.Left),
            Fist(arm.Frame.GripRight, arm.Motion?.ReloadRight, reloading, rig.Right),
            away);
    }

    private static float Tilt(Transform pitch)
    {
        var a = pitch.localRotation * Vector3.forward;
        // The angle of the local forward axis in the y-z plane, positive when the barrel points
        // up.
        return Mathf.Atan2(a.y, a.z) * Mathf.Rad2Deg;
    }

    private static float Reloading(KwArm arm, in WeaponState s)
    {
        if (arm.Def.ReloadHands == null || !s.Busy) return 0;
        var progress = KwArmReload.Progress(arm, in s);
        // The weight ramps from 0 to 1 over the first 0.15 of progress and back to 0 over the last
        // 0.15. Progress 0.5 gives 1, and progress 0 or 1 gives 0.
        return Mathf.SmoothStep(0, 1, progress / Edge) * (1 - Mathf.SmoothStep(0, 1, (progress - 1 + Edge) / Edge));
    }

    private static Vector3? Fist(Transform grip, Transform reloadGrip, float reload, OperatorArm hand)
    {
        // Null leaves the rig hand free; a missing aim grip falls back to the hand's own grip, and
        // a missing reload grip falls back to the aim point.
        if (grip == null && reloadGrip == null)
            return null;
        var aim = grip != null ? grip.position : hand.Grip;
        var load = reloadGrip != null ? reloadGrip.position : aim;
        return Vector3.Lerp(aim, load, reload);
    }
}
