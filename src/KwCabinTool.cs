using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The Cabin tool on sections of a hull's deck. The first click takes a deck section, or a cabin's roof to build on it;
    /// the second takes the last section along the deck, or the same roof again. A form then asks for the cabin's sizes and
    /// material, previewing it, and builds it when kept.
    /// </summary>
    public static class KwCabinTool
    {
        /// <summary>
        /// This tool's kind.
        /// </summary>
        public const string Tool = "cabin";

        /// <summary>
        /// Kept across frames: the first section of a run, cleared on every click that finds a
        /// section, so a second miss leaves it waiting.
        /// </summary>
        static KwClick? pending;
        static KwCabinSite site;
        static KwCabinRange range;
        static KwCabinSpec spec;
        /// <summary>
        /// The last cabin that fitted while the form is open; it stays on show after the sizes stop
        /// fitting, and is reset only when a new run is chosen or the form closes.
        /// </summary>
        static KwCabinSpec good;
        static Piece hovered;
        static (string Key, KwCabinRange At, KwCabinSpec Cabin)? hover;
        /// <summary>
        /// Sizes persist between sessions, so the next form opens with the ones last asked for.
        /// </summary>
        static KwCabinSizes sizes = new KwCabinSizes(2f, 0f, 0f, 0f, 0f);
        static KwBiomeTier tier = KwBiomeTiers.Meadows;
        static string why = "";
        /// <summary>
        /// Preview key for the form's cabin; it changes with tier, recipe hash or position, so the
        /// preview is rebuilt only when one of these does.
        /// </summary>
        static string shown = "";
        static string front = "";

        /// <summary>
        /// The first section awaiting its second click, or nothing, discarded if its Piece was destroyed in the meantime.
        /// </summary>
        public static KwClick? Pending =>
            pending.HasValue && pending.Value.Piece != null ? pending : null;

        /// <summary>
        /// A click: the first section of the run, or the last, opening the form for the cabin between them.
        /// </summary>
        public static void Click(Player player)
        {
            if (KwForm.IsOpen)
                return;

            var aim = KwCabinPick.Section(player);
            var first = Pending;

            if (aim == null)
            {
                Say(player, first == null
                    ? "Click a deck section, or a cabin's roof to build on it"
                    : "Click the cabin's last deck section along the deck, or the first again");

                return;
            }

            // Cleared before acting on the aim, so a refused first or second click starts the run
            // afresh instead of pairing with a stale section.
            pending = null;
            hovered = null;
            hover = null;

            if (first == null)
                First(player, aim.Value);
            else
                Second(player, first.Value, aim.Value);
        }

        static void First(Player player, KwClick aim)
        {
            string refused = "";
            // A cabin's roof has no deck site; site stays null and marks a cabin-on-cabin run for
            // Choose and the front note.
            site = KwCabinPick.IsCabin(aim.Piece) ? null : KwCabinHull.Site(aim.Piece, out refused);

            if (site == null && !KwCabinPick.IsCabin(aim.Piece))
            {
                Say(player, refused);

                return;
            }

            pending = aim;

            Say(player, site == null
                ? "Cabin on this cabin's roof: click the roof again"
                : "Cabin from this deck section: now click its last section along the deck, or this one again");
        }

        static void Second(Player player, KwClick first, KwClick last)
        {
            KwCabinRange at = Choose(first.Piece, last.Piece, out string refused);

            if (at == null)
            {
                Say(player, refused);

                return;
            }

            range = at;
            good = null;
            // With a bow the cabin always runs bow-wards; otherwise the end the camera faced on
            // the second click decides.
            front = site == null ? "Front is the front of the cabin under it" :
                site.Bow != 0f ? "Front is the bow end" : "Front is the end you faced";

            KwForm.Open("New cabin", KwCabinForm.Fields(sizes, at.Length, KwCabinForm.Wide(at.Stations, at.Floor), KwBiomeField.Last(KwPart.Hull)),
                Changed, values => Done(player, values), true, Accepts);
        }

        /// <summary>
        /// Whether the form may be kept: with a cabin that fits, or with nothing chosen to build on.
        /// </summary>
        static bool Accepts(KwFormValues values)
        {
            // Recomputed here so the answer matches the values being kept, not the last change
            // event.
            Changed(values);

            // With no range the form may still close; Done then builds nothing.
            return spec != null || range == null;
        }

        /// <summary>
        /// The gap the two picked pieces leave should they stand on one hull, as a range, the reason if they do not.
        /// </summary>
        static KwCabinRange Choose(Piece first, Piece last, out string why)
        {
            if (KwCabinPick.IsCabin(first))
            {
                why = "A cabin on a cabin covers that cabin's roof: click the same roof twice";

                // Only the same roof clicked twice gives a range; any other second piece leaves
                // the reason set above.
                return first == last ? KwCabinHull.OnRoof(first, out why) : null;
            }

            why = "Click a deck section on the same deck as the first";

            // A roof as the second click, or a first click whose site was a roof, gets the
            // same-deck reason.
            return site != null && !KwCabinPick.IsCabin(last) ? KwCabinHull.Range(site, first, last, Way(site), out why) : null;
        }

        /// <summary>
        /// The way the cabin runs along its deck: towards the site's bow where it has one, otherwise the way the camera faces.
        /// </summary>
        static float Way(KwCabinSite on) => on.Bow != 0f
            ? on.Bow
            : Vector3.Dot(GameCamera.instance.transform.forward, on.Forward) >= 0f
                ? 1f
                : -1f;

        /// <summary>
        /// Recalculates the cabin standing on this gap with these sizes, keeping the last one that fits for the preview, and
        /// says what the form notes about it.
        /// </summary>
        static void Changed(KwFormValues values)
        {
            sizes = KwCabinForm.Read(values);
            tier = KwBiomeField.Picked(values, KwPart.Hull);
            KwCabinSpec built = range?.Spec(sizes);

            // An empty Unbuilt reason means the cabin fits; a null range reads as nothing to build
            // on.
            why = built != null ? built.Unbuilt ?? "" : "Nothing chosen to build on";
            spec = why.Length == 0 ? built : null;
            // A failing size keeps the previous good cabin on show instead of clearing the
            // preview.
            good = spec ?? good;
            // Position is rounded to two places so float noise in the range does not change the
            // key.
            shown = good != null ? $"{Tool}|{tier.Id}|{good.ToString().GetStableHashCode()}|{range.Position.ToString("F2")}" : "";

            int stanchions = spec != null ? KwCabinRails.Under(range.Position, range.Direction, spec).Count : 0;

            KwForm.Say(spec != null ? KwCabinForm.Note(spec, front, stanchions) :
                $"{why}{(good != null ? ". The cabin shown is the last that fits." : ".")}");

            Preview();
        }

        /// <summary>
        /// Previews the cabin: the last good one while the form is open, otherwise the one the pending section and the section
        /// under the crosshair would make.
        /// </summary>
        public static void Preview()
        {
            if (KwForm.IsOpen)
            {
                // Both are needed: good can outlive a range cleared by Done only until the reset
                // below.
                if (good != null && range != null)
                    Show(shown, range, good);
                else
                    KwPreview.Hide();

                return;
            }

            Hover();
        }

        /// <summary>
        /// Shows the cabin to build over this gap at the position it stands in and facing the way it runs.
        /// </summary>
        static void Show(string key, KwCabinRange at, KwCabinSpec cabin)
        {
            string recipe = cabin.ToString();
            KwBiomeTier look = tier;

            KwLookPreview.Show(key, at.Position, Quaternion.LookRotation(at.Direction),
                () => KwHouses.Looks(Tool, recipe, look));
        }

        /// <summary>
        /// Works out the cabin that would be built between the pending section and the one aimed at, worked out again only
        /// when the aimed piece changes, so that the preview shows what the next click would make.
        /// </summary>
        static void Hover()
        {
            KwClick? first = Pending;
            Player player = Player.m_localPlayer;
            KwClick? pick = first.HasValue && player != null ? KwCabinPick.Section(player) : null;

            if (pick == null)
            {
                hovered = null;
                hover = null;
                KwPreview.Hide();

                return;
            }

            // Choose and Spec run only when the aimed piece changes, not every frame.
            if (pick.Value.Piece != hovered)
            {
                hovered = pick.Value.Piece;
                hover = Hovered(first.Value.Piece, pick.Value.Piece);
            }

            if (hover == null)
                KwPreview.Hide();
            else
                Show(hover.Value.Key, hover.Value.At, hover.Value.Cabin);
        }

        /// <summary>
        /// The range and cabin between two pieces with the sizes asked, keyed for the preview; nothing where either is refused.
        /// </summary>
        static (string Key, KwCabinRange At, KwCabinSpec Cabin)? Hovered(Piece first, Piece last)
        {
            KwCabinRange at = Choose(first, last, out string refused);
            KwCabinSpec cabin = at?.Spec(sizes);

            if (at == null || cabin == null || KwCabinOutline.Refused(cabin) != null)
                return null;

            // The "hover|" prefix keeps hover previews apart from the form's preview under the
            // same cabin.
            return ($"hover|{Tool}|{tier.Id}|{cabin.ToString().GetStableHashCode()}|{at.Position.ToString("F2")}", at, cabin);
        }

        /// <summary>
        /// Closes the form and the session, building the cabin over the gap when kept with one that fits, or saying why it
        /// could not be built otherwise.
        /// </summary>
        /// <param name="player">
        /// Who built the cabin, and to whom anything that could not be built is said, nothing if without.
        /// </param>
        /// <param name="values">
        /// The values the form was kept with, nothing if it was given up.
        /// </param>
        static void Done(Player player, KwFormValues values)
        {
            // Refreshes spec and why from the kept values before the state is cleared below.
            if (values != null && range != null)
                Changed(values);

            // A given-up form (values null) yields no range, so nothing is built or said.
            KwCabinRange at = values != null ? range : null;
            KwCabinSpec using_ = spec;

            // State is cleared before building, so a failure in Build leaves no half-open session.
            range = null;
            spec = null;
            good = null;
            site = null;
            shown = "";
            KwPreview.Hide();

            if (player == null || values == null || at == null)
                return;

            if (using_ == null)
            {
                Say(player, why);
            }
            else
            {
                Build(player, at, using_);
            }
        }

        /// <summary>
        /// Builds this cabin over the gap, after rolling its seed, and takes the railing away from its sides at the hull, saying
        /// how many parts that changed.
        /// </summary>
        static void Build(Player player, KwCabinRange at, KwCabinSpec built)
        {
            // The seed is rolled only at build time, after preview; the preview shows the unseeded
            // recipe, 1 to int.MaxValue - 1.
            string recipe = built.Seeded(Random.Range(1, int.MaxValue)).ToString();

            KwTools.Spawn(player, Tool, at.Position, Quaternion.LookRotation(at.Direction), recipe, tier);

            // The railing is taken after the spawn, from the same position, direction and spec the
            // cabin used.
            int clear = KwCabinRails.Take(player, at.Position, at.Direction, built);
            string railed = clear > 0 ? $"\nThe railing taken from its sides at the hull ({clear} part{(clear == 1 ? "" : "s")} changed)" : "";

            Say(player, $"{KwTools.Named(Tool, tier)} built{railed}");
        }

        static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);

        /// <summary>
        /// Draws this tool's mark.
        /// </summary>
        public static void Mark(MeshBuilder b)
        {
            Solid.Box(b, new Vector3(-0.4f, -0.6f, 0f), new Vector3(0.8f, 0.6f, 0.06f));

            Solid.Box(b, new Vector3(-0.05f, -0.6f, 0.75f), new Vector3(0.8f, 0.6f, 0.82f));
            Solid.Box(b, new Vector3(0f, -0.55f, 0.06f), new Vector3(0.05f, 0.55f, 0.75f));

            foreach (float y in new float[] { -0.55f, 0.55f })
                Solid.Box(b, new Vector3(-0.03f, y - 0.05f, 0.06f), new Vector3(0.08f, y + 0.05f, 0.75f));
        }
    }
}
