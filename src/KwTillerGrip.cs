using UnityEngine;

namespace Broadside
{
    // The tiller's helm grip: one hand on the bar, or two when the bar sits low enough.
    public sealed class KwTillerGrip : IKwHelmGrip
    {
        private const float PegRise = 0.03f;
        private const float BothAbove = 1.05f;
        private const float Crowd = 0.15f;
        private const float Switch = 0.08f;
        private readonly KwRudderLinkage link;
        private readonly Ship ship;
        private readonly Vector3 stand;
        private bool right;
        private bool fresh = true;
        public KwTillerGrip(KwRudderLinkage link, Ship ship, float lift)
        {
            this.link = link;
            this.ship = ship;
            // Two hands only when the bar, raised by lift, sits lower than 0.88 - 1.05; any lift
            // of zero or more keeps one hand.
            BothHands = 0.88f - lift > BothAbove;
            stand = KwMesh.ToUnity(BothHands ? Both : One) + Vector3.up * lift;
        }
        public bool BothHands
        {
            get;
        }
        public Transform Parts
        {
            get { return link.transform; }
        }
        public Vector3 Stand
        {
            // The stand is placed from the hand at the rudder's current setting, so the body moves
            // with the tiller.
            get { return link.transform.TransformPoint(link.HandAt(Steady) + stand); }
        }
        public Vector3 Bow
        {
            get { return ship.transform.forward; }
        }
        private Quaternion Steady
        {
            // The rudder value is negated so the hand follows the tiller's side of the turn.
            get { return Quaternion.Euler(0f, ship.m_rudderRotationMax * -ship.GetRudderValue(), 0f); }
        }
        // A body standing on the hand's spot means the hands would weave through it.
        public bool Crowded(Player player)
        {
            Vector3 from = link.transform.TransformPoint(link.HandAt(Steady)) - player.transform.position;
            from.y = 0f;
            // Within 0.15 m across, ignoring height, counts as crowded.
            return from.magnitude < Crowd;
        }

        // One hand on the peg, the other on the bar when both hands hold; which hand
        // takes the peg follows the side of the body the peg is on.
        public KwHelmHold Hold(Player player, float dt)
        {
            Transform link = this.link.transform;
            Transform body = player.transform;
            Quaternion turn = this.link.Turn;
            // The peg is raised 3 cm so the hand rests on top of it.
            Vector3 peg = link.TransformPoint(this.link.HandAt(turn)) + link.up * PegRise;
            Vector3? split = BothHands ? (Vector3?)link.TransformPoint(this.link.BarAt(turn)) : null;
            Side(body, peg);
            float heels = Twist(body, peg);
            float lean = Lean(body, peg);
            // The peg's hand is the right one when the peg is on the body's right; the bar goes to
            // the other.
            return right
                ? new KwHelmHold(split, peg, lean, heels)
                : new KwHelmHold(peg, split, lean, heels);
        }
        public void Reset()
        {
            fresh = true;
        }

        // The peg's side of the body, with a dead band so the hands don't flip back and
        // forth; the first sight of a helm takes the peg's side at once.
        private void Side(Transform body, Vector3 peg)
        {
            float across = Vector3.Dot(peg - body.position, body.right);
            // The side flips only after the peg crosses 8 cm past the middle.
            if (fresh || (right ? across < -Switch : across > Switch))
            {
                right = across >= 0f;
            }
            fresh = false;
        }
        // The body turns part of the way toward the peg, more with both hands, within a cap.
        private float Twist(Transform body, Vector3 peg)
        {
            Vector3 held = peg - body.position;
            Vector3 wanted = body.forward;
            held.y = wanted.y = 0f;
            // A peg straight above or below the feet gives no direction, so no twist.
            if (held.sqrMagnitude < 0.0001f || wanted.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }
            float cap = BothHands ? 40f : 15f;
            // Example: one hand, a peg 100 degrees off gives 20, capped at 15.
            return Mathf.Clamp(Vector3.SignedAngle(wanted, held, Vector3.up) * (BothHands ? 0.5f : 0.2f), -cap, cap);
        }
        // The lower the peg sits, the more the body leans, within a cap, plus a fixed
        // share per grip.
        private float Lean(Transform body, Vector3 peg)
        {
            float up = Vector3.Dot(peg - body.position, body.up);
            // Example: a peg 0.6 m up gives (0.35)*60 = 21 degrees, plus 8 with both hands for 29.
            return Mathf.Clamp((0.95f - up) * 60f, 0f, 25f) + (BothHands ? 8f : 3f);
        }

        // Where the body stands from the hand, one-handed and two-handed.
        private static readonly Vector3 One = new Vector3(0f, 0.3f, -0.88f);
        private static readonly Vector3 Both = new Vector3(-0.15f, 0.35f, -0.88f);
    }
}
