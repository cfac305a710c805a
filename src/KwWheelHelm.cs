/*
 * Runs a placed captain's wheel across the network. A local player's Interact asks the ZDO owner
 * for the helm, and the owner's Request records the helmsman and answers with Reply, which
 * attaches the player and hands it doodad control. While steering, ApplyControlls moves a local
 * helm value, Hold forwards it to the owner, and the owner's Turn stores it in the ZDO only when
 * it comes from the recorded helmsman. Every other client draws the wheel easing toward that
 * stored value, and the owner's Watch frees the helm once the helmsman has gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The captain's wheel in play: one player at a time takes the helm, A and D turn the wheel, and the
    /// owner of the piece keeps the helm's angle and the helmsman in its ZDO.
    /// </summary>
    public sealed class KwWheelHelm : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        public const string Rpc = "KW_Helm";
        public const string TurnRpc = "KW_HelmTurn";
        public const string ReplyRpc = "KW_HelmReply";
        private const float Speed = 0.5f;
        /// <summary>
        /// UseRange is how near a player must stand to ask for the helm; Reach, shorter, is how far
        /// the helmsman may be from the attach point before counting as gone.
        /// </summary>
        private const float UseRange = 3.5f;
        private const float Reach = 2.5f;
        private const float SendEvery = 0.1f;
        private const float Follow = 1.5f;
        private const string Hint = "A and D turn the wheel; it stays where you leave it. [<color=yellow><b>$KEY_Use</b></color>] or jump lets go.";

        private static readonly KeyValuePair<int, int> HelmsmanKey = ZDO.GetHashZDOID("kw_helmsman");
        private static readonly int HelmKey = "kw_helm".GetStableHashCode();
        private static readonly Vector3 Detach = new Vector3(0f, 0.3f, -0.4f);
        private static readonly List<KwWheelHelm> All = new List<KwWheelHelm>();

        private ZNetView view;
        private Transform attach;
        private Transform wheel;
        private float local;
        /// <summary>
        /// shown is the angle drawn, which trails Value when not steering; sent is the last helm
        /// sent to the owner; misses counts Watch's consecutive checks that found the helmsman
        /// gone.
        /// </summary>
        private float shown;
        private float sent;
        private float lastSend;
        private float lastWatch;
        private int misses;
        private bool steering;
        /// <summary>
        /// Set around each guarded Tick and cleared only when that call returns, so an exception
        /// escaping the guard leaves it set and this wheel stops updating.
        /// </summary>
        private bool broken;

        /// <summary>The helm, -1 to 1: the local one while steering, else the stored one.</summary>
        public float Value
        {
            get { return steering ? local : Stored; }
        }

        public float Shown
        {
            get { return shown; }
        }

        private float Stored
        {
            get { return view != null && view.IsValid() ? view.GetZDO().GetFloat(HelmKey, 0f) : 0f; }
        }

        public ZDOID Helmsman
        {
            get { return view != null && view.IsValid() ? view.GetZDO().GetZDOID(HelmsmanKey) : ZDOID.None; }
        }

        public bool Steering
        {
            get { return steering; }
        }

        /// <summary>The nearest wheel within range of the point, or null.</summary>
        public static KwWheelHelm Nearest(Vector3 point, float range)
        {
            KwWheelHelm nearest = null;
            float best = range * range;
            foreach (KwWheelHelm helm in All)
            {
                float distance = (helm.transform.position - point).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = helm;
                }
            }
            return nearest;
        }

        public static string Describe(float degrees)
        {
            // Under one degree either way reads as amidships; otherwise the sign picks the side,
            // so -14 gives "14° to port".
            if (Mathf.Abs(degrees) < 1f)
                return "amidships";
            return string.Format("{0:0}° to {1}", Mathf.Abs(degrees), degrees > 0f ? "starboard" : "port");
        }

        private void Start()
        {
            PatchGuard.Guard.Run<KwWheelHelm>("Broadside captain's wheel", w => w.Init(), this);
        }

        private void Init()
        {
            view = GetComponent<ZNetView>();
            attach = transform.Find(KwWheel.AttachName);
            wheel = transform.Find(KwWheel.WheelName);
            if (view == null || view.GetZDO() == null || attach == null || wheel == null)
            {
                enabled = false;
                return;
            }
            view.Register<ZDOID, bool>(Rpc, (sender, who, take) =>
                PatchGuard.Guard.Run("Broadside helm request", () => Request(sender, who, take)));
            view.Register<ZDOID, float>(TurnRpc, (sender, who, helm) =>
                PatchGuard.Guard.Run("Broadside helm turn", () => Turn(who, helm)));
            view.Register<bool>(ReplyRpc, (sender, granted) =>
                PatchGuard.Guard.Run("Broadside helm reply", () => Reply(granted)));
            shown = Stored;
            Draw();
            All.Add(this);
            KwHelmsman.OnWheel(this, wheel);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            if (broken)
                return;
            broken = true;
            PatchGuard.Guard.Run<KwWheelHelm>("Broadside captain's wheel", w => w.Tick(), this);
            broken = false;
        }

        private void Tick()
        {
            if (!view.IsValid())
                return;
            if (steering)
                Hold();
            if (view.IsOwner())
                Watch();
            float target = Value;
            if (Mathf.Approximately(shown, target))
                return;
            // The steering player sees the wheel follow their input at once; everyone else eases
            // toward the stored helm at Follow per second, so a swing from -1 to 1 takes about 2 /
            // 1.5 ≈ 1.3 s.
            shown = steering ? target : Mathf.MoveTowards(shown, target, Follow * Time.deltaTime);
            Draw();
        }

        /// <summary>Stop steering once the player has left the wheel; otherwise send the helm now and then.</summary>
        private void Hold()
        {
            Player me = Player.m_localPlayer;
            // The player counts as at this wheel only while attached to this wheel's attach point;
            // being knocked off or attaching elsewhere ends steering here.
            if (me == null || !me.IsAttached() || me.GetAttachPoint() != attach)
            {
                if (me != null && me.GetDoodadController() == (IDoodadController)this)
                    me.StopDoodadControl();
                steering = false;
                return;
            }
            // Sends only when the helm changed since the last send and at least SendEvery (0.1 s)
            // has passed, so no more than ten updates a second go to the owner.
            if (!Mathf.Approximately(local, sent) && Time.time - lastSend >= SendEvery)
                Send(me);
        }

        private void Send(Player me)
        {
            sent = local;
            lastSend = Time.time;
            view.InvokeRPC(TurnRpc, me.GetZDOID(), local);
        }

        private void Draw()
        {
            // A helm of 1 turns the wheel -280 degrees about its local z, 0.5 gives -140, and a
            // negative helm turns it the other way.
            wheel.localRotation = Quaternion.Euler(0f, 0f, -shown * KwWheel.Turn);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || view == null || !view.IsValid())
                return false;
            Player me = user as Player;
            if (me == null || me != Player.m_localPlayer)
                return false;
            if (steering)
            {
                me.StopDoodadControl();
                return true;
            }
            if (Vector3.Distance(me.transform.position, attach.position) > UseRange)
                return false;
            // Sent without a target, so it goes to the ZDO owner, whose Request decides; steering
            // begins only when the Reply arrives.
            view.InvokeRPC(Rpc, me.GetZDOID(), true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>On the owner: take or release the helm for a player and answer a take.</summary>
        private void Request(long sender, ZDOID who, bool take)
        {
            if (!view.IsOwner())
                return;
            ZDOID helmsman = Helmsman;
            if (!take)
            {
                // Clears the helm only when the release comes from the current helmsman, so a late
                // release from a former one cannot free a helm someone else has taken.
                if (helmsman == who)
                    view.GetZDO().Set(HelmsmanKey, ZDOID.None);
                return;
            }
            // A take succeeds when the helm is free, already this player's, or held by someone
            // Gone reports absent; a refused player is still answered so Reply can show the in-use
            // message.
            bool granted = helmsman.IsNone() || helmsman == who || Gone(helmsman);
            if (granted)
                view.GetZDO().Set(HelmsmanKey, who);
            view.InvokeRPC(sender, ReplyRpc, granted);
        }

        private void Turn(ZDOID who, float helm)
        {
            // Only the owner writes, and only for the recorded helmsman; whatever was sent is
            // clamped to -1..1.
            if (view.IsOwner() && who == Helmsman)
                view.GetZDO().Set(HelmKey, Mathf.Clamp(helm, -1f, 1f));
        }

        private void Reply(bool granted)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
                return;
            if (!granted)
            {
                me.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null, false);
                return;
            }
            // Starts from the stored helm so the wheel stays where it was left, with sent equal so
            // Hold does not resend it at once.
            local = sent = Stored;
            steering = true;
            me.StartDoodadControl(this);
            me.AttachStart(attach, gameObject, true, false, false, "", Detach, null);
            me.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(Hint), 0, null, false);
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (!steering)
                return;
            // The rate grows from half of Speed at amidships to all of it at full lock: 0.25 per
            // second at local 0, 0.5 per second at 1; only the sideways input moveDir.x turns the
            // wheel.
            float rate = Mathf.Lerp(0.5f, 1f, Mathf.Abs(local)) * Speed * Time.deltaTime;
            local = Mathf.Clamp(local + moveDir.x * rate, -1f, 1f);
        }

        public void OnUseStop(Player player)
        {
            steering = false;
            if (view == null || !view.IsValid())
                return;
            // The final helm goes out before the release because Turn accepts values only from the
            // current helmsman.
            view.InvokeRPC(TurnRpc, player.GetZDOID(), local);
            view.InvokeRPC(Rpc, player.GetZDOID(), false);
            player.AttachStop();
        }

        public Component GetControlledComponent()
        {
            return this;
        }

        public Vector3 GetPosition()
        {
            return attach != null ? attach.position : transform.position;
        }

        public bool IsValid()
        {
            return this != null && view != null && view.IsValid();
        }

        /// <summary>On the owner: release the helm once the helmsman has been gone for three checks a second apart.</summary>
        private void Watch()
        {
            ZDOID helmsman = Helmsman;
            if (helmsman.IsNone() || Time.time - lastWatch < 1f)
                return;
            lastWatch = Time.time;
            // A present helmsman resets the count, so the helm is freed only after three failing
            // checks in a row, about three seconds.
            misses = Gone(helmsman) ? misses + 1 : 0;
            if (misses < 3)
                return;
            misses = 0;
            view.GetZDO().Set(HelmsmanKey, ZDOID.None);
        }

        private bool Gone(ZDOID who)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(who);
            // A helmsman whose ZDO cannot be found counts as gone, as does one more than Reach
            // (2.5 m) from the attach point.
            return zdo == null || Vector3.Distance(zdo.GetPosition(), attach.position) > Reach;
        }

        public string GetHoverText()
        {
            string gear = KwRudderGearLook.Words(transform.position);
            // The helm reads as up to 35 degrees either way: a value of 0.4 shows as "14° to
            // starboard".
            string state = "\nHelm: " + Describe(Value * 35f) + (gear.Length > 0 ? gear : "\n<color=#888888>Not linked to a rudder yet</color>");
            if (steering)
                return Localization.instance.Localize("Captain's wheel\n[<color=yellow><b>$KEY_Use</b></color>] Let go of the wheel" + state);
            ZDOID helmsman = Helmsman;
            string use = !helmsman.IsNone() && Player.m_localPlayer != null && helmsman != Player.m_localPlayer.GetZDOID()
                ? "<color=#888888>Someone has the helm</color>"
                : "[<color=yellow><b>$KEY_Use</b></color>] Take the helm";
            return Localization.instance.Localize("Captain's wheel\n" + use + state);
        }

        public string GetHoverName()
        {
            return "Captain's wheel";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
