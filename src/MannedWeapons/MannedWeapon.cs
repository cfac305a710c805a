/*
 * Base behaviour for a networked weapon that the local player takes over as a doodad controller;
 * subclasses supply the design, the frame and the firing. Awake binds the ZNetView and frame and
 * registers instances that have a ZDO with the hold and call registries. An instance without a ZDO
 * draws its rest pose once and then disables itself. Otherwise FixedUpdate drives reloading,
 * pending calls and resting, while LateUpdate aims, draws and poses the hands from the synced
 * State, and Take and OnUseStop begin and end a hold.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace MannedWeapons
{
    public abstract class MannedWeapon : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        /// <summary>
        /// True on a machine with no graphics device; Start and LateUpdate then skip all visual
        /// work.
        /// </summary>
        private static readonly bool Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        private readonly OperatorHands hands = new OperatorHands();

        public abstract WeaponDesign Design { get; }

        protected abstract WeaponFrame FindFrame();

        protected internal abstract bool Shoot(Player shooter);

        public ZNetView Net { get; private set; }
        public WeaponFrame Frame { get; private set; }
        public WeaponAim Aim { get; } = new WeaponAim();
        public OperatorFeet Feet { get; } = new OperatorFeet();
        /// <summary>
        /// Decoded from the ZDO on every read, so it is worth reading once per frame, as LateUpdate
        /// does.
        /// </summary>
        public WeaponState State => WeaponState.Read(Net.GetZDO(), Design);
        /// <summary>
        /// Local flag: set in Take and cleared in OnUseStop; it gates the reload tick and the rest
        /// tick.
        /// </summary>
        internal bool holding;
        internal float restAt;

        public static System.Collections.Generic.IReadOnlyList<string> Install(Harmony harmony) =>
            WeaponPatches.Install(harmony);

        // The release valve: without it, being tackled or falling with a weapon
        // held strands the player inside it forever.
        public static System.Collections.Generic.IReadOnlyList<string> InstallEscape(Harmony harmony) =>
            WeaponEscape.Install(harmony);

        /// <summary>
        /// Only the local player can count as holding, and only while this weapon is still its
        /// doodad controller.
        /// </summary>
        public bool HeldBy(Player player) =>
            holding && player == Player.m_localPlayer && player.GetDoodadController() == (IDoodadController)this;

        public bool Manned => Net.IsValid() && WeaponHold.ValidUser(this, State.User);

        /// <summary>
        /// A negative value means no call is pending; while it is zero or more, FixedUpdate ticks
        /// WeaponCall.
        /// </summary>
        internal float calledAt = -1f;

        public Rigidbody Carrier => GetComponentInParent<Rigidbody>();

        public Vector3 Ahead
        {
            get
            {
                if (Frame == null)
                    return transform.forward;
                float heading = Design.Body.Facing;
                // A nonzero Facing turns the yaw's forward by minus that many degrees about the
                // yaw's up, e.g. Facing 90 rotates it by -90 degrees.
                return heading == 0f ? Frame.Yaw.forward
                    : Quaternion.AngleAxis(-heading, Frame.Yaw.up) * Frame.Yaw.forward;
            }
        }

        public virtual Vector3 StandPoint(in WeaponState s) => Frame.Stand.position;

        public virtual Vector3 AimPivot => Frame.Yaw.position;

        public virtual ShotFlight Flight => ShotFlight.At(Frame, AimPivot, 0f, 0f, false);

        /// <summary>
        /// ShootCalled and ShootOrdered both default to Shoot, so a design that overrides neither
        /// fires the same way on either path.
        /// </summary>
        protected internal virtual bool ShootCalled(Player caller) => Shoot(caller);

        public bool CallShot(Player caller) => WeaponCall.Ask(this, caller);

        public bool Callable =>
            Net != null && Net.IsValid() && Frame != null && WeaponCall.Fit(this);

        protected internal virtual bool ShootOrdered(Player holder) => Shoot(holder);

        public bool OrderShot(Player caller) => WeaponCall.Order(this, caller);

        public bool Orderable =>
            Net != null && Net.IsValid() && Frame != null && WeaponCall.Ready(this);

        protected internal virtual float Kick(in WeaponState s) => 0f;

        protected internal virtual bool Steady(in WeaponState s) => false;

        protected virtual void Draw(in WeaponState s) { }

        protected virtual void DrawAtRest() { }

        protected internal virtual OperatorPose Pose(in WeaponState s, OperatorRig rig, Transform body) =>
            new OperatorPose(0f, Frame?.GripLeft?.position, Frame?.GripRight?.position, 1f);

        protected internal virtual void Gripped(in WeaponState s, OperatorRig rig, Transform body) { }

        protected internal virtual void Released(in WeaponState s) { }

        /// <summary>
        /// An empty ammo type gives null without searching the inventory.
        /// </summary>
        protected internal virtual ItemDrop.ItemData FindAmmo(Player player) =>
            Design.Reload.AmmoType.Length > 0
                ? player.GetInventory().GetAmmoItem(Design.Reload.AmmoType)
                : null;

        /// <summary>
        /// Removes one item only at the step equal to Reload.TakeAt; every other step changes
        /// nothing.
        /// </summary>
        protected internal virtual void TakeAmmo(Player player, ItemDrop.ItemData ammo, int step)
        {
            if (step == Design.Reload.TakeAt)
                player.GetInventory().RemoveItem(ammo, 1);
        }

        protected internal virtual bool Free => true;

        protected internal virtual string Refusal(Player player) => null;

        protected internal virtual bool OwnUse(Player player) => false;

        protected internal virtual bool AltUse(Player player) => false;

        protected internal virtual void Buttons(
            Player player,
            bool attack,
            bool attackHold,
            bool secondaryAttack,
            bool secondaryAttackHold)
        {
            if (attack)
                Fire(player);
        }

        // The shoot verb both paths reach, so every design is triggerable through
        // the same dispatch.
        public void Fire(Player player) => WeaponReload.Trigger(this, player);

        protected internal virtual string HoverText(in WeaponState s, bool mine, bool takeable, string barred) =>
            WeaponHover.Plain(this, in s, mine, takeable, barred);

        protected virtual void Awake()
        {
            // Net and Frame are bound before the ZDO check, so an instance without a ZDO still has
            // a frame for DrawAtRest in Start.
            Net = GetComponent<ZNetView>();
            Frame = FindFrame();
            if (Net.GetZDO() == null)
                return;
            WeaponHold.Register(this);
            WeaponCall.Register(this);
        }

        protected virtual void Start()
        {
            // Headless and networked instances return here; any other instance draws its rest pose
            // once and disables itself, which stops its FixedUpdate and LateUpdate.
            if (Headless || (Net != null && Net.GetZDO() != null))
                return;
            if (Frame != null)
                DrawAtRest();
            enabled = false;
        }

        protected virtual void FixedUpdate()
        {
            if (holding && Net.IsValid() && Player.m_localPlayer is Player holder &&
                holder.GetDoodadController() == (IDoodadController)this)
            {
                // The static lambdas take the weapon and holder as arguments, so nothing is
                // captured; each tick runs under the context the design names.
                Safe.Run(Design.HoldContext, static (weapon, holder) =>
                    WeaponReload.Tick(weapon, holder), this, holder);
            }
            if (calledAt >= 0f)
            {
                Safe.Run(Design.TriggerContext, static weapon => WeaponCall.Tick(weapon), this);
            }
            // Resting runs only while nobody holds the weapon here, the design defines a rest, and
            // this peer owns the ZDO.
            if (!holding && Design.Rest != null && Net.IsValid() && Net.IsOwner())
            {
                Safe.Run(Design.HoldContext, static weapon => RestLay.Tick(weapon), this);
            }
        }

        protected virtual void LateUpdate()
        {
            if (Headless || Frame == null || !Net.IsValid())
                return;
            WeaponState state = State;
            Player viewer = Player.m_localPlayer;
            // Only the local holder is passed to the aim; for any other viewer it gets null.
            Aim.Turn(this, Frame, in state, viewer != null && HeldBy(viewer) ? viewer : null);
            Draw(in state);
            hands.Pose(this, in state, Time.deltaTime);
        }

        protected virtual void OnDestroy()
        {
            // Restores the local player's hand items if this weapon is destroyed while still
            // marked as held.
            if (holding && Player.m_localPlayer != null)
                GameAccess.ShowHandItems(Player.m_localPlayer);
        }

        internal void Take(Player player)
        {
            var state = State;
            // The aim starts from the current synced state before holding is set; collisions
            // between weapon and player stay off until OnUseStop turns them back on.
            Aim.Begin(in state);
            holding = true;
            Feet.Start(this, player);
            player.StartDoodadControl(this);
            player.HideHandItems(false);
            WeaponHold.Collide(this, player, collide: false);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A plain alternate press that AltUse handles returns false and skips the hold logic;
            // every other press goes to WeaponHold.
            if (alt && !hold && user is Player caller && AltUse(caller))
                return false;
            return WeaponHold.Interact(this, user, hold);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public void OnUseStop(Player player)
        {
            holding = false;
            Feet.Stop();
            GameAccess.ShowHandItems(player);
            WeaponHold.Collide(this, player, collide: true);
            if (!Net.IsValid())
                return;
            // The owner releases directly; a non-owner asks the owner through the Release RPC,
            // sending its player ID.
            if (Net.IsOwner())
                WeaponReload.LetGo(this);
            else
                Net.InvokeRPC(Design.Keys.Release, player.GetPlayerID());
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
        }

        public Component GetControlledComponent() =>
            Frame != null ? (Component)Frame.Yaw : transform;

        public Vector3 GetPosition() =>
            Frame != null ? Frame.Stand.position : transform.position;

        /// <summary>
        /// this != null uses Unity's equality, so a destroyed weapon reports false.
        /// </summary>
        public bool IsValid() => this != null && Net != null && Net.IsValid();

        public string GetHoverName() => Localization.instance.Localize(Design.Words.Name);

        public float GetHoverOffset() => 0f;

        public string GetHoverText() => WeaponHover.Text(this);
    }
}
