using UnityEngine;

namespace Broadside
{
    /// <summary>The three numbers the crane's ZDO carries: turn, slide and drop.</summary>
    public sealed class KwCranePose
    {
        const float Smooth = 8f;       // 1/s rate of the catch-up toward the ZDO
        /// <summary>
        /// Degrees.
        /// </summary>
        const float SnapTurn = 90f;
        const float SnapLength = 3f;   // metres
        public float Turn;
        public float Slide;
        public float Drop;

        /// <param name="drop">Where the hook starts, for a copy that has not read anything yet.</param>
        public KwCranePose(float drop)
        {
            Drop = drop;
        }

        public void Read(ZDO zdo, float restDrop)
        {
            Turn = zdo.GetFloat(KwCargo.TurnKey, 0f);
            Slide = zdo.GetFloat(KwCargo.SlideKey, 0f);
            // Turn and slide default to 0, drop to the rig's rest drop.
            Drop = zdo.GetFloat(KwCargo.DropKey, restDrop);
        }

        public void Write(ZDO zdo)
        {
            zdo.Set(KwCargo.TurnKey, Turn);
            zdo.Set(KwCargo.SlideKey, Slide);
            zdo.Set(KwCargo.DropKey, Drop);
        }

        public void CopyFrom(KwCranePose other)
        {
            (Turn, Slide, Drop) = (other.Turn, other.Slide, other.Drop);
        }

        /// <summary>Close enough to the other copy that there is no point writing the ZDO again.</summary>
        public bool Same(KwCranePose other) =>
            Mathf.Abs(Mathf.DeltaAngle(Turn, other.Turn)) < 0.05f &&
            Mathf.Abs(Slide - other.Slide) < 0.002f &&
            Mathf.Abs(Drop - other.Drop) < 0.002f;

        /// <summary>An exponential catch-up toward the target (<see cref="Smooth"/>), snapping instead when the gap is large.</summary>
        public void Follow(KwCranePose target, float dt)
        {
            // At 60 fps, mix is 1 - e^(-8/60), about 0.125 of the gap per frame.
            float mix = 1f - Mathf.Exp(-Smooth * dt);
            // A large gap on any one axis snaps all three together.
            bool snap = Mathf.Abs(Mathf.DeltaAngle(Turn, target.Turn)) > SnapTurn || Mathf.Abs(Slide - target.Slide) > SnapLength || Mathf.Abs(Drop - target.Drop) > SnapLength;
            // LerpAngle goes the short way across 0/360.
            Turn = snap ? target.Turn : Mathf.LerpAngle(Turn, target.Turn, mix);
            Slide = snap ? target.Slide : Mathf.Lerp(Slide, target.Slide, mix);
            Drop = snap ? target.Drop : Mathf.Lerp(Drop, target.Drop, mix);
        }

        /// <summary>One step of the operator's controls: turn, boom out and in, hoist between the top stop and the lowest free point, faster when running.</summary>
        public void Step(Vector3 move, float hoist, bool run, float lowest, float dt)
        {
            // Running doubles every rate.
            float step = run ? 2f * dt : dt;
            // 30 deg/s, kept within 0..360.
            Turn = Mathf.Repeat(Turn + move.x * 30f * step, 360f);
            // 1.2 m/s, between 0 and 8.5 m.
            Slide = Mathf.Clamp(Slide + move.z * 1.2f * step, 0f, 8.5f);
            float slack = Mathf.Clamp(lowest, 0.6f, 12f);
            // Positive hoist lowers Drop, which raises the hook: 1.5 m/s, between the 0.6 top stop
            // and the lowest free point, capped at 12.
            Drop = Mathf.Clamp(Drop - hoist * 1.5f * step, 0.6f, Mathf.Max(0.6f, slack));
        }
    }
}
