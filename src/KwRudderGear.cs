using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // The helm plan for one rudder: where its steering wheel stands and the corners the shaft runs
    // through, in rudder-local coordinates. The record under kw_rudder_gear reads:
    //
    //   shaft|x,y,z|x,y,z;…|x,y,z,t;…   a linked helm: wheel, corners of the run, then one point per
    //                                   hanger with its height.
    //   shaft|x,y,z|x,y,z;…|x,y,z,t;…|brackets   the same, and the brackets the run is laid on.
    //
    // and a refusal, which says why a rudder has no gear: nogear|wheel|why|far.
    public sealed class KwRudderGear
    {
        /// <summary>
        /// Arrays are stored as given, not copied; callers must not change them afterwards.
        /// </summary>
        private KwRudderGear(Vector3 wheel, Vector3[] corners, Vector4[] hangers, KwGearBracket[] brackets,
            KwGearWhy why, float far)
        {
            Wheel = wheel;
            Corners = corners;
            Hangers = hangers;
            Brackets = brackets;
            Why = why;
            Far = far;
        }
        public const string Key = "kw_rudder_gear";
        /// <summary>
        /// The stable hash keeps the same key on every client, which a per-process string hash
        /// would not.
        /// </summary>
        public static readonly int Hash = Key.GetStableHashCode();
        private const string Tag = "shaft";
        private const string Refusal = "nogear";

        public Vector3 Wheel { get; }
        public Vector3[] Corners { get; }
        public Vector4[] Hangers { get; }

        // The structure the run is laid on. Empty when the record carries none.
        public KwGearBracket[] Brackets { get; }

        // True when the run has a vertical stretch climbing more than 0.3 m (a gear on a cabin's roof).
        public bool Climbs
        {
            get
            {
                for (var n = 0; n + 1 < Corners.Length; n++)
                {
                    var delta = Corners[n + 1] - Corners[n];
                    // Corners are rudder-local with z up, so a climb is a step with z rising more
                    // than 0.3 m and almost no movement in x or y.
                    if (delta.z > 0.3f && new Vector2(delta.x, delta.y).magnitude < 0.01f)
                    {
                        return true; // a vertical run going up
                    }
                }
                return false;
            }
        }

        // Why a mechanism could not be found (<see cref="KwRudderGearFind"/>): None on a linked gear;
        // on a refusal it is the reason <see cref="ToString"/> carries and <see cref="Words"/> speaks.
        // A refusal with an unknown code does not parse.
        public KwGearWhy Why { get; }
        public float Far { get; }

        public bool Linked => Why == KwGearWhy.None;
        public float Length
        {
            get
            {
                // The last corner lies under the wheel, so this adds the upright stretch from it
                // up to the wheel's height; it is zero when the wheel is lower.
                var length = Corners.Length != 0 ? Mathf.Max(0f, Wheel.z - Corners[Corners.Length - 1].z) : 0f;
                for (var n = 0; n + 1 < Corners.Length; n++)
                {
                    length += (Corners[n + 1] - Corners[n]).magnitude;
                }
                return length;
            }
        }

        // A linked helm for the wheel, the corners of its run and its hangers.
        public static KwRudderGear Shafted(Vector3 wheel, Vector3[] corners, Vector4[] hangers,
            KwGearBracket[] brackets = null)
        {
            return new KwRudderGear(wheel, corners, hangers, brackets ?? new KwGearBracket[0],
                KwGearWhy.None, 0f);
        }

        public static KwRudderGear Refused(Vector3 wheel, KwGearWhy why, float far = 0f)
        {
            return new KwRudderGear(wheel, new Vector3[0], new Vector4[0], new KwGearBracket[0], why, far);
        }

        // The refusal in one line, for the inspect card. Empty when the gear is linked.
        public string Words
        {
            get
            {
                switch (Why)
                {
                    case KwGearWhy.Far:
                        return string.Format(
                            "The rudder is {0:0} m away; a wheel steers one at most {1:0} m off.",
                            Far, KwRudderGearFind.Reach);
                    case KwGearWhy.Deck:
                        return "Stand it on a deck or a cabin's roof to link it to the rudder.";
                    case KwGearWhy.Hull:
                        return "It does not stand inside the rudder's hull.";
                    case KwGearWhy.Stern:
                        return "Its deck does not reach back to the stern post, where the steering "
                            + "shaft comes through.";
                    case KwGearWhy.Route:
                        return "No clear way under its deck for the steering shaft: a hatch, a "
                            + "ladder, a mast or a cabin is in the way.";
                    case KwGearWhy.Low:
                        return "Its deck is too low over the rudder's blade for the quadrant on "
                            + "the rudder's stock.";
                    case KwGearWhy.Climb:
                        return "No clear way up inside the cabin for the steering shaft: doorways, "
                            + "windows, corner posts, ladders, masts or fittings take its back wall "
                            + "and its sides near the back.";
                    case KwGearWhy.Ceiling:
                        return "No clear way under the cabin's roof to the wheel for the steering "
                            + "shaft: a wall, a post, a doorway, a ladder or a mast is in the way, "
                            + "or the wheel stands too near the roof's edge.";
                    default:
                        return "";
                }
            }
        }

        public override string ToString()
        {
            if (Linked)
            {
                // Brackets go in a fifth field only when there are some, so a record without
                // brackets keeps its four-field form.
                return string.Join("|", Tag, P(Wheel), Join(Corners, P), Join(Hangers, H))
                    + (Brackets.Length != 0 ? "|" + Join(Brackets, b => b.ToString()) : "");
            }
            // The reason is written as its integer code, so reordering or renumbering KwGearWhy
            // changes what saved refusals mean.
            return string.Join("|", Refusal, P(Wheel),
                ((int)Why).ToString(CultureInfo.InvariantCulture), F(Far));
        }

        // Unparseable is null (the gear then reads as absent), never a half mechanism.
        public static KwRudderGear Parse(string text)
        {
            var value = (text ?? "").Split('|');
            Vector3 wheel;
            // Four fields for either kind, or five only for a shaft record; anything else, or an
            // unreadable wheel, is rejected before any field past the second is read.
            if ((value.Length != 4 && !(value.Length == 5 && value[0] == Tag)) || !Point(value[1], out wheel))
            {
                return null;
            }
            if (value[0] == Refusal)
            {
                int code;
                float far;
                // A code of 0 (None) is refused by Known, so a refusal can never parse as linked.
                if (!int.TryParse(value[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out code)
                    || !Known(code) || !Num(value[3], out far))
                {
                    return null;
                }
                return Refused(wheel, (KwGearWhy)code, far);
            }
            // A first field that is neither tag leaves corners null, which carries through to the
            // null result.
            var corners = value[0] == Tag ? Points(value[2]) : null;
            var hangers = corners != null ? Hangs(value[3]) : null;
            var brackets = hangers != null ? KwGearBracket.Read(value.Length == 5 ? value[4] : "") : null;
            return corners != null && hangers != null && brackets != null ? Shafted(wheel, corners, hangers, brackets) : null;
        }

        public static KwRudderGear Of(ZDO zdo)
        {
            return zdo == null ? null : Parse(zdo.GetString(Hash, ""));
        }

        public static KwRudderGear Of(KwBpPiece piece)
        {
            return Parse(KwBpData.Text(piece.Data, Hash));
        }

        // Writes only on change, so an unchanged record does not dirty the synced ZDO.
        public static void Save(ZDO zdo, KwRudderGear gear)
        {
            var value = gear != null ? gear.ToString() : "";
            // Missing and cleared both read as "", so saving null over an absent record writes
            // nothing.
            if (zdo.GetString(Hash, "") != value)
            {
                zdo.Set(Hash, value);
            }
        }

        public static bool Same(KwRudderGear a, KwRudderGear b)
        {
            // Two gears compare by their written form, so values that differ only past three
            // decimals are equal.
            var text = a != null ? a.ToString() : "";
            var other = b != null ? b.ToString() : "";
            return text == other;
        }

        // A linked rudder pays for its shaft on top of the tier's recipe: one of the recipe's first
        // item per two metres of run (at least two), and one of its second per five metres (at least
        // one). A refusal costs the tier's recipe only.
        public static List<(string, int)> Cost(KwRudderTier tier, KwBpPiece piece)
        {
            var cost = new List<(string, int)>(tier.Recipe);
            var gear = Of(piece);
            // Recipes with fewer than two items get no shaft charge even when linked.
            if (gear == null || !gear.Linked || tier.Recipe.Length < 2)
            {
                return cost;
            }
            var length = gear.Length;
            // Example: a 7.3 m run adds ceil(3.65) = 4 of the first item and ceil(1.46) = 2 of the
            // second.
            KwBpCost.Add(cost, tier.Recipe[0].Item1, Mathf.Max(2, Mathf.CeilToInt(length / 2f)));
            KwBpCost.Add(cost, tier.Recipe[1].Item1, Mathf.Max(1, Mathf.CeilToInt(length / 5f)));
            return cost;
        }

        private static bool Known(int why)
        {
            return why > 0 && Enum.IsDefined(typeof(KwGearWhy), why);
        }

        private static string Join<T>(T[] items, Func<T, string> one)
        {
            var parts = new List<string>(items.Length);
            foreach (var item in items)
            {
                parts.Add(one(item));
            }
            return string.Join(";", parts);
        }

        private static Vector3[] Points(string text)
        {
            var parts = text.Split(';');
            var corners = new Vector3[parts.Length];
            for (var n = 0; n < parts.Length; n++)
            {
                if (!Point(parts[n], out corners[n]))
                {
                    return null;
                }
            }
            // A single corner, or a field that is empty, gives no run.
            return corners.Length >= 2 ? corners : null; // a run is at least two corners
        }

        private static Vector4[] Hangs(string text)
        {
            // An empty field is a run with no hangers, which is valid; an empty string split by
            // ';' would otherwise give one bad entry.
            if (text.Length == 0)
            {
                return new Vector4[0];
            }
            var parts = text.Split(';');
            var hangers = new Vector4[parts.Length];
            for (var n = 0; n < parts.Length; n++)
            {
                var fields = parts[n].Split(',');
                Vector3 post;
                float height;
                if (fields.Length != 4 || !Point(string.Join(",", fields[0], fields[1], fields[2]), out post)
                    || !Num(fields[3], out height))
                {
                    return null;
                }
                hangers[n] = new Vector4(post.x, post.y, post.z, height);
            }
            return hangers;
        }

        private static string P(Vector3 v)
        {
            return string.Join(",", F(v.x), F(v.y), F(v.z));
        }

        private static string H(Vector4 v)
        {
            return string.Join(",", F(v.x), F(v.y), F(v.z), F(v.w));
        }

        private static bool Point(string text, out Vector3 point)
        {
            var parts = text.Split(',');
            point = Vector3.zero;
            float x, y, z;
            if (parts.Length != 3 || !Num(parts[0], out x) || !Num(parts[1], out y) || !Num(parts[2], out z))
            {
                return false;
            }
            point = new Vector3(x, y, z);
            return true;
        }

        private static string F(float value)
        {
            // Three decimals at most, invariant culture, so the record reads the same under any
            // locale.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool Num(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value) && Mathf.Abs(value) < 1000f;
        }
    }
}
