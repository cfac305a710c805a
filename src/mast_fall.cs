/*
 * Animates a broken mast or bowsprit coming down. KwMastFall.Begin adds a component that, each
 * frame, turns the broken part about the break point by an angle that grows slowly and then fast.
 * It also moves each rope through KwFallRope from held to lashing to parted. The fall's length and
 * rope timings come from Chance, so the same break always falls the same way. When time runs out,
 * the component leaves the settled look through Gone and removes itself, while Stop ends a fall
 * early and puts the ropes back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Tracks one rope during a fall: points keeps the positions as drawn, shown is the buffer written
/// each frame, and pin is the rope's last point in ship space.
/// </summary>
internal sealed class KwFallRope
{
    private readonly LineRenderer line;
    private readonly Vector3[] points;
    private readonly Vector3[] shown;
    private readonly Vector3 across;
    private readonly Vector3 pin;
    private readonly float snapAt;
    private bool snapped;
    private bool gone;

    public KwFallRope(LineRenderer line, Transform ship, float snapAt)
    {
        this.line = line;
        this.snapAt = snapAt;
        points = new Vector3[line.positionCount];
        line.GetPositions(points);
        shown = (Vector3[])points.Clone();
        // across is level and square to the rope's run from its first to its last point; for a
        // rope running straight up the cross product is near zero, so right is used instead.
        Vector3 a = Vector3.Cross(points[points.Length - 1] - points[0], Vector3.up);
        across = a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.right;
        pin = ship.InverseTransformPoint(line.transform.TransformPoint(points[points.Length - 1]));
    }

    /// <summary>
    /// Before snapAt the rope is held, for Whip seconds after that it lashes, and then it parts;
    /// once parted it does nothing more.
    /// </summary>
    public void Show(float time, Transform ship)
    {
        if (gone || line == null)
        {
            return;
        }
        if (time < snapAt)
        {
            Hold(ship);
        }
        else if (time < snapAt + KwMastFall.Whip)
        {
            Lash(time - snapAt);
        }
        else
        {
            Part();
        }
    }

    // Held while it has not parted: the last point stays where it was on the ship, and the line
    // is stretched along to it.
    private void Hold(Transform ship)
    {
        Vector3 drop = line.transform.InverseTransformPoint(ship.TransformPoint(pin)) - points[points.Length - 1];
        for (int i = 0; i < points.Length; i++)
        {
            // The offset grows linearly along the rope: point 0 stays as drawn and the last point
            // moves fully onto the pin.
            shown[i] = points[i] + drop * (i / (points.Length - 1f));
        }
        line.SetPositions(shown);
    }

    // Let go: lashed backwards and forwards across its own run, each sweep narrower.
    private void Lash(float since)
    {
        // The break sound plays only on the first lashing frame.
        if (!snapped)
        {
            snapped = true;
            KwRigSound.Play("sfx_fishingrod_linebreak", line.transform.TransformPoint(points[points.Length - 1]));
        }
        // amp falls from 1 to 0 over Whip, and the sine runs at 5 cycles a second, so a Whip of
        // 0.35 gives under two sweeps of at most 0.3.
        float amp = 1f - since / KwMastFall.Whip;
        float sway = 0.3f * Mathf.Sin(since * 2f * Mathf.PI * 5f) * Mathf.Max(0f, amp);
        for (int i = 0; i < points.Length; i++)
        {
            // sin(π·i/(n−1)) is zero at both ends and 1 midway, so the ends stay put and the
            // middle swings most.
            shown[i] = points[i] + across * (sway * Mathf.Sin(Mathf.PI * i / (points.Length - 1f)));
        }
        line.SetPositions(shown);
    }

    private void Part()
    {
        gone = true;
        // The drawn positions are put back before the line is hidden, so a later enable shows it
        // whole.
        line.SetPositions(points);
        line.enabled = false;
    }

    /// <summary>
    /// Puts the drawn positions back but leaves the line's enabled flag as it is.
    /// </summary>
    public void Restore()
    {
        if (line != null)
        {
            line.SetPositions(points);
        }
    }
}

// Brings a broken mast down: the part above the break turns about it over a few seconds, while
// the lines it carried hold, lash and part one after another.
public sealed class KwMastFall : MonoBehaviour
{
    /// <summary>
    /// These bound a fall's length in seconds, chosen between by Chance(fall, 0). Whip is how long
    /// a rope lashes, and SnapsWithin is the share of the fall within which each rope starts to
    /// lash.
    /// </summary>
    public const float Shortest = 6f;
    public const float Longest = 9f;
    public const float Whip = 0.35f;
    public const float SnapsWithin = 0.6f;

    private KwRigLook look;
    private Vector3 pivot;
    private Vector3 axis;
    private Vector3 top;
    private float most;
    private readonly List<(Transform, Vector3, Quaternion)> parts = new();
    private readonly List<KwFallRope> ropes = new();
    private float time;
    private float falling;
    private KwRigMark mark;
    private KwMastCreak creak;

    public static void Begin(KwRigLook look, KwRigMark fall)
    {
        // Any fall already on this look is ended first, so one component drives it at a time.
        Stop(look);
        KwMastFall fallen = look.gameObject.AddComponent<KwMastFall>();
        fallen.look = look;
        fallen.mark = fall;
        fallen.Aim(look.Piece, fall);
        fallen.falling = Mathf.Lerp(Shortest, Longest, Chance(fall, 0));
        fallen.creak = new KwMastCreak(fall, fallen.falling);
        // The high part turns from its own origin; the holder turns from the piece's saved
        // position and rotation.
        fallen.parts.Add((look.High, Vector3.zero, Quaternion.identity));
        Transform held = KwMastFallSplit.Gather(look, fall);
        if (held != null)
        {
            fallen.parts.Add((held, look.Piece.Piece.Position, look.Piece.Piece.Rotation));
        }
        fallen.Ropes(KwMastFallSplit.Ropes(look, fall), fall);
        fallen.Sounds();
    }

    // The same fall every time it is redone: how long it takes, and how late each rope parts.
    internal static float Chance(KwRigMark fall, int i)
    {
        // Hashes the break's A and B and the index i with a sine, wrapped into [0, 1). Index 0
        // sets the length, and rope n uses n+1.
        return Mathf.Repeat(Mathf.Sin(fall.A * 12.9898f + fall.B * 78.233f + i * 37.719f) * 43758.5453f, 1f);
    }

    private void Aim(KwRigPiece piece, KwRigMark fall)
    {
        KwRigSpar spar = piece.Main;
        // The pivot is the point fall.A along the main spar, clamped to the spar, and fall.B is
        // read as a level heading in degrees.
        pivot = piece.ToShip(spar.At(Mathf.Clamp(fall.A, 0f, spar.Length)));
        top = piece.ToShip(spar.C);
        Vector3 mast = piece.Piece.Rotation * KwMesh.ToUnity(spar.Axis);
        float b = fall.B * Mathf.Deg2Rad;
        Vector3 toward = piece.Kind == "bowsprit"
            ? Vector3.down
            : new Vector3(Mathf.Sin(b), 0f, Mathf.Cos(b));
        // Turning about mast × toward tips the top toward that heading, or downward for a
        // bowsprit. When the two are parallel the cross product vanishes, so forward stands in for
        // toward.
        axis = Vector3.Cross(mast, toward);
        if (axis.sqrMagnitude < 1e-4f)
        {
            axis = Vector3.Cross(mast, Vector3.forward);
        }
        axis.Normalize();
        // An entire mast comes right down. A bowsprit held on the slant comes down far short of that.
        most = piece.Kind == "bowsprit" ? 60f : 95f;
    }

    private void Ropes(List<LineRenderer> lines, KwRigMark fall)
    {
        Transform owner = look.transform.parent;
        foreach (LineRenderer line in lines)
        {
            // Each rope starts lashing within the first SnapsWithin of the fall; with an 8 s fall
            // that means before 4.8 s.
            float snapAt = Chance(fall, ropes.Count + 1) * SnapsWithin * falling;
            ropes.Add(new KwFallRope(line, owner, snapAt));
        }
    }

    private void Sounds()
    {
        Transform owner = look.transform.parent;
        KwRigSound.Play("sfx_wood_break", owner.TransformPoint(pivot));
    }

    private void Update()
    {
        time += Time.deltaTime;
        Transform owner = look.transform.parent;
        foreach (KwFallRope fallen in ropes)
        {
            fallen.Show(time, owner);
        }
        creak?.Tick(time, owner.TransformPoint(pivot));
        // The angle eases in: (t/falling)^2.4 is about 0.19 halfway, so a mast is near 18° of its
        // 95° at that point and reaches the full angle only at falling.
        Quaternion turn = Quaternion.AngleAxis(most * Mathf.Pow(Mathf.Clamp01(time / falling), 2.4f), axis);
        foreach ((Transform part, Vector3 from, Quaternion rest) in parts)
        {
            if (part != null)
            {
                // Each part is placed from its rest pose, swung about the pivot, every frame, so
                // no error builds up from frame to frame.
                part.SetLocalPositionAndRotation(pivot + turn * (from - pivot), turn * rest);
            }
        }
        if (time < falling)
        {
            return;
        }
        // The crash sound plays where the top has ended up.
        KwRigSound.Play("sfx_ship_destroyed", owner.TransformPoint(pivot + turn * (top - pivot)), 0.8f, 0.9f);
        KwMastFall.Gone(look, mark);
        Destroy(this);
    }

    // Ends a fall under way at once, with its ropes put back as they were drawn.
    public static void Stop(KwRigLook look)
    {
        KwMastFall fall = look.GetComponent<KwMastFall>();
        if (fall == null)
        {
            return;
        }
        foreach (KwFallRope fallen in fall.ropes)
        {
            fallen.Restore();
        }
        // DestroyImmediate removes the component at once, so it runs no further Update alongside a
        // new fall.
        DestroyImmediate(fall);
    }

    // The look with no fall under way: whole when there is no break, else with the broken part
    // and its ropes hidden.
    public static void Gone(KwRigLook look, KwRigMark? fall)
    {
        // The high part goes back to its rest pose and is shown only when nothing is broken.
        look.High.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        look.High.gameObject.SetActive(fall == null);
        if (look.Fitting == null)
        {
            return;
        }
        look.Fitting.SetLocalPositionAndRotation(look.Piece.Piece.Position, look.Piece.Piece.Rotation);
        look.Fitting.gameObject.SetActive(true);
        if (fall == null)
        {
            // With no break, parts held for an earlier fall return to the fitting, and every line,
            // including those hidden by a fall, is enabled again.
            KwMastFallSplit.Scatter(look);
            foreach (LineRenderer ropeline in look.Fitting.GetComponentsInChildren<LineRenderer>(true))
            {
                ropeline.enabled = true;
            }
            return;
        }
        // With a break, the falling parts are gathered, put back to their rest pose and hidden,
        // and the ropes above the break are switched off.
        Transform held = KwMastFallSplit.Gather(look, fall.Value);
        held?.SetLocalPositionAndRotation(look.Piece.Piece.Position, look.Piece.Piece.Rotation);
        held?.gameObject.SetActive(false);
        foreach (LineRenderer ropeline in KwMastFallSplit.Ropes(look, fall.Value))
        {
            ropeline.enabled = false;
        }
    }
}
