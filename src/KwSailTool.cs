using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The rigging tool: click a place for a mast, pick the rig in pieces — how
    // big, where it stands, the shape of its spars, the sails their yards carry
    // and the rope they overlap — then build it. Preview shows where it will stand.
    public static class KwSailTool
    {
        public const string Tool = "sail";
        public const string Made = "KW_gen_sail";

        private static KwSite site;

        // Where a preview of a mast standing somewhere else is drawn — a mast
        // edited from outside stands on the ship it is on, not where you click.
        internal static Action<KwMastSpec> Elsewhere;

        // Use on a place: ask how big, then build. While the form is open a
        // click does nothing.
        public static void Click(Player player)
        {
            if (KwForm.IsOpen) { return; }
            // The site stays null when the aim hits nothing or the spot cannot hold a mast, and
            // then no form opens.
            site = KwTools.Aim(player) is KwClick at ? KwShapeSites.Mast(at) : null;
            if (site == null)
            {
                Say(player, "Click a deck, a cabin's roof or a keel where the mast should stand");
                return;
            }
            KwSailForm.Open(mast => Done(player, mast));
        }

        // Use on a mast, or Edit from its menu: change it, re-rig it.
        public static void Edit(Transform at, KwMastSpec mast, string title,
                                Func<KwMastSpec, string> changed,
                                Action<KwMastSpec> done)
        {
            // An edited mast is placed at its own transform, not at a click, so the site is built
            // from it with a standard keel.
            site = new KwSite(at.position, at.rotation, false, KwKeel.Standard);
            KwSailForm.OpenOn(mast, title, changed, edited => Edited(edited, done));
        }

        // The edited mast is handed back to the caller.
        private static void Edited(KwMastSpec mast, Action<KwMastSpec> done)
        {
            // The site is cleared before the caller is handed the mast, so a later Preview finds
            // no site and hides.
            site = null;
            Hide();
            done(mast);
        }

        // The open form live on the mast: the mast itself and the sails its
        // yards carry, drawn where it will stand.
        public static void Preview()
        {
            // While Elsewhere is set, this tool draws no preview of its own, even with the form
            // shut.
            if (Elsewhere != null)
            {
                if (KwForm.IsOpen) { Elsewhere(KwSailForm.Mast); }

                return;
            }

            KwSite at = site;
            if (at == null || !KwForm.IsOpen) { Hide(); return; }
            KwMastSpec mast = KwSailForm.Mast;
            // The key changes whenever the saved form state changes or the spot moves by a
            // hundredth of a unit.
            string key = "sail|" + KwSailForm.Saved + "|" + at.Point.ToString("F2");
            KwPreview.Show(key, at.Point, at.Turn, _ => KwSailShapes.Whole(mast), false);
            KwSailPreview.Show(key, at.Point, at.Turn, () => KwRigGhost.Preview(Cloths(mast), mast, at.Point, at.Turn));
        }

        private static List<(Mesh, Material, Matrix4x4)> Cloths(KwMastSpec mast)
        {
            return KwSailLayout.Of(mast).ConvertAll(s => (
                KwSailCanvas.Cloth(s, 1f),
                KwSailLooks.Of(s.Spec),
                Matrix4x4.Translate(KwMesh.ToUnity(s.ClothOrigin))));
        }

        private static void Hide()
        {
            KwPreview.Hide();
            KwSailPreview.Hide();
        }

        private static void Done(Player player, KwMastSpec mast)
        {
            // The site is taken before it is cleared, so the build still has its spot after Hide.
            KwSite place = site;
            site = null;
            Hide();
            // Nothing is built unless there is a mast, a spot and a player.
            if (mast == null || place == null || player == null) { return; }
            KwTools.Spawn(player, Tool, place.Point, place.Turn, mast.ToString(), null, null);
            // The mast must carry at least one sail; an empty list throws here.
            KwSailSpec first = mast.Sails[0];
            Say(player, mast.Sails.Count == 1
                ? $"Mast and sail built ({first.Width:0.#} × {first.Height:0.#} m sail)"
                : $"Mast built with {mast.Sails.Count} sails ({Area(mast):0} m² of sail)");
        }

        private static float Area(KwMastSpec mast)
        {
            var total = 0f;
            foreach (var sail in mast.Sails) { total += sail.Area; }

            return total;
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
