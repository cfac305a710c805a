using UnityEngine;

namespace Broadside;

/// <summary>Where the feet go and which way the body points while walking to a spot on
/// the deck: the move direction is set toward the spot, and the body turned at a fixed
/// rate.</summary>
public sealed class KwHelmFeet
{
    /// <summary>
    /// Distances are in ship-local units, so the ship's own motion is neither arrival nor stuck
    /// movement.
    /// </summary>
    private const float Arrive = 0.06f;
    /// <summary>
    /// A resting stand is kept until the spot or the feet drift this far from where they settled.
    /// </summary>
    private const float Restart = 0.28f;
    /// <summary>
    /// Speed falls linearly within this distance: at 0.15 away the move length is half.
    /// </summary>
    private const float Slow = 0.3f;
    /// <summary>
    /// After first arrival, corrections are capped at this move length instead of a full walk.
    /// </summary>
    private const float Stride = 0.4f;
    /// <summary>
    /// Seconds of standing still before the current place is accepted as the stand.
    /// </summary>
    private const float GiveUp = 0.6f;
    /// <summary>
    /// Ship-local speed under which the feet count as not moving.
    /// </summary>
    private const float Still = 0.1f;
    /// <summary>
    /// Degrees per second.
    /// </summary>
    private const float TurnRate = 540f;
    /// <summary>
    /// Move lengths at or below this turn the body to the bow rather than the way of travel.
    /// </summary>
    private const float Walking = 0.5f;

    private bool arrived;
    private bool settled;
    private float stuck;
    private Vector3 restSpot;
    private Vector3 restFeet;
    private Vector3 lastFeet;

    /// <summary>A fresh visit holds nothing: the stand reached earlier is re-judged in case
    /// anyone is crowding on it now.</summary>
    public void Start(Transform ship, Player me)
    {
        arrived = false;
        settled = false;
        stuck = 0f;
        lastFeet = ship.InverseTransformPoint(me.transform.position);
    }

    public void Steer(Transform ship, Vector3 spot, bool crowded, Player me)
    {
        var to = spot - me.transform.position;
        to.y = 0f;

        var distance = to.magnitude;
        var cap = arrived ? Stride : 1f;
        var stays = Stays(ship, spot, me, distance, crowded);

        // Zero move once staying, or when already on the spot to avoid dividing by near zero.
        me.m_moveDir = stays || distance < 0.0001f ? Vector3.zero : (to / distance) * Mathf.Min(cap, distance / Slow);
    }

    /// <summary>Once settled, the feet hold while neither the spot nor the feet have moved
    /// off their resting places by Restart and nobody crowds them. Otherwise reaching the
    /// spot, or standing still for longer than GiveUp, settles them afresh.</summary>
    private bool Stays(Transform ship, Vector3 at, Player me, float distance, bool crowded)
    {
        var local = ship.InverseTransformPoint(at);
        var here = ship.InverseTransformPoint(me.transform.position);
        // lastFeet is updated every call, so the speed is measured over one fixed step.
        var speed = Vector3.Distance(here, lastFeet) / Mathf.Max(0.0001f, Time.fixedDeltaTime);
        lastFeet = here;

        if (settled && !crowded)
        {
            if (Vector3.Distance(local, restSpot) < Restart && Vector3.Distance(here, restFeet) < Restart)
            {
                return true;
            }
        }

        // Any movement at or over Still resets the count.
        stuck = speed < Still ? stuck + Time.fixedDeltaTime : 0f;

        if (distance < Arrive || stuck > GiveUp)
        {
            restSpot = local;
            restFeet = here;
            settled = true;
            arrived = true;
            stuck = 0f;
            return true;
        }

        settled = false;
        return false;
    }

    /// <summary>Before arriving, the body turns toward the way of travel when it is walking;
    /// otherwise it turns toward the bow. Returns the turn rate in radians while more than a
    /// degree of turning remains.</summary>
    public float Face(Vector3 bow, Player me, float dt)
    {
        var heading = me.m_moveDir;
        var way = !arrived && heading.magnitude > Walking ? heading : bow;
        way.y = 0f;

        if (way.sqrMagnitude < 0.000001f)
        {
            return 0f;
        }

        var target = Quaternion.LookRotation(way);
        var pending = Utils.GetYawDeltaAngle(me.transform.rotation, target);
        me.transform.rotation = Quaternion.RotateTowards(me.transform.rotation, target, TurnRate * dt);

        // Sign gives which way; the turn is reported in radians per second, or zero once within a
        // degree.
        return Mathf.Abs(pending) > 1f ? TurnRate * Mathf.Sign(pending) * Mathf.Deg2Rad : 0f;
    }
}
