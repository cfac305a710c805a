/*
 * A manned cannon component that finds its yaw, pitch, muzzle and attach transforms, builds link,
 * motion and recoil helpers from its definition, and passes firing, reloading, posing and hover
 * text to static helper classes. Each draw greets the local holder once and runs the visual
 * updates through a guard. Before a shot, the networked load kind is copied into Pulled so the
 * later steps see what was loaded. While Tower points at another object, the cannon is not free
 * and refuses users.
 */
using MannedWeapons;
using UnityEngine;

namespace Broadside;

public sealed class KwArm : MannedWeapon
{
    public const string YawName = "yaw";
    public const string PitchName = "pitch";
    public const string MuzzleName = "muzzle";
    public const string AttachName = "attach";

    /// <summary>
    /// True when there is no graphics device; then FindFrame builds no motion helper, and the grip
    /// transforms passed to the frame are null.
    /// </summary>
    private static readonly bool Headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    public string Id = "";

    private WeaponDesign design;

    private KwArmTow tow;

    private KwShipRider rider;

    private Transform riderOn;

    private bool broken;

    private bool greeted;

    public KwArmDef Def { get; private set; }

    public KwArmLink Link { get; private set; }

    public Transform Muzzle { get; private set; }

    public KwArmMotion Motion { get; private set; }

    public KwShipRecoil Recoil { get; private set; }

    public KwArmLaunch Launch { get; } = new KwArmLaunch();

    public int Want { get; set; }

    public int Pulled { get; set; }

    /// <summary>
    /// Resolved lazily from Id and kept in the field; KwArmDesigns also caches one design per
    /// definition.
    /// </summary>
    public override WeaponDesign Design => design ??= KwArmDesigns.Of(KwArmory.Arm(Id));

    public ZDOID Tower => Link == null || !Link.Valid ? ZDOID.None : Link.Zdo.GetZDOID(Link.Tower);

    /// <summary>
    /// Unity's overloaded null check means a destroyed tow component is looked up again on the next
    /// access.
    /// </summary>
    public KwArmTow Tow => tow != null ? tow : tow = GetComponentInChildren<KwArmTow>();

    public bool Aboard
    {
        get
        {
            // The rider component is fetched again only when the parent transform changes. It is
            // read from this object itself, not from the parent.
            var parent = transform.parent;
            if (parent != riderOn)
            {
                var p = parent;
                var r = GetComponent<KwShipRider>();
                riderOn = p;
                rider = r;
            }
            return rider != null && rider.On != null;
        }
    }

    protected override WeaponFrame FindFrame()
    {
        var def = KwArmory.Arm(Id);
        var yaw = transform.Find(YawName);
        var pitch = yaw != null ? yaw.Find(PitchName) : null;
        var muzzle = pitch != null ? pitch.Find(MuzzleName) : null;
        var stand = yaw != null ? yaw.Find(AttachName) : null;
        // An unknown Id or any missing child returns no frame, and Def, Link, Muzzle, Motion and
        // Recoil then stay unset.
        if (def == null || yaw == null || pitch == null || muzzle == null || stand == null)
            return null;
        Def = def;
        Link = new KwArmLink(Net);
        Muzzle = muzzle;
        Motion = Headless ? null : KwArmMotion.Of(transform, def);
        Recoil = KwShipRecoil.Of(transform, def, yaw, pitch, stand);
        return new WeaponFrame(yaw, pitch, stand, Motion?.GripLeft, Motion?.GripRight);
    }

    public override Vector3 StandPoint(in WeaponState s)
    {
        return Recoil == null ? Frame.Stand.position : Recoil.Stand(in s);
    }

    public override Vector3 AimPivot => Frame.Pitch.position;

    public override ShotFlight Flight
    {
        get
        {
            KwShot shot;
            // Arms with a single shot, or without a valid network view, use Primary. Otherwise the
            // load kind stored on the ZDO, defaulting to 0, picks the shot.
            if (Def.Alternate == null || !Link.Valid)
                shot = Def.Primary;
            else
            {
                var key = Link.Zdo.GetInt(Link.LoadKind, 0);
                shot = KwArmTrigger.Of(Def, key);
            }
            return ShotFlight.At(Frame, Muzzle.position, shot.Speed, shot.Gravity, true);
        }
    }

    protected internal override bool Shoot(Player shooter)
    {
        return KwArmTrigger.Shoot(this, shooter);
    }

    protected internal override bool Steady(in WeaponState s)
    {
        // The cannon counts as still firing until ShotAge passes FireDelay plus 0.05 s; for
        // example, a FireDelay of 0.3 gives 0.35 s.
        return s.ShotAge < Def.FireDelay + ShotOffCradle;
    }

    protected internal override bool ShootCalled(Player caller)
    {
        // Read before Shoot so the reload step learns the kind that was actually fired.
        Pulled = Link.Zdo.GetInt(Link.LoadKind, 0);
        if (!Shoot(caller))
            return false;
        KwBroadsideReload.Fired(this, caller, Pulled);
        return true;
    }

    protected internal override bool ShootOrdered(Player gunner)
    {
        Pulled = Link.Zdo.GetInt(Link.LoadKind, 0);
        return Shoot(gunner);
    }

    protected internal override bool Free => Tower.IsNone();

    protected override void Awake()
    {
        base.Awake();
        // The load RPC is registered only when the view has a ZDO, and the handler runs inside the
        // guard.
        if (Net.GetZDO() != null)
            Net.Register<long>(KwArmLink.Load, (sender, captain) =>
                PatchGuard.Guard.Run("Broadside cannon load", () => KwBroadsideLoad.Asked(this, sender)));
    }

    protected internal override string Refusal(Player player)
    {
        return Tower.IsNone() ? null : KwArmWords.Hauled(this, player);
    }

    protected internal override bool AltUse(Player player)
    {
        if (Tow == null || HeldBy(player))
            return false;
        Tow.Take(player);
        return true;
    }

    protected internal override void Buttons(Player player, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        KwArmTrigger.Buttons(this, player, attack, attackHold, secondaryAttack, secondaryAttackHold);
    }

    protected internal override ItemDrop.ItemData FindAmmo(Player player)
    {
        return KwArmReload.Find(this, player);
    }

    protected internal override void TakeAmmo(Player player, ItemDrop.ItemData ammo, int step)
    {
        KwArmReload.Take(this, player);
    }

    protected internal override OperatorPose Pose(in WeaponState s, OperatorRig rig, Transform body)
    {
        return KwArmHands.Pose(this, in s, rig);
    }

    protected internal override string HoverText(in WeaponState s, bool mine, bool takeable, string barred)
    {
        return KwArmWords.Hover(this, in s, mine, takeable, barred);
    }

    protected override void Draw(in WeaponState s)
    {
        // The flag is set around the work, so a reentrant Draw returns at once; if anything
        // between these lines throws, the flag stays set and later draws are skipped.
        if (broken)
            return;
        broken = true;
        Greet();
        PatchGuard.Guard.Run("Broadside cannon", (KwArm a, WeaponState st) => KwArmLook.Draw(a, in st), this, s);
        broken = false;
    }

    private void Greet()
    {
        var player = Player.m_localPlayer;
        var holding = player != null && HeldBy(player);
        // The hint shows only on the draw where holding begins, and Want resets to 0 then; greeted
        // follows holding, so letting go and taking hold again shows it once more.
        if (holding && !greeted)
        {
            Want = 0;
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(KwArmWords.Hint(Def)), 0, null);
        }
        greeted = holding;
    }

    private const float ShotOffCradle = 0.05f;
}
