using UnityEngine;

namespace Broadside
{
    // Where a piece on the deck sits against the ship, kept in the ship's own frame
    // so it stays put as the ship turns.
    public static class KwShipRiderPose
    {
        public static Quaternion Inverse(Quaternion q)
        {
            // The conjugate; it is the inverse only for a unit quaternion, so callers normalise
            // first.
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion Unit(Quaternion q)
        {
            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero quaternion has no turn and falls back to identity rather than dividing
            // by nothing.
            return !(length < 1e-6f) ? new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length) : Quaternion.identity;
        }

        public static (Vector3, Quaternion) Local(Vector3 shipAt, Quaternion shipTurn, Vector3 at, Quaternion turn)
        {
            Quaternion inside = Inverse(Unit(shipTurn));
            // Example: a ship at (10,0,0) with no turn and a piece at (12,1,0) gives local
            // (2,1,0).
            return (inside * (at - shipAt), Unit(inside * turn));
        }

        public static (Vector3, Quaternion) World(Vector3 shipAt, Quaternion shipTurn, Vector3 local, Quaternion localTurn)
        {
            Quaternion turn = Unit(shipTurn);
            return (shipAt + turn * local, Unit(turn * localTurn));
        }

        // Carries a point from one ship pose to another.
        public static Vector3 Carry(Vector3 fromAt, Quaternion fromTurn, Vector3 toAt, Quaternion toTurn, Vector3 point)
        {
            Vector3 local = Local(fromAt, fromTurn, point, Quaternion.identity).Item1;
            return World(toAt, toTurn, local, Quaternion.identity).Item1;
        }

        // A short way rides only the turning, with no shift along with it.
        public static Vector3 CarryWay(Quaternion fromTurn, Quaternion toTurn, Vector3 way)
        {
            return Unit(toTurn) * (Inverse(Unit(fromTurn)) * way);
        }

        // The angle between two turns, around whatever axis that is in between.
        public static float Degrees(Quaternion a, Quaternion b)
        {
            Quaternion q = Inverse(Unit(a)) * Unit(b);
            double length = System.Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z);
            // The absolute w takes the shorter way, so q and -q, which are the same turn, give the
            // same angle from 0 to 180.
            return (float)(2.0 * System.Math.Atan2(length, System.Math.Abs((double)q.w)) * 180.0 / System.Math.PI);
        }

        public static bool Moved(Vector3 at, Quaternion turn, Vector3 written, Quaternion writtenTurn, float metres, float degrees)
        {
            // Squared lengths are compared, so no square root is needed.
            return (at - written).sqrMagnitude > metres * metres || Degrees(turn, writtenTurn) > degrees;
        }
    }
}
