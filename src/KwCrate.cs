using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// A cargo crate: a container a crane can hook, carry with everything inside, and set down.
public sealed class KwCrate : MonoBehaviour
{
    public const string Label = "Cargo crate";
    public const string LiftName = "lift";
    public const string BodyBox = "col_box_body";

    // How often the crate is checked, and how often a hanging crate's position is written to its ZDO.
    private const float CheckEvery = 0.5f;
    private const float WriteEvery = 0.2f;

    // How often a resting crate looks at what is under it, and how much free space counts as loose.
    private const float SettleEvery = 2f;
    private const float Loose = 0.05f;

    // How many checks in a row the crane may disown the crate before it is let go.
    private const int Patience = 6;

    private ZNetView view;
    private Container container;
    private float nextCheck;
    private float nextWrite;
    private float nextSettle;
    private int misses;
    private bool hanging;

    // Fallbacks until the prefab has been measured.
    private Vector3 liftLocal = new(0f, 1.6f, 0f);
    private Vector3 boxCentre = new(0f, 0.45f, 0f);
    private Vector3 half = new(0.7f, 0.45f, 0.45f);

    /// <summary>
    /// This list holds every crate that finished Init and has not been destroyed; Under searches
    /// only these.
    /// </summary>
    private static readonly List<KwCrate> all = new();

    public ZDOID Id => view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;

    public ZDOID Crane => view != null && view.IsValid() ? view.GetZDO().GetZDOID(KwCargo.CraneKey) : ZDOID.None;

    public bool Afloat => view != null && view.IsValid() && view.GetZDO().GetBool(KwCargo.AfloatKey, false);

    // The crate's yaw against the turret at the moment it was taken.
    public float HangYaw => view != null && view.IsValid() ? view.GetZDO().GetFloat(KwCargo.HangYawKey, 0f) : 0f;

    public ZNetView View => view;

    public Container Box => container;

    public Vector3 LiftLocal => liftLocal;

    public Vector3 LiftPoint => transform.TransformPoint(liftLocal);

    public Vector3 BoxCentre => boxCentre;

    public Vector3 Half => half;

    // Whether the crate rides a ship or a cart.
    public bool Riding =>
        (TryGetComponent(out KwShipRider rider) && rider.Ship != 0L) ||
        KwCartRider.Carted(view != null ? view.GetZDO() : null);

    public static KwCrate Find(ZDOID id)
    {
        if (id.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }

        var instance = ZNetScene.instance.FindInstance(id);
        return instance != null ? instance.GetComponent<KwCrate>() : null;
    }

    // The free crate the hook is closest over, or null.
    public static KwCrate Under(Vector3 hook, float margin, float below, float above)
    {
        KwCrate best = null;
        float over = float.MaxValue;

        foreach (KwCrate crate in all)
        {
            float height = crate.Over(hook, margin, below, above);

            // The comparison is strict, so on a tie the earlier crate wins. When no crate is in
            // reach the result stays null, because MaxValue is not below MaxValue.
            if (height < over)
            {
                best = crate;
                over = height;
            }
        }

        return best;
    }

    // How well the hook sits over the top of this box, lower being better; `MaxValue` when this
    // crate is already taken or the hook is outside the box's reach.
    private float Over(Vector3 hook, float margin, float below, float above)
    {
        if (view == null || !view.IsValid() || !Crane.IsNone())
        {
            return float.MaxValue;
        }

        // The hook is measured in the crate's own space from the box centre, and depth is its
        // height above the box's top face.
        Vector3 local = transform.InverseTransformPoint(hook) - boxCentre;
        float depth = local.y - half.y;

        if (Mathf.Abs(local.x) > half.x + margin || Mathf.Abs(local.z) > half.z + margin ||
            depth < -below || depth > above)
        {
            return float.MaxValue;
        }

        // Height counts fully but sideways offset only a quarter: 0.1 m above the top and 0.3 m
        // off centre scores 0.175.
        return Mathf.Abs(depth) + 0.25f * new Vector2(local.x, local.z).magnitude;
    }

    private void Start()
    {
        PatchGuard.Guard.Run("Broadside cargo crate", c => c.Init(), this);
    }

    private void Init()
    {
        view = GetComponent<ZNetView>();
        container = GetComponent<Container>();
        // A crate with no ZDO turns itself off. It never registers its RPCs or joins the list, so
        // no crane can find it.
        if (view == null || view.GetZDO() == null)
        {
            enabled = false;
            return;
        }

        Measure();

        view.Register<ZDOID>("KWC_Hook", (sender, crane) =>
            PatchGuard.Guard.Run("Broadside crate hook", () => OnHook(sender, crane)));
        view.Register<ZDOID>("KWC_Release", (_, crane) =>
            PatchGuard.Guard.Run("Broadside crate release", () => OnRelease(crane)));
        view.Register<Vector3, float>("KWC_Unload", (_, at, yaw) =>
            PatchGuard.Guard.Run("Broadside crate unload", () => KwCartUnload.Apply(this, at, yaw)));

        // The crate joins the list last, so Under never sees it before Measure has run.
        all.Add(this);
    }

    // The box and the lift point as the prefab has them; the fallbacks stay where they are missing.
    private void Measure()
    {
        Transform anchor = BundlePrefabs.GameMaterials.Find(transform, BodyBox);
        var box = anchor != null ? anchor.GetComponent<BoxCollider>() : null;
        if (box != null)
        {
            boxCentre = transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
            half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
        }

        Transform sling = BundlePrefabs.GameMaterials.Find(transform, LiftName);
        // With no lift child, the lift point is derived from the measured box.
        liftLocal = sling != null ? transform.InverseTransformPoint(sling.position) : KwCrateSling.LiftOver(boxCentre, half);
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }

    // The crane this crate hangs from, if that crane also holds it and is ready.
    public KwCrane HangingFrom()
    {
        var slot = Crane.IsNone() || ZNetScene.instance == null
            ? null : ZNetScene.instance.FindInstance(Crane);
        KwCrane crane = slot != null ? slot.GetComponent<KwCrane>() : null;
        // The crate's crane key alone is not enough: the crane must point back at this crate and
        // have a ready rig.
        return crane != null && crane.Crate == Id && crane.Rig != null && crane.Rig.Ready ? crane : null;
    }

    // Whether a given crane is linked to this crate, checked both ways.
    public bool HangsFrom(KwCrane crane) => Crane == crane.Id && crane.Crate == Id;

    public void AskHook(ZDOID crane)
    {
        view.InvokeRPC("KWC_Hook", crane);
    }

    // Free space below the box, leaving out the crane it hangs from.
    public float FreeBelow()
    {
        KwCrane crane = HangingFrom();
        return KwCargoCast.FreeBelow(transform.TransformPoint(boxCentre), half,
            transform.rotation, transform, crane != null ? crane.transform : null);
    }

    private void OnHook(long sender, ZDOID crane)
    {
        // Only the owner answers, so a request gets exactly one reply.
        if (!view.IsOwner())
        {
            return;
        }

        // The hook is granted only if the box is not open and not breaking, and the crate is
        // either free, already this crane's, or claimed by a crane that no longer points back at
        // it.
        bool granted = container == null || !container.IsInUse()
            ? KwCrateBreak.Pending(this) ? false : Crane.IsNone() || Crane == crane || !Linked(Crane)
            : false;

        if (granted)
        {
            Take(crane);
        }

        // The reply goes to the asking peer even when the hook is refused, so the request never
        // goes unanswered.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, crane, "KWC_Hooked", Id, granted);
    }

    private void Take(ZDOID crane)
    {
        KwCrateRest.Unboard(this);

        ZDO zdo = view.GetZDO();
        zdo.Set(KwCargo.CraneKey, crane);

        // The crate's yaw against the turret, so it hangs the way it was standing.
        zdo.Set(KwCargo.HangYawKey, (float)(transform.eulerAngles.y - TurretYaw(crane)));

        zdo.Set(KwCargo.AfloatKey, false);

        hanging = true;
        misses = 0;
    }

    // The turret's yaw - its rig's while it is loaded, else what its ZDO says.
    private static float TurretYaw(ZDOID crane)
    {
        GameObject slot = ZNetScene.instance.FindInstance(crane);
        KwCraneRig rig = slot != null ? slot.GetComponent<KwCraneRig>() : null;
        if (rig != null && rig.Ready)
        {
            return rig.Turret.eulerAngles.y;
        }

        ZDO craneZdo = ZDOMan.instance.GetZDO(crane);
        // With no loaded rig, this uses the crane's stored rotation plus its turn, or 0 when that
        // ZDO is unknown.
        return craneZdo == null ? 0f : craneZdo.GetRotation().eulerAngles.y + craneZdo.GetFloat(KwCargo.TurnKey, 0f);
    }

    private void OnRelease(ZDOID crane)
    {
        // A release from any crane but the one recorded is ignored.
        if (view.IsOwner() && Crane == crane)
        {
            Rest(true);
        }
    }

    private bool Linked(ZDOID crane)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(crane);
        return zdo != null && zdo.GetZDOID(KwCargo.CrateKey) == Id;
    }

    private void Update()
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        float now = Time.time;
        if (now >= nextCheck)
        {
            nextCheck = now + CheckEvery;
            PatchGuard.Guard.Run("Broadside crate check", Check);
        }

        if (hanging && now >= nextWrite)
        {
            nextWrite = now + WriteEvery;
            Follow();
        }
    }

    // Is this hanging box still wanted, and is a resting one still resting?
    private void Check()
    {
        ZDOID crane = Crane;
        // This is reread from the ZDO each check, so a crane key written while someone else owned
        // the crate is picked up.
        hanging = !crane.IsNone();

        // Each check revives a break left marked on the ZDO without a component, for example after
        // ownership changes.
        KwCrateBreak.Keep(this);

        if (!hanging)
        {
            Settle();
            return;
        }

        // Six checks, 0.5 s apart, give the crane about 3 s without pointing back before the crate
        // is let go.
        misses = Linked(crane) ? 0 : misses + 1;
        if (misses >= Patience)
        {
            Rest(true);
        }
    }

    // Lets a resting box look at the ground again at the next check.
    public void SettleSoon()
    {
        nextSettle = 0f;
    }

    // A resting box with room beneath it is set down again.
    private void Settle()
    {
        if (Time.time < nextSettle || Afloat || Riding || KwCrateBreak.Pending(this))
        {
            return;
        }

        // The throttle moves on before the area check, so an area that is not ready is tried again
        // 2 s later.
        nextSettle = Time.time + SettleEvery;

        ZDO zdo = view.GetZDO();
        // This uses the stored position, not the transform, so the cast follows what the network
        // holds.
        Vector3 at = zdo.GetPosition() + zdo.GetRotation() * boxCentre;
        if (!ZNetScene.instance.IsAreaReady(at))
        {
            return;
        }

        // More than 5 cm of free space below counts as loose, and the crate is put down again.
        bool clear = KwCargoCast.FreeBelow(at, half, zdo.GetRotation(), transform, null) > Loose;

        if (clear)
        {
            Rest();
        }
    }

    // Writes the hanging crate's position and rotation to its ZDO once they have moved enough.
    private void Follow()
    {
        ZDO zdo = view.GetZDO();
        Vector3 drift = zdo.GetPosition() - transform.position;
        float turn = Quaternion.Angle(zdo.GetRotation(), transform.rotation);

        // 4e-4 is 0.02 squared, so moves under 2 cm that also turn less than 1° are not written.
        if (drift.sqrMagnitude < 4e-4f && turn < 1f)
        {
            return;
        }

        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }

    public void Rest(bool fromCrane = false)
    {
        // The target is looked up while the crate still reads as hanging.
        KwCrateTarget target = KwCrateRest.Find(this);

        view.GetZDO().Set(KwCargo.CraneKey, ZDOID.None);
        hanging = false;
        misses = 0;

        KwCrateRest.Put(this, target, fromCrane);
    }
}

// Breaks a crate dropped from too high: once it lands, or once its fall should be over,
// its contents are spilled and the crate is removed.
public sealed class KwCrateBreak : MonoBehaviour
{
    public const float Height = 2f;

    private const float Gravity = 9.81f;

    // How long after the fall should be over the crate is broken whether or not it has landed.
    private const float Late = 0.5f;

    public static readonly int BreakHash = "kwc_break".GetStableHashCode();

    private const float Landed = 0.02f;

    private Vector3 at;
    private float due;
    private bool done;

    // Whether the crate is marked as breaking.
    public static bool Pending(KwCrate crate) =>
        crate.View != null && crate.View.IsValid() && crate.View.GetZDO().GetBool(BreakHash, false);

    // Marks a fresh break and starts it falling; false is a drop too short to hurt.
    public static bool Begin(KwCrate crate, Vector3 land, Quaternion turn)
    {
        // A drop of exactly 2 m or less never breaks the crate.
        if (crate.transform.position.y - land.y <= Height)
        {
            return false;
        }

        ZDO zdo = crate.View.GetZDO();
        zdo.Set(BreakHash, true);
        zdo.SetPosition(land);
        zdo.SetRotation(turn);
        // The fall time is sqrt(2h / g). A 5 m drop takes about 1.01 s, so the break is due about
        // 1.51 s after it starts.
        Arm(crate, land, Mathf.Sqrt(2f * (crate.transform.position.y - land.y) / Gravity));
        return true;
    }

    // A crate marked as breaking but without a break under way gets one again.
    public static void Keep(KwCrate crate)
    {
        if (Pending(crate) && !crate.TryGetComponent<KwCrateBreak>(out _))
        {
            // When a break is revived, it is given no fall time: it happens at the stored landing
            // or 0.5 s later.
            Arm(crate, crate.View.GetZDO().GetPosition(), 0f);
        }
    }

    private static void Arm(KwCrate crate, Vector3 land, float fallTime)
    {
        KwCrateBreak fall = crate.gameObject.AddComponent<KwCrateBreak>();
        fall.at = land;
        fall.due = Time.time + fallTime + Late;
    }

    private void Update()
    {
        // done keeps Break from running twice on the owner.
        if (!done && (transform.position.y <= at.y + Landed || Time.time >= due))
        {
            PatchGuard.Guard.Run("Broadside crate break", b => b.Break(), this);
        }
    }

    private void Break()
    {
        ZNetView view = GetComponent<ZNetView>();
        // On any peer but the owner, only this component is removed. The mark on the ZDO stays for
        // the owner's Keep.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            Destroy(this);
            return;
        }

        done = true;

        foreach (Collider hit in GetComponentsInChildren<Collider>())
        {
            hit.enabled = false;
        }

        Container container = GetComponent<Container>();
        if (container != null)
        {
            KwCrateSpill.Out(container, at, (int)view.GetZDO().m_uid.ID);
        }

        // A crate with WearNTear is removed through it; any other crate is destroyed through the
        // scene.
        if (TryGetComponent<WearNTear>(out WearNTear nail))
        {
            nail.Remove(false);
        }
        else
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
