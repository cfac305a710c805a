using UnityEngine;

namespace Broadside
{
    /// A board over a hole. Patching presses it in from slightly proud, with a
    /// hammer blow. A board thrown away falls: out the side it is pushed off
    /// the hull, over the deck it lifts and slides away. Either way it fades
    /// and is gone.
    public sealed class KwHullPatchFall : MonoBehaviour
    {
        public const string Hammer = "sfx_build_hammer_wood";
        public const float Settle = 0.3f;
        public const float Life = 1.6f;
        public const float DeckLife = 0.7f;
        public const float Fade = 0.5f;
        public const float Push = 1.4f;
        public const float Lift = 3.5f;
        public const float Spin = 220f;
        public const float Proud = 0.05f;

        private Vector3 velocity = new Vector3();
        private Vector3 axis = new Vector3();
        private Vector3 rest = new Vector3();
        private Vector3 size;
        private float life = Life;
        private float time;
        private float knocked = -1f;
        private bool falling;

        /// Just added: the gap closes over, and the hammer lands on the meeting.
        public static void Knock(GameObject board)
        {
            KwHullPatchFall fall = board.AddComponent<KwHullPatchFall>();
            fall.rest = board.transform.localPosition;
            // A non-zero size marks that Knock ran, so Drop knows rest is a real resting place.
            fall.size = board.transform.localScale;
            KwRigSound.Play(Hammer, board.transform.position);
            // Runs one frame now so the board starts proud rather than flashing at rest first.
            fall.Update();
        }

        /// Thrown away: it goes and is done, for every hull that has it.
        public static void Drop(GameObject board)
        {
            KwHullPatchFall fall = board.GetComponent<KwHullPatchFall>();
            if (fall == null)
            {
                fall = board.AddComponent<KwHullPatchFall>();
            }
            else if (fall.size != Vector3.zero)
            {
                // A board dropped mid-press snaps back to rest so it falls from where it belongs.
                board.transform.localPosition = fall.rest;
            }
            Transform root = board.transform;
            KwRigSound.Play("sfx_wood_break", root.position);
            // Unparented so it falls in world space and leaves the ship and its looks behind.
            root.SetParent(null, true);

            Vector3 outward = root.forward;
            // A board facing mostly up, more than 0.7 of its normal, sits on the deck and lifts
            // away rather than falling out the side.
            bool deck = outward.y > 0.7f;
            fall.falling = true;
            fall.time = 0f;
            fall.size = root.localScale;
            fall.life = deck ? DeckLife : Life;
            fall.velocity = deck
                ? Vector3.up * Lift + Vector3.Cross(outward, Vector3.forward) * 0.4f
                : outward * Push + Vector3.up * Settle;
            Vector3 spin = Vector3.Cross(outward, Vector3.up);
            // A board facing straight up gives no cross product, so it spins about x instead.
            fall.axis = spin.sqrMagnitude > 1e-4f ? spin.normalized : Vector3.right;
        }

        private void Update()
        {
            time += Time.deltaTime;
            if (falling)
            {
                Fall();
                return;
            }
            Press();
        }

        private void Press()
        {
            float t = Mathf.Clamp01(time / Settle);
            // Moves from Proud off the hull along the board's own out axis down to rest over
            // Settle seconds.
            transform.localPosition = rest + transform.localRotation * Vector3.forward * (Proud * (1f - t));
            // The hammer falls once, halfway through the press.
            if (t >= 0.5f && knocked < 0f)
            {
                knocked = time;
                KwRigSound.Play(Hammer, transform.position);
            }
            if (t >= 1f)
            {
                // Only the component goes; the board stays at rest.
                Destroy(this);
            }
        }

        private void Fall()
        {
            float dt = Time.deltaTime;
            velocity += Physics.gravity * dt;
            transform.position += velocity * dt;
            transform.rotation = Quaternion.AngleAxis(Spin * dt, axis) * transform.rotation;
            // Shrinks to nothing over the last Fade seconds of its life.
            transform.localScale = size * Mathf.Clamp01((life - time) / Fade);
            if (time >= life)
            {
                Destroy(gameObject);
            }
        }
    }
}
