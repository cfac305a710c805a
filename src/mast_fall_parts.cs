/*
 * Splits a rigging piece's fitting into what comes down in a fall and what stays. Gather moves the
 * children that go into a sibling holder kept on look.Fallen, Ropes picks the lines that fall with
 * them, and Scatter undoes Gather. KwFallenLink ties the holder's life to the fitting's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwMastFallSplit
{
    private const string HolderName = "fallen";
    private const string Pennant = "pennant";
    private const string Sheet = "sheet";
    private static readonly string[] SailParts = { "cloth", "gaff", "boom", "halyard", "peak" };

    /// <summary>
    /// On anything but a mast every child goes, and a pennant always goes; on a mast, a child goes
    /// when it belongs to a sail that KwRigCondition.Above places above the break.
    /// </summary>
    private static bool Goes(KwRigPiece piece, string name, KwRigMark fall)
    {
        if (!piece.IsMast || name == Pennant)
        {
            return true;
        }
        for (int i = 0; i < piece.Sails.Count; i++)
        {
            if (KwRigCondition.Above(piece, i, fall) && Of(name, i))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Of(string name, int sail)
    {
        // Sail 1 owns "boom1" and names beginning "sheet1_"; the underscore keeps "sheet10_" out
        // of sail 1.
        return name.StartsWith(Sheet + sail + "_", StringComparison.Ordinal)
            || Array.Exists(SailParts, part => name == part + sail);
    }

    // Moves the fitting's parts that come down with the fall under a holder of their own, made once.
    public static Transform Gather(KwRigLook look, KwRigMark fall)
    {
        Transform fitting = look.Fitting;
        if (fitting == null)
        {
            return null;
        }
        // A holder made earlier is returned as it is, whatever the fall, so the parts are not
        // split a second time.
        if (look.Fallen != null)
        {
            return look.Fallen;
        }
        GameObject holder = new(HolderName)
        {
            layer = fitting.gameObject.layer
        };
        // The holder is a sibling of the fitting with the same local pose, so children moved
        // across with worldPositionStays false stay where they were.
        holder.transform.SetParent(fitting.parent, false);
        holder.transform.SetLocalPositionAndRotation(fitting.localPosition, fitting.localRotation);
        // Children are listed first and moved afterwards, because reparenting inside the loop
        // would change the children being walked.
        List<Transform> taken = new();
        foreach (Transform child in fitting)
        {
            if (Goes(look.Piece, child.name, fall))
            {
                taken.Add(child);
            }
        }
        foreach (Transform child in taken)
        {
            child.SetParent(holder.transform, false);
        }
        // The holder is not under the fitting, so this link is what destroys it with the fitting.
        fitting.gameObject.AddComponent<KwFallenLink>().Holder = holder;
        return look.Fallen = holder.transform;
    }

    // Puts the held parts back on the fitting and drops the holder.
    public static void Scatter(KwRigLook look)
    {
        Transform held = look.Fallen;
        Transform fitting = look.Fitting;
        // Fallen is cleared even when there is nothing to put back.
        look.Fallen = null;
        if (held == null || fitting == null)
        {
            return;
        }
        List<Transform> made = new();
        foreach (Transform child in held)
        {
            made.Add(child);
        }
        foreach (Transform child in made)
        {
            child.SetParent(fitting, false);
        }
        UnityEngine.Object.Destroy(fitting.GetComponent<KwFallenLink>());
        UnityEngine.Object.Destroy(held.gameObject);
    }

    // The lines that come down: all of the held parts', and those of the fitting that reach above
    // the break.
    public static List<LineRenderer> Ropes(KwRigLook look, KwRigMark fall)
    {
        List<LineRenderer> lines = new();
        if (look.Fallen != null)
        {
            lines.AddRange(Array.FindAll(look.Fallen.GetComponentsInChildren<LineRenderer>(true), Rope));
        }
        if (look.Fitting == null)
        {
            return lines;
        }
        KwRigSpar spar = look.Piece.Main;
        // bottom is the break point's height in ship space, and a fitting line counts when any of
        // its points rises more than 0.05 above it.
        float bottom = look.Piece.ToShip(spar.At(Mathf.Clamp(fall.A, 0f, spar.Length))).y;
        Transform owner = look.transform.parent;
        foreach (LineRenderer line in look.Fitting.GetComponentsInChildren<LineRenderer>(true))
        {
            if (Rope(line) && Top(line, owner) > bottom + 0.05f)
            {
                lines.Add(line);
            }
        }
        return lines;
    }

    // A bolt-rope, or a line of fewer than two points, is no rope that comes down.
    private static bool Rope(LineRenderer line)
    {
        return line.name != "boltrope" && line.positionCount >= 2;
    }

    private static float Top(LineRenderer line, Transform ship)
    {
        float high = float.MinValue;
        for (int i = 0; i < line.positionCount; i++)
        {
            Vector3 p = line.GetPosition(i);
            // Points of a local-space line go through its transform to world space, and then all
            // points into ship space, so their heights compare with the break's.
            high = Mathf.Max(high, ship.InverseTransformPoint(line.useWorldSpace ? p : line.transform.TransformPoint(p)).y);
        }
        return high;
    }
}

// Takes the holder of the fallen parts with it when the fitting goes.
public sealed class KwFallenLink : MonoBehaviour
{
    public GameObject Holder { get; set; }

    private void OnDestroy()
    {
        if (Holder != null)
        {
            Destroy(Holder);
        }
    }
}
