/*
 * Works out where one window or doorway lands when a player aims at a spot, returning a
 * KwOpeningPlacing whose Plan holds either the cut or a refusal. Window snaps the sill height from
 * the aimed height, while Door stands the sill on the deck found below and refuses if there is
 * none. Both then call Along to snap the position along the aimed section and, on planked lines,
 * step it off ribs. Both then take the part map that holds the whole framed opening and build the
 * plan in that part's coordinates. Each works on a copy of the type's ask, so Fit can lower Tall
 * without changing the type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwOpeningPlace
    {
        public static KwOpeningPlacing At(KwOpeningSite aimed, KwOpeningType type, KwOpeningContext ctx)
        {
            return type.Doorway ? Door(aimed, type, ctx) : Window(aimed, type, ctx);
        }

        static KwOpeningPlacing Window(KwOpeningSite aimed, KwOpeningType type, KwOpeningContext ctx)
        {
            // The ask is copied here, so later changes such as Fit clipping Tall stay with this
            // placing.
            KwOpeningPlacing placing = new KwOpeningPlacing(type, type.Ask.Copy(), ctx.Line(aimed));
            KwOpeningAsk ask = placing.Ask;
            float frame = KwOpeningFrames.Width(ask.Framed).Width;

            // The floor may be null, and it is passed to the sill snap as is. The sill starts from
            // the height that centres the opening on the aimed Z: Z 2.0 with High 0.8 gives 1.6
            // before snapping.
            float? floor = ctx.Floor(aimed, KwOpeningSnap.Round(aimed.U, 0.1f), aimed.Z);
            (float Sill, string Words) snapped = KwOpeningSnap.Sill(aimed.Z - ask.High / 2f, placing.Line, floor, ask.Above);
            placing.Sill = snapped.Sill;
            placing.Sited = true;

            // Along gets the vertical band the framed window fills, from the sill minus the frame
            // up to the top plus the frame.
            Along(placing, aimed, ctx, snapped.Sill - frame, snapped.Sill + ask.High + frame);
            // Notes from the along-line snap come first, then the sill note, joined by Join.
            placing.Words = KwOpeningPlace.Join(placing.Words, snapped.Words);

            // The part that holds the whole framed opening is preferred; otherwise the part
            // reaching placing.U is used.
            KwPartMap map = placing.Line.Holding(placing.U, ask.Wide / 2f, frame,
                                                 snapped.Sill - frame, snapped.Sill + ask.High + frame)
                            ?? placing.Line.Reaching(placing.U);
            // The site is re-expressed in that part's own coordinates, with U through map.U and
            // height through map.Z, at the opening's mid-height.
            KwOpeningSite site = map.Site.At(map.U(placing.U), map.Z(snapped.Sill + ask.High / 2f));
            placing.Plan = KwWindowPlan.New(site, ask, map.Z(snapped.Sill), ctx.World);
            return placing;
        }

        static KwOpeningPlacing Door(KwOpeningSite aimed, KwOpeningType type, KwOpeningContext ctx)
        {
            KwOpeningPlacing placing = new KwOpeningPlacing(type, type.Ask.Copy(), ctx.Line(aimed));
            KwOpeningAsk ask = placing.Ask;

            float? floor = ctx.Floor(aimed, aimed.U, aimed.Z);
            // A doorway needs a deck. Without one, the placing is returned with a refusal plan,
            // and Sited stays false.
            if (floor == null) return Refused(placing, "There is no deck inside under this spot to stand a doorway on");

            float frame = KwOpeningFrames.Width(ask.Framed).Width;
            // The doorway sill sits on the floor itself. U starts at the aim until Along moves it.
            placing.Sill = floor.Value;
            placing.U = aimed.U;
            placing.Sited = true;
            // The band has no frame below, since the doorway starts at the deck.
            Along(placing, aimed, ctx, floor.Value, floor.Value + ask.Tall + frame);

            KwPartMap map = placing.Line.Holding(placing.U, ask.Wide / 2f, frame,
                                                 floor.Value, floor.Value + ask.Tall + frame)
                            ?? placing.Line.Reaching(placing.U);
            // The site is taken one metre above the deck in the mapped part's coordinates. Its
            // floor is then probed again there, so Fit reads the deck under the part actually
            // being cut.
            KwOpeningSite site = map.Site.At(map.U(placing.U), map.Z(floor.Value + 1f));
            site.Floor = ctx.Floor(site, site.U, site.Z);

            List<KwPartMap> partners = ctx.Partners(site);
            // Fit must run before KwDoorwayPlan.New, because it may lower ask.Tall.
            string why = Fit(site, ask, partners);
            placing.Plan = why != null ? Refusal(why) : KwDoorwayPlan.New(site, ask, partners, ctx.World);
            return placing;
        }

        /// <summary>
        /// Refuses when headroom is under 1.6 m for a doorway with a door (Covered not "none") or 1
        /// m without one, allowing 5 mm of slack. Otherwise it clips Tall to the headroom rounded
        /// down to 5 cm. Example: room 1.93 gives floor(38.6) = 38, so 1.90; Tall 2.0 becomes 1.90,
        /// and Tall 1.8 stays. The 0.001 keeps room 1.95 at 1.95 despite float error.
        /// </summary>
        public static string Fit(KwOpeningSite site, KwOpeningAsk ask, List<KwPartMap> partners)
        {
            if (site.Floor == null) return "There is no deck inside under this spot to stand a doorway on";
            bool covered = ask.Covered != "none";
            float room = KwDoorwayPlan.Room(site, site.Floor.Value, ask.Framed, partners, covered);
            float need = covered ? 1.6f : 1f;
            if (room < need - 0.005f)
                return string.Format("Too low for a doorway: {0:0.00} m under its frame here, and one {1}is at least {2:0.0} m high",
                                     Mathf.Max(0f, room), covered ? "with a door " : "", need);
            ask.Tall = Mathf.Min(ask.Tall, Mathf.Floor(room / 0.05f + 0.001f) * 0.05f);
            return null;
        }

        /// <summary>
        /// Snaps U within the aimed section only. The footprint is Wide plus two frames plus 3 cm:
        /// Wide 0.8 with a 0.1 frame gives 1.03, and the spacing never falls below it. With no free
        /// span near the snapped U, that U is kept; otherwise OffRib may shift it.
        /// </summary>
        static void Along(KwOpeningPlacing placing, KwOpeningSite aimed, KwOpeningContext ctx, float z0, float z1)
        {
            KwOpeningAsk ask = placing.Ask;
            float frame = KwOpeningFrames.Width(ask.Framed).Width;
            float footprint = ask.Wide + 2f * frame + 0.03f;
            object section = placing.Line.Aimed;

            KwOpeningLine within = placing.Line.Within(section);
            List<KwFreeSpan> spans = KwOpeningRun.Of(placing.Line, z0, z1, ctx, null).FindAll(
                delegate(KwFreeSpan s) { return Equals(s.Section, section); });
            float step = KwOpeningSpacing.Of(ctx.Tool, within, ctx.MiddleOf, within.Nearest(aimed.U), Mathf.Max(placing.Type.Spacing, footprint));
            placing.Spacing = Mathf.Max(step, footprint);
            (float U, string Words) snapped = KwOpeningSnap.Along(aimed.U, within, placing.Spacing, spans, ask.Wide + 2f * frame);

            KwFreeSpan? picked = KwOpeningRun.Nearest(spans, snapped.U, null);
            if (picked == null) { placing.U = snapped.U; placing.Words = snapped.Words; return; }

            (float U, string Words) rib = OffRib(placing, picked.Value, snapped.U, snapped.Words, z0, z1);
            placing.U = rib.U;
            placing.Words = rib.Words;
        }

        /// <summary>
        /// Acts only on planked lines where no single part holds the framed opening at u. It asks
        /// Held for a position inside the span, inset by half the width plus the frame. The note
        /// names whichever span end is nearer, and it is capitalised when it is the first note.
        /// </summary>
        static (float U, string Words) OffRib(KwOpeningPlacing placing, KwFreeSpan span, float u, string words,
                                              float z0, float z1)
        {
            float half = placing.Ask.Wide / 2f;
            float frame = KwOpeningFrames.Width(placing.Ask.Framed).Width;
            if (!placing.Line.Maps[0].Site.Planking || placing.Line.Holding(u, half, frame, z0, z1) != null)
                return (u, words);
            float? moved = placing.Line.Held(u, half, frame, z0, z1,
                                             span.Lo + half + frame, span.Hi - half - frame);
            if (moved == null) return (u, words);
            string note = Mathf.Abs(u - span.Lo) <= Mathf.Abs(span.Hi - u) ? span.LoName : span.HiName;
            note = note == "the keel end" ? "moved off the keel end" : "moved off a rib";
            return (moved.Value, words.Length == 0 ? "M" + note.Substring(1) : Join(words, note));
        }

        static KwOpeningPlacing Refused(KwOpeningPlacing placing, string why)
        {
            placing.Plan = Refusal(why);
            return placing;
        }

        /// <summary>
        /// The plan carries no parts, and the reason becomes its Why.
        /// </summary>
        public static KwOpeningPlan Refusal(string why)
        {
            KwOpeningPlan plan = new KwOpeningPlan();
            plan.Refuse(why);
            return plan;
        }

        /// <summary>
        /// Empty strings are dropped, so "a" and "" gives "a", and two notes are joined with "; ".
        /// </summary>
        public static string Join(string a, string b) { return a.Length == 0 ? b : (b.Length == 0 ? a : a + "; " + b); }
    }
}
