using UnityEngine;
using PatchGuard;

namespace Broadside
{
    /// <summary>The deck crane: <see cref="KwCraneRig"/> swings under its turntable, the operator's seat stands at the turret, and the hook rides up and down under the boom (use to take the seat, use again to leave it).</summary>
    public sealed class KwCrane : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        /// <summary>
        /// Shown as the hover name.
        /// </summary>
        public const string Label = "Cargo crane";
        /// <summary>
        /// The player must stand within this many metres of the seat to ask for it.
        /// </summary>
        const float UseRange = 5f;
        const float Reach = 3f;    // how far the operator may be from the seat before he counts as gone
        /// <summary>
        /// Seconds between pose writes, so at most ten a second.
        /// </summary>
        const float SendEvery = 0.1f;

        ZNetView view;
        KwCraneRig rig;

        /// <summary>What other clients and late joiners see, eased through <see cref="KwCranePose.Follow"/>.</summary>
        readonly KwCranePose shown = new KwCranePose(2f);
        /// <summary>
        /// Refilled from the ZDO every frame while this copy is not operating, then eased toward by
        /// shown.
        /// </summary>
        readonly KwCranePose target = new KwCranePose(2f);
        readonly KwCranePose local = new KwCranePose(2f);   // the operator's own hand
        /// <summary>
        /// The pose last written to the ZDO. Send compares against it rather than last frame's
        /// pose, so a slow drift is still written once it passes the threshold.
        /// </summary>
        readonly KwCranePose sent = new KwCranePose(2f);

        Vector3 move;
        bool run;
        bool operating;
        bool broken;
        float lastSend;
        float lastWatch;
        int misses;

        /// <summary>The crane's rig.</summary>
        public KwCraneRig Rig => rig;

        /// <summary>The hook's grip on crates, built once the rig is up.</summary>
        public KwCraneLift Lift { get; private set; }
        /// <summary>
        /// These three give ZDOID.None while the view is missing or invalid.
        /// </summary>
        public ZDOID Id => view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        public ZDOID Crate => view != null && view.IsValid() ? view.GetZDO().GetZDOID(KwCargo.CrateKey) : ZDOID.None;
        public ZDOID Operator => view != null && view.IsValid() ? view.GetZDO().GetZDOID(KwCargo.OperatorKey) : ZDOID.None;
        public bool Operating => operating;

        void Start() => Guard.Run("Broadside cargo crane", (KwCrane c) => c.Init(), this);

        void OnDestroy()
        {
            if (operating) KwCraneKeys.Hide();
        }

        void Init()
        {
            view = GetComponent<ZNetView>();
            rig = GetComponent<KwCraneRig>();
            // A crane without a view, ZDO or ready rig is disabled before Lift and the RPCs exist,
            // so Update never reaches code that needs them.
            if (view == null || view.GetZDO() == null || rig == null || !rig.Ready) { enabled = false; return; }
            Lift = new KwCraneLift(this, view, rig);
            // These RPC names must match the strings passed to InvokeRPC here and in the lift.
            view.Register<ZDOID, bool>("KWC_Operate", (sender, who, take) => Guard.Run("Broadside crane request", () => Request(sender, who, take)));
            view.Register<bool>("KWC_OperateReply", (sender, granted) => Guard.Run("Broadside crane reply", () => Reply(granted)));
            view.Register<ZDOID, bool>("KWC_Hooked", (sender, crate, ok) => Guard.Run("Broadside crane hooked", () => Lift.Hooked(crate, ok)));
            // Starts from the ZDO pose, or the rig's rest drop if none is stored, so a late joiner
            // sees the crane where it is.
            shown.Read(view.GetZDO(), rig.RestDrop);
            // Posed at once so the first frame does not show the default pose.
            rig.Pose(shown);
            if (KwCargoModel.Screens) gameObject.AddComponent<KwCraneHands>();
        }

        void Update()
        {
            if (broken) return;
            broken = true;  // set before running so a crane that throws stops doing it every frame
            Guard.Run("Broadside cargo crane", (KwCrane c) => c.Tick(), this);
            broken = false;
        }

        void Tick()
        {
            if (!view.IsValid()) return;
            if (operating) Operate(Time.deltaTime);   // this copy's own player leads the crane, the others follow the ZDO
            else Show(Time.deltaTime);
            rig.Pose(shown);
            // Only the owner may free the seat or clear the grip in the ZDO.
            if (view.IsOwner()) Watch();
        }

        void Show(float dt)
        {
            target.Read(view.GetZDO(), rig.RestDrop);
            shown.Follow(target, dt);
        }

        void Operate(float dt)
        {
            Player me = Player.m_localPlayer;
            // && binds tighter than ||, so the operator mismatch counts only on the owner. A copy
            // that has not yet become owner may still hold the old operator in its ZDO.
            if (me == null || !me.IsAttached() || me.GetAttachPoint() != rig.Operator || Operator != me.GetZDOID() && view.IsOwner())
            {
                Leave(me);
                return;
            }
            // The rise after a granted crate is added to the player's own hoist input.
            float hoist = KwCraneInput.Hoist + Lift.TakeRaise(dt);
            local.Step(move, hoist, run || KwCraneInput.Run, Lift.Lowest(local), dt);
            // Each press is consumed once, so one click picks or drops once.
            if (KwCraneInput.TakePick()) Lift.PickUp(me);
            if (KwCraneInput.TakeDrop()) Lift.SetDown(me);
            Lift.Tick();
            // The operator sees his own input directly, without the easing others get.
            shown.CopyFrom(local);
            KwCraneKeys.Keep();
            Send();
        }

        /// <summary>Raises the hook by <paramref name="up"/>, no higher than its top stop.</summary>
        public void Jump(float up) => local.Drop = Mathf.Max(0.6f, local.Drop - up);

        // Written only when moved, owned by the operator: every client follows the ZDO, written at most ten times a second.
        void Send()
        {
            // Owner only, since only the owner's ZDO writes count.
            if (!view.IsOwner() || local.Same(sent) || Time.time - lastSend < SendEvery) return;
            lastSend = Time.time;
            local.Write(view.GetZDO());
            sent.CopyFrom(local);
        }

        void Leave(Player me)
        {
            // If he is no longer controlling this crane, only the local state is cleared. With a
            // null player, Stopped skips the RPC.
            if (me != null && me.GetDoodadController() == this) me.StopDoodadControl();
            else Stopped(me);
        }

        // Hover/Interactable

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || view == null || !view.IsValid() || !(user is Player me) || me != Player.m_localPlayer) return false;
            // Using the crane again while seated leaves it.
            if (operating) { me.StopDoodadControl(); return true; }
            if (rig.Operator == null || Vector3.Distance(me.transform.position, rig.Operator.position) > UseRange) return false;
            // Nothing is taken yet. The owner answers with KWC_OperateReply, and operating is set
            // only then.
            view.InvokeRPC("KWC_Operate", me.GetZDOID(), true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        void Request(long sender, ZDOID who, bool take)
        {
            if (!view.IsOwner()) return;
            ZDOID operatorId = Operator;
            if (!take)
            {
                // Cleared only if the leaver is still the operator, so a late leave does not
                // unseat someone newer.
                if (operatorId == who) view.GetZDO().Set(KwCargo.OperatorKey, ZDOID.None);
                return;
            }
            // A seat whose holder is Gone can be taken over. The reply goes out whether granted or
            // not.
            bool granted = operatorId.IsNone() || operatorId == who || Gone(operatorId);
            if (granted) Grant(sender, who);
            view.InvokeRPC(sender, "KWC_OperateReply", granted);
        }

        void Grant(long sender, ZDOID who)
        {
            // The new operator starts with an empty hook.
            Lift.Release();
            ZDO zdo = view.GetZDO();
            zdo.Set(KwCargo.OperatorKey, who);
            // An owner granting the seat to itself keeps ownership.
            if (sender == ZNet.GetUID()) return;
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);             // so the operator's own ownership message cannot race it
            // The operator must own the ZDO, or Send never writes his pose.
            zdo.SetOwner(sender);
        }

        void Reply(bool granted)
        {
            Player me = Player.m_localPlayer;
            // A second reply while already seated is ignored.
            if (me == null || operating) return;
            if (!granted) { me.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
            // Starts from the crane's current pose. Copying it into sent avoids an immediate write
            // of the same values.
            local.Read(view.GetZDO(), rig.RestDrop);
            sent.CopyFrom(local);
            operating = true;
            // Input left over from before the seat is dropped.
            move = Vector3.zero;
            run = false;
            KwCraneInput.Clear();
            me.StartDoodadControl(this);
            me.AttachStart(rig.Operator, gameObject, true, false, false, "", Detach, null);
            KwCraneKeys.Show();
        }

        // IDoodadController

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            // Movement counts only while seated.
            move = operating ? moveDir : Vector3.zero;
            this.run = run;
        }

        public void OnUseStop(Player player) => Stopped(player);

        void Stopped(Player player)
        {
            // Stopped can be reached twice, through Leave and OnUseStop. The second call does
            // nothing.
            if (!operating) return;
            operating = false;
            KwCraneInput.Clear();
            if (view != null && view.IsValid() && player != null)
            {
                Lift.Release();   // knocked off the controls, the drop carries the crate like the release key
                // Written at once, bypassing the rate limit, so others see where the crane
                // stopped.
                if (view.IsOwner()) local.Write(view.GetZDO());
                view.InvokeRPC("KWC_Operate", player.GetZDOID(), false);
            }
            if (player is object) player.AttachStop();
            KwCraneKeys.Hide();
        }

        /// <summary>
        /// These fall back to the crane itself when there is no seat transform.
        /// </summary>
        public Component GetControlledComponent() => rig != null && rig.Operator != null ? (Component)rig.Operator : this;
        public Vector3 GetPosition() => rig != null && rig.Operator != null ? rig.Operator.position : base.transform.position;
        public bool IsValid() => this != null && view != null && view.IsValid();

        /// <summary>Where he steps off, relative to the seat.</summary>
        static readonly Vector3 Detach = new Vector3(0f, 0.2f, -0.9f);

        /// <summary>Once a second, and three misses in a row before the seat frees up: one bad check is not him being gone.</summary>
        const float WatchEvery = 1f;

        /// <summary>The owner notices the operator gone and frees the seat.</summary>
        void Watch()
        {
            if (Time.time - lastWatch < WatchEvery) return;
            lastWatch = Time.time;
            ZDOID id = Operator;
            // Counts consecutive checks only. One check that finds him present, or an empty seat,
            // resets it.
            misses = !id.IsNone() && Gone(id) ? misses + 1 : 0;
            // With WatchEvery at 1 s, this frees the seat after about three seconds gone.
            if (misses >= 3) { id = Free(); misses = 0; }
            Player me = Player.m_localPlayer;
            bool mine = operating && me != null && id == me.GetZDOID();
            // A grip held without this copy's own operator, and not waiting on an answer, is let go.
            if (!Crate.IsNone() && !mine && !Lift.Waiting) Lift.Release();
        }

        ZDOID Free()
        {
            view.GetZDO().Set(KwCargo.OperatorKey, ZDOID.None);
            return ZDOID.None;
        }

        /// <summary>Gone or out of the seat: no ZDO, or further than <see cref="Reach"/> from the seat.</summary>
        bool Gone(ZDOID who)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(who);
            return zdo == null || Vector3.Distance(zdo.GetPosition(), rig.Operator.position) > Reach;
        }

        public string GetHoverText() => Localization.instance.Localize(KwCraneText.Hover(this));
        public string GetHoverName() => Label;
        public float GetHoverOffset() => 0f;
    }
}
