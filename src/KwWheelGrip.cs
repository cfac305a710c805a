using UnityEngine;

namespace Broadside
{
    // The deck wheel's helm grip. The wheel has eight handles on a 0.6 ring; each hand
    // holds the handle nearest its home angle. A handle the wheel turns out of reach is
    // let go: the hand moves over to another handle, lifting slightly on the way.
    public sealed class KwWheelGrip : IKwHelmGrip
    {
        private const int Handles = 8;
        private const float Radius = 0.6f;
        private const float Face = -0.04f;
        private const float Regrip = 0.14f;
        private const float Lift = 0.08f;
        private const float Lean = 12f;
        private const float Reach = 33f; // how far a held handle may turn from home
        private const float Lead = 26f; // how far a hand reaches ahead into a spin
        private const float Turning = 20f; // turn rate below which nothing reads as a spin
        /// <summary>
        /// The two hands' home angles: index 0 is the left at -42, index 1 the right at 42.
        /// </summary>
        private static readonly float[] Home = { -42f, 42f };

        private readonly Transform wheel;
        private readonly Transform stand;
        /// <summary>
        /// -1 means the hand holds no handle yet.
        /// </summary>
        private readonly int[] held = { -1, -1 };
        private readonly float[] moved = { 1f, 1f };
        private readonly Vector3[] from = new Vector3[2];
        private readonly Vector3[] last = new Vector3[2];
        private float spun;
        private float drift;
        private bool fresh = true;

        public KwWheelGrip(Transform wheel, Transform stand = null)
        {
            this.wheel = wheel;
            this.stand = stand;
        }
        public Transform Parts
        {
            get { return wheel.parent != null ? wheel.parent : wheel; }
        }
        public Vector3 Stand
        {
            get { return stand != null ? stand.position : Parts.position; }
        }
        public Vector3 Bow
        {
            get { return stand != null ? stand.forward : Parts.forward; }
        }

        public bool Crowded(Player player)
        {
            return false;
        }
        public KwHelmHold Hold(Player player, float dt)
        {
            Spin(dt);
            return new KwHelmHold(Fist(0, dt), Fist(1, dt), Lean, 0f);
        }
        public void Reset()
        {
            held[0] = held[1] = -1;
            fresh = true;
        }

        // The direction the wheel is spinning, if it spins fast enough to count.
        private void Spin(float dt)
        {
            float now = Angle(0);
            // The first sample after a reset, or a zero frame, reads as no spin.
            float rate = fresh || dt <= 0f ? 0f : Mathf.DeltaAngle(spun, now) / dt;
            spun = now;
            fresh = false;
            drift = Mathf.Abs(rate) > Turning ? Mathf.Sign(rate) : 0f;
        }

        // A hand keeps its handle until it turns out of reach, then takes another and
        // moves over to it.
        private Vector3 Fist(int hand, float dt)
        {
            // Example: a handle at 80 degrees is 38 from the right hand's home at 42, past the 33
            // reach, so it is let go.
            if (held[hand] < 0 || Mathf.Abs(Mathf.DeltaAngle(Angle(held[hand]), Home[hand])) > Reach)
            {
                Take(hand);
            }
            moved[hand] = Mathf.MoveTowards(moved[hand], 1f, dt / Regrip);
            float far = Mathf.SmoothStep(0f, 1f, moved[hand]);
            // The hand rises up to 8 cm at the midpoint of its move and lands back on the handle.
            Vector3 leaving = Vector3.Lerp(from[hand], On(held[hand]), far) + Vector3.back * (Lift * Mathf.Sin(Mathf.PI * far));
            last[hand] = leaving;
            return Parts.TransformPoint(leaving);
        }

        // The handle within reach of the hand's home, not held by the other hand, that
        // lies nearest home shifted against the spin. A first grip lands at once; a
        // regrip moves over from where the hand was.
        private void Take(int hand)
        {
            // Example: spinning in the plus direction, the right hand looks for a handle near 42 -
            // 26 = 16.
            float want = Home[hand] - drift * Lead;
            float near = float.MaxValue;
            // If no handle passes, the hand keeps its old one, or takes handle 0 on a first grip.
            int pick = held[hand] < 0 ? 0 : held[hand];
            for (int i = 0; i < Handles; i++)
            {
                float angle = Angle(i);
                float miss = Mathf.Abs(Mathf.DeltaAngle(angle, want));
                if (i != held[1 - hand] && Mathf.Abs(Mathf.DeltaAngle(angle, Home[hand])) < Reach && miss < near)
                {
                    near = miss;
                    pick = i;
                }
            }
            bool fresh = held[hand] < 0;
            // A first grip starts on the handle; a regrip starts from where the hand was drawn
            // last.
            from[hand] = fresh ? On(pick) : last[hand];
            moved[hand] = fresh ? 1f : 0f;
            held[hand] = pick;
        }

        // Handle i in the frame of the wheel's parent.
        private Vector3 On(int i)
        {
            return wheel.localPosition + wheel.localRotation * Handle(i);
        }

        // The handle's angle about the axle, whatever the spin has done to it.
        private float Angle(int i)
        {
            Vector3 ring = wheel.localRotation * Handle(i);
            return Mathf.Atan2(ring.x, ring.y) * Mathf.Rad2Deg;
        }

        private static Vector3 Handle(int i)
        {
            // Handles are spaced a quarter pi apart, the first at a half pi.
            float around = i * Mathf.PI / 4f + Mathf.PI / 2f;
            return KwMesh.ToUnity(new Vector3(Face, Radius * Mathf.Cos(around), Radius * Mathf.Sin(around)));
        }
    }
}
