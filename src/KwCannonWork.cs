using UnityEngine;
using static Broadside.KwLook;

namespace Broadside;

/// <summary>
/// Loading a cannon: run the gun back in from its recoil, swing the
/// breech block open, set the ball and ram the powder bag home, then
/// shut the block again.
/// </summary>
public static class KwCannonWork
{
    /// <summary>
    /// Degrees the breech block and the hands swing open about the hinge, on the Z axis.
    /// </summary>
    private const float Open = 105;

    // Key times in the reload track
    private const float RunOut = 0.03f;
    /// <summary>
    /// Key times are fractions of the reload track and must stay in ascending order; the hands
    /// reuse Opening, Opened, BagShown, BagIn, Shutting and Shut so they move with the block and
    /// the bag.
    /// </summary>
    private const float RanOut = 0.15f;
    private const float Opening = 0.18f;
    private const float Opened = 0.32f;
    private const float Reached = 0.37f;
    /// <summary>
    /// One step after Reached, so the ball appears once the hands are on the rear end.
    /// </summary>
    private const float BallShown = 0.38f;
    private const float BallMouth = 0.45f;
    private const float BallIn = 0.54f;
    /// <summary>
    /// After BallIn, so the bag only shows once the ball is home, and it goes in ahead of the bag.
    /// </summary>
    private const float BagShown = 0.56f;
    private const float Pushed = 0.62f;
    private const float BagIn = 0.68f;
    private const float Back = 0.72f;
    private const float Shutting = 0.74f;
    private const float Shut = 0.86f;

    /// <summary>
    /// The gun draws its own breech — so a cannon with a different block
    /// is one builder call, not a different gun.
    /// </summary>
    public static void Add(KwArmDef arm, KwArmMover gun, KwBreech breech)
    {
        // The fixed breech and its mouth hang on the gun mover, so they recoil with it.
        gun.Part(breech.Metal, breech.Fixed).Part(Coal, breech.Mouth);

        // The breech block swings about its hinge, bound to the gun.
        var block = arm.Mover("block", KwJoint.Pitch, breech.Hinge, "gun")
            .Part(breech.Metal, breech.Door)
            .Part(Coal, breech.Socket);

        // Firing goes on first: it sets the fire keys for the gun that Reload picks up from.
        KwCannonFiring.Add(arm, gun, breech);
        Reload(gun, block, breech.Recoil);
        Bag(arm, breech);
        Ball(arm, breech);
        Hands(arm, breech);
    }

    private static void Reload(KwArmMover gun, KwArmMover block, float back)
    {
        // The recoiled offset, matching where Kick leaves the gun at Settled, so the reload starts
        // on the pose the fire track ended on.
        var away = new Vector3(-back, 0, 0);
        var up = new Vector3(0, 0, Open);

        gun.Reload
            .Key(0, away)            // recoiled
            .Key(RunOut, away)       // the same pose the fire ended on
            .Key(RanOut, Vector3.zero);

        // The block only opens once the gun has run out at RanOut, and shuts after the bag is in.
        block.Reload
            .Key(Opening, Vector3.zero)
            .Key(Opened, Vector3.zero, up)
            .Key(Shutting, Vector3.zero, up)
            .Key(Shut, Vector3.zero);
    }

    /// <summary>
    /// The bag stands where the gun's mesh puts its own chamber.
    /// </summary>
    private static void Bag(KwArmDef arm, KwBreech breech)
    {
        var from = breech.BagFrom;
        // Out past the rear by the charge length plus a margin, e.g. Charge 0.1 gives X -0.142.
        var shelf = new Vector3(-(0.042f + breech.Charge), -0.03f, 0.02f);
        // A little narrower than the bore so the bag fits inside it.
        var radius = breech.Bore - 0.012f;
        var length = breech.Charge;

        var powder = arm.Mover("powder", KwJoint.Pitch, from, "gun");
        powder
            .Part(Linen, b => KwBlackPowder.Cartridge(b, from, length, radius))
            .Part(Resin, b => KwBlackPowder.Tie(b, from, radius));

        // The trailing false on these first keys is passed the same way on both the fire and the
        // reload track.
        powder.Fire.Key(0, Vector3.zero, Vector3.zero, null, false);     // in the bore
        powder.Reload
            .Key(0, shelf, Vector3.zero, null, false)                    // set aside
            .Key(BagShown, shelf)
            .Key(BagIn, Vector3.zero);                                   // rammed home
    }

    /// <summary>
    /// The ball waits beside the breech, moves to the mouth and then in.
    /// </summary>
    private static void Ball(KwArmDef arm, KwBreech breech)
    {
        var at = breech.BallCentre;
        var radius = breech.BallRadius;

        var ball = arm.Mover("ball", KwJoint.Pitch, at, "gun");

        if (breech.Flametal)
        {
            ball.Part(Flametal, b => KwCannonballs.FlametalBall(b, at))
                .Part(Ember, b => KwCannonballs.Seam(b, at));
        }
        else if (breech.Stone)
        {
            ball.Part(Iron, b => KwCannonballs.StoneBall(b, at));
        }
        else
        {
            ball.Part(Iron, b => KwCannonballs.IronBall(b, at));
        }

        // Beside and behind the rear face, clear of it by 0.075 plus the ball radius; the Z of
        // RunOut is a small sideways offset that reuses that constant's value.
        var shelf = new Vector3(breech.Rear - 0.075f - radius - at.x, -0.03f, RunOut);
        // Just behind the rear face, 4 mm short of touching, measured from the ball's own centre.
        var mouth = new Vector3(breech.Rear - radius - 0.004f - at.x, 0, 0);

        ball.Fire.Key(0, Vector3.zero, Vector3.zero, null, false);      // in the bore
        ball.Reload
            .Key(0, shelf, Vector3.zero, null, false)                   // set aside
            .Key(BallShown, shelf)
            .Key(BallMouth, mouth)
            .Key(BallIn, Vector3.zero);
    }

    /// <summary>
    /// The crew's hands work the block open and press the bag home, and
    /// the grips for aiming and reloading are set here.
    /// </summary>
    private static void Hands(KwArmDef arm, KwBreech breech)
    {
        var grip = breech.Handle;
        var pommel = breech.Tee;
        var up = new Vector3(0, 0, Open);

        // Behind the rear face and above the bore, relative to the handle.
        var seat = new Vector3(breech.Rear - 0.05f, 0, breech.Bore + 0.04f) - grip;
        // Forward 4 cm and down 1 cm from the seat: the press that rams the bag in at Pushed.
        var jam = seat + new Vector3(0.04f, 0, -0.01f);

        arm.Mover("hands", KwJoint.Pitch, breech.Hinge, "gun")
            .Reload
            .Key(Opening, Vector3.zero)
            .Key(Opened, Vector3.zero, up)
            // Onto the rear end, down on it while the bag goes home, off
            .Key(Reached, seat)
            .Key(BagShown, seat)
            .Key(Pushed, jam)
            .Key(BagIn, seat)
            .Key(Back, Vector3.zero, up)
            .Key(Shutting, Vector3.zero, up)
            .Key(Shut, Vector3.zero);

        var aim = new KwArmPoint(KwJoint.Pitch, pommel, "fist");

        arm.Hands = new KwArmGrip(
                new KwArmPoint(KwJoint.Pitch, breech.Aim, "gun"), aim)
            { Lean = breech.AimLean };
        // The two reload fists sit either side of the handle on the hands mover, so they follow
        // its keys.
        arm.ReloadHands = new KwArmGrip(Fist(grip, 1f), Fist(grip, -1f))
            { Lean = breech.ReloadLean };
    }

    /// <summary>Nearly together on the handle — the width of a thumb either side.</summary>
    private static KwArmPoint Fist(Vector3 handle, float side)
        => new(KwJoint.Pitch, handle + new Vector3(0, 0, side * 0.035f), "hands");
}
