using UnityEngine;

namespace Broadside
{
    // <summary>A running's walkable places: a grid of places along by lanes
    // across, each with its deck height, and the checks for a step along, a
    // step across and a corner, cached per place for one search.</summary>
    internal sealed class KwGearNodes
    {
        private readonly float[,] heights;
        private readonly sbyte[,] along, across, corner;
        public KwGearNodes(IKwGearWay line, float[] places, float[] ys)
        {
            Line = line;
            Places = places;
            Ys = ys;
            int m = places.Length, l = ys.Length;
            heights = new float[m, l];
            along = new sbyte[m, l];
            across = new sbyte[m, l];
            corner = new sbyte[m, l];
            for (int i = 0; i < m; i++)
                for (int j = 0; j < l; j++)
                    heights[i, j] = line.At(places[i], ys[j]) ?? float.NaN;
        }

        public IKwGearWay Line { get; }
        public float[] Places { get; }
        public float[] Ys { get; }

        // The lane nearest to an athwartship position.
        public int Lane(float y)
        {
            int lane = 0;
            for (int j = 1; j < Ys.Length; j++)
                if (Mathf.Abs(Ys[j] - y) < Mathf.Abs(Ys[lane] - y)) lane = j;
            return lane;
        }

        public bool Valid(int i, int j) => !float.IsNaN(heights[i, j]);
        public Vector3 Point(int i, int j) => new Vector3(Places[i], Ys[j], heights[i, j]);

        public bool Along(int i, int j) =>
            i + 1 < Places.Length && Known(along, i, j,
                () => Valid(i, j) && Valid(i + 1, j) && Line.Run(Point(i, j), Point(i + 1, j)));

        // Over every lane gap between two lanes at least the caller's shortest apart.
        public bool Across(int i, int j, int k, float shortest)
        {
            // A step across must cover at least shortest and never stays in its own lane; every
            // lane gap on the way must be passable, and each gap's check is cached for reuse.
            if (k == j || Mathf.Abs(Ys[k] - Ys[j]) < shortest) return false;
            for (int l = Mathf.Min(j, k); l < Mathf.Max(j, k); l++)
                if (!Known(across, i, l,
                    () => Valid(i, l) && Valid(i, l + 1) && Line.Run(Point(i, l), Point(i, l + 1)))) return false;
            return true;
        }

        public bool Corner(int i, int j) => Known(corner, i, j, () => Valid(i, j) && Line.Corner(Point(i, j)));

        private static bool Known(sbyte[,] cache, int i, int j, System.Func<bool> work)
        {
            // 0 means not yet worked out, 1 passes, 2 fails; work runs at most once per place, so
            // the cache holds only for one grid and one way.
            if (cache[i, j] == 0) cache[i, j] = work() ? (sbyte)1 : (sbyte)2;
            return cache[i, j] == 1;
        }
    }

    // <summary>A cheapest running of a grid: Dijkstra over places by their
    // lanes with two states, went fore or across last, and a bend's flat
    // price paid wherever the way turns, only at a place where a corner
    // fits.</summary>
    internal sealed class KwGearSearch
    {
        private readonly KwGearNodes nodes;
        private readonly float bend, shortest;
        private readonly int lanes;
        private readonly float[] cost;
        private readonly int[] prev;
        private readonly System.Collections.Generic.SortedSet<(float, int)> open
            = new System.Collections.Generic.SortedSet<(float, int)>();
        public KwGearSearch(KwGearNodes nodes, float bend, float shortest)
        {
            this.nodes = nodes;
            this.bend = bend;
            this.shortest = shortest;
            lanes = nodes.Ys.Length;
            // Each place and lane has two states, the last step fore (0) or across (1), so a bend
            // is priced from the state the step leaves.
            int n = nodes.Places.Length * lanes * 2;
            cost = new float[n];
            prev = new int[n];
            for (int s = 0; s < n; s++) (cost[s], prev[s]) = (float.MaxValue, -1);
        }

        public void Seed(int i, int j, int h, float c) => Offer(State(i, j, h), c, -1);

        public System.Collections.Generic.List<(int, int)>? Run(int goalI, int goalJ)
        {
            while (open.Count > 0)
            {
                (float c0, int s) = open.Min;
                open.Remove(open.Min);
                // Offer never removes older entries, so a state can sit in the set more than once;
                // the costlier copies are skipped here.
                if (c0 > cost[s]) continue;   // a cheaper way in was settled later
                int i = s / 2 / lanes, j = s / 2 % lanes, h = s % 2;
                // The goal is reached in either state; the first one taken off the set is the
                // cheapest.
                if (i == goalI && j == goalJ) return Back(s);
                Expand(s, i, j, h, c0);
            }
            return null;
        }

        private void Expand(int s, int i, int j, int h, float c)
        {
            // Steps along only go forward, so the way never turns back aft.
            if (nodes.Along(i, j)) Offer(State(i + 1, j, 0), c + nodes.Places[i + 1] - nodes.Places[i] + Turn(i, j, h, 0), s);
            for (int k = 0; k < lanes; k++)
                if (nodes.Across(i, j, k, shortest))
                    Offer(State(i, k, 1), c + Mathf.Abs(nodes.Ys[k] - nodes.Ys[j]) + Turn(i, j, h, 1), s);
        }

        // A step's bend price: nothing going straight on, the bend where a
        // corner fits, and no way at all where it doesn't.
        private float Turn(int i, int j, int from, int to)
        {
            if (from == to) return 0f;
            // An infinite price makes Offer drop the step, so no turn ever happens where no corner
            // fits.
            return nodes.Corner(i, j) ? bend : float.PositiveInfinity;
        }

        private void Offer(int s, float c, int from)
        {
            // Ties with the cost already held are dropped, so the first way found at a given cost
            // is kept.
            if (float.IsInfinity(c) || c >= cost[s]) return;
            (cost[s], prev[s]) = (c, from);
            open.Add((c, s));
        }

        private int State(int i, int j, int h) => (i * lanes + j) * 2 + h;

        private System.Collections.Generic.List<(int, int)> Back(int s)
        {
            var path = new System.Collections.Generic.List<(int, int)>();
            // Seeds have no previous state, so the trail stops at the seed that started it.
            for (int u = s; u >= 0; u = prev[u]) path.Add((u / 2 / lanes, u / 2 % lanes));
            path.Reverse();
            return path;
        }
    }
}
