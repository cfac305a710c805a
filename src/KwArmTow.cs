using UnityEngine;

namespace Broadside
{
    /// <summary>The tow point at a cannon's rear. Use is passed on to the cannon
    /// itself; the alternate use picks its rope up or puts it down again, with the
    /// piece's owner deciding who gets to hold it.</summary>
    public sealed class KwArmTow : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>How long somebody is prepared to wait on the owner deciding.</summary>
        private const float Patience = 3f;

        /// <summary>How close a tower has to be to the cannon to still count as hauling it.</summary>
        private const float Reach = 4f;

        /// <summary>The cannon this tow point belongs to.</summary>
        private KwArm arm;

        /// <summary>Its view — the one the haul is taken on.</summary>
        private ZNetView view;

        /// <summary>The cannon's shared record and RPC names.</summary>
        private KwArmLink link;

        /// <summary>The hull geometry this cannon was built for.</summary>
        private KwShipSpec spec;

        /// <summary>The rope and the man holding it.</summary>
        private KwTowHitch hitch;

        /// <summary>How the cannon is led across its deck while it is hauled.</summary>
        private KwDeckHaul deck;

        /// <summary>The man asking for its rope; null while nobody is.</summary>
        private Player asking;

        /// <summary>When we started waiting on somebody's answer.</summary>
        private float askedAt;

        /// <summary>Why the local player cannot take the rope right now, worked out at
        /// most every quarter of a second instead of every frame.</summary>
        private string barred;
        private float barredAt = -1f;

        /// <summary>Set while Tick runs, so it cannot run into itself.</summary>
        private bool broken;

        /// <summary>The tow point being held right now. Null when nobody is.</summary>
        public static KwArmTow Mine { get; internal set; }

        public KwArm Arm { get { return arm; } }
        public KwArmLink Link { get { return link; } }
        public KwShipSpec Spec { get { return spec; } }
        public KwTowHitch Hitch { get { return hitch; } }
        public KwDeckHaul Deck { get { return deck; } }

        /// <summary>Where the rope comes off, in world space.</summary>
        public Vector3 Handle { get { return transform.parent.TransformPoint(KwMesh.ToUnity(Spec.Handle)); } }

        /// <summary>Whether the cannon has a valid shared record and stands aboard a ship.</summary>
        public bool OnDeck { get { return link != null && link.Valid && arm != null && arm.Aboard; } }

        /// <summary>Whether there is anything here to haul at all.</summary>
        private bool Ready { get { return hitch != null && OnDeck; } }

        /// <summary>
        /// Start runs once the parent cannon and its view exist, so the lookups in Init find them;
        /// a throw inside is caught by the guard and leaves the tow point inert.
        /// </summary>
        private void Start() { PatchGuard.Guard.Run("Broadside cannon tow", delegate(KwArmTow t) { t.Init(); }, this); }

        private void Init()
        {
            arm = GetComponentInParent<KwArm>();
            view = GetComponentInParent<ZNetView>();
            spec = arm != null ? KwArmory.Arm(arm.Id)?.Ship : null;

            // Without a cannon, a live view or a ship spec there is nothing to haul, so Update
            // never runs and link and hitch stay null.
            if (arm == null || view == null || view.GetZDO() == null || spec == null)
            {
                enabled = false;
                return;
            }

            link = new KwArmLink(view);
            // Each handler is wrapped so a throw in one RPC does not escape into the network
            // dispatch.
            view.Register(link.Tow, delegate(long sender) { PatchGuard.Guard.Run("Broadside cannon tow", delegate { Asked(sender); }); });
            view.Register(link.TowDenied, delegate(long _) { PatchGuard.Guard.Run("Broadside cannon tow", Denied); });

            hitch = new KwTowHitch(this);
            deck = new KwDeckHaul(this, spec);
        }

        // The rope is let go when the piece goes.
        private void OnDestroy()
        {
            if (hitch != null) { hitch.Release(); }
        }

        private void Update()
        {
            // Also blocks Update until Init has set up the link and the hitch.
            if (broken || hitch == null || link == null || !link.Valid) { return; }

            // Set before the guarded call and cleared after it, so a Tick that calls back into
            // Update does nothing.
            broken = true;
            PatchGuard.Guard.Run("Broadside cannon tow", delegate(KwArmTow t) { t.Tick(); }, this);
            broken = false;
        }

        private void Tick()
        {
            // Looked at before the hitch is checked, so a rope handed over this frame is checked
            // and hauled at once.
            if (asking != null) { Waiting(); }

            hitch.Check();
            // The deck step needs a ship under the cannon; off one, the hitch is still checked but
            // nothing is moved.
            if (hitch.Hauling && OnDeck) { deck.Step(hitch.Puller, Time.deltaTime); }
        }

        /// <summary>Hands the rope over once ownership has come here, or stops waiting
        /// after a while so the player can ask again.</summary>
        private void Waiting()
        {
            // Ownership moving here is the grant: Asked on the old owner hands the ZDO over
            // instead of replying.
            if (view.IsOwner())
            {
                Player player = asking;
                asking = null;

                // Checked again now that the answer is here, since the player may
                // have moved while waiting.
                if (hitch.CanHold(player)) { hitch.Attach(player); }
                else { player.Message(MessageHud.MessageType.Center, "You cannot reach its rear from here."); }
            }
            else if (Time.time - askedAt > Patience)
            {
                // Only the wait is dropped; no reply is sent, and the player may ask again.
                asking = null;
            }
        }

        /// <summary>Somebody is asking for this rope while the cannon is still ours to hand out.</summary>
        private void Asked(long sender)
        {
            // Only the current owner may hand ownership on; a stale request that reaches an old
            // owner is ignored.
            if (!view.IsOwner()) { return; }

            if (Busy()) { view.InvokeRPC(sender, link.TowDenied); return; }
            // Granting means making the asker the owner; Waiting on his side sees it and attaches
            // the rope.
            view.GetZDO().SetOwner(sender);
        }

        private void Denied()
        {
            // Asking may already be cleared by a timeout, in which case the refusal passes
            // silently.
            if (asking != null) { asking.Message(MessageHud.MessageType.Center, "Someone is using it."); }
            asking = null;
        }

        /// <summary>Somebody is manning this cannon, or a recorded tower is still near it.</summary>
        public bool Busy() { return Arm.Manned || Present(view.GetZDO().GetZDOID(link.Tower)); }

        /// <summary>Whether somebody whose ZDO is still here is close to this cannon.</summary>
        private bool Present(ZDOID who)
        {
            ZDO zdo = who.IsNone() ? null : ZDOMan.instance.GetZDO(who);
            // A tower whose ZDO is gone, or who is more than Reach (4 m) from the cannon, no
            // longer holds it.
            return zdo != null && Vector3.Distance(zdo.GetPosition(), Arm.transform.position) <= Reach;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press counts; a plain use goes to the
            // cannon, the alternate use asks for the rope.
            Player player;
            // Held presses and other characters' presses are never taken; returning false in these
            // cases lets the game do nothing.
            if (hold || (player = user as Player) == null || player != Player.m_localPlayer) { return false; }
            if (arm == null || arm.Def == null) { return false; }

            if (!alt) { return Arm.Interact(user, hold, alt); }
            Take(player);
            return false;
        }

        /// <summary>What the haul prompt says on this tow point, or "" when it has
        /// nothing to say.</summary>
        public string HaulLine()
        {
            // Another man's haul or crew hides the prompt entirely, rather than offering what
            // cannot be had.
            if (!Ready || (Mine != this && Busy())) { return ""; }
            return KwArmWords.HaulLine(Mine == this, Mine == this ? null : Hovered());
        }

        private string Hovered()
        {
            // Worked out again at most every quarter of a second.
            Player player = Player.m_localPlayer;
            // At most four calls to Barred a second; between them the last answer is reused, even
            // if it is now stale.
            if (player != null && Time.time - barredAt > 0.25f)
            {
                string reason = Barred(player);
                barred = reason;
                barredAt = Time.time;
            }
            // Null means the rope can be taken, which the haul line shows differently from "".
            return player != null ? barred : "";
        }

        /// <summary>Asks for the rope if it can be had, or puts it down if this player
        /// already holds it.</summary>
        public void Take(Player player)
        {
            if (!Ready) { return; }

            // Holding this rope already makes the same press put it down.
            if (Mine == this) { hitch.Release(); return; }

            string barred = Barred(player);
            if (barred != null)
            {
                // An empty reason means refuse silently, as when the player is attached or simply
                // too far away.
                if (barred.Length > 0) { player.Message(MessageHud.MessageType.Center, barred); }
                return;
            }

            asking = player;
            askedAt = Time.time;
            // The owner hears nothing: Waiting sees the view is already its own and attaches at
            // once next frame.
            if (!view.IsOwner()) { view.InvokeRPC(link.Tow); }
        }

        /// <summary>Why this rope cannot be taken by this player right now, or "" when
        /// there is nothing to say; null when it can be.</summary>
        public string Barred(Player player)
        {
            string busy = Why(player);
            if (busy != null) { return busy; }

            // A player seated or steering something cannot take a rope, and is not told why.
            if (player.GetDoodadController() != null || player.IsAttached()) { return ""; }
            if (!hitch.InReach(player)) { return ""; }
            if (!hitch.Reachable(player)) { return "You cannot reach its rear from here."; }
            return null;
        }

        /// <summary>What stands in the way of this player taking the rope, before
        /// reach is looked at.</summary>
        private string Why(Player player)
        {
            if (Busy())
            {
                // A recorded tower nearby with nobody manning means the cannon is being hauled.
                if (!Arm.Manned) { return "Someone is hauling it."; }
                return "Someone mans it.";
            }
            if (Mine != null) { return "You are hauling another cannon."; }
            if (!Footed(player)) { return "Stand on its deck to haul it."; }
            return null;
        }

        /// <summary>Whether this player stands on the ship the cannon is aboard, or
        /// is off the ground without standing on any ship.</summary>
        public bool Footed(Player player)
        {
            if (!OnDeck) { return false; }

            Ship aboard = player.GetStandingOnShip();
            // Standing on a ship counts only when it is the ship the cannon is parented to.
            if (aboard != null) { return aboard.transform == Arm.transform.parent; }

            // Not on any ship: mid-air, such as jumping on deck, still counts, while standing on
            // the ground does not.
            return !player.IsOnGround();
        }

        /// <summary>Ends the haul on the deck and decides again whether the breeching
        /// ropes are tied off where the cannon now stands.</summary>
        public void Settle()
        {
            if (OnDeck) { deck.End(); }
            // Run whether or not the cannon is aboard, so the tie state is always looked at again
            // after a haul.
            KwBreechingTie.Decide(Arm);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>The cannon's own hover text, or "" once it has none.</summary>
        public string GetHoverText() { return arm != null && arm.Def != null ? arm.GetHoverText() : ""; }

        public string GetHoverName() { return arm != null && arm.Def != null ? arm.GetHoverName() : ""; }
        public float GetHoverOffset() { return 0f; }
    }
}
