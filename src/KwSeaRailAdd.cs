using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The railing tool's add: aim it at a deck plank's sheer for a hull railing,
    /// or at a roof for the roof's own. The same planned piece builds the ghost
    /// and becomes the edit's added piece.
    public static class KwSeaRailAdd
    {
        private static readonly string Prefab = "KW_gen_rail";
        /// <summary>
        /// The empty key together with version -1 means the first hover always plans afresh.
        /// </summary>
        private static string hoverKey = "";
        private static int hoverVersion = -1;
        private static KwBpPiece hovered;

        /// A hull railing on the plank the aim settled on, from a form of spacing,
        /// sides and material.
        public static void Hull(Player player, KwSeaShip ship, KwSeaSheer sheer)
        {
            var plank = ship.Blueprint.Pieces[sheer.Index];
            var fields = new List<KwField>
            {
                KwRailField.Spacing(KwRailField.LastSpacing),
                KwRailField.SidesRow(0),
                KwBiomeField.Field(KwPart.Deck),
            };
            Open(player, ship, "New railing", fields,
                form => HullPiece(plank, form), sheer.Point);
        }

        /// A roof railing over the cabin, from the sides' rows, the spacing and
        /// the material.
        public static void Roof(Player player, KwSeaShip ship, KwSeaRoofSite roof,
            Vector3 point)
        {
            // The roof form starts from the last sides used. The hull form always opens with the
            // sides choice at 0.
            var fields = KwRailField.SideRows(KwRailField.LastSides);
            fields.Add(KwRailField.Spacing(KwRailField.LastSpacing));
            fields.Add(KwBiomeField.Field(KwPart.Deck));
            Open(player, ship, "New roof railing", fields,
                form => RoofPiece(ship, roof, form), point);
        }

        /// Checks the rules, holds the window and opens the form: each change
        /// shows the planned piece as a ghost, and the form's end asks for it.
        private static void Open(Player player, KwSeaShip ship, string title,
            List<KwField> fields, Func<KwFormValues, KwBpPiece> planned, Vector3 point)
        {
            var reason = KwSeaRules.Why(player, ship, ship.World(point));
            if (reason != null) { player.Message(MessageHud.MessageType.Center, reason); return; }
            // The window is held while the form is open. Done releases it on every exit, including
            // a cancel.
            KwSeaWindow.Hold(true);
            KwForm.Open(title, fields, form => Show(ship, planned(form)),
                form => Done(player, ship, form, planned, point), true, null);
        }

        /// Shows the planned piece, or says so when none is planned at all.
        private static void Show(KwSeaShip ship, KwBpPiece piece)
        {
            // A null piece means no edge is on, so the ghost is cleared rather than left stale.
            KwForm.Say(piece == null ? "Turn at least one edge on." : "");
            if (piece == null) KwSeaGhost.Clear();
            else KwSeaGhost.Show(ship, "add|" + KwSeaPiece.Text(piece)
                + "|" + KwBiomeTiers.Of(piece.Data).Id, new[] { piece }, true);
        }

        private static void Done(Player player, KwSeaShip ship, KwFormValues form,
            Func<KwFormValues, KwBpPiece> planned, Vector3 point)
        {
            KwSeaWindow.Hold(false);
            // A null form is a cancel: nothing is planned and nothing is sent.
            var piece = form == null ? null : planned(form);
            if (form == null || piece == null) return;
            // Spacing and sides are remembered only from a roof form, the one that has a side row.
            if (form.Has(KwRoofRail.Sides[0])) KwRailField.Keep(form);
            KwBiomeField.Picked(form, KwPart.Deck);
            KwSeaAsk.Send(player, ship, new KwSeaEdit("rail", ship.Revision,
                "Railing built", new List<KwSeaPart> { KwSeaPart.Add(piece) }), point);
        }

        /// The hull's railing from its form: the sides' mode, the post spacing and
        /// the plank's runs, or null when the text does not build.
        private static KwBpPiece HullPiece(KwBpPiece plank, KwFormValues form)
        {
            // The sides choice is clamped to 0..2 so that an out-of-range index still picks a
            // name.
            var mode = KwRailBow.Names[Mathf.Clamp(form.ChoiceIndex("sides"), 0, 2)];
            var text = KwSeaRailSite.Text(KwSeaPiece.Text(plank), form.Number("posts"),
                KwRailBow.Letters(mode, KwSeaRailSite.Runs(plank)));
            return text == null ? null : KwSeaPiece.Make(Prefab, plank.Position,
                plank.Rotation, text, KwBiomeField.Shown(form));
        }

        /// The cabin's railing from its form, or null while no edge is on.
        private static KwBpPiece RoofPiece(KwSeaShip ship, KwSeaRoofSite roof,
            KwFormValues form)
        {
            var rail = roof.Rail(ship.Blueprint, form.Number("posts"),
                KwRailField.Sides(form));
            // A roof with no edge turned on plans no piece.
            return rail.On.Length <= 0 ? null : KwSeaPiece.Make(Prefab, roof.Origin,
                roof.Turn, rail.ToString(), KwBiomeField.Shown(form));
        }

        /// The hover ghost for an add, none over a railing already there; the
        /// hover is always handled.
        public static bool Hover(KwSeaAim aim, bool onRailing)
        {
            var piece = onRailing ? null : Planned(aim);
            // When the aim is over an existing railing, no add ghost is shown.
            if (piece == null) KwSeaGhost.Clear();
            else KwSeaGhost.Show(aim.Ship, "hover|" + KwSeaPiece.Text(piece), new[] { piece }, false);
            // Returning true reports the hover as handled even when no ghost is shown.
            return true;
        }

        /// The piece an add would plan at the aim: a roof railing over an unrailed
        /// roof, else a hull railing over an unrailed plank's sheer. It is cached
        /// against what built it (the ship, its version, the aimed roof or plank,
        /// the last spacing and sides).
        private static KwBpPiece Planned(KwSeaAim aim)
        {
            var ship = aim.Ship;
            var roof = KwSeaRoofSite.At(ship.Blueprint, aim.Point);
            var sheer = roof == null
                ? KwSeaRailSite.Sheer(ship.Blueprint, ship.Keels, aim.Point, 1.2f) : null;
            // The key covers the ship, version, roof, plank, spacing and sides. The material tier
            // is not in it, so a tier change alone keeps the cached piece.
            var key = $"{ship.GetInstanceID()}|{ship.Version}|{roof?.Cabin ?? -1}|"
                + $"{sheer?.Index ?? -1}|"
                + $"{KwRailField.LastSpacing}|{KwRailField.LastSides}";
            if (key == hoverKey && hoverVersion == ship.Version) return hovered;
            hoverKey = key;
            hoverVersion = ship.Version;
            hovered = null;
            var tier = KwBiomeField.Last(KwPart.Deck);
            // A roof that is already railed plans nothing and does not fall back to the sheer,
            // because sheer is only looked up when no roof is found.
            if (roof != null && roof.Railed(ship.Blueprint) < 0)
            {
                hovered = KwSeaPiece.Make(Prefab, roof.Origin, roof.Turn, roof.Rail(ship.Blueprint,
                    KwRailField.LastSpacing, KwRailField.LastSides).ToString(), tier);
            }
            else if (sheer.HasValue && KwSeaRailSite.Over(ship.Blueprint, sheer.Value.Index) < 0)
            {
                var plank = ship.Blueprint.Pieces[sheer.Value.Index];
                hovered = KwSeaPiece.Make(Prefab, plank.Position, plank.Rotation,
                    KwSeaRailSite.Text(KwSeaPiece.Text(plank), KwRailField.LastSpacing, "lr") ?? "",
                    tier);
            }
            return hovered;
        }
    }
}
