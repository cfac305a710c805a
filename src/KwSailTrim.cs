using UnityEngine;

namespace Broadside
{
    // Setting a sail: the boom swings in with the wind and the foot pays out
    // with it, and a jib is turned about its stay.
    public static class KwSailTrim
    {
        public const float BoomIn = 3f;
        public const float BoomOut = 82f;
        public const float FootIn = 6f;
        public const float FootOut = 28f;
        private const float Over = 0.1f;

        // Which side a sail is trimmed and pulled from. With the wind nearly
        // along it it stays where it was, so it cannot flop across.
        public static int Side(int current, float across)
        {
            // Within ±0.1 across, the sail keeps its side, and a sail with no side yet takes side
            // 1.
            return across > Over ? 1 : across < -Over ? -1 : current != 0 ? current : 1;
        }

        // The boom's swing for a wind at this angle to the keel, between
        // BoomIn and BoomOut.
        public static float Boom(float angle)
        {
            // Example: a wind at 90° gives 0.55·90 − 8 = 41.5°; under about 20° it stays at
            // BoomIn.
            return Mathf.Clamp(0.55f * angle - 8f, BoomIn, BoomOut);
        }

        // The foot's swing for a wind at this angle, between FootIn and
        // FootOut.
        public static float Foot(float angle)
        {
            // Example: 90° gives 0.35·90 − 4 = 27.5°; from about 92° on it stays at FootOut.
            return Mathf.Clamp(0.35f * angle - 4f, FootIn, FootOut);
        }

        // The boom turned by so many degrees about the mast.
        public static Quaternion Boomed(float degrees)
        {
            return KwTurns.About(degrees, Vector3.up);
        }

        // A sheeted jib: turned about its stay so far that its foot swings
        // the angle asked.
        public static Quaternion Sheeted(KwJibCut cut, float foot)
        {
            // The foot is negated going in and the turn coming out, so the jib swings to the asked
            // side about its stay.
            return KwTurns.About(-JibTurn(cut.Alpha, cut.Beta, -foot), KwMesh.ToUnity(cut.StayDir));
        }

        // How far a jib is turned about its stay for its foot to swing the
        // angle asked, found by halving between none and 135 degrees.
        public static float JibTurn(float alpha, float beta, float foot)
        {
            var wanted = Mathf.Abs(foot) * Mathf.Deg2Rad;
            var low = 0f;
            var high = 135f * Mathf.Deg2Rad;
            // This relies on FootAt growing with the turn; 24 halvings narrow 135° to well under a
            // thousandth of a degree. A foot beyond reach ends at 135°.
            for (var trial = 0; trial < 24; trial++)
            {
                var middle = 0.5f * (low + high);
                if (FootAt(alpha, beta, middle) < wanted) { low = middle; } else { high = middle; }
            }

            // The search runs on the size of the foot; its sign is put back here.
            return Mathf.Sign(foot) * 0.5f * (low + high) * Mathf.Rad2Deg;
        }

        // How far the foot has swung for a jib turned this far about its stay.
        public static float FootAt(float alpha, float beta, float turn)
        {
            var across = Mathf.Cos(turn);
            var sine = Mathf.Sin(alpha - beta) * Mathf.Sin(turn);
            var axis = Mathf.Cos(beta) * across + Mathf.Cos(alpha) * Mathf.Cos(alpha - beta) * (1f - across);
            return Mathf.Atan2(sine, axis);
        }
    }
}
