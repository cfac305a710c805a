using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>One finished scene: where it went and what it proved out on.</summary>
    public sealed class KwPlacedScene
    {
        public KwPlacedScene(string id, Vector3 at,
            List<KwDecorBox> boxes)
        {
            Id = id;
            At = at;
            Boxes = boxes;
        }

        public string Id { get; }
        public Vector3 At { get; }
        public List<KwDecorBox> Boxes { get; }
    }

    /// <summary>What goes on one site, worked out a few tasks per frame.</summary>
    public sealed class KwDecorLayout
    {
        /// <summary>How many density levels there are.</summary>
        public const int Densities = 5;

        /// <summary>The name of plans in no named group.</summary>
        public const string QuayName = "quay furniture";

        private int current;

        private int groups;

        private readonly List<IKwDecorTask> tasks =
            new List<IKwDecorTask>();

        private readonly Dictionary<int, string> names =
            new Dictionary<int, string>();

        public List<KwDecorPlan> Plans { get; } = new List<KwDecorPlan>();

        public List<KwPlacedScene> Scenes { get; }
            = new List<KwPlacedScene>();

        public KwDecorArea Area { get; }

        public System.Random Dice { get; }

        public List<KwEdgeRun> Runs { get; }

        public bool Done { get; private set; }

        public KwDecorLayout(KwDecorArea area, int seed)
        {
            Area = area;
            // The same seed gives the same choices, as long as the calls come in the same order.
            Dice = new System.Random(seed);
            Runs = KwDecorEdges.Runs(area);

            // Tasks run in this order: quay, then scenes in KwDecorScenes order (invalid shapes
            // dropped), then the tiers once.
            tasks.AddRange(KwDecorQuay.Tasks(this));
            foreach (var pick in KwDecorScenes.Order())
            {
                KwDecorScene scene = pick.Item1;
                int count = pick.Item2;
                KwSceneShape shape = new KwSceneShape(scene);
                if (!shape.Valid) continue;
                tasks.Add(new KwSiteSearch(this, shape, count));
            }
            tasks.Add(new KwOnceTask(() =>
                KwDecorTiers.Apply(this)));
        }

        // ------------------------------------------------ advance

        /// <summary>Works on it until a deadline.</summary>
        public void Step(double until)
        {
            // Works until the realtime deadline. If it has already passed, nothing is done, and
            // one task step can run past it.
            while (!Done && Time.realtimeSinceStartupAsDouble < until)
            {
                Next();
            }
        }

        private void Next()
        {
            // After the last task, Finish runs on the next call, so Done comes one step later.
            if (current >= tasks.Count) { Finish(); return; }
            // A task stays current until its Step returns true.
            if (tasks[current].Step()) current++;
        }

        public int Group(string name)
        {
            // Group ids count up from 0 in each layout, and the same name can hold several ids.
            names[groups] = name;
            return groups++;
        }

        /// <summary>What a group is called, on the board and in the plan.</summary>
        public string NameOf(int group)
        {
            // A negative or unknown group counts as quay furniture.
            return group >= 0 && names.TryGetValue(group, out string name)
                ? name : QuayName;
        }

        /// <summary>Adds one if nothing already there or outside minds it.</summary>
        public bool TryAdd(KwDecorPlan plan)
        {
            if (!KwDecorFitCheck.Fits(Area, plan, Plans)) return false;
            Plans.Add(plan);
            return true;
        }

        // -------------------------------------- the finishing touch

        private void Finish()
        {
            // Shift the levels so the lowest in use is one.
            int reached = Densities;
            foreach (KwDecorPlan plan in Plans)
            {
                reached = Mathf.Min(reached, plan.Level);
            }
            foreach (KwDecorPlan plan in Plans)
            {
                // Example: lowest level 3 shifts every plan down by 2. With no plans, reached
                // stays Densities and nothing moves.
                plan.Level -= reached - 1;
            }
            Done = true;
        }

        // --------------------------------------------- one level

        /// <summary>What the density shows; empty until done.</summary>
        public List<KwDecorPlan> Shown(int density)
        {
            // Empty until Done, so a half-worked layout never shows.
            return !Done ? new List<KwDecorPlan>()
                : Plans.FindAll((KwDecorPlan p) => p.Level <= density);
        }

        /// <summary>The groups they belong to, quay furniture last.</summary>
        public List<string> Names(List<KwDecorPlan> shown)
        {
            var names = new List<string>();
            foreach (KwDecorPlan plan in shown)
            {
                string name = NameOf(plan.Group);
                if (!names.Contains(name)) names.Add(name);
            }
            // Quay furniture is moved to the end when present.
            if (names.Remove(QuayName)) names.Add(QuayName);
            return names;
        }
    }
}
