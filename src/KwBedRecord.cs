/*
 * Holds one bed spawn point aboard a ship: the world id, the ship id, the point in the ship's
 * local frame, and the last world position it was moved to. Format and Parse turn it into and back
 * from seven semicolon-separated fields.
 */
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a spawn point in a bed sits: the ship, the place inside it, and where that put it
    /// in the wider world at the time.
    /// </summary>
    public sealed class KwBedRecord
    {
        public KwBedRecord(long world, long ship, Vector3 local, Vector3 at)
        {
            World = world;
            Ship = ship;
            Local = local;
            At = at;
        }

        public long World { get; }

        public long Ship { get; }

        public Vector3 Local { get; }

        /// <summary>
        /// Settable because KwBedSpawn.Move writes each new world position here after setting the
        /// profile's spawn point.
        /// </summary>
        public Vector3 At { get; set; }

        public string Format()
        {
            // The world id is not written; Parse takes it from its caller, and the save key
            // already names the world.
            return string.Join(";", Ship.ToString(CultureInfo.InvariantCulture),
                               F(Local.x), F(Local.y), F(Local.z),
                               F(At.x), F(At.y), F(At.z));
        }

        public static KwBedRecord Parse(string text, long world)
        {
            string[] parts = (text ?? "").Split(';');
            float[] numbers = new float[6];

            // Anything other than exactly seven fields, an id that does not parse, or ship id 0
            // gives null rather than a partial record.
            if (parts.Length != 7
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                  out long ship) || ship == 0L)
            {
                return null;
            }

            for (int i = 0; i < numbers.Length; i++)
            {
                if (!float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out numbers[i]))
                {
                    return null;
                }
            }

            return new KwBedRecord(world, ship, new Vector3(numbers[0], numbers[1], numbers[2]),
                                   new Vector3(numbers[3], numbers[4], numbers[5]));
        }

        private static string F(float value)
        {
            // Keeps at most three decimals with invariant culture, so 1.23456 becomes "1.235" and
            // 2.0 becomes "2". A reloaded point can therefore differ from the saved one by up to
            // 0.0005 per axis.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
