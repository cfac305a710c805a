using UnityEngine;
using PatchGuard;

namespace Broadside
{
    /// <summary>Poses the operator's hands on the crane's levers, for copies near enough to see them.</summary>
    public sealed class KwCraneHands : MonoBehaviour
    {
        const float Near = 50f;             // past this from the camera nobody is around to see them
        const float LookEvery = 1f / 4f;      // how often the operator is checked for and kept
        const float Ease = 5f;              // how fast the hands let go and take up again
        const float OnSpot = 0.3f;          // metres off the seat where both hands are full strength
        const float OffSpot = 0.8f;         // and past here they are let go
        const float RestLean = 8f;          // how far the body leans over the levers at rest (deg)
        const float HookLean = 15f;         // a small nod forward while the hook is worked
        const float CrankLean = 45f;        // the lean over the hoist crank (degrees)
        const float LeanEase = 6f;          // how fast the body moves between the leans

        ZNetView view;
        KwCrane crane;
        KwCraneRig rig;
        KwCraneWorks works;
        KwHelmPose pose;    // the one at the levers, null while he is away
        /// <summary>
        /// The player last set up. Looking at the same one again keeps his weight and lean.
        /// </summary>
        Player tried;
        float weight;       // 0 let go, 1 both hands on the levers
        /// <summary>
        /// Time of the next operator check.
        /// </summary>
        float lookAt;
        float lean;         // degrees the body leans over the levers
        bool holding;       // someone is at the levers
        bool broken;

        readonly KwCraneHand left = new KwCraneHand();
        readonly KwCraneHand right = new KwCraneHand();

        void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            KwCrane crane = GetComponent<KwCrane>();
            KwCraneRig rig = GetComponent<KwCraneRig>();
            this.view = view;
            this.crane = crane;
            this.rig = rig;
            // works is null whenever rig is, so the check below also covers a missing rig.
            works = rig != null ? KwCraneWorks.Of(transform) : null;
            if (view == null || view.GetZDO() == null || crane == null || works == null) enabled = false;
        }

        void LateUpdate()
        {
            if (broken) return;
            broken = true;
            Guard.Run("Broadside crane hands", (KwCraneHands h) => h.Tick(), this);
            broken = false;
        }

        void Tick()
        {
            if (!view.IsValid() || rig.Posed == null) return;
            if (!Seen())
            {
                // Out of view, the works are paused instead of posed.
                works.Pause();
                return;
            }
            float dt = Time.deltaTime;
            works.Pose(rig.Posed, crane.Crate, dt);
            Look();
            Hands(dt);
        }

        /// <summary>The hands only count when the camera is within <see cref="Near"/> of the crane.</summary>
        bool Seen()
        {
            Camera cam = Utils.GetMainCamera();
            // Squared distances avoid a square root. 50 m compares against 2500.
            return cam != null && (cam.transform.position - transform.position).sqrMagnitude < Near * Near;
        }

        void Look()
        {
            if (Time.time < lookAt) return;
            lookAt = Time.time + LookEvery;
            // The seated local player poses himself. Every other copy finds the operator named in
            // the ZDO.
            Player at = crane.Operating ? Player.m_localPlayer : Named(crane.Operator);
            holding = at != null;
            // The same operator as last time keeps his current weight and lean.
            if (at == null || at == tried) return;
            tried = at;
            pose = KwHelmPose.Of(at);
            // A new operator eases in from no weight and the rest lean.
            weight = 0f;
            lean = RestLean;
            left.Reset();     // a fresh hold eases in from the grip it first reaches, not from the one the last operator left
            right.Reset();
        }

        /// <summary>The operator named in the ZDO, unless that is the local player.</summary>
        static Player Named(ZDOID id) => !id.IsNone() && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) is GameObject go && go.GetComponent<Player>() is Player player && player != Player.m_localPlayer ? player : null;

        void Hands(float dt)
        {
            if (pose == null) return;
            Player at = pose.Player;
            // An operator who has been destroyed drops the pose.
            if (at == null) { pose = null; tried = null; return; }
            // At 5/s, the weight goes from 0 to 1 in 0.2 s.
            weight = Mathf.MoveTowards(weight, holding ? AtPoint(at) : 0f, Ease * dt);
            if (weight > 0.001f) pose.Pose(Hold(dt), weight);
            else if (!holding) { pose = null; tried = null; }
        }

        /// <summary>How close to the seat he is, measured flat from the attach point: full strength within <see cref="OnSpot"/>, none past <see cref="OffSpot"/>.</summary>
        float AtPoint(Player player)
        {
            Vector3 offset = player.transform.position - rig.Operator.position;
            offset.y = 0f;
            // Measured flat. At 0.55 m: InverseLerp gives 0.5, SmoothStep gives 0.5, so the weight
            // is 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(OnSpot, OffSpot, offset.magnitude));
        }

        KwHelmHold Hold(float dt)
        {
            Transform turret = works.Turret;
            bool hoisting = works.Hoisting;             // the whole body leans over the crank
            bool hooking = works.Latching;              // the whole body takes a small nod over the levers
            // Left hand: crank while hoisting, otherwise slew. Right hand: hook while latching,
            // otherwise boom. Each switch starts a hop.
            Vector3 leftTarget = left.Fist(hoisting ? works.GripHoist : works.GripSlew, turret, dt);
            Vector3 rightTarget = right.Fist(hooking ? works.GripHook : works.GripBoom, turret, dt);
            float target = hoisting ? CrankLean : hooking ? HookLean : RestLean;
            // Frame-rate independent easing toward the lean, at 6/s.
            lean = Mathf.Lerp(lean, target, 1f - Mathf.Exp(-LeanEase * dt));
            return new KwHelmHold(leftTarget, rightTarget, lean, 0f);
        }
    }
}
