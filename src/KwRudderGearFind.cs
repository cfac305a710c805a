using UnityEngine;

namespace Broadside
{
    // The planner behind the steering link: it picks the wheel nearest the pivot, judges its site,
    // and asks <see cref="KwRudderGearRoute"/> for a way under the deck or <see cref="KwGearClimb"/>
    // for one up a cabin. A refusal is a <see cref="KwRudderGear"/> whose Why names the first reason
    // found, in order: far, deck, hull, stern, low, then route.
    public static class KwRudderGearFind
    {
        public const float Reach = 25f;
        public const float StemGap = 0.6f;

        private const float Search = 40f;
        private const float Level = 0.35f;
        private const float Least = 0.6f;

        public static KwRudderGear Find(KwGearShip ship, KwRudderTier tier, KwRudderFit fit,
            out KwRudderLay lay)
        {
            lay = KwRudderLay.Plain;
            var wheel = Nearest(ship);
            if (wheel == null)
            {
                return null;
            }
            // Wheel positions are rudder-local with z up, so x and y measure distance across and z
            // is height.
            var at = wheel.Value.Item1;
            var far = new Vector2(at.x, at.y).magnitude;
            if (far > Reach)
            {
                return KwRudderGear.Refused(at, KwGearWhy.Far, far);
            }

            // A wheel with no deck under it may stand on a cabin's roof.
            var rooms = ship.TopNear(at.x, at.y, at.z, Level) == null
                ? KwGearRooms.Under(ship, at) : null;
            KwRudderLay made;
            float level;
            var why = Site(ship, tier, fit, at, rooms, out made, out level);
            if (why != KwGearWhy.None)
            {
                return KwRudderGear.Refused(at, why);
            }
            var pinion = KwGearTrain.PinionAt(tier, fit, made);

            // On deck the route is sought under it; under a cabin's roof the climb is followed instead.
            var gear = rooms != null ? KwGearClimb.Find(ship, rooms, pinion, fit.PostDepth, at, level)
                : KwRudderGearRoute.Find(ship, pinion, fit.PostDepth, at, level)
                    ?? KwRudderGear.Refused(at, KwGearWhy.Route);
            if (gear.Linked)
            {
                // The lay is handed out only for a linked gear; a refusal leaves the caller with
                // Plain.
                lay = made;
            }
            return gear;
        }

        // The wheel nearest the pivot across, within <see cref="Search"/>.
        private static (Vector3, Quaternion)? Nearest(KwGearShip ship)
        {
            (Vector3, Quaternion)? best = null;
            // Squared distances are compared, so the limit is Search squared; a wheel exactly at
            // Search is not taken.
            var bestFar2 = Search * Search;
            foreach (var w in ship.Wheels)
            {
                var p = w.Item1;
                var far2 = new Vector2(p.x, p.y).sqrMagnitude;
                if (far2 < bestFar2)
                {
                    best = w;
                    bestFar2 = far2;
                }
            }
            return best;
        }

        // Judges the wheel's site: a deck or room floor under it, inside the hull when on deck, a
        // deck reaching back over the stern post, and enough height over the blade for the
        // quadrant. Gives the helm lay and the floor's level.
        private static KwGearWhy Site(KwGearShip ship, KwRudderTier tier, KwRudderFit fit, Vector3 at,
            KwGearRooms rooms, out KwRudderLay made, out float level)
        {
            made = KwRudderLay.Plain;

            var top = rooms != null ? (float?)rooms.Floor : ship.TopNear(at.x, at.y, at.z, Level);
            // Level falls back to the wheel's own height when there is no floor, so the out value
            // is always set.
            level = top ?? at.z;
            if (top == null)
            {
                return KwGearWhy.Deck;
            }

            // On deck the wheel has to stand inside the hull; cabin sites skip this check.
            if (rooms == null && Mathf.Abs(at.y) + 0.3f > ship.Inside(new Vector3(at.x, at.y, level - 0.4f)))
            {
                return KwGearWhy.Hull;
            }

            // The deck has to reach back over the stern post too.
            var stern = ship.TopNear(fit.PostDepth + StemGap, KwGearTrain.Offset(tier, fit), level,
                Level);
            if (stern == null)
            {
                return KwGearWhy.Stern;
            }
            made = new KwRudderLay(KwRudderHelm.Gear, 0.02f, 0f, stern.Value, 0f);
            var span = tier.Span(fit, float.MaxValue);
            // Low when the quadrant's ceiling stands over the blade's foot by less than 0.6 of the
            // blade's height.
            return KwGearTrain.Ceiling(made) - span.Foot < Least * (span.Tip - span.Foot)
                ? KwGearWhy.Low : KwGearWhy.None;
        }
    }
}
