using UnityEngine;

namespace Broadside;

/// <summary>
/// A crate on a cart. It keeps the place its data marks, takes it on the
/// cart when the cart is found, eases down into it, and writes its pose back
/// when it strays. Away from the cart it is let go once the cart is gone or
/// has not been found for a while in a loaded area.
/// </summary>
public sealed class KwCartRider : MonoBehaviour
{
    /// <summary>
    /// Look and Keep are seconds between ticks off and on a cart; Hair, Still, Snap and Moving are
    /// metres; Degrees is an angle; Away is seconds.
    /// </summary>
    private const float Look = 0.5f;
    private const float Keep = 1f;
    private const float Moving = 8f;
    private const float Hair = 0.02f;
    private const float Degrees = 1f;
    private const float Still = 0.05f;
    private const float Snap = 3f;
    private const float Away = 30f;

    private ZNetView view;
    private KwCrate crate;
    private KwCartBed on;

    private Vector3 local;
    private Quaternion turn = Quaternion.identity;

    private Vector3 from;
    private Quaternion fromTurn = Quaternion.identity;

    private Vector3 last;

    /// <summary>
    /// Below zero means no landing is under way.
    /// </summary>
    private float began = -1f;
    private float next;
    private float missing;

    private float span;

    private bool gone;

    public long Cart { get; private set; }

    public int Mask { get; private set; }

    public float Yaw { get; private set; }

    public KwCartBed On => on;

    public Container Box => crate != null ? crate.Box : null;

    public static bool Carted(ZDO zdo) => zdo != null && zdo.GetLong(KwCargoCart.CartHash, 0) != 0;

    /// <summary>The piece goes with the mark: added or taken back off when one changes.</summary>
    public static bool Agree(GameObject crate, ZDO zdo)
    {
        var says = Carted(zdo);
        var has = crate.TryGetComponent(out KwCartRider rider) ? rider : null;

        // The mark already says not carted here, so Release only removes the piece and lets go of
        // the bed.
        if (says && has == null) crate.AddComponent<KwCartRider>();
        else if (!says && has != null) has.Release(false);

        return says;
    }

    public static void Unload(KwCrate crate)
    {
        if (crate.TryGetComponent(out KwCartRider rider))
        {
            rider.Release(false);
            return;
        }

        if (crate.View == null) return;

        var zdo = crate.View.GetZDO();

        // With no rider piece only the owner may clear the mark.
        if (zdo != null && zdo.IsOwner() && Carted(zdo)) zdo.Set(KwCargoCart.CartHash, 0L);
    }

    private void Awake() => PatchGuard.Guard.Run("Broadside cart rider", h => h.Begin(), this);

    private void Begin()
    {
        view = GetComponent<ZNetView>();
        crate = GetComponent<KwCrate>();

        var zdo = view != null ? view.GetZDO() : null;

        // No data, no crate, or no cart id: the piece removes itself.
        if (zdo == null || crate == null || !Read(zdo))
        {
            Destroy(this);
            return;
        }

        // Away is counted from here until the cart is first found.
        missing = Time.time;
        Board();
    }

    private bool Read(ZDO zdo)
    {
        Cart = zdo.GetLong(KwCargoCart.CartHash, 0);
        Mask = zdo.GetInt(KwCargoCart.SlotHash, 0);
        Yaw = zdo.GetFloat(KwCargoCart.YawHash, 0f);

        return Cart != 0;
    }

    /// <summary>
    /// Yaw is a stored float, so it is compared approximately.
    /// </summary>
    private bool Changed(ZDO zdo) => zdo.GetLong(KwCargoCart.CartHash, 0) != Cart || zdo.GetInt(KwCargoCart.SlotHash, 0) != Mask || !Mathf.Approximately(zdo.GetFloat(KwCargoCart.YawHash, 0f), Yaw);

    private void OnDestroy()
    {
        if (on != null) on.Forget(this);
    }

    private void LateUpdate()
    {
        if (began >= 0) Ease();
        // Easing runs every frame; the rest only every Keep or Look seconds.
        if (Time.time < next) return;

        next = Time.time + (on != null ? Keep : Look);
        PatchGuard.Guard.Run("Broadside cart rider", h => h.Tick(), this);
    }

    private void Tick()
    {
        var zdo = view != null ? view.GetZDO() : null;

        if (zdo == null) return;

        if (Changed(zdo))
        {
            // Leaves under the old mark first, so the bed forgets the cells it held before the new
            // ones are read.
            Leave(false);

            if (!Read(zdo))
            {
                Release(false);
                return;
            }
        }

        // A bed whose data is gone counts as not found, so boarding is tried again.
        if (on == null || on.Zdo == null) Board();

        if (zdo.IsOwner()) Upkeep(zdo);
    }

    /// <summary>Takes its place on the cart, or tries again next tick if the cart is not found.</summary>
    private void Board()
    {
        var bed = KwCartBed.Find(Cart);

        if (bed == null || crate == null) return;

        // The place comes from the mark, not from where the crate now stands.
        (local, turn) = KwCartLoad.Pose(bed.Shape, new KwCartPlace(Mask, Yaw), crate.BoxCentre, crate.Half);
        (on, missing, gone) = (bed, Time.time, false);

        bed.Take(this);
        Settle();
    }

    /// <summary>
    /// Set straight in its place when far off it; otherwise eased there from
    /// where it is, over about the time a fall from that height takes.
    /// </summary>
    private void Settle()
    {
        var position = transform.localPosition;

        // More than 3 m off its place: set there at once with no landing.
        if ((position - local).sqrMagnitude > Snap * Snap)
        {
            transform.SetLocalPositionAndRotation(local, turn);
            began = -1f;

            return;
        }

        var drop = Mathf.Max(0f, position.y - local.y);
        from = position;
        fromTurn = transform.localRotation;
        began = Time.time;
        // Fall time sqrt(2h/g): a 1 m drop takes about 0.45 s; held between 0.12 and 0.6 s, so no
        // drop still takes 0.12 s.
        span = Mathf.Clamp(Mathf.Sqrt(2f * drop / 9.81f), 0.12f, 0.6f);
    }

    /// <summary>One step of the landing, the height squared over time so it lands like a fall.</summary>
    private void Ease()
    {
        // Easing works in the cart's local space, so it stops once the crate is no longer a child
        // of the cart.
        if (on == null || transform.parent != on.transform)
        {
            began = -1f;
            return;
        }

        var time = Mathf.Clamp01((Time.time - began) / span);
        var turned = Mathf.SmoothStep(0f, 1f, time);

        if (time >= 1f) began = -1f;

        // Height follows t², speeding up like a fall; sideways movement and turn follow a smooth
        // step.
        var falling = new Vector3(Mathf.Lerp(from.x, local.x, turned), Mathf.Lerp(from.y, local.y, time * time), Mathf.Lerp(from.z, local.z, turned));

        transform.SetLocalPositionAndRotation(falling, Quaternion.Slerp(fromTurn, turn, turned));
    }

    /// <summary>
    /// Writes the crate's pose to its data when it strays: past a hair of
    /// distance or a degree of tip while still, or a long way while moving.
    /// </summary>
    private void Upkeep(ZDO zdo)
    {
        if (on == null)
        {
            Parked();
            return;
        }

        missing = Time.time;

        var position = transform.position;
        // Still means under 0.05 m moved since the last tick, about a second before while on a
        // cart.
        var still = (position - last).sqrMagnitude < Still * Still;

        last = position;

        var drift = (zdo.GetPosition() - position).magnitude;
        // While moving, only drift past 8 m is written, so a rolling cart does not rewrite the
        // pose every tick.
        var stray = still ? drift > Hair || Quaternion.Angle(zdo.GetRotation(), transform.rotation) > Degrees : drift > Moving;

        if (stray)
        {
            zdo.SetPosition(position);
            zdo.SetRotation(transform.rotation);
        }

        // Clashes are only settled once a landing has finished.
        if (began < 0) Clash(zdo);
    }

    /// <summary>
    /// Two crates holding the same cells: the later one by id is taken off
    /// and set down beside the cart.
    /// </summary>
    private void Clash(ZDO zdo)
    {
        foreach (var carrier in on.Riders)
        {
            var said = carrier != null && carrier != this && (carrier.Mask & Mask) != 0 && carrier.view != null ? carrier.view.GetZDO() : null;

            // Only the crate whose id comes later steps off, so of two clashing crates just one
            // moves.
            if (said != null && First(said.m_uid, zdo.m_uid))
            {
                KwCartUnload.Off(crate, on);
                break;
            }
        }
    }

    /// <summary>
    /// Ordered by user id first, then by object id.
    /// </summary>
    private static bool First(ZDOID a, ZDOID b) => a.UserID == b.UserID ? a.ID < b.ID : a.UserID < b.UserID;

    /// <summary>
    /// Away from the cart, where its data lives but its object does not. Still
    /// carted: it stays until the cart is gone, or found nowhere near it for a
    /// while in an area the game has loaded.
    /// </summary>
    private void Parked()
    {
        // gone stays set once Leave(true) has seen the cart destroyed.
        if (gone || KwCartBed.Gone(Cart))
        {
            Release(true);
            return;
        }

        if (KwCartFind.Near(Cart, transform.position) != null)
        {
            missing = Time.time;
            return;
        }

        // Unloaded areas do not count: a cart may simply not be loaded there.
        if (Time.time - missing > Away && AreaReady()) Release(true);
    }

    private bool AreaReady() => ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(transform.position);

    /// <summary>Off the bed; when the cart was destroyed, the mark goes too.</summary>
    public void Leave(bool destroyed)
    {
        var bed = on;
        (on, missing, began) = (null, Time.time, -1f);

        if (bed != null) bed.Drop(this);

        gone |= destroyed;

        if (destroyed && view != null)
        {
            var zdo = view.GetZDO();

            // Only the owner clears the mark; others keep gone and follow once the mark changes.
            if (zdo != null && zdo.IsOwner()) Release(true);
        }
    }

    public void Release(bool settle)
    {
        if (view != null)
        {
            var zdo = view.GetZDO();

            if (zdo != null && zdo.IsOwner() && Carted(zdo)) zdo.Set(KwCargoCart.CartHash, 0L);
        }

        // Leave also tells the bed, so OnDestroy finds on already null.
        if (on != null) Leave(false);

        // Destroy waits for the frame's end; until then the piece reads as on no cart.
        Cart = 0;
        if (settle && crate != null) crate.SettleSoon();

        Destroy(this);
    }
}
