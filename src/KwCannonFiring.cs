using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Firing a cannon: the crew draws the pull, the gun kicks back past its
/// run-out, bounces and settles, and the pull is reeled back in. A cord
/// is drawn between the block and the pull.
/// </summary>
public static class KwCannonFiring
{
    /// <summary>How long the fire track lasts.</summary>
    public const float FireTime = 1.2f;

    /// <summary>The mover the crew's fist is drawn on, by name.</summary>
    public const string Fist = "fist";

    /// <summary>How far from the pull the fist hangs once it lets go.</summary>
    private static readonly Vector3 Slack = new(0.08f, 0.03f, -0.05f);

    /// <summary>
    /// Fractions of FireTime, so the shot itself goes off at 0.27 × 1.2 = 0.324 s.
    /// </summary>
    private const float Shot = 0.27f;
    private const float PullFrom = 0.06f;
    private const float Pulled = 0.48f;
    /// <summary>
    /// Kicked, Bounced and Settled fall inside the draw's span, so Moments adds them to the samples
    /// as well.
    /// </summary>
    private const float Kicked = 0.295f;
    private const float Bounced = 0.38f;
    private const float Settled = 0.47f;
    private const float Release = 0.62f;
    private const float Reeling = 0.665f;
    private const float Home = 0.725f;
    private const float Relaxed = 0.8f;

    /// <summary>How often the draw is sampled along its arc.</summary>
    private const int Steps = 12;

    /// <summary>
    /// How much of the offset remains at the first reel-in key, per axis.
    /// </summary>
    private static readonly Vector3 Round = new(0.35f, 0.85f, 0.10f);

    public static void Add(KwArmDef arm, KwArmMover gun, KwBreech breech)
    {
        arm.FireTime = FireTime;
        // Delay in seconds before the shot, matching the Shot key in Kick.
        arm.FireDelay = Shot * FireTime;

        Kick(gun, breech.Recoil);

        var sling = arm.Mover("pull", KwJoint.Pitch, breech.Tee, "block")
            .Part(breech.Metal, breech.TeeHandle);
        // An empty parent name leaves the fist unbound to the gun, so it does not recoil.
        var fist = arm.Mover(Fist, KwJoint.Pitch, breech.Tee, "");

        Draw(sling, fist, gun, breech);
        ReelIn(sling, gun, breech);

        var hangs = breech.Pull + Slack;
        fist.Fire
            .Key(Release, breech.Pull)
            .Key(Relaxed, hangs);
        // Held at the hang until 0.16 of the reload, then back to rest by halfway.
        fist.Reload
            .Key(0, hangs)
            .Key(0.16f, hangs)
            .Key(0.50f, Vector3.zero);

        var jaw = new KwArmPoint(KwJoint.Pitch, breech.CordExit, "block");
        var ring = new KwArmPoint(KwJoint.Pitch, breech.StemEnd, "pull");

        arm.Cord("pullcord", KwLook.Linen, 0.006f, jaw, ring);
    }

    /// <summary>
    /// Still until the shot, then back a little past the run-out, a bounce
    /// short of it, and at rest on it.
    /// </summary>
    private static void Kick(KwArmMover gun, float back)
    {
        var away = new Vector3(-back, 0, 0);

        gun.Fire
            .Key(0, Vector3.zero)
            .Key(Shot, Vector3.zero)
            .Key(Kicked, away * 1.08f, eased: false)
            .Key(Bounced, away * 0.96f)
            .Key(Settled, away);
    }

    /// <summary>
    /// The draw, sampled along its arc; the pull is keyed against the
    /// gun's own kick at each moment, the fist is not.
    /// </summary>
    private static void Draw(KwArmMover sling, KwArmMover fist, KwArmMover gun, KwBreech breech)
    {
        sling.Fire.Key(0, Vector3.zero);
        fist.Fire.Key(0, Vector3.zero);

        foreach (var at in Moments())
        {
            var drawn = Drawn(breech, at);
            var kick = gun.Fire.Sample(at).Move;

            // The pull is bound to the block, which rides the gun, so subtracting the kick keeps
            // it where the fist is.
            sling.Fire.Key(at, drawn - kick, Along(breech, drawn, kick), eased: false);
            fist.Fire.Key(at, drawn, eased: false);
        }
    }

    private static IEnumerable<float> Moments()
    {
        for (var i = 0; i <= Steps; i++)
        {
            // Steps + 1 samples, both ends included: 13 keys from 0.06 to 0.48.
            yield return Mathf.Lerp(PullFrom, Pulled, i / (float)Steps);
        }

        // And the recoil's own keys, so the pull follows the gun there too.
        yield return Kicked;
        yield return Bounced;
        yield return Settled;
    }

    /// <summary>
    /// An eased draw along a curve from rest, bent through the breech's
    /// midway point, to the full pull.
    /// </summary>
    private static Vector3 Drawn(KwBreech breech, float at)
    {
        var amount = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(PullFrom, Pulled, at));
        // A quadratic Bézier control point, chosen so that at amount 0.5 the curve passes exactly
        // through Midway.
        var held = breech.Midway * 2 - breech.Pull * 0.5f;

        return held * (2 * amount * (1 - amount)) + breech.Pull * (amount * amount);
    }

    /// <summary>
    /// The turn that points the pull from its tee towards where the cord
    /// leaves the block; X is left at zero.
    /// </summary>
    private static Vector3 Along(KwBreech breech, Vector3 drawn, Vector3 kick)
    {
        var veer = breech.CordExit + kick
            - (breech.Tee + drawn);

        // Length in the XY plane, so the pitch angle is taken against it.
        var flat = new Vector2(veer.x, veer.y).magnitude;

        return new Vector3(
            0,
            Mathf.Atan2(-veer.z, flat) * Mathf.Rad2Deg,
            Mathf.Atan2(veer.y, veer.x) * Mathf.Rad2Deg);
    }

    /// <summary>
    /// Reeling the pull back in from where it was let go, down to nothing.
    /// </summary>
    private static void ReelIn(KwArmMover sling, KwArmMover gun, KwBreech breech)
    {
        // The gun's recoil at the moment of release; every reel-in angle is measured from the gun
        // moved by it.
        var drawn = gun.Fire.Sample(Release).Move;
        var amount = breech.Pull - drawn;

        // Each axis shrinks at its own rate, so the pull curves home rather than going in a
        // straight line.
        var off = Vector3.Scale(amount, Round);
        var top = off * 0.1f;
        var hangs = Vector3.zero;

        sling.Fire
            .Key(Release, amount, Along(breech, breech.Pull, drawn), eased: false)
            .Key(Reeling, off, Along(breech, off + drawn, drawn), eased: false)
            .Key(0.715f, top, Along(breech, top + drawn, drawn), eased: false)
            .Key(Home, hangs, eased: false);
    }
}
