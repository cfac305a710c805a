/*
 * Edits a whole row of wall openings at once and checks where a single opening may stand.
 * KwOpeningRowEdit opens a form session for the clicked opening, with a planner that
 * KwOpeningRowSet answers. KwOpeningRowSet gathers the row from openings level with the clicked
 * one, in its section and inside the nearest free stretch. Its plan fills in every member and,
 * unless the ask is Filled, spreads the chosen count across the stretch again. KwOpeningRowShown
 * caches a preview row between frames, keyed on values rounded to thousandths. KwOpeningRules
 * returns the first refusal message for one opening, or null, and KwOpeningRun works out the free
 * stretches that both the edit and the preview lay rows into.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Changing a whole row of openings at once: what is set goes to every member, laid out again
    // evenly across the stretch they stand in (or around the clicked one if there is none).
    public static class KwOpeningRowEdit
    {
        /// <summary>
        /// Returns false, and starts nothing, when the clicked opening cannot be found on the line
        /// at this site. Otherwise it starts a session and returns true. The count in the title is
        /// the row's size when the session opens, and it stays fixed after that.
        /// </summary>
        public static bool Open(Player player, string tool, KwOpeningSite site, KwOpening was, KwOpeningAsk ask,
                                Func<KwOpeningAsk, List<KwField>> rows)
        {
            KwOpeningContext ctx = KwOpeningReads.Context(tool);
            KwOpeningRowSet set = KwOpeningRowSet.Of(site, was, ctx);
            if (set == null)
            {
                return false;
            }
            (string one, string many) = KwOpeningWords.Kind(tool);
            string title = $"Change a row of {set.Count} {many}";
            Func<KwOpeningAsk, KwFormValues, List<KwField>> fields = (a, form) =>
                Numbered(rows(a), a, form == null ? set.Count : KwOpeningForm.Count(form) ?? set.Count, set.Most(a));
            KwOpeningWorld world = KwOpeningSession.World(site);
            // The session receives the first fields, the planner, the lead text, the kind's words
            // and the keep step. It also gets a reshaper that rebuilds the fields with Most as a
            // suffix, and the members' present positions to show while editing.
            KwOpeningSession.Start(player, title, fields(ask, null), site, world, Planner(set, ask, ctx),
                form => Lead(set, many, KwOpeningForm.Read(form, ask)), (one, many),
                form => Keep(tool, KwOpeningForm.Read(form, ask)),
                KwOpeningForm.Reshaper(title, ask, fields, a => $" {set.Most(a)}"),
                KwOpeningSession.Still(set.Shown()));
            return true;
        }

        /// <summary>
        /// `first` is captured once per planner and set by the first form read. Later reads compare
        /// against it, so Plan returns an empty plan for as long as the values and count match the
        /// opening state. On the very first call, first and now are the same object.
        /// </summary>
        private static Func<KwFormValues, KwOpeningPlan> Planner(KwOpeningRowSet set, KwOpeningAsk was, KwOpeningContext ctx)
        {
            KwPartValues first = null;
            return form =>
            {
                KwOpeningAsk ask = KwOpeningForm.Read(form, was);
                KwPartValues now = Values(ask);
                return set.Plan(ask, KwOpeningForm.Count(form) ?? set.Count, first ??= now, now, ctx);
            };
        }

        /// <summary>
        /// For a door, 0 is passed in place of ask.Above. A door's Above therefore never reaches
        /// the values that Plan compares.
        /// </summary>
        public static KwPartValues Values(KwOpeningAsk ask) => ask.Values(ask.Kind == "door" ? 0f : ask.Above);

        /// <summary>
        /// Changes the list that rows returned and hands back that same list. The count row is
        /// inserted second, after the first field, and only when the ask is not filling in.
        /// </summary>
        private static List<KwField> Numbered(List<KwField> fields, KwOpeningAsk ask, int count, int most)
        {
            if (!ask.Filled)
            {
                fields.Insert(1, KwOpeningForm.NumberRow(count, most));
            }
            return fields;
        }

        /// <summary>
        /// The row text adds a description of the stretch only when its LoName is non-empty, with
        /// "Centred " dropped from it. A stretch made by Round has empty names, so it gets no
        /// description.
        /// </summary>
        private static string Lead(KwOpeningRowSet set, string many, KwOpeningAsk ask) =>
            ask.Filled
                ? $"Fill in: the row's {set.Count} {many} filled in, the wall made whole again."
                : $"A row of {set.Count}{(set.Span.LoName.Length > 0 ? " " + KwOpeningSpans.Words(set.Span).Replace("Centred ", "") : "")}: what you set goes to them all, laid out again evenly spread across it.";

        /// <summary>
        /// A fill-in ask is never stored as the tool's current settings. Only an ask that keeps
        /// openings is stored.
        /// </summary>
        private static void Keep(string tool, KwOpeningAsk ask)
        {
            if (!ask.Filled)
            {
                KwOpeningCurrent.Of(tool).Keep(ask);
            }
        }
    }

    // The clicked opening together with the others at its sill, in its section, that stand in the
    // same free stretch: the row an edit applies to.
    public sealed class KwOpeningRowSet
    {
        /// <summary>
        /// Two sills count as level when they differ by at most this much, for example 1.00 and
        /// 1.04, but not 1.00 and 1.06.
        /// </summary>
        public const float Level = 0.05f;

        private KwOpeningRowSet(KwOpeningLine line, KwLineOpening clicked, List<KwLineOpening> members, KwFreeSpan span)
        {
            Line = line;
            Clicked = clicked;
            Members = members;
            Span = span;
        }

        public KwOpeningLine Line { get; }
        public KwLineOpening Clicked { get; }
        public List<KwLineOpening> Members { get; }
        public KwFreeSpan Span { get; }
        public int Count => Members.Count;

        /// <summary>
        /// The clicked opening is matched by Id, Wall and site together. The row's stretch is then
        /// read between the clicked opening's frame bottom and top. If no free stretch lies in its
        /// section, a stretch just covering the clicked opening and its frame is used instead.
        /// </summary>
        public static KwOpeningRowSet Of(KwOpeningSite site, KwOpening clicked, KwOpeningContext ctx)
        {
            KwOpeningLine line = ctx.Line(site);
            KwLineOpening at = line.Openings.Find(o => o.Opening.Id == clicked.Id && o.Opening.Wall == clicked.Wall && Same(o.Map.Site, site));
            if (at == null)
            {
                return null;
            }
            object section = KwOpeningLine.Section(at.Map);
            // Only openings at the clicked one's sill and in its section can belong to its row.
            List<KwLineOpening> level = line.Openings.FindAll(o => Mathf.Abs(o.Sill - at.Sill) <= Level && Equals(KwOpeningLine.Section(o.Map), section));
            (float bottom, float top) = Heights(at.Opening, at.Sill);
            // Openings at this level are skipped, so the stretch runs through the row's own
            // members. Openings at other heights still cut it.
            List<KwFreeSpan> spans = KwOpeningRun.Of(line, bottom, top, ctx, (map, o) => level.Exists(l => ReferenceEquals(l.Map, map) && l.Opening.Id == o.Id));
            KwFreeSpan span = KwOpeningRun.Nearest(spans, at.U, section) ?? Round(at);
            // Members may stand up to 0.01 past either end of the stretch. The clicked opening is
            // always a member, even when it lies outside the stretch.
            List<KwLineOpening> members = level.FindAll(o => ReferenceEquals(o, at) || (o.U >= span.Lo - 0.01f && o.U <= span.Hi + 0.01f));
            return new KwOpeningRowSet(line, at, members, span);
        }

        /// <summary>
        /// When the new footprint is no larger than the clicked opening's present one (within
        /// 0.001), the row's present size is always allowed. For example, 5 members where Fit gives
        /// 4 still yields 5. A larger footprint is limited to what Fit gives for the stretch.
        /// </summary>
        public int Most(KwOpeningAsk ask)
        {
            float was = KwOpeningRow.Footprint(KwOpeningAsk.Of(Clicked.Opening));
            float now = KwOpeningRow.Footprint(ask);
            int would = KwOpeningRow.Fit(Span.Length, now);
            return now <= was + 0.001f ? Mathf.Max(Count, would) : would;
        }

        // Where each member stands now, at its middle height, with the opening itself.
        public List<(KwOpeningSite, KwOpening)> Shown() =>
            Members.ConvertAll(m => (m.Map.Site.At(m.Opening.U, m.Opening.Sill + m.Opening.Height / 2f), m.Opening));

        /// <summary>
        /// An ask that keeps openings, with an unchanged count and no changed values, plans
        /// nothing. Otherwise every member is filled in first. Filling in stops there, while a
        /// change goes on to lay out the new row.
        /// </summary>
        public KwOpeningPlan Plan(KwOpeningAsk ask, int count, KwPartValues first, KwPartValues now, KwOpeningContext ctx)
        {
            KwOpeningPlan plan = new KwOpeningPlan();
            if (!ask.Filled && count == Count && KwPartValues.Changed(first, now).Count == 0)
            {
                return plan;
            }
            foreach (KwLineOpening m in Members)
            {
                FillIn(plan, m, ctx);
            }
            if (ask.Filled)
            {
                return plan;
            }
            KwOpeningPlacing placing = Placing(ask, ctx);
            // The count is clamped from 1 up to Most for the new ask, so a form count above what
            // fits is cut down.
            count = Mathf.Clamp(count, 1, Most(ask));
            (float z0, float z1) = KwOpeningFill.Heights(placing);
            // The stretch is read again at the new placing's heights, with the members skipped so
            // their places count as free. If nothing is found in the clicked section, the row's
            // original stretch is used.
            KwFreeSpan span = KwOpeningRun.Nearest(KwOpeningRun.Of(Line, z0, z1, ctx, Skip), Clicked.U, KwOpeningLine.Section(Clicked.Map)) ?? Span;
            KwOpeningFill.Into(plan, placing, KwOpeningRow.Spread(placing, span, count, out _), ctx);
            return plan;
        }

        // Fills in a member's opening; for a doorway, its twin on the walls it passes through too.
        private static void FillIn(KwOpeningPlan plan, KwLineOpening m, KwOpeningContext ctx)
        {
            // Filled counts members only. Twins filled on partner walls are not counted.
            KwOpeningSite site = m.Map.Site;
            plan.Part(site).Fill(m.Opening);
            plan.Filled++;
            if (!m.Opening.IsDoorway)
            {
                return;
            }
            // Partner walls are looked up at a point 1 above the doorway's sill, inside its
            // opening. A partner whose twin is null is passed over.
            foreach (KwPartMap map in ctx.Partners(site.At(m.Opening.U, m.Opening.Sill + 1f)))
            {
                KwOpening twin = KwDoorwayPlan.Twin(map, m.Opening);
                if (twin != null)
                {
                    plan.Part(map.Site).Fill(twin);
                }
            }
        }

        /// <summary>
        /// A doorway keeps the clicked sill. Any other kind is placed ask.Above over the floor at
        /// that spot, shifted by the map's Dz, and over 0 when there is no floor. For example,
        /// floor 2.3, Dz 0.3 and Above 0.9 give a sill of 2.9.
        /// </summary>
        private KwOpeningPlacing Placing(KwOpeningAsk ask, KwOpeningContext ctx)
        {
            KwOpening o = Clicked.Opening;
            float sill = Clicked.Sill;
            if (!o.IsDoorway)
            {
                float? floor = ctx.Floor(Clicked.Map.Site, o.U, o.Sill);
                sill = (floor.HasValue ? floor.Value - Clicked.Map.Dz : 0f) + ask.Above;
            }
            return new KwOpeningPlacing(KwOpeningTypes.Own(ask), ask.Copy(), Line) { U = Clicked.U, Sill = sill, Sited = true };
        }

        /// <summary>
        /// The same test that Of uses for level openings, applied to the row's members.
        /// </summary>
        private bool Skip(KwPartMap map, KwOpening o) => Members.Exists(m => ReferenceEquals(m.Map, map) && m.Opening.Id == o.Id);

        /// <summary>
        /// The height band that an opening and its frame take. With sill 1, height 0.8 and frame
        /// 0.1, a window gives 0.9 to 1.9 and a doorway gives 1.0 to 1.9, because a doorway has no
        /// frame below its sill.
        /// </summary>
        private static (float, float) Heights(KwOpening o, float sill)
        {
            float wide = KwOpeningFrames.Width(o.Frame).Width;
            return (o.IsDoorway ? sill : sill - wide, sill + o.Height + wide);
        }

        private static KwFreeSpan Round(KwLineOpening c)
        {
            // The half-width includes the frame. A 0.6 wide opening with a 0.1 frame at U 2 gives
            // 1.6 to 2.4, with empty names and no section.
            float half = c.Opening.Width / 2f + KwOpeningFrames.Width(c.Opening.Frame).Width;
            return new KwFreeSpan(c.U - half, c.U + half, "", "", null);
        }

        /// <summary>
        /// Sites are compared through their Of when it is set, so two sites sharing one Of match.
        /// </summary>
        private static bool Same(KwOpeningSite a, KwOpeningSite b) => (a.Of ?? a) == (b.Of ?? b);
    }

    // The row a placing would lay out in the stretch aimed at, kept between frames and laid out
    // again only when something it depends on has changed (and not more often than Every).
    public static class KwOpeningRowShown
    {
        /// <summary>
        /// Time.time is in seconds, so a preview for the same tool is laid out at most about seven
        /// times a second.
        /// </summary>
        private const float Every = 0.15f;
        /// <summary>
        /// The line and the rounded heights that the cached `spans` were read for.
        /// </summary>
        private static (KwOpeningLine, int, int) spansFor;
        /// <summary>
        /// The tool, type, line, stretch ends, count, sill and Tall of the last layout, with the
        /// lengths rounded to thousandths.
        /// </summary>
        private static (string, KwOpeningType, KwOpeningLine, int, int, int, int, int) key;
        private static KwOpeningRowPlan shown;
        private static float next;

        /// <summary>
        /// Returns null when no stretch is found, including every unsited placing, because Spans
        /// gives an empty list for those. A changed key for the same tool still returns the cached
        /// row until `next` has passed. A different tool always lays out again.
        /// </summary>
        public static KwOpeningRowPlan Of(string tool, KwOpeningPlacing placing, float aimed)
        {
            KwFreeSpan? span = KwOpeningRun.Nearest(Spans(tool, placing), aimed, placing.Line.Aimed);
            if (!span.HasValue)
            {
                return null;
            }
            int count = KwOpeningRow.Count(span.Value, placing, KwOpeningCurrent.Of(tool).Row);
            (string, KwOpeningType, KwOpeningLine, int, int, int, int, int) now =
                (tool, placing.Type, placing.Line, Mm(span.Value.Lo), Mm(span.Value.Hi), count, Mm(placing.Sill), Mm(placing.Ask.Tall));
            if (shown != null && (now.Equals(key) || (Time.time < next && key.Item1 == tool)))
            {
                return shown;
            }
            key = now;
            next = Time.time + Every;
            shown = KwOpeningRow.Lay(placing, span.Value, count, KwOpeningReads.Context(tool));
            // A non-empty plan touching a ward is replaced by a refusal. The returned row keeps
            // its layout but carries that refusal as its plan.
            if (shown.Plan.Any && KwOpeningWork.Warded(shown.Plan))
            {
                shown.Plan = KwOpeningPlace.Refusal("A ward you have no access to keeps this part as it is");
            }
            return shown;
        }

        /// <summary>
        /// When the cached preview belongs to this tool, stepping starts from its count and is
        /// capped by its Most. Otherwise it starts from the stored Row, or 1, and is capped at 60.
        /// For example, a row of 3 stepped by -5 becomes 1.
        /// </summary>
        public static void Step(string tool, int notches)
        {
            KwOpeningCurrent current = KwOpeningCurrent.Of(tool);
            bool ours = shown != null && key.Item1 == tool;
            int count = ours ? shown.Count : current.Row ?? 1;
            int most = ours ? shown.Most : 60;
            current.Row = Mathf.Clamp(count + notches, 1, most);
        }

        /// <summary>
        /// Clears every cache, so the next call to Of reads the stretches and lays out the row
        /// again.
        /// </summary>
        public static void Forget()
        {
            shown = null;
            key = default;
            spansFor = default;
            next = 0f;
            spans = new List<KwFreeSpan>();
        }

        private static List<KwFreeSpan> Spans(string tool, KwOpeningPlacing placing)
        {
            (float z0, float z1) = KwOpeningFill.Heights(placing);
            (KwOpeningLine, int, int) at = (placing.Line, Mm(z0), Mm(z1));
            // An unsited placing gets a fresh empty list and leaves the cache as it was.
            if (!placing.Sited)
            {
                return new List<KwFreeSpan>();
            }
            // The stretches are read again only when the line or the rounded heights differ from
            // the last read.
            if (!at.Equals(spansFor))
            {
                List<KwFreeSpan> read = KwOpeningRow.Spans(placing, KwOpeningReads.Context(tool));
                spansFor = at;
                spans = read;
            }
            return spans;
        }

        /// <summary>
        /// Rounds to thousandths as an integer, so 1.2344 and 1.2341 both give 1234. Jitter below
        /// that level leaves the keys equal.
        /// </summary>
        private static int Mm(float value) => Mathf.RoundToInt(value * 1000f);

        /// <summary>
        /// The cached stretches, returned to callers as the same list each time until the next
        /// read.
        /// </summary>
        private static List<KwFreeSpan> spans = new List<KwFreeSpan>();
    }

    // What may stand on a wall, and why not: the kind's own limits, the wall's ends and heights,
    // overlaps with the other openings and, on a hull, the decks inside it.
    public static class KwOpeningRules
    {
        /// <summary>
        /// Each outline is grown by half of this, so two openings must stand at least this far
        /// apart, frames included.
        /// </summary>
        public const float Gap = 0.03f;

        /// <summary>
        /// Size limits are tested with this much leeway either way.
        /// </summary>
        private const float Slack = 0.005f;
        private const float MinWindow = 0.25f;
        private const float MaxWindow = 1.5f;
        private const float DoorMin = 1.2f;
        private const float DoorMax = 2.4f;
        private const float DoorMinHigh = 1.6f;
        private const float OpenMinHigh = 1f;
        /// <summary>
        /// Clear and PostClear appear here only in the messages they are quoted in.
        /// </summary>
        private const float Clear = 0.1f;
        private const float PostClear = 0.24f;

        /// <summary>
        /// Checks run in this order, and the first non-null message is returned. Null means the
        /// opening may stand. Without `crosses`, the deck check passes.
        /// </summary>
        public static string Refused(KwOpeningSite site, KwOpening o, IEnumerable<KwOpening> others,
                                     Func<KwOpeningSite, KwOpening, bool> crosses = null) =>
            Kind(o) ?? Ends(site, o) ?? Heights(site, o) ?? Overlaps(o, others) ?? Deck(site, o, crosses);

        // What the kind itself refuses: a cover its shape cannot take, and sizes outside its range
        // (a doorway's depending on whether it has a door in it).
        private static string Kind(KwOpening o)
        {
            if (!KwOpeningShape.Covers(o.Shape, o.Cover))
            {
                return Named(o.Shape) + " takes " + Takes(o.Shape);
            }
            if (o.IsDoorway)
            {
                return o.HasDoor ? Door(o) : Open(o);
            }
            // Both sides must lie from 0.25 to 1.5. A 0.2 by 1.0 window is refused for its short
            // side.
            return Mathf.Min(o.Width, o.Height) < MinWindow - Slack ||
                   Mathf.Max(o.Width, o.Height) > MaxWindow + Slack
                ? $"A window is {MinWindow:0.00} to {MaxWindow:0.0} m across"
                : null;
        }

        /// <summary>
        /// With a door, width and height each have a lower and an upper bound.
        /// </summary>
        private static string Door(KwOpening o) => o.Width < DoorMin - Slack || o.Width > DoorMax + Slack ||
                                                   o.Height < DoorMinHigh - Slack || o.Height > DoorMax + Slack
            ? $"A doorway with a door is {DoorMin:0.0} to {DoorMax:0.0} m wide and {DoorMinHigh:0.0} to {DoorMax:0.0} m high"
            : null;

        /// <summary>
        /// An open doorway has only lower bounds, 1.2 wide and 1.0 high.
        /// </summary>
        private static string Open(KwOpening o) => o.Width < DoorMin - Slack || o.Height < OpenMinHigh - Slack
            ? $"An open doorway is at least {DoorMin:0.0} m wide and {OpenMinHigh:0.0} m high"
            : null;

        /// <summary>
        /// Any shape not listed here is named a rectangular window.
        /// </summary>
        public static string Named(string shape)
        {
            return shape == "door" ? "A doorway" : shape == "round" ? "A round porthole" : shape == "square" ? "A square window" : shape == "arch" ? "An arched window" : "A rectangular window";
        }

        private static string Takes(string shape)
        {
            // Every shape other than door and round gets the third list.
            return shape == "door" ? "no door, a door or a double door" : shape == "round" ? "no cover or its round lid" : "no cover, a lid hinged at its top or bottom, or side shutters";
        }

        // The frame must stay between the wall's ends: clear of the corner posts on a cabin, and of
        // the ribs where the planking ends on a hull.
        private static string Ends(KwOpeningSite site, KwOpening o)
        {
            float wide = KwOpeningFrames.Width(o.Frame).Width;
            float ground = o.IsDoorway ? o.Sill : o.Sill - wide;
            float sky = o.Top + wide;
            (float lo, float hi) = site.Allowed(o.Width / 2f, wide, ground, sky);
            if (o.U >= lo - 0.001f && o.U <= hi + 0.001f)
            {
                return null;
            }
            // An empty range means no position on this wall fits at all.
            if (lo > hi)
            {
                return site.Planking ? "This planking is too short for it with its frame between its ribs" : "This wall is too narrow for it with its frame and the corner posts";
            }
            if (site.Planking)
            {
                return $"It would cross the end of the planking, where a rib stands: keep its frame {Clear:0.0} m clear of it";
            }
            (float expandedLo, float expandedHi) = site.Allowed(o.Width / 2f, wide, ground, sky, false);
            return o.U >= expandedLo - 0.001f && o.U <= expandedHi + 0.001f
                ? $"It would stand over a corner post: keep its frame {PostClear:0.00} m from the wall's end"
                : "It would run off the end of the wall";
        }

        // The heights the wall allows (a cabin's head, raised side and deck, or a hull's keel and
        // sheer), then whether the surface itself takes the opening there.
        private static string Heights(KwOpeningSite site, KwOpening o)
        {
            // The wall's own height limits are checked first. Only when they pass does the surface
            // get asked whether the opening fits there.
            float wide = KwOpeningFrames.Width(o.Frame).Width;
            string height = site.Planking ? PlankHeights(site, o, wide) : CabinHeights(site, o, wide);
            return height ?? (KwOpeningSurfaces.Fits(site.Surface, o) ? null : "It does not fit on this wall there");
        }

        private static string CabinHeights(KwOpeningSite site, KwOpening o, float wide)
        {
            // For a doorway, the message gives the highest it may be: Head less frame less sill,
            // never below 0. For example, Head 2.2, frame 0.1 and sill 0 give 2.10.
            if (o.Top + wide > site.Head + 0.001f)
            {
                return o.IsDoorway
                    ? $"Too high for this wall: a doorway here is at most {Mathf.Max(0f, site.Head - wide - o.Sill):0.00} m high"
                    : $"Too high for this wall: lower it by {o.Top + wide - site.Head:0.00} m";
            }
            // Doorways skip the lower checks on a cabin wall.
            if (o.IsDoorway)
            {
                return null;
            }
            if (site.Raised && o.Sill - wide < Foot(site, o, wide) - 0.001f)
            {
                return $"It would reach down into the hull's planking under the cabin's side: raise it by {Foot(site, o, wide) - o.Sill + wide:0.00} m";
            }
            // The deck check applies only on the site's own wall and when a floor height is known.
            if (!site.OwnWall || !site.Floor.HasValue || !(o.Sill - wide < site.Floor.Value - 0.001f))
            {
                return null;
            }
            return $"It would reach down into the deck: raise it by {site.Floor.Value - o.Sill + wide:0.00} m";
        }

        private static string PlankHeights(KwOpeningSite site, KwOpening o, float wide)
        {
            if (o.IsDoorway)
            {
                return null;
            }
            (float foot, float sheer) = Span(site.Surface, o, wide);
            // The frame top must stay 0.01 under the sheer. The frame bottom must stay 0.05 above
            // the foot.
            if (o.Top + wide > sheer - 0.01f)
            {
                return $"Too high: its frame would cut the sheer; lower it by {o.Top + wide - sheer + 0.01f:0.00} m";
            }
            return o.Sill - wide < foot + 0.05f ? "Too low: it would reach the keel" : null;
        }

        // The hull's bottom and sheer across the span a frame needs along the planking.
        private static float Foot(KwOpeningSite site, KwOpening o, float wide) => Span(site.Surface, o, wide).foot;

        /// <summary>
        /// The surface is sampled at three points: the frame's left edge, the centre and the
        /// frame's right edge. The highest bottom and the lowest top among them are kept, giving
        /// the tightest band of the three.
        /// </summary>
        private static (float foot, float sheer) Span(KwOpeningSurface s, KwOpening o, float wide)
        {
            float foot = float.MinValue;
            float sheer = float.MaxValue;
            foreach (float x in new[] { o.U0 - wide, o.U, o.U1 + wide })
            {
                (float a, float b) = s.Range(x);
                float f = Mathf.Max(foot, a);
                sheer = Mathf.Min(sheer, b);
                foot = f;
            }
            return (foot, sheer);
        }

        // Two openings on one wall may not overlap, their frames and a small gap included.
        private static string Overlaps(KwOpening o, IEnumerable<KwOpening> others)
        {
            // Each outline is grown by its own frame plus half the gap. Openings on other walls,
            // and the opening itself by Id, are skipped, and only the first overlap found is
            // reported.
            List<Vector2> a = o.Outline(KwOpeningFrames.Width(o.Frame).Width + Gap / 2f);
            foreach (KwOpening other in others)
            {
                if (other.Wall != o.Wall || other.Id == o.Id ||
                    !Overlap(a, other.Outline(KwOpeningFrames.Width(other.Frame).Width + Gap / 2f)))
                {
                    continue;
                }
                return other.IsDoorway ? "It would overlap a doorway there (with their frames)" : "It would overlap another opening there (with their frames)";
            }
            return null;
        }

        // On a hull, an opening may not cut through a deck inside it.
        private static string Deck(KwOpeningSite site, KwOpening o, Func<KwOpeningSite, KwOpening, bool> crosses) =>
            site.Planking && crosses != null && crosses(site, o) ? "It would cut through a deck inside the hull" : null;

        // Separating-axis test for two convex outlines.
        public static bool Overlap(List<Vector2> a, List<Vector2> b) => !Apart(a, b) && !Apart(b, a);

        /// <summary>
        /// An edge of `a` separates the outlines when every point of `b` gives a cross product of 0
        /// or less against it. That is the outer side for an outline wound anticlockwise. Points on
        /// the edge's line count as outside, so outlines that only touch do not overlap.
        /// </summary>
        private static bool Apart(List<Vector2> a, List<Vector2> b)
        {
            for (int i = 0; i < a.Count; i++)
            {
                Vector2 from = a[i];
                Vector2 edge = a[(i + 1) % a.Count] - from;
                bool outside = true;
                foreach (Vector2 p in b)
                {
                    outside &= edge.x * (p.y - from.y) - edge.y * (p.x - from.x) <= 0f;
                }
                if (outside)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // The free stretches of a line between two heights, joined per section and given in the line's
    // own metres; `skip` leaves out openings that are being changed.
    public static class KwOpeningRun
    {
        /// <summary>
        /// The largest gap between two stretches that both end at a rib for them still to count as
        /// one.
        /// </summary>
        public const float Joined = 0.25f;

        /// <summary>
        /// Stretches are joined only within their own section. The results of every section are
        /// then put together and sorted by their low end.
        /// </summary>
        public static List<KwFreeSpan> Of(KwOpeningLine line, float z0, float z1, KwOpeningContext ctx,
                                          Func<KwPartMap, KwOpening, bool> skip = null)
        {
            Dictionary<object, List<KwFreeSpan>> by = new Dictionary<object, List<KwFreeSpan>>();
            foreach (KwPartMap map in line.Maps)
            {
                object section = KwOpeningLine.Section(map);
                if (!by.TryGetValue(section, out List<KwFreeSpan> list))
                {
                    by[section] = list = new List<KwFreeSpan>();
                }
                list.AddRange(Read(map, section, z0, z1, ctx, skip));
            }
            List<KwFreeSpan> all = new List<KwFreeSpan>();
            foreach (List<KwFreeSpan> list in by.Values)
            {
                all.AddRange(Join(list));
            }
            all.Sort((x, y) => x.Lo.CompareTo(y.Lo));
            return all;
        }

        /// <summary>
        /// The heights are turned into the map's own heights. The stretches are read there around
        /// the site's openings and ladders, with skip bound to this map, and then mapped back onto
        /// the line.
        /// </summary>
        private static List<KwFreeSpan> Read(KwPartMap map, object section, float z0, float z1, KwOpeningContext ctx,
                                             Func<KwPartMap, KwOpening, bool> skip)
        {
            float floor = map.Z(z0);
            float ceiling = map.Z(z1);
            return KwOpeningSpans.Of(map.Site, floor, ceiling, map.Site.Openings, ctx.Ladders(map.Site, floor, ceiling),
                    skip == null ? null : o => skip(map, o))
                .ConvertAll(span => Back(map, span, section));
        }

        // Each end is mapped back on its own; where the mapping reverses them, the ends (and their
        // names) swap.
        private static KwFreeSpan Back(KwPartMap map, KwFreeSpan span, object section)
        {
            // For example, a reversing map that sends 1 and 3 to 7 and 5 gives a stretch from 5 to
            // 7, with LoName and HiName swapped.
            float backAt = map.Back(span.Lo);
            float backTo = map.Back(span.Hi);
            return backAt <= backTo
                ? new KwFreeSpan(backAt, backTo, span.LoName, span.HiName, section)
                : new KwFreeSpan(backTo, backAt, span.HiName, span.LoName, section);
        }

        // Overlapping spans are one stretch; so are spans that both end at a rib with no more than
        // Joined between them.
        private static List<KwFreeSpan> Join(List<KwFreeSpan> spans)
        {
            // Sorts the given list in place, then merges each stretch into the last one kept
            // whenever they meet.
            spans.Sort((x, y) => x.Lo.CompareTo(y.Lo));
            List<KwFreeSpan> all = new List<KwFreeSpan>();
            foreach (KwFreeSpan span in spans)
            {
                int last = all.Count - 1;
                if (last >= 0 && Meet(all[last], span))
                {
                    all[last] = Joining(all[last], span);
                }
                else
                {
                    all.Add(span);
                }
            }
            return all;
        }

        /// <summary>
        /// The low end, the low name and the section come from `a`. The high name comes from
        /// whichever stretch reaches further.
        /// </summary>
        private static KwFreeSpan Joining(KwFreeSpan a, KwFreeSpan b) => new KwFreeSpan(
            a.Lo, Mathf.Max(a.Hi, b.Hi), a.LoName, b.Hi > a.Hi ? b.HiName : a.HiName, a.Section);

        /// <summary>
        /// Stretches meet when they overlap or touch within 0.001. A stretch ending at a rib at 3.0
        /// also meets one starting at a rib at 3.2, but not one starting at 3.3.
        /// </summary>
        private static bool Meet(KwFreeSpan a, KwFreeSpan b) =>
            b.Lo <= a.Hi + 0.001f || (a.HiName == "the rib" && b.LoName == "the rib" && b.Lo - a.Hi <= Joined);

        /// <summary>
        /// The distance is 0 when u lies inside a stretch. Because only a strictly smaller distance
        /// replaces the best, ties keep the earlier stretch, and lists from Of are sorted by low
        /// end. A null section accepts any section, and null is returned when nothing matches.
        /// </summary>
        public static KwFreeSpan? Nearest(List<KwFreeSpan> spans, float u, object section = null)
        {
            KwFreeSpan? best = null;
            float bestGap = float.MaxValue;
            foreach (KwFreeSpan span in spans)
            {
                float gap = u < span.Lo ? span.Lo - u : u > span.Hi ? u - span.Hi : 0f;
                if (gap < bestGap && (section == null || Equals(span.Section, section)))
                {
                    best = span;
                    bestGap = gap;
                }
            }
            return best;
        }
    }
}
