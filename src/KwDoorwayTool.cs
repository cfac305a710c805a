using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The Doorway tool: places new doorways, and changes existing ones together with their linked twins on cabin sides and
    /// the hull's planking.
    /// </summary>
    public static class KwDoorwayTool
    {
        /// <summary>
        /// This tool's kind.
        /// </summary>
        public const string Tool = "doorway";

        /// <summary>
        /// A click with the tool, on what the player aims at.
        /// </summary>
        /// <param name="player">
        /// The player, aiming the tool.
        /// </param>
        public static void Click(Player player) => Clicked(player, KwOpeningAimed.Of(player));

        /// <summary>
        /// Places a doorway where the sight found no opening, or changes the doorway it found, saying why where neither can be
        /// done.
        /// </summary>
        /// <param name="player">
        /// The player, aiming the tool.
        /// </param>
        /// <param name="sight">
        /// What the tool was aimed at.
        /// </param>
        public static void Clicked(Player player, KwOpeningSight sight)
        {
            if (KwForm.IsOpen)
                return;

            // The sight's sea context is taken in before anything reads partners or ladders from
            // it.
            KwOpeningReads.Use(sight.Sea);

            KwOpeningSite here = sight.Site;

            if (here == null)
            {
                KwOpeningSession.Say(player, sight.Why);

                return;
            }

            if (sight.Opening == null)
            {
                KwOpeningHover.Place(player, Tool, sight, KwTools.Slant());

                return;
            }

            System.Func<KwOpeningSite, System.Collections.Generic.List<KwPartMap>> partners = Partnered(player, here);

            // With no partners found, neither a sea part allowed to send nor a ship at the dock,
            // the click does nothing and says nothing.
            if (partners != null)
            {
                if (!sight.Opening.IsDoorway)
                    KwOpeningSession.Say(player, "This is a window: change it with the Window tool");
                else
                    Change(player, here, sight.Opening, partners, KwTools.Slant());
            }
        }

        /// <summary>
        /// How the partners of a spot are found: through the sea part's context where the spot is on one and it may be sent,
        /// otherwise on the ship docked there; nothing where neither applies.
        /// </summary>
        static System.Func<KwOpeningSite, System.Collections.Generic.List<KwPartMap>> Partnered(Player player, KwOpeningSite here)
        {
            if (KwSeaOpeningPart.Of(here) != null)
                return KwSeaOpeningSend.May(player, here) ? KwOpeningReads.Context(Tool).Partners : null;

            System.Collections.Generic.List<Piece> ship = KwOpeningSession.OnDock(player, here);

            return ship == null ? null : spot => KwOpeningHull.Partners(spot, ship);
        }

        /// <summary>
        /// Opens the form changing this doorway, in a row edit where asked and possible, otherwise for this one alone, offering
        /// a linked twin's door cover where this doorway has none.
        /// </summary>
        static void Change(Player player, KwOpeningSite clicked, KwOpening was, System.Func<KwOpeningSite,
            System.Collections.Generic.List<KwPartMap>> partnersOf, bool row)
        {
            // The site is read 1 m above the sill, inside the doorway, rather than where the click
            // hit.
            KwOpeningSite site = clicked.At(was.U, was.Sill + 1f);
            var partners = partnersOf(site);
            KwOpeningAsk ask = KwOpeningAsk.Of(was, was.Sill);

            // Only the first twin with a door lends its cover.
            if (!was.HasDoor &&
                partners.ConvertAll(map => KwDoorwayPlan.Twin(map, was)).Find(twin => twin is { HasDoor: true }) is { } linked)
                ask.Covered = linked.Cover;

            float widest = Widest(site, was);

            System.Func<KwOpeningAsk, System.Collections.Generic.List<KwField>> rows = a => Fields(a, site, was, partners, widest);

            if (!row || !KwOpeningRowEdit.Open(player, Tool, site, was, ask, rows))
                One(player, site, was, ask, partners, rows);
        }

        static void One(Player player, KwOpeningSite site, KwOpening was, KwOpeningAsk ask,
            System.Collections.Generic.List<KwPartMap> partners, System.Func<KwOpeningAsk, System.Collections.Generic.List<KwField>> rows)
        {
            KwOpeningWorld world = KwOpeningSession.World(site);

            KwOpeningSession.Start(player, "Change doorway", rows(ask), site, world,
                form => KwDoorwayPlan.Change(site, was, KwOpeningForm.Read(form, ask), partners, world),
                form => KwWindowTool.Lead(KwOpeningForm.Read(form, ask)), ("Doorway", "doorways"),
                form => Keep(KwOpeningForm.Read(form, ask)),
                KwOpeningForm.Reshaper("Change doorway", ask, (a, _) => rows(a)), KwOpeningSession.Still((site, was)));
        }

        /// <summary>
        /// The form's fields for one doorway's change.
        /// </summary>
        static System.Collections.Generic.List<KwField> Fields(KwOpeningAsk ask, KwOpeningSite site, KwOpening was,
            System.Collections.Generic.List<KwPartMap> partners, float widest)
        {
            // With the same frame, the doorway's own height stays offered even where it exceeds the room now left.
            float cap = KwDoorwayPlan.Room(site, was.Sill, ask.Framed, partners, ask.Covered != "none");
            // With a door, a taller doorway is offered no more than 2.4 m.
            float own = ask.Covered == "none" ? was.Height : Mathf.Min(was.Height, 2.4f);

            return KwOpeningForm.Doorway(ask, ask.Framed == was.Frame ? Mathf.Max(own, cap) : cap, widest);
        }

        /// <summary>
        /// The widest this doorway could be made, centred where it stands, within the free span of its wall; its own width
        /// where no span is found.
        /// </summary>
        static float Widest(KwOpeningSite site, KwOpening was)
        {
            float jamb = KwOpeningFrames.Width(was.Frame).Item1;
            float head = was.Top + jamb;
            var free = KwOpeningSpans.At(KwOpeningSpans.Of(site, was.Sill, head, site.Openings,
                KwOpeningReads.Context(Tool).Ladders.Invoke(site, was.Sill, head), o => o.Id == was.Id), was.U);

            // Symmetric around the doorway's centre: free span 1 to 4 with U 2 and jamb 0.1 gives
            // 2*min(1,2) - 0.2 = 1.8.
            return free == null ? was.Width : 2f * Mathf.Min(was.U - free.Value.Lo, free.Value.Hi - was.U) - 2f * jamb;
        }

        /// <summary>
        /// Keeps the form's values as the current door settings, unless the doorway was filled.
        /// </summary>
        static void Keep(KwOpeningAsk ask)
        {
            if (!ask.Filled)
                KwOpeningCurrent.Door.Keep(ask);
        }

        /// <summary>
        /// Draws this tool's mark.
        /// </summary>
        public static void Mark(MeshBuilder b)
        {
            // A small doorway on a thin slab.
            Solid.Box(b, new Vector3(-0.05f, -0.45f, 0f), new Vector3(0.05f, 0.45f, 0.05f));

            foreach (float y in new float[] { -0.4f, 0.4f })
                Solid.Box(b, new Vector3(-0.05f, y - 0.05f, 0.05f), new Vector3(0.05f, y + 0.05f, 1.1f));

            Solid.Box(b, new Vector3(-0.05f, -0.45f, 1.1f), new Vector3(0.05f, 0.45f, 1.2f));
            Solid.Box(b, new Vector3(-0.02f, -0.34f, 0.05f), new Vector3(0.02f, 0.05f, 1.05f));
        }
    }
}
