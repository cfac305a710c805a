/*
 * Takes over the game's fixed update for ships that carry KwShipHydro; all other ships run the
 * game's own update. Every peer still runs the game's control, sail and rudder updates. Only the
 * network owner goes on to apply upside and Ashlands damage and to reset an empty ship. While the
 * hydrostatics report the ship floating, the owner then applies drag, then the sail, steering and
 * rowing impulses, then the game's edge force.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// Ship.CustomFixedUpdate for ships that float by their own hydrostatics:
// the game's own control, sail and rudder steps, then drag, sail and
// rowing forces worked out here.
[HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
public static class KwShipDrive
{
    /// <summary>
    /// Share of the game's damping figures used for the squared drag. It is also the share of the
    /// sail's sideways push that reaches the hull.
    /// </summary>
    internal const float DragShare = 0.25f;
    // Extra drag for the way the helm is turned: a ship's hull turned
    // against its course bites the water and throws speed away.
    internal const float HelmDrag = 0.3f;
    // Extra drag for the ship turning itself: a hull turning through the
    // water drags against it, or every turn would carry on without end.
    internal const float TurnDrag = 0.8f;
    private const float Leeway = 0.25f;

    [HarmonyPrefix]
    private static bool Prefix(Ship __instance, float fixedDeltaTime)
    {
        KwShipHydro hydro = __instance.GetComponent<KwShipHydro>();
        if (hydro == null)
        {
            return true;
        }
        KwShipBody.Step("Broadside ship physics", () => Step(
            __instance, hydro, fixedDeltaTime));
        // Returning false skips the game's own CustomFixedUpdate for this ship.
        return false;
    }

    private static void Step(Ship ship, KwShipHydro hydro, float dt)
    {
        bool manned = ship.HaveControllingPlayer();
        ship.UpdateControlls(dt);
        ship.UpdateSail(dt);
        ship.UpdateRudder(dt, manned);
        // Peers that do not own the ship stop here, so damage and forces are applied once, by the
        // owner.
        if (ship.m_nview != null && !ship.m_nview.IsOwner())
        {
            return;
        }
        ship.UpdateUpsideDmg(dt);
        // Ashlands harm, scaled by the ship's own share.
        ship.TakeAshlandsDamage(dt * KwShipPerks.ShareOf(ship));
        // With nobody aboard, speed and rudder are reset, so the sail and rowing below give no
        // push.
        if (ship.m_players.Count == 0)
        {
            ship.m_speed = Ship.Speed.Stop;
            ship.m_rudderValue = 0f;
        }
        if (!manned)
        {
            // With no one at the helm the rowing stops; the sails go on.
            if (ship.m_speed == Ship.Speed.Slow
                || ship.m_speed == Ship.Speed.Back)
            {
                ship.m_speed = Ship.Speed.Stop;
            }
        }
        // Float is called on every step first; no forces are added when it returns false or the
        // hull is not afloat.
        if (!hydro.Float() || !hydro.Afloat)
        {
            return;
        }
        Drag(ship, dt);
        Drive(ship, dt);
        ship.ApplyEdgeForce(dt);
    }

    private static void Drag(Ship ship, float dt)
    {
        Rigidbody body = ship.m_body;
        Vector3 velocity = body.linearVelocity;
        Vector3 forward = ship.transform.forward;
        Vector3 right = ship.transform.right;
        float surge = Vector3.Dot(velocity, forward);
        float sway = Vector3.Dot(velocity, right);

        // Turning against the water slows the hull, whether the helm or
        // the ship's own swing turns it.
        float turning = Mathf.Abs(ship.m_rudderValue) * HelmDrag
            + Mathf.Abs(Vector3.Dot(body.angularVelocity,
                ship.transform.up)) * TurnDrag;
        // Example: rudder at 0.5 with no spin gives a turning of 0.15, so at dt 0.02 the forward
        // speed loses 0.3 percent this step. Clamp01 keeps the loss from ever exceeding the whole
        // forward speed.
        velocity -= forward * (surge
            * Mathf.Clamp01(turning * dt));

        // Resistance grows with the square of the speed.
        velocity -= forward * Mathf.Clamp(
            surge * surge * Mathf.Sign(surge)
            * ship.m_dampingForward * DragShare, -1f, 1f);
        // Like the forward drag above, this takes at most 1 m/s per step, and Sign keeps the loss
        // against the motion. Example: sway 4 with damping 0.5 gives 4*4*0.5*0.25 = 2, which is
        // cut to 1.
        velocity -= right * Mathf.Clamp(
            sway * sway * Mathf.Sign(sway)
            * ship.m_dampingSideway * DragShare, -1f, 1f);

        // With no one aboard, horizontal speed is cut to a tenth every step; vertical speed is
        // left alone.
        if (ship.m_players.Count == 0)
        {
            velocity.x *= 0.1f;
            velocity.z *= 0.1f;
        }
        body.linearVelocity = velocity;

        // Spin loses a fixed fraction each step; for example, an angular damping of 0.4 takes 10
        // percent off.
        body.angularVelocity -=
            body.angularVelocity * (ship.m_angularDamping * DragShare);
    }

    private static void Drive(Ship ship, float dt)
    {
        // While the anchor holds, no sail, steering or rowing force is applied.
        if (KwShipAnchor.Holding(ship, dt))
        {
            return;
        }
        Rigidbody body = ship.m_body;
        Vector3 forward = ship.transform.forward;
        Vector3 right = ship.transform.right;

        Sail(ship, body, forward, dt);

        Vector3 steerLine = ship.transform.position
            + forward * ship.m_stearForceOffset;
        float surge = Vector3.Dot(body.linearVelocity, forward);
        // The sideways steering push grows with forward speed and rudder, so a ship at rest is not
        // turned by the rudder. It acts along the ship's right against the rudder value's sign.
        body.AddForceAtPosition(
            body.mass * surge * ship.m_stearVelForceFactor
            * -ship.m_rudderValue * dt * right,
            steerLine, ForceMode.Impulse);

        // Rowing pushes at the same point as the steering.
        body.AddForceAtPosition(
            Row(ship, forward, right) * (body.mass * dt),
            steerLine, ForceMode.Impulse);
    }

    private static void Sail(Ship ship, Rigidbody body, Vector3 forward,
        float dt)
    {
        // Full sail gives the wind's whole push and half sail gives half; any other speed, rowing
        // included, gives none.
        float share = ship.m_speed == Ship.Speed.Full ? 1f
            : ship.m_speed == Ship.Speed.Half ? 0.5f : 0f;
        Vector3 push = KwShipWind.Push(ship, share, dt) * body.mass;

        // The part of the push along the ship goes in at the sail's
        // height; a quarter of the sideways part pushes the whole hull.
        Vector3 along = forward * Vector3.Dot(push, forward);
        Vector3 lee = Vector3.ProjectOnPlane(push - along,
            ship.transform.up) * KwShipDrive.DragShare;
        // The forward part goes in above the centre of mass by the sail offset. The sideways part,
        // flattened onto the deck plane, goes through the centre of mass and so adds no turning.
        body.AddForceAtPosition(along, body.worldCenterOfMass
            + ship.transform.up * ship.m_sailForceOffset,
            ForceMode.Impulse);
        body.AddForce(lee, ForceMode.Impulse);
    }

    private static Vector3 Row(Ship ship, Vector3 forward, Vector3 right)
    {
        if (ship.m_speed != Ship.Speed.Slow && ship.m_speed != Ship.Speed.Back)
        {
            return Vector3.zero;
        }
        // Backing reverses both the thrust and the rowing's turning push.
        float direction = ship.m_speed == Ship.Speed.Back ? -1f : 1f;
        // Thrust falls off as the rudder turns: at rudder 0.5 it is half the backward force, and
        // at full rudder only the sideways push is left.
        return forward * (direction * ship.m_backwardForce
                * (1f - Mathf.Abs(ship.m_rudderValue)))
            + right * (ship.m_stearForce * -ship.m_rudderValue * direction);
    }
}
