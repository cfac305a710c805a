using System.Collections.Generic;

using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One doorway's plan: on its wall, standing on the deck found inside, with a linked doorway at the mirrored position on
    /// each partner that spans it, or refused whole.
    /// </summary>
    public static class KwDoorwayPlan
    {
        /// <summary>
        /// How far, in metres, a partner's doorway may sit off the mirrored position and still count as this one's twin.
        /// </summary>
        public const float Match = 0.03f;

        /// <summary>
        /// The height a doorway at this spot may have: up to the door limit (or the window limit for a window on a site
        /// with a spec), under the wall's head less the jamb, and under the head of each partner it spans.
        /// </summary>
        public static float Room(KwOpeningSite site, float floor, string frame, List<KwPartMap> partners, bool door = true)
        {
            float jamb = KwOpeningFrames.Width(frame).Item1;
            // A window on a site with a spec may run to 50 m, in effect uncapped; doors stop at
            // 2.4 m.
            float ask = door || site.Spec == null ? 2.4f : 50f;
            float room = Mathf.Min(ask, site.Head - jamb - floor);

            // A partner whose surface the opening reaches caps it at that partner's own head.
            foreach (KwPartMap partner in partners)
            {
                float u = partner.U(site.U), sill = partner.Z(floor);
                var (lo, hi) = partner.Site.Surface.Range(u);

                // The partner counts only if the opening overlaps its surface by more than 2 cm,
                // with the overlap checked to at most 6 m.
                if (InReach(partner, u) && Mathf.Max(lo, sill) < Mathf.Min(hi, sill + Mathf.Min(ask, 6f)) - 0.02f)
                    room = Mathf.Min(room, partner.Site.Head - jamb - sill);
            }

            return room;
        }

        /// <summary>
        /// The doorway that would stand at the spot with the sizes asked, on the deck found inside; nothing where the spot
        /// sits over no deck.
        /// </summary>
        public static KwOpening Shape(KwOpeningSite site, KwOpeningAsk ask, int id) => site.Floor is float floor ?
            new KwOpening(id, site.Wall, "door", site.U, floor, ask.Wide, ask.Tall, ask.Framed, ask.Covered) : null;

        /// <summary>
        /// A new doorway, standing on the deck found inside under its spot, linked across such partners as it spans, refused
        /// where there is no deck inside to stand it on.
        /// </summary>
        public static KwOpeningPlan New(KwOpeningSite site, KwOpeningAsk ask, List<KwPartMap> partners, KwOpeningWorld world)
        {
            var plan = new KwOpeningPlan();
            // The id is taken from the openings already in the plan's cut, so it is unique there.
            var opening = Shape(site, ask, KwOpening.Next(plan.Part(site).Openings));
            string why = opening == null ? "There is no deck inside under it to stand a doorway on" : Into(plan, site, opening, partners, world);

            if (why != null)
                plan.Refuse(why);
            else
                plan.Made = 1;

            Words(plan);

            return plan;
        }

        /// <summary>
        /// Puts a doorway on this spot and its twins on the partners it spans, all or none; the reason it was refused
        /// otherwise.
        /// </summary>
        public static string Into(KwOpeningPlan plan, KwOpeningSite site, KwOpening o, List<KwPartMap> partners, KwOpeningWorld world)
        {
            KwPartCut part = plan.Part(site);
            string why = KwOpeningRules.Refused(site, o, part.Openings, world.Crosses);

            if (why != null)
                return why;

            // Twins are collected first and put only after every partner passes, so a refusal
            // leaves the plan untouched.
            var standing = new List<(KwPartCut, KwOpeningSite, KwOpening)>();

            foreach (KwPartMap partner in partners)
            {
                KwPartCut into = plan.Part(partner.Site);
                // A partner the doorway does not reach yields no twin and is skipped, not refused.
                KwOpening twin = Through(partner, o, KwOpening.Next(into.Openings), "none");

                why = twin == null ? null : KwOpeningRules.Refused(partner.Site, twin, into.Openings, world.Crosses);

                if (why != null)
                    return Partner(partner, why);

                if (twin != null)
                    standing.Add((into, partner.Site, twin));
            }

            part.Put(site, o);

            foreach (var (into, spot, twin) in standing)
                into.Put(spot, twin);

            return null;
        }

        /// <summary>
        /// A partner's refusal, naming where it happened.
        /// </summary>
        static string Partner(KwPartMap map, string why) =>
            $"{(map.Site.Planking ? "In the hull's planking under it" : "In the cabin's side over it")}: {why[0].ToString().ToLowerInvariant()}{why.Substring(1)}";

        /// <summary>
        /// A changed doorway's plan, on its own spot and on the partners linked with it, whole or refused, or filled with its
        /// twins when asked.
        /// </summary>
        public static KwOpeningPlan Change(KwOpeningSite site, KwOpening was, KwOpeningAsk ask, List<KwPartMap> partners, KwOpeningWorld world)
        {
            var plan = new KwOpeningPlan();
            ChangeInto(plan, site, was, ask, partners, world);
            Words(plan);

            return plan;
        }

        static bool ChangeInto(KwOpeningPlan plan, KwOpeningSite site, KwOpening was, KwOpeningAsk ask, List<KwPartMap> partners, KwOpeningWorld world)
        {
            if (ask.Filled)
            {
                // Filling removes this doorway and every twin found at the mirrored position.
                plan.Part(site).Fill(was);

                foreach (KwPartMap map in partners)
                {
                    KwOpening twin = Twin(map, was);

                    if (twin != null)
                        plan.Part(map.Site).Fill(twin);
                }

                plan.Filled++;

                return true;
            }

            // Where a partner's twin already has a door, the door asked for goes to the twins and this one stays uncovered.
            bool shared = ask.Covered != "none" && partners.Exists(map => Twin(map, was)?.HasDoor == true);
            var o = was.With("door", was.U, was.Sill, ask.Wide, ask.Tall, ask.Framed, shared ? "none" : ask.Covered);
            string why = Changes(plan, site, o, was, partners, shared ? ask.Covered : "none", world);

            if (why != null)
                plan.Refuse(why);
            else
                plan.Changed++;

            return why == null;
        }

        static string Changes(KwOpeningPlan plan, KwOpeningSite site, KwOpening o, KwOpening was, List<KwPartMap> partners, string door, KwOpeningWorld world)
        {
            KwPartCut cut = plan.Part(site);
            string why = KwOpeningRules.Refused(site, o, cut.Openings, world.Crosses);

            if (why != null)
                return why;

            var steps = new List<System.Action> { () => cut.Put(site, o) };

            foreach (KwPartMap map in partners)
            {
                KwPartCut other = plan.Part(map.Site);
                KwOpening old = Twin(map, was);
                // An existing twin keeps its id; only a twin that already had a door takes the
                // door passed in.
                KwOpening twin = Through(map, o, old?.Id ?? KwOpening.Next(other.Openings), old is { HasDoor: true } ? door : "none");

                why = twin == null ? null : KwOpeningRules.Refused(map.Site, twin, other.Openings, world.Crosses);

                if (why != null)
                    return Partner(map, why);

                if (twin != null)
                    steps.Add(() => other.Put(map.Site, twin));
                else if (old != null)
                    steps.Add(() => other.Fill(old)); // The changed doorway no longer spans this partner: its old twin is filled
            }

            // Steps run only after every partner passed, so a change is all or none.
            steps.ForEach(step => step());

            return null;
        }

        /// <summary>
        /// The plan's notes where a doorway goes through both a cabin's side and the hull's planking, or up through the sheer.
        /// </summary>
        static void Words(KwOpeningPlan plan)
        {
            bool cabin = false, hull = false, over = false;

            foreach (KwPartCut part in plan.Parts)
                foreach (var (spot, o) in part.Shown)
                {
                    // Note the flags are crossed: "cabin" is set by planking spots and "hull" by
                    // the rest; either way a note needs one of each.
                    cabin |= spot.Planking;
                    hull |= !spot.Planking;
                    // 1 cm above the surface top at the doorway's position counts as running
                    // through the sheer.
                    over |= spot.Planking && o.Top > spot.Surface.Range(o.U).Item2 + 0.01f;
                }

            if (cabin && hull)
                plan.Notes.Add("It goes through the cabin's side and the hull's planking under it.");
            else if (over)
                plan.Notes.Add("It runs up through the sheer; a railing on the sheer stays over it.");
        }

        /// <summary>
        /// Where across a partner the doorway on this spot spans, at its own width and height; nothing where it does not.
        /// </summary>
        public static KwOpening Through(KwPartMap map, KwOpening o, int id, string cover)
        {
            float u = map.U(o.U), sill = map.Z(o.Sill);
            var (lo, hi) = map.Site.Surface.Range(u);

            // A 2 cm overlap at least is needed, matching the test in Room.
            if (!InReach(map, u) || Mathf.Max(lo, sill) > Mathf.Min(hi, sill + o.Height) - 0.02f)
                return null;

            return new KwOpening(id, map.Site.Wall, "door", u, sill, o.Width, o.Height, o.Frame, cover);
        }

        /// <summary>
        /// The partner's own doorway linked to this one, at the mirrored position.
        /// </summary>
        public static KwOpening Twin(KwPartMap map, KwOpening was)
        {
            float u = map.U(was.U), sill = map.Z(was.Sill);

            // Both position and sill must agree within Match (3 cm) on the same wall to count as
            // twin.
            return map.Site.Openings.Find(o => o.IsDoorway && o.Wall == map.Site.Wall &&
                Mathf.Abs(o.U - u) < Match && Mathf.Abs(o.Sill - sill) < Match);
        }

        static bool InReach(KwPartMap map, float u)
        {
            var (lo, hi) = map.Site.Surface.Reach;

            return u >= lo && u <= hi;
        }
    }
}
