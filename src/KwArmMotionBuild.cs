using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>Building a <see cref="KwArmDef"/>'s moving parts, cords and grips onto its spawned look. A part is
/// placed at its pivot on the joint it names, or under another part it rides on.</summary>
public static class KwArmMotionBuild
{
    /// <summary>
    /// These names tie the build to the lookup in KwArmMotion.Of; renaming one here renames it in
    /// both.
    /// </summary>
    public const string GripLeft = "grip_l";
    public const string GripRight = "grip_r";
    public const string ReloadLeft = "grip_reload_l";
    public const string ReloadRight = "grip_reload_r";

    /// <summary>
    /// Builds every part, cord and grip of <paramref name="arm"/> onto its spawned look at <paramref name="root"/>,
    /// then rests the gun.
    /// </summary>
    public static void Add(Transform root, KwArmDef arm)
    {
        foreach (KwArmMover mover in arm.Movers)
        {
            // Parts are built in list order, so a part that rides on another must come after it,
            // or the node it needs is not yet there.
            Mover(root, arm, mover);
        }
        foreach (KwArmCord cord in arm.Cords)
        {
            Cord(root, arm, cord);
        }
        Grip(root, arm, arm.Hands, GripLeft, GripRight);
        Grip(root, arm, arm.ReloadHands, ReloadLeft, ReloadRight);
        // Cords and grips are built after every part, since their points may hang from part nodes.
        KwArmMotion.Rest(root, arm);
    }

    /// <summary>The transform a joint names: root for the body, else the yaw node or the pitch node under it.</summary>
    public static Transform Joint(Transform root, KwJoint joint)
    {
        if (joint == KwJoint.Body)
        {
            return root;
        }
        Transform yaw = root.Find("yaw");
        // Without a yaw node both Yaw and Pitch give null; Pitch is looked for only directly under
        // yaw.
        return joint != KwJoint.Yaw && yaw != null ? yaw.Find("pitch") : yaw;
    }

    /// <summary>The part a pivot names, by its node's name, or <c>null</c> when no part takes that name.</summary>
    public static KwArmMover Find(KwArmDef arm, string name)
    {
        // An empty name means the pivot rides on no part; it is checked first so it can never
        // match a part's name.
        if (name.Length == 0)
        {
            return null;
        }
        foreach (KwArmMover mover in arm.Movers)
        {
            if (mover.Name == name)
            {
                return mover;
            }
        }
        return null;
    }

    /// <summary>A moving part: a node at its pivot carrying the meshes built there, under the joint it names or
    /// under the part it rides on.</summary>
    private static void Mover(Transform root, KwArmDef arm, KwArmMover mover)
    {
        KwArmMover under = Find(arm, mover.Under);
        // A part that rides on another is parented to that part's node, found by name anywhere
        // under root; otherwise it is parented to its joint.
        Transform parent = under != null ? Descendant(root, under.Node) : Joint(root, mover.Joint);
        if (parent == null)
        {
            Log.Warn($"Broadside cannons: {arm.Label}'s moving part {mover.Name} has nothing to ride on; it is left out.");
            return;
        }
        // The pivot measured in its parent's frame: a part built on another part's node is offset by that part's pivot.
        Transform node = Node(parent, mover.Node, mover.Pivot - (under?.Pivot ?? Vector3.zero));
        foreach (IGrouping<KwLook, (KwLook Look, Action<MeshBuilder> Shape)> group in mover.Parts.GroupBy(p => p.Look))
        {
            // Shapes are grouped by look, so each look gives one mesh and one material per part,
            // whatever order they were added in.
            Mesh(node, mover.Pivot, group.Key, group.Select(p => p.Shape));
        }
    }

    /// <summary>A cord: a node on the joint of its first end carrying one mesh, with one node per end at the
    /// point it is held at.</summary>
    private static void Cord(Transform root, KwArmDef arm, KwArmCord cord)
    {
        // The cord node sits on the joint of its first end, and KwArmMotion.Lay sets its place and
        // stretch every pose.
        Transform rides = Joint(root, cord.From.Joint);
        Transform from = Point(root, arm, cord.From, $"{cord.Node}_a");
        Transform to = Point(root, arm, cord.To, $"{cord.Node}_b");
        if (rides == null || from == null || to == null)
        {
            Log.Warn($"Broadside cannons: {arm.Label}'s cord {cord.Name} has a point with nothing to hold it; it is left out.");
            return;
        }
        Transform node = Node(rides, cord.Node, Vector3.zero);
        float radius = cord.Radius;
        Mesh(node, Vector3.zero, cord.Look, new Action<MeshBuilder>[]
        {
            builder => Solid.Log(builder, Vector3.zero, new Vector3(1, 0, 0), radius, 6)
        });
    }

    /// <summary>Builds a grip's two points, warning when either has nothing to hold it.</summary>
    private static void Grip(Transform root, KwArmDef arm, KwArmGrip grip, string left, string right)
    {
        if (grip == null)
        {
            return;
        }
        // When the left point fails, the right one is not built, since || stops at the first null.
        if (Point(root, arm, grip.Left, left) == null || Point(root, arm, grip.Right, right) == null)
        {
            Log.Warn($"Broadside cannons: {arm.Label}'s grip has a point with nothing to hold it.");
        }
    }

    /// <summary>A node at a point: under the part the point names, offset by that part's pivot, else under the
    /// joint it names; <c>null</c> when neither is found.</summary>
    private static Transform Point(Transform root, KwArmDef arm, KwArmPoint point, string name)
    {
        KwArmMover under = Find(arm, point.Mover);
        Transform parent = under != null ? Descendant(root, under.Node) : Joint(root, point.Joint);
        if (parent == null)
        {
            return null;
        }
        // A point on a part is offset by that part's pivot, because the part's node already sits
        // at its pivot.
        return Node(parent, name, point.At - (under?.Pivot ?? Vector3.zero));
    }

    /// <summary>Builds one look's meshes under a node, named for the node and the look; the mesh is centered on
    /// <paramref name="pivot"/>.</summary>
    private static void Mesh(Transform node, Vector3 pivot, KwLook look, IEnumerable<Action<MeshBuilder>> shapes)
    {
        // The name is the node's name, an underscore and the look, which is the pattern
        // KwArmMotion.Looks uses to find the meshes it shows and hides.
        GameObject part = new($"{node.name}_{look.ToString().ToLowerInvariant()}")
        {
            layer = node.gameObject.layer
        };
        part.transform.SetParent(node, false);
        MeshBuilder builder = new(pivot);
        foreach (Action<MeshBuilder> shape in shapes)
        {
            shape(builder);
        }
        Mesh mesh = builder.ToMesh($"{node.root.name}_{part.name}");
        // The mesh is fitted before it is given to the filter, so the filter takes the fitted
        // mesh.
        KwRudderWindows.Fit(mesh, look);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material material = KwTierMaterials.Of(look);
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        // When no material is found for the look, the renderer is left with its default material.
        if (material != null)
        {
            renderer.sharedMaterial = material;
        }
    }

    /// <summary>A node for a part to be built around: a child of <paramref name="parent"/> named
    /// <paramref name="name"/> on its layer, placed <c>ToUnity(kit)</c>.</summary>
    private static Transform Node(Transform parent, string name, Vector3 kit)
    {
        Transform node = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        node.SetParent(parent, false);
        node.localPosition = KwMesh.ToUnity(kit);
        return node;
    }

    /// <summary>The first node under <paramref name="root"/> carrying <paramref name="name"/>.</summary>
    private static Transform Descendant(Transform root, string name)
    {
        foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
        {
            if (node.name == name)
            {
                return node;
            }
        }
        return null;
    }
}
