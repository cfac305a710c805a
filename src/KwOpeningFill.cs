using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

    /// Placing one type's openings along a span — where each one's bearing begins, what it is made
    /// of, and why any is skipped. Pure but for what reading a piece takes.

    /// Most new openings one stroke along one site or run can make — so a huge N from the player's
    /// own keypad cannot stall one frame while it is tried through.
    public static class KwOpeningFill {
        public const int Most = 60;

        public static KwOpeningPlan Plan(KwOpeningPlacing placing, IEnumerable<float> places,
            KwOpeningContext ctx, out List<(KwOpeningSite, KwOpening)> pair) {
            KwOpeningPlan plan = new();
            pair = Into(plan, placing, places, ctx);
            return plan;
        }

        /// Places each one into the plan, up to Most, and returns the first two placed one right

        /// after the other.

        public static List<(KwOpeningSite, KwOpening)> Into(KwOpeningPlan plan,
            KwOpeningPlacing placing, IEnumerable<float> places, KwOpeningContext ctx) {
            List<(KwOpeningSite, KwOpening)> pair = [];
            (KwOpeningSite, KwOpening)? last = null;
            int made = 0;
            foreach (float place in places) {
                // made counts places that were tried, skipped ones included, so at most 60 are
                // tried.
                if (made++ >= Most) {
                    break;
                }
                (KwOpeningSite, KwOpening)? plain = Spot(plan, placing, place, ctx);
                // pair takes the first two back-to-back successes, so one skip in between restarts
                // the search for a pair.
                if (plain != null && last != null && pair.Count == 0) {
                    pair.AddRange([last.Value, plain.Value]);
                }
                last = plain;
            }
            return pair;
        }

        /// Where one of these sits, to the point the on-screen outline marks: a window's frame
        /// reaches past its sill and its top; a doorway's stands on the sill it was asked for,
        /// the frame spilling above.

        public static (float low, float high) Heights(KwOpeningPlacing placing) {
            KwOpeningAsk ask = placing.Ask;
            float frame = KwOpeningFrames.Width(ask.Framed).Width;
            // A doorway's frame adds only above; a window's adds both below the sill and above its
            // top.
            return placing.Type.Doorway
                ? (placing.Sill, placing.Sill + ask.Tall + frame)
                : (placing.Sill - frame, placing.Sill + ask.High + frame);
        }

        static (KwOpeningSite, KwOpening)? Spot(KwOpeningPlan plan,
            KwOpeningPlacing placing, float u, KwOpeningContext ctx) {
            KwOpeningAsk ask = placing.Ask;
            (float low, float high) = Heights(placing);
            KwPartMap map = placing.Line.Holding(u, ask.Wide / 2f,
                KwOpeningFrames.Width(ask.Framed).Width, low, high);
            if (map == null) {
                plan.Skip("a rib, an end or a corner post there");
                return null;
            }
            (KwOpeningSite site, KwOpening opening, string why) = placing.Type.Doorway
                ? Door(plan, placing, map, u, ctx)
                : Window(plan, placing, map, u, ctx);
            if (why != null) {
                // Lower-cases only the first letter so the reason reads on after the plan's own
                // wording.
                plan.Skip(char.ToLowerInvariant(why[0]) + why.Substring(1));
            } else {
                plan.Made++;
            }
            return why != null ? null : (site, opening);
        }

        static (KwOpeningSite, KwOpening, string) Window(KwOpeningPlan plan,
            KwOpeningPlacing placing, KwPartMap map, float u, KwOpeningContext ctx) {
            KwOpeningAsk ask = placing.Ask;
            KwOpeningSite site = map.Site;
            float along = map.U(u);
            float z = map.Z(placing.Sill + ask.High / 2f);
            KwOpeningSite midpoint = site.At(along, z);
            // Id is taken before Into adds the opening, so each new one gets the next free id.
            KwOpening opening = KwWindowPlan.Shape(midpoint, ask, map.Z(placing.Sill), Id(plan, midpoint));
            return (midpoint, opening, KwWindowPlan.Into(plan, midpoint, opening, ctx.World));
        }

        static (KwOpeningSite, KwOpening, string) Door(KwOpeningPlan plan,
            KwOpeningPlacing placing, KwPartMap map, float u, KwOpeningContext ctx) {
            // The door site is taken 1 m above the sill, so it sits on the wall part the doorway's
            // body reaches.
            KwOpeningSite site = map.Site.At(map.U(u), map.Z(placing.Sill + 1f));
            site.Floor = ctx.Floor(site, site.U, site.Z);
            List<KwPartMap> partners = ctx.Partners(site);
            // A copy, because Fit may change the ask and the placing's own one must stay as it
            // was.
            KwOpeningAsk ask = placing.Ask.Copy();
            string why = KwOpeningPlace.Fit(site, ask, partners);
            KwOpening opening = why == null ? KwDoorwayPlan.Shape(site, ask, Id(plan, site)) : null;
            // A fit failure is reported first, and the plan is only changed once the door fits.
            return (site, opening, why ?? KwDoorwayPlan.Into(plan, site, opening, partners, ctx.World));
        }

        /// One id past both the plan's part and the site's own openings, so two never share one.
        static int Id(KwOpeningPlan plan, KwOpeningSite site)
            => Mathf.Max(KwOpening.Next(plan.Part(site).Openings), KwOpening.Next(site.Openings));
    }
}
