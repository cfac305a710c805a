/*
 * Holds the values used to size and place a cabin: its height and wall insets, the deck planking
 * under its footprint, the sampled site around it, and the hull range it may occupy. KwCabinRange
 * joins with KwCabinSizes in Spec to produce a fitted cabin spec. Each is built once and then
 * read-only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A cabin's sizes: how tall, and how far the walls stand in
    /// from its baseline runs.</summary>
    public readonly struct KwCabinSizes
    {
        public KwCabinSizes(float height, float back, float front, float left, float right)
        {
            Height = height;
            Back = back;
            Front = front;
            Left = left;
            Right = right;
        }

        public float Height { get; }
        public float Back { get; }
        public float Front { get; }
        public float Left { get; }
        public float Right { get; }

        /// <summary>
        /// Sizes come from the spec's asked values rather than the fitted ones, so reshaping starts
        /// from what was requested.
        /// </summary>
        public static KwCabinSizes Of(KwCabinSpec spec)
        {
            KwCabinSpec asked = spec.Asked;
            return new KwCabinSizes(asked.Height, asked.Back.Inset, asked.Front.Inset, asked.Left.Inset, asked.Right.Inset);
        }
    }

    /// <summary>The deck planking under a cabin's footprint, with its levels taken across the footprint.</summary>
    public readonly struct KwDeckRun
    {
        public KwDeckRun(Piece piece, float from, float to, float low, float high)
        {
            Piece = piece;
            From = from;
            To = to;
            Low = low;
            High = high;
        }

        public Piece Piece { get; }
        public float From { get; }
        public float To { get; }
        public float Low { get; }
        public float High { get; }
        /// <summary>
        /// The level halfway across the footprint; a Low of 1 and a High of 1.4 give 1.2.
        /// </summary>
        public float Middle { get { return (Low + High) / 2f; } }
    }

    /// <summary>Where a cabin stands and the hull around it, sampled once.</summary>
    public sealed class KwCabinSite
    {
        public KwCabinSite(Vector3 origin, Vector3 forward, List<KwDeckRun> decks, List<ValueTuple<float, Vector2[], bool>> sections, float bow)
        {
            Origin = origin;
            Forward = forward;
            Decks = decks;
            Sections = sections;
            Bow = bow;
        }

        public Vector3 Origin { get; }
        public Vector3 Forward { get; }
        public List<KwDeckRun> Decks { get; }
        public List<ValueTuple<float, Vector2[], bool>> Sections { get; }
        public float Bow { get; }

        /// <summary>
        /// Matches by reference and returns null when the piece has no run in Decks.
        /// </summary>
        public KwDeckRun? Find(Piece piece)
        {
            foreach (KwDeckRun run in Decks)
            {
                if (run.Piece == piece)
                    return run;
            }
            return null;
        }
    }

    /// <summary>What the hull under a cabin allows: its stations, floor and the
    /// bases its ends and sides stand on.</summary>
    public sealed class KwCabinRange
    {
        public KwCabinRange(Vector3 position, Vector3 direction, List<Station> stations, float floor, float reference, int back, int front, float left, float right)
        {
            Position = position;
            Direction = direction;
            Stations = stations;
            Floor = floor;
            Ref = reference;
            BackHull = back;
            FrontHull = front;
            LeftBase = left;
            RightBase = right;
        }

        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public List<Station> Stations { get; }
        public float Floor { get; }
        public float Ref { get; }
        public int BackHull { get; }
        public int FrontHull { get; }
        public float LeftBase { get; }
        public float RightBase { get; }

        /// <summary>
        /// The last station's X is the run's length, so at least one station must exist or the
        /// index throws.
        /// </summary>
        public float Length { get { return Stations[Stations.Count - 1].X; } }

        public KwCabinSpec Spec(KwCabinSizes sizes)
        {
            // Top is Floor plus Height, the seed starts at 0, and KwCabinFit.Of adjusts the raw
            // spec before it is returned.
            return KwCabinFit.Of(new KwCabinSpec(Stations, Floor, Floor + sizes.Height, Ref, new KwCabinEnd(BackHull, sizes.Back), new KwCabinEnd(FrontHull, sizes.Front), new KwCabinSide(LeftBase, sizes.Left), new KwCabinSide(RightBase, sizes.Right), 0));
        }
    }
}
