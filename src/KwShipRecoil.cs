/*
 * Animates a ship carriage's recoil from the weapon state's ShotAge. Draw pushes the yaw node back
 * along its own facing by Recoiled, then re-places the quoin and re-lays the breeching only when a
 * watched transform has changed. Share gives the recoil curve: an eased run back, a hold, then a
 * slower return. Aside times the stand point's move out of the way and back. Of returns null
 * unless the arm has a ship spec and the gun, quoin and breeching nodes all exist.
 */
using UnityEngine;

namespace Broadside;

public sealed class KwShipRecoil
{
    /// <summary>
    /// All values are seconds: 0.2 going back, 0.25 held and 2.0 returning, while Step is the time
    /// one stand move takes.
    /// </summary>
    public const float Back = 0.2f, Hold = 0.25f, Out = 2.0f, Step = 0.3f;

    private readonly KwShipSpec ship;
    private readonly float delay;
    private readonly Transform root, yaw, pitch, gun, stand;
    private readonly KwQuoin quoin;
    private readonly KwBreeching breeching;
    private readonly Vector3 rest, aside;

    private Vector3 lastAt, lastGun;
    private Quaternion lastTurn, lastTilt;
    private bool laid;

    private KwShipRecoil(KwShipSpec ship, KwArmDef def, Transform root,
        Transform yaw, Transform pitch, Transform gun, Transform stand,
        KwQuoin quoin, KwBreeching breeching)
    {
        this.ship = ship; delay = def.FireDelay;
        this.root = root; this.yaw = yaw; this.pitch = pitch;
        this.gun = gun; this.stand = stand;
        this.quoin = quoin; this.breeching = breeching;
        // Recoil offsets are measured from the yaw position captured here, so the recoil must be
        // built while the carriage is at rest.
        rest = yaw.localPosition;
        // Aside is the offset from rest to the side stand point, and Stand lerps toward it.
        aside = KwMesh.ToUnity(ship.Aside(def.Stand)) - rest;
    }

    public static KwShipRecoil? Of(Transform root, KwArmDef def,
        Transform yaw, Transform pitch, Transform stand)
    {
        var ship = def.Ship;
        var gun = KwShipRig.Gun(root);
        var quoin = ship != null ? KwQuoin.Of(root, ship) : null;
        var breeching = ship != null ? KwBreeching.Of(root, ship) : null;
        return ship == null || gun == null || quoin == null || breeching == null
            ? null
            : new(ship, def, root, yaw, pitch, gun, stand, quoin, breeching);
    }

    public static float Share(float age)
    {
        // Nothing is recoiled outside 0 to 2.45 s. Age 0.1 gives 1 - 0.5^2 = 0.75, age 0.3 gives
        // 1, and at 1.45 the return is halfway, giving 0.5.
        if (age < 0 || age >= Back + Hold + Out) return 0;
        if (age < Back) return 1 - (1 - age / Back) * (1 - age / Back);
        if (age < Back + Hold) return 1f;
        return 1 - Mathf.SmoothStep(0, 1, (age - Back - Hold) / 2f);
    }

    public static float Aside(float age, float delay)
    {
        if (age < 0) return 0;
        // Run eases in over the first Step. Drawn eases back after delay + 2.15 s, so the stand
        // returns from 2.15 to 2.45 s after the shot fires, matching the end of Share.
        float run = Mathf.SmoothStep(0, 1, age / Step);
        float drawn = Mathf.SmoothStep(0, 1, (age - delay - Back - Hold - 1.7f) / Step);
        return run * (1 - drawn);
    }

    public KwBreeching Breeching => breeching;

    /// <summary>
    /// The delay is subtracted so that recoil starts when the shot actually fires rather than when
    /// it is ordered.
    /// </summary>
    public float Recoiled(in MannedWeapons.WeaponState s) => ship.Recoil * Share(s.ShotAge - delay);

    /// <summary>
    /// The stand point turns with yaw but is placed from rest, so it ignores the recoil offset.
    /// </summary>
    public Vector3 Stand(in MannedWeapons.WeaponState s) =>
        root.TransformPoint(rest + yaw.localRotation *
            Vector3.Lerp(stand.localPosition, aside, Aside(s.ShotAge, delay)));

    public void Draw(in MannedWeapons.WeaponState s)
    {
        // Recoil runs along the yaw node's local -z, backward from the way it faces.
        Vector3 at = rest + yaw.localRotation * new Vector3(0, 0, -Recoiled(s));
        if (yaw.localPosition != at) yaw.localPosition = at;
        if (!Moved()) return;
        quoin.Place();
        breeching.Lay();
    }

    private bool Moved()
    {
        // Laid starts false, which makes the first call report movement so the quoin and breeching
        // are placed once. The snapshots update on every call, so a second call with nothing
        // changed returns false.
        bool moved = !laid || yaw.localPosition != lastAt || yaw.localRotation != lastTurn
            || pitch.localRotation != lastTilt || gun.localPosition != lastGun;
        lastAt = yaw.localPosition; lastTurn = yaw.localRotation;
        lastTilt = pitch.localRotation; lastGun = gun.localPosition;
        laid = true;
        return moved;
    }
}
