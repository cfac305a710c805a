using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A bracket of the sail pull-down gear: its position and reach, written
    /// as five invariant floats, comma-separated.
    /// </summary>
    public readonly struct KwGearBracket
    {
        public KwGearBracket(Vector3 at, Vector2 reach)
        {
            At = at;
            Reach = reach;
        }

        public Vector3 At { get; }
        public Vector2 Reach { get; }

        /// <summary>
        /// Each value is written with at most three decimals, so 1.23456 becomes "1.235".
        /// </summary>
        public override string ToString() => string.Join(",", F(At.x), F(At.y), F(At.z), F(Reach.x), F(Reach.y));

        /// <summary>
        /// A bracket per ';'-joined group; none for empty text; null when any
        /// group is unreadable, NaN, or has a value of 1000 or more in size.
        /// </summary>
        public static KwGearBracket[] Read(string text)
        {
            // Empty text gives no brackets, while any malformed group rejects the whole text.
            if (text.Length == 0) return new KwGearBracket[0];
            string[] items = text.Split(';');
            var brackets = new List<KwGearBracket>(items.Length);
            foreach (string item in items)
            {
                string[] numbers = item.Split(',');
                var values = new float[5];
                if (numbers.Length != values.Length) return null;
                for (var i = 0; i < values.Length; i++)
                    if (!float.TryParse(numbers[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || float.IsNaN(values[i]) || Mathf.Abs(values[i]) >= 1000f)
                        return null;
                brackets.Add(new KwGearBracket(new Vector3(values[0], values[1], values[2]), new Vector2(values[3], values[4])));
            }

            return brackets.ToArray();
        }

        private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The walkable ceiling of one room for the gear's route: points count
    /// only where the room covers them, and runs must stay clear of the
    /// room's obstacles by a margin.
    /// </summary>
    internal sealed class KwGearCeiling : IKwGearWay
    {
        /// <summary>Sampling step along a run, and the clearance each sample needs.</summary>
        public const float Step = 0.2f, Margin = 0.09f;

        /// <summary>Clearance a bend centre needs.</summary>
        public const float Box = 0.14f;

        /// <summary>Shortest allowed member of a route.</summary>
        public const float Shortest = 0.35f;

        private readonly KwGearRooms rooms;
        private readonly KwGearRoom room;

        public KwGearCeiling(KwGearRooms rooms, KwGearRoom room)
        {
            this.rooms = rooms;
            this.room = room;
        }

        /// <summary>
        /// The walking height is 0.24 below the room's top, the same offset the wheel is placed
        /// under.
        /// </summary>
        public float? At(float x, float y) => room.Covers(x, y) ? room.Top - 0.24f : (float?)null;

        public float? Over(Vector3 p) => room.Covers(p.x, p.y) ? room.Top : (float?)null;

        public bool Run(Vector3 a, Vector3 b)
        {
            // At least one part, so a zero-length run still checks both ends; a run of 0.5 gives 3
            // parts and 4 samples.
            int parts = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Step));
            for (var i = 0; i <= parts; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)i / parts);
                if (!Over(p).HasValue || !rooms.Clear(p, Margin)) return false;
            }

            // Beyond the samples, the whole segment is also checked against obstacles.
            return !rooms.Blocked(a, b);
        }

        /// <summary>A bend centre: under the room's ceiling and clear by <see cref="Box"/>.</summary>
        public bool Corner(Vector3 p) => Over(p).HasValue && rooms.Clear(p, Box);

        public List<Vector3> Route(Vector3 s, Vector3 t)
        {
            Vector3 delta = t - s;
            // Start and end in the same plan spot need no walk.
            if (new Vector2(delta.x, delta.y).sqrMagnitude < 0.0001f) return new List<Vector3>();
            // A run that is nearly straight, long enough and clear goes in one member.
            if (Lined(delta) && Long(s, t) && Run(s, t)) return new List<Vector3> { t };
            // Then the two single bends are tried: x first, then y, both at the start's height.
            foreach (Vector3 corner in new[] { new Vector3(t.x, s.y, s.z), new Vector3(s.x, t.y, s.z) })
            {
                if (Long(s, corner) && Long(corner, t) && Corner(corner) && Run(s, corner) && Run(corner, t))
                    return new List<Vector3> { corner, t };
            }

            // The grid search is only tried when the end is at least 0.7 further along x;
            // otherwise no route is given.
            List<Vector3> grid = (t.x - s.x >= 0.7f ? KwGearGrid.Search(this, s, t, s.x + Shortest) : null);
            // The first grid point is the start itself, which the caller already has.
            grid?.RemoveAt(0);
            return grid;
        }

        /// <summary>Square within 5 degrees.</summary>
        private static bool Lined(Vector3 d) => Mathf.Abs(d.y) <= 0.087f * Mathf.Abs(d.x) || Mathf.Abs(d.x) <= 0.087f * Mathf.Abs(d.y);

        /// <summary>At least <see cref="Shortest"/> apart.</summary>
        private static bool Long(Vector3 a, Vector3 b) => (b - a).magnitude >= Shortest;
    }
    /// <summary>
    /// The sail pull-down climb: finds footholds room by room from the
    /// bottom to the wheel, walks each room's ceiling between them, and lays
    /// the low route from the pinion; refuses with a reason when no climb
    /// works.
    /// </summary>
    public static class KwGearClimb
    {
        /// <summary>The most footholds tried per room.</summary>
        private const int Tries = 6;
        private const float Bends = 0.3f;

        internal static KwRudderGear Find(KwGearShip ship, KwGearRooms rooms, Vector3 pinion, float post, Vector3 wheel, float level)
        {
            KwGearLine line = new KwGearLine(ship, post, level);
            var top = rooms.Chain.Count - 1;
            // The wheel's foot sits 0.24 below the top room's top, as the ceiling's walking height
            // does.
            Vector3 under = new Vector3(wheel.x, wheel.y, rooms.Chain[top].Top - 0.24f);
            if (!rooms.Ceiling(top).Corner(under)) return KwRudderGear.Refused(wheel, KwGearWhy.Ceiling);
            // With no foothold in the bottom room at all, the reason stays a climb failure.
            var why = KwGearWhy.Climb;
            foreach (KwGearRiser first in Firsts(rooms, line, pinion, post))
            {
                var up = Above(rooms, 0, first, under, ref why);
                var low = up != null ? KwRudderGearRoute.Lay(line, pinion, first.Foot, post) : null;
                // A climb that works but whose low route fails is reported as a route failure.
                if (up != null && low == null) why = KwGearWhy.Route;
                if (low != null) return Built(rooms, line, wheel, post, low, up);
            }

            return KwRudderGear.Refused(wheel, why);
        }

        /// <summary>The footholds in the bottom room the line can reach, best first.</summary>
        private static List<KwGearRiser> Firsts(KwGearRooms rooms, KwGearLine line, Vector3 pinion, float post)
        {
            List<KwGearRiser> tops = KwGearRisers.For(rooms, 0, new Vector2(pinion.x, pinion.y), (x, y) =>
            {
                // A foothold must lie within about 5 degrees ahead of the pinion along x, or far
                // enough past the post to leave room for bends.
                if (!(Mathf.Abs(y - pinion.y) <= 0.087f * (x - pinion.x) || x >= post + 0.6f + Bends)) return (float?)null;
                float? roofZ = line.At(x, y);
                return roofZ.HasValue && line.Corner(new Vector3(x, y, roofZ.Value)) ? roofZ : (float?)null;
            });
            // Only the first six footholds are kept, which bounds the search room by room.
            if (tops.Count > Tries) tops.RemoveRange(Tries, tops.Count - Tries);
            return tops;
        }

        /// <summary>The footholds and ceiling walks from this room up to the wheel, or null when none works.</summary>
        private static List<(KwGearRiser, List<Vector3>)> Above(KwGearRooms rooms, int i, KwGearRiser riser, Vector3 under, ref KwGearWhy why)
        {
            KwGearCeiling roof = rooms.Ceiling(i);
            if (i == rooms.Chain.Count - 1)
            {
                List<Vector3> walk = roof.Route(riser.Head, under);
                if (walk == null) why = Worse(why, KwGearWhy.Ceiling);
                return walk == null ? null : new List<(KwGearRiser, List<Vector3>)> { (riser, walk) };
            }

            var head = riser.HeadZ;
            foreach (KwGearRiser next in Nexts(rooms, i + 1, riser, head))
            {
                // A foothold directly above needs no walk; otherwise the next foot must be a clear
                // bend centre under this ceiling.
                List<Vector3> walk = Couples(riser, next) ? new List<Vector3>() : (roof.Corner(next.Foot) ? roof.Route(riser.Head, next.Foot) : null);
                var up = walk != null ? Above(rooms, i + 1, next, under, ref why) : null;
                if (walk == null) why = Worse(why, KwGearWhy.Ceiling);
                if (up == null) continue;
                up.Insert(0, (riser, walk));
                return up;
            }

            return null;
        }

        /// <summary>The footholds in the room above, limited to where the room below covers them.</summary>
        private static List<KwGearRiser> Nexts(KwGearRooms rooms, int i, KwGearRiser below, float footZ)
        {
            KwGearRoom lower = rooms.Chain[i - 1];
            // Footholds in the room above take this room's head height wherever the room below
            // covers them.
            List<KwGearRiser> tops = KwGearRisers.For(rooms, i, new Vector2(below.Foot.x, below.Foot.y), (x, y) => lower.Covers(x, y) ? footZ : (float?)null);
            if (tops.Count > Tries) tops.RemoveRange(Tries, tops.Count - Tries);
            return tops;
        }

        private static bool Couples(KwGearRiser below, KwGearRiser above)
            => new Vector2(above.Foot.x - below.Foot.x, above.Foot.y - below.Foot.y).sqrMagnitude < 0.0001f;

        /// <summary>The reason to report: a route failure stays, and a climb failure never replaces another reason.</summary>
        private static KwGearWhy Worse(KwGearWhy a, KwGearWhy b) => a == KwGearWhy.Route || b == KwGearWhy.Climb ? a : b;

        /// <summary>Assembles the gear from the low route and the climb, room by room.</summary>
        private static KwRudderGear Built(KwGearRooms rooms, KwGearLine line, Vector3 wheel, float post, List<Vector3> low, List<(KwGearRiser, List<Vector3>)> up)
        {
            var deck = new List<Vector3>(low);
            var hangers = new List<Vector4>(KwRudderGearRoute.Hangers(line, low, post));
            var brackets = new List<KwGearBracket>();
            for (var i = 0; i < up.Count; i++)
            {
                (KwGearRiser riser, List<Vector3> walk) = up[i];
                deck.Add(riser.Head);
                KwGearRisers.Brackets(rooms, i, riser, brackets);
                foreach (Vector3 to in walk)
                {
                    // Hangers along each ceiling walk are added from the last point laid, so the
                    // deck stays continuous.
                    KwRudderGearRoute.Along(rooms.Ceiling(i), deck[deck.Count - 1], to, float.MinValue, hangers);
                    deck.Add(to);
                }
            }

            return KwRudderGear.Shafted(wheel, deck.ToArray(), hangers.ToArray(), brackets.ToArray());
        }
    }
}
