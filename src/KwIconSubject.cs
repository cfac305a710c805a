using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>
/// A copy of everything the renderers of a piece draw, made of game objects on the rig's
/// layer.
/// <para>
/// The piece itself is never moved.  Its meshes and materials are shared, so each copy
/// is one small game object under a holder placed at the stage.
/// </para>
/// </summary>
public sealed class KwIconSubject : IDisposable
{
    private readonly GameObject holder;
    /// <summary>
    /// Points in the piece's own frame. They give the box and the silhouette without moving the
    /// piece.
    /// </summary>
    private readonly List<Vector3> points = [];

    private KwIconSubject(Vector3 stage)
    {
        holder = new GameObject("KwIconSubject");
        holder.transform.position = stage;
    }

    public Bounds Box { get; private set; }

    /// <summary>
    /// A copy of everything <paramref name="piece"/> draws, or <c>null</c> when it draws
    /// nothing.
    /// </summary>
    public static KwIconSubject Make(Transform piece, Vector3 stage, int layer)
    {
        KwIconSubject mirror = new(stage);
        foreach (MeshRenderer renderer in piece.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter? filter = renderer.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null && Drawn(renderer, piece))
                mirror.Add(piece, filter, renderer, layer);
        }

        // With no drawable renderer, the holder is destroyed here, so nothing is left on the
        // stage.
        if (mirror.points.Count > 0)
            return mirror;

        mirror.Dispose();
        return null;
    }

    private static bool Drawn(MeshRenderer renderer, Transform piece)
    {
        // Shadow-only renderers are skipped, since they would be invisible in game but would show
        // in the icon.
        if (!renderer.enabled || renderer.forceRenderingOff
            || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            return false;
        // Only active flags up to the piece count, so a prefab that is itself inactive still
        // draws.
        for (Transform at = renderer.transform; at != piece && at != null; at = at.parent)
            if (!at.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>
    /// Copies the renderer at its place under <paramref name="piece"/>, and
    /// remembers the points of its mesh.
    /// </summary>
    private void Add(Transform piece, MeshFilter filter, MeshRenderer renderer, int layer)
    {
        // The renderer's transform relative to the piece, so the copy sits under the holder as it
        // sits under the piece.
        Matrix4x4 place = piece.worldToLocalMatrix * filter.transform.localToWorldMatrix;

        GameObject copy = new("KwIconPart") { layer = layer };
        copy.transform.SetParent(holder.transform, false);
        copy.transform.localPosition = place.GetColumn(3);
        copy.transform.localRotation = place.rotation;
        // lossyScale cannot carry shear, so a sheared hierarchy is copied only approximately.
        copy.transform.localScale = place.lossyScale;

        copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        MeshRenderer onto = copy.AddComponent<MeshRenderer>();
        onto.sharedMaterials = renderer.sharedMaterials;
        onto.shadowCastingMode = ShadowCastingMode.Off;
        onto.receiveShadows = false;
        onto.lightProbeUsage = LightProbeUsage.Off;

        AddPoints(filter.sharedMesh, place);
    }

    /// <summary>
    /// The mesh's points, measured in the piece's own frame.  They are its vertices when the
    /// mesh is readable, and the corners of its bounds otherwise.
    /// </summary>
    private void AddPoints(Mesh mesh, Matrix4x4 place)
    {
        int first = points.Count;
        if (mesh.isReadable && mesh.vertexCount > 0)
            foreach (Vector3 vertex in mesh.vertices)
                points.Add(place.MultiplyPoint3x4(vertex));
        else
        {
            Bounds bounds = mesh.bounds;
            // The eight corners, with bit 0 choosing x, bit 1 choosing y and bit 2 choosing z,
            // each between min and max.
            for (int i = 0; i < 8; i++)
                points.Add(place.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z)));
        }

        // The box starts from the first point, because a default Bounds would include the origin.
        Bounds box = first == 0 ? new Bounds(points[0], Vector3.zero) : Box;
        for (int i = first; i < points.Count; i++)
            box.Encapsulate(points[i]);
        Box = box;
    }

    /// <summary>
    /// The rectangle, about the subject's own centre, of everything that a camera
    /// facing along <paramref name="view"/> would draw of it.
    /// </summary>
    public Rect Seen(Quaternion view)
    {
        Quaternion inverse = Quaternion.Inverse(view);
        Vector2 lowest = new(float.MaxValue, float.MaxValue), highest = new(float.MinValue, float.MinValue);
        foreach (Vector3 point in points)
        {
            // Taken about the box centre, and Aim adds the rect's centre back to centre the shot.
            Vector3 here = inverse * (point - Box.center);
            lowest = Vector2.Min(lowest, here);
            highest = Vector2.Max(highest, here);
        }
        return Rect.MinMaxRect(lowest.x, lowest.y, highest.x, highest.y);
    }

    /// <summary>Destroys the copies.</summary>
    public void Dispose() => UnityEngine.Object.DestroyImmediate(holder);
}
