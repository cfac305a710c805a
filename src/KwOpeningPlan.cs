/*
 * Collects the outcome of planning openings. Each touched part gets one KwPartCut, holding its
 * working list of openings and what was shown or filled, alongside counters and the first refusal
 * and skip reasons. KwPartMap converts line coordinates to a part's own: u becomes A + B·u, and z
 * becomes z + Dz. KwOpeningWorld carries the world tests, and KwOpeningTarget bundles an existing
 * opening with its floor and the values derived from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwOpeningPlan
    {
        public List<KwPartCut> Parts { get; } = new List<KwPartCut>();
        public int Made { get; set; }
        public int Changed { get; set; }
        public int Filled { get; set; }
        public int Skipped { get; private set; }
        public int Refused { get; private set; }
        public string Why { get; private set; } = "";
        public string SkipWhy { get; private set; } = "";
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// True once any part has shown or filled at least one opening.
        /// </summary>
        public bool Any { get { return Parts.Exists(delegate(KwPartCut p) { return p.Changed; }); } }

        /// <summary>
        /// Returns the cut for the site's part if one exists, so each part appears once; otherwise
        /// it adds a new one.
        /// </summary>
        public KwPartCut Part(KwOpeningSite site)
        {
            KwPartCut part = Parts.Find(delegate(KwPartCut p) { return p.Same(site); });
            if (part == null) Parts.Add(part = new KwPartCut(site));
            return part;
        }
        /// <summary>
        /// Every call is counted, but only the first reason is kept. Skip works the same way.
        /// </summary>
        public void Refuse(string why) { if (Refused++ == 0) Why = why; }
        public void Skip(string why) { if (Skipped++ == 0) SkipWhy = why; }
        /// <summary>
        /// Clears parts and tallies but keeps the refusal and skip counts, their reasons and Notes.
        /// </summary>
        public void Drop()
        {
            Parts.Clear();
            Made = 0;
            Changed = 0;
            Filled = 0;
        }
    }

    public sealed class KwPartCut
    {
        public KwOpeningSite Site { get; }
        public List<KwOpening> Openings { get; }
        public List<(KwOpeningSite, KwOpening)> Shown { get; } = new List<(KwOpeningSite, KwOpening)>();
        public int Filled { get; private set; }
        public bool Changed { get { return Shown.Count > 0 || Filled > 0; } }

        public KwPartCut(KwOpeningSite site)
        {
            Site = site;
            // The site's openings are copied, so edits here work on this plan's own list.
            Openings = new List<KwOpening>(site.Openings);
        }
        /// <summary>
        /// Two sites match when they belong to the same part, comparing Of where set and otherwise
        /// the site itself.
        /// </summary>
        public bool Same(KwOpeningSite site) { return (site.Of ?? site) == (Site.Of ?? Site); }
        public void Add(KwOpeningSite on, KwOpening o) { Openings.Add(o); Shown.Add((on, o)); }
        public void Put(KwOpeningSite on, KwOpening now)
        {
            // Replaces the opening with the same Id in place, or appends it; either way it is
            // recorded as shown.
            int i = Openings.FindIndex(delegate(KwOpening o) { return o.Id == now.Id; });
            if (i >= 0) Openings[i] = now; else Openings.Add(now);
            Shown.Add((on, now));
        }
        /// <summary>
        /// Removes every opening with that Id, but counts one fill only if something was removed.
        /// </summary>
        public void Fill(KwOpening was) { if (Openings.RemoveAll(delegate(KwOpening o) { return o.Id == was.Id; }) > 0) Filled++; }
    }

    public sealed class KwPartMap
    {
        public KwOpeningSite Site { get; }
        public float A { get; }
        public float B { get; }
        public float Dz { get; }
        public float U(float u) { return A + B * u; }
        /// <summary>
        /// Inverse of U: with A 2 and B -1, U(0.5) is 1.5 and Back(1.5) is 0.5.
        /// </summary>
        public float Back(float u) { return (u - A) / B; }
        public float Z(float z) { return z + Dz; }
        public KwPartMap(KwOpeningSite site, float a, float b, float dz) { Site = site; A = a; B = b; Dz = dz; }
        /// <summary>
        /// Identity map, for a part that is its own line.
        /// </summary>
        public static KwPartMap Same(KwOpeningSite site) { return new KwPartMap(site, 0f, 1f, 0f); }
    }

    public sealed class KwOpeningWorld
    {
        public System.Func<KwOpeningSite, KwOpening, bool> Crosses { get; set; }
        public System.Func<KwOpeningSite, KwOpening, bool> Below { get; set; }
    }

    public sealed class KwOpeningTarget
    {
        public KwOpeningSite Site { get; }
        public KwOpening Opening { get; }
        public float? Floor { get; }
        public KwPartValues Values { get; }
        public KwOpeningTarget(KwOpeningSite site, KwOpening opening, float? floor)
        {
            Site = site;
            Opening = opening;
            Floor = floor;
            // Values get the sill height above the floor. A null floor counts as 0, so the
            // absolute sill is used.
            Values = KwOpeningAsk.Of(opening, floor).Values(opening.Sill - (floor ?? 0f));
        }
    }
}
