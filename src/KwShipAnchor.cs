using UnityEngine;

namespace Broadside;

/// <summary>
/// The anchor. When it is let go, it is laid on the bottom below the hawse.
/// Where the ground is unknown, it is laid a fixed depth below the water.
/// While it is down, the hull's drift and yaw are damped. The hull is pulled
/// towards the anchor from the hawse and pushed by the wind. The state lives
/// in the ship's ZDO, so every copy agrees on it.
/// </summary>
public sealed class KwShipAnchor : MonoBehaviour
{
    /// <summary>
    /// These keys are stored in the ZDO and read by every peer, so they must stay unchanged for
    /// saved ships.
    /// </summary>
    public const string DownKey = "kw_anchor_down";
    public const string AtKey = "kw_anchor_at";
    private const string Call = "KW_AnchorToggle";
    // Seconds between reminders that the anchor is down.
    private const float WarnEvery = 6f;
    // The hawse hangs just under the top of the bow and a little ahead of it.
    private const float UnderHead = 0.15f;
    private const float AheadOfStem = 0.1f;
    // How far below the water the bottom is taken to be where the zone
    // system knows no ground height.
    private const float NoGround = 10f;

    private static readonly int DownHash = DownKey.GetStableHashCode();
    private static readonly int AtHash = AtKey.GetStableHashCode();

    private ZNetView view;
    private Ship ship;
    private float warned = -99f;

    public Vector3 Hawse { get; private set; }
    // Whether the anchor is down, read from the ZDO so every copy agrees.
    public bool Down => view != null && view.IsValid() && view.GetZDO().GetBool(DownHash, false);
    // Where the anchor lies; the ship's own position while none is recorded.
    public Vector3 At => view != null && view.IsValid()
        ? view.GetZDO().GetVec3(AtHash, transform.position)
        : transform.position;

    public void Set(Ship game, KwShipHydro hydro, Vector3? fairlead)
    {
        ship = game;
        view = GetComponent<ZNetView>();
        // A fairlead given by the layout wins; otherwise the hawse is placed on the bow section.
        Hawse = fairlead ?? Bow(hydro);

        if (view != null && view.GetZDO() != null)
        {
            view.Register(Call, delegate
            {
                PatchGuard.Guard.Run("Broadside anchor", Flip);
            });
        }
    }

    // The hawse sits on the foremost section: just under its highest point,
    // and no lower than the waterline, a little ahead of its forward end.
    // Without sections, it sits a metre above the water and a metre ahead.
    private static Vector3 Bow(KwShipHydro hydro)
    {
        if (hydro.Slices.Count == 0)
        {
            // Local coordinates: z is along the hull, forward positive.
            return new Vector3(0f, hydro.Waterline + 1f, 1f);
        }

        var bow = hydro.Slices[hydro.Slices.Count - 1];
        var top = hydro.Waterline;

        foreach (var point in bow.Shape)
        {
            top = Mathf.Max(top, point.y);
        }

        // The bow section is taken as the last slice, and its forward end is its centre plus half
        // its length.
        return new Vector3(0f, top - UnderHead, bow.Z + bow.Length / 2f + AheadOfStem);
    }

    public void Ask()
    {
        if (view != null && view.IsValid())
        {
            // The RPC goes to every peer, but only the owner acts on it in Flip.
            view.InvokeRPC(Call);
        }
    }

    private void Flip()
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        var zdo = view.GetZDO();
        // The anchor point is written before the down flag, so no peer reads the flag as down with
        // a stale position.
        var down = Down;

        if (!down)
        {
            // Where the anchor takes hold: on the bottom below the hawse.
            zdo.Set(AtHash, Floor(transform.TransformPoint(Hawse)));
        }

        zdo.Set(DownHash, !down);
    }

    // The bottom below a point, never above the water. It is the ground the
    // zone system reports there, or a fixed depth below the water where it
    // reports none.
    private static Vector3 Floor(Vector3 at)
    {
        var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
        var ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var height)
            ? height
            : water - NoGround;

        // The min keeps the anchor at or below the water even where the ground reported is above
        // it.
        return new Vector3(at.x, Mathf.Min(ground, water), at.z);
    }

    /// <summary>
    /// Holds the ship at its anchor for one physics step. Returns false when
    /// the ship has no anchor down.
    /// </summary>
    public static bool Holding(Ship ship, float dt)
    {
        if (!ship.TryGetComponent<KwShipAnchor>(out var anchor) || ship.m_body == null || !anchor.Down)
        {
            return false;
        }

        anchor.Hold(ship.m_body, dt);
        return true;
    }

    private void Hold(Rigidbody body, float dt)
    {
        // Drift and yaw are damped; heave, pitch and roll are left to the water.
        var velocity = body.linearVelocity;
        var spin = body.angularVelocity;
        // Linear drift keeps a rate-based share each step, with yaw damped more gently below.
        var kept = KwMooring.Kept(1.2f, dt);

        body.linearVelocity = new Vector3(velocity.x * kept, velocity.y, velocity.z * kept);
        body.angularVelocity = new Vector3(spin.x, spin.y * KwMooring.Kept(0.8f, dt), spin.z);

        // The pull towards the anchor acts at the hawse, level with the centre of mass.
        var hawse = transform.TransformPoint(Hawse);
        // Applying the pull level with the centre of mass keeps it from rolling or pitching the
        // hull.
        hawse.y = body.worldCenterOfMass.y;
        body.AddForceAtPosition(KwMooring.Pull(hawse, At) * body.mass, hawse);

        var env = EnvMan.instance;

        if (env != null)
        {
            body.AddForce(KwMooring.Wind(env.GetWindDir(), env.GetWindIntensity()) * body.mass);
        }
    }

    // Reminds the one at the helm that the anchor is down when they try to sail.
    private void Update()
    {
        var me = Player.m_localPlayer;

        if (me == null || ship == null || me.GetControlledShip() != ship || Time.time - warned < WarnEvery)
        {
            return;
        }

        // No reminder while the helm is at stop, so a ship resting at anchor stays quiet.
        if (ship.m_speed == Ship.Speed.Stop || !Down)
        {
            return;
        }

        warned = Time.time;
        me.Message(MessageHud.MessageType.Center, "The anchor is down: weigh it at the windlass to sail");
    }
}
