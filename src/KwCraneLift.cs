using UnityEngine;

namespace Broadside
{
    /// <summary>The operator's grip on the hook: one crate at a time, kept in the crane's ZDO and asked of the crate's owner. A crate that does not answer in time is given up on.</summary>
    public sealed class KwCraneLift
    {
        const float Answer = 4f;        // s to wait for a crate before giving up on it
        const float LiftAbove = 0.3f;   // metres to raise the hook once the crate is granted
        const float Margin = 0.25f;     // search tolerance around the hook
        const float Below = 0.45f;      // metres below the hook to look for a crate
        const float Above = 1.1f;       // metres above the hook to look for a crate

        readonly KwCrane crane;
        readonly ZNetView view;
        readonly KwCraneRig rig;

        /// <summary>
        /// Metres of rise still to hand out through TakeRaise.
        /// </summary>
        float raise;
        /// <summary>
        /// Negative means nothing asked. Waiting and Tick test the sign.
        /// </summary>
        float asked = -99f;

        /// <param name="crane">The crane the grip is claimed on.</param>
        /// <param name="view">The crane's ZDO, the grip's home.</param>
        /// <param name="rig">The hook: the spot the grip is looked for from.</param>
        public KwCraneLift(KwCrane crane, ZNetView view, KwCraneRig rig)
        {
            this.crane = crane;
            this.view = view;
            this.rig = rig;
        }

        /// <summary>True while a grip is asked and has not answered: the hook must not be claimed a second time under it.</summary>
        public bool Waiting => asked > 0f && Time.time - asked < Answer;

        ZDOID Crate => view.GetZDO().GetZDOID(KwCargo.CrateKey);

        /// <summary>How far the hook can go down: below the held crate, or below the hook itself when nothing hangs from it.</summary>
        public float Lowest(KwCranePose pose)
        {
            KwCrate held = KwCrate.Find(Crate);
            // A crate hanging from this crane limits the hook by the room below the crate.
            // Otherwise the room is cast from the hook.
            float free = held != null && held.HangsFrom(crane) ? held.FreeBelow() : KwCargoCast.FreeBelow(rig.Hook.position, crane.transform);
            // Drop grows downward. Drop 4 with 2.5 m free gives 6.5, and Step then clamps it to
            // 0.6..12.
            return pose.Drop + free;
        }

        /// <summary>The rise after a crate has been granted, handed out as hoist input a frame at a time.</summary>
        public float TakeRaise(float dt)
        {
            if (raise <= 0f) return 0f;
            // At most 1.5 m/s, the same rate Step hoists at.
            float step = Mathf.Min(raise, 1.5f * dt);
            raise -= step;
            // Returned as a fraction of full hoist input. With dt 0.02 the step is 0.03 m, so 1 is
            // returned. A 0.015 m remainder gives 0.5.
            return step / Mathf.Max(0.0001f, 1.5f * dt);
        }

        /// <summary>Asks for the crate found around the hook.</summary>
        public void PickUp(Player me)
        {
            // Only the owner may write the grip into the ZDO.
            if (!view.IsOwner()) { me.Message(MessageHud.MessageType.Center, "The crane is not ready yet"); return; }
            ZDOID held = Crate;
            if (!held.IsNone()) { me.Message(MessageHud.MessageType.Center, "The hook already holds a crate"); return; }
            KwCrate crate = KwCrate.Under(rig.Hook.position, Margin, Below, Above);
            if (crate != null) { Ask(crate); return; }
            me.Message(MessageHud.MessageType.Center, "Lower the hook onto a crate");
        }

        void Ask(KwCrate crate)
        {
            // Stored before asking, so Hooked can match the answer. asked starts the four-second
            // wait.
            view.GetZDO().Set(KwCargo.CrateKey, crate.Id);
            asked = Time.time;
            crate.AskHook(crane.Id);
        }

        /// <summary>The crate's answer: a grant lifts the hook to the crate and starts the rise, a refusal forgets the grip.</summary>
        public void Hooked(ZDOID crate, bool ok)
        {
            // An answer for anything but the current grip, such as a late one after a timeout or
            // release, is ignored.
            if (!view.IsOwner() || Crate != crate) return;
            asked = -99f;
            if (!ok) { view.GetZDO().Set(KwCargo.CrateKey, ZDOID.None); Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Someone has that crate open"); return; }
            KwCrate grabbed = KwCrate.Find(crate);
            // Raises the hook to the crate's lift point, never lowers it. Jump stops at the top.
            if (grabbed != null) crane.Jump(Mathf.Max(0f, grabbed.LiftPoint.y - rig.Hook.position.y));
            raise = LiftAbove;
        }

        /// <summary>The release key: set the crate down, unless it may not be put down here, or say there is nothing to set down.</summary>
        public void SetDown(Player me)
        {
            ZDOID held = Crate;
            if (held.IsNone()) { me.Message(MessageHud.MessageType.Center, "Nothing hangs from the hook"); return; }
            string nope = KwCartLoad.Refusal(KwCrate.Find(Crate));
            // A non-null refusal is shown instead of letting go.
            if (nope != null) { me.Message(MessageHud.MessageType.Center, nope); return; }
            Release();
        }

        /// <summary>Lets go of whatever is held: cleared in the crane's ZDO by its owner and reported to the crate's owner.</summary>
        public void Release()
        {
            ZDOID held = Crate;
            // With nothing held this does nothing.
            if (held.IsNone()) return;
            asked = -99f;
            raise = 0f;
            if (view.IsOwner()) view.GetZDO().Set(KwCargo.CrateKey, ZDOID.None);
            ZDO zdo = ZDOMan.instance.GetZDO(held);
            // The crate's owner is told. If the crate's ZDO is not known here, no notice goes out.
            if (zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), held, "KWC_Release", crane.Id);
        }

        /// <summary>Nobody answered in time: the grip goes back as if nobody asked.</summary>
        public void Tick()
        {
            // Acts only while an ask is pending and its four seconds are up.
            if (asked < 0f || Time.time - asked < Answer) return;
            asked = -99f;
            if (view.IsOwner()) view.GetZDO().Set(KwCargo.CrateKey, ZDOID.None);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The crate did not answer");
        }
    }
}
