using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A point a cord end or a hand is held at: on a joint, or on a moving part when one is named.</summary>
public readonly struct KwArmPoint
{
    /// <summary>
    /// An empty mover name puts the point on the joint.
    /// </summary>
    public KwArmPoint(KwJoint joint, Vector3 at, string mover = "")
    {
        Joint = joint;
        At = at;
        Mover = mover;
    }

    public KwJoint Joint { get; }

    public Vector3 At { get; }

    public string Mover { get; }
}

/// <summary>A moving part of a gun: its meshes, and the tracks it follows while firing and reloading.</summary>
public sealed class KwArmMover
{
    /// <summary>
    /// Part node names carry this prefix, and KwArmMotion looks nodes up by these names.
    /// </summary>
    public const string Prefix = "mv_";

    public List<(KwLook Look, Action<MeshBuilder> Shape)> Parts { get; } = new List<(KwLook, Action<MeshBuilder>)>();

    public KwTrack Fire { get; } = new KwTrack();

    public KwTrack Reload { get; } = new KwTrack();

    public KwArmMover(string name, KwJoint joint, Vector3 pivot, string under)
    {
        Name = name;
        Joint = joint;
        Pivot = pivot;
        Under = under;
    }

    public string Name { get; }

    public KwJoint Joint { get; }

    public Vector3 Pivot { get; }

    public string Under { get; }

    /// <summary>The name of the part's node.</summary>
    public string Node => Prefix + Name;

    /// <summary>Adds a mesh in the given look.</summary>
    public KwArmMover Part(KwLook look, Action<MeshBuilder> shape)
    {
        Parts.Add((look, shape));
        return this;
    }
}

/// <summary>A cord laid between two points.</summary>
public sealed class KwArmCord
{
    /// <summary>
    /// Cord node names carry this prefix, and their ends add _a and _b.
    /// </summary>
    public const string Prefix = "cd_";

    public KwArmCord(string name, KwLook look, float radius, KwArmPoint from, KwArmPoint to)
    {
        Name = name;
        Look = look;
        Radius = radius;
        From = from;
        To = to;
    }

    public string Name { get; }

    public KwLook Look { get; }

    public float Radius { get; }

    public KwArmPoint From { get; }

    public KwArmPoint To { get; }

    /// <summary>The name of the cord's node.</summary>
    public string Node => Prefix + Name;
}

/// <summary>Where the two hands take hold of a gun.</summary>
public sealed class KwArmGrip
{
    public KwArmGrip(KwArmPoint left, KwArmPoint right)
    {
        Left = left;
        Right = right;
    }

    public KwArmPoint Left { get; }

    public KwArmPoint Right { get; }

    public float Lean { get; set; }
}
