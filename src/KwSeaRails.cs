using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The railing kind: one railing per plank, the generated railing piece whose
    /// saved text is a hull railing's parameters line or a roof railing's. The
    /// railing tool edits an aimed railing in the edit window, or adds one over a
    /// roof or a deck plank's sheer; every change is an edit asked of the owner.
    public sealed class KwSeaRails : KwSeaKind
    {
        public const float Reach = 1.2f;
        private static readonly KwRailEdit Edits = new KwRailEdit();
        private static readonly string Prefab = "KW_gen_rail";

        public override string Name => "rail";

        public override bool Owns(KwBpPiece piece) => piece.Prefab == Prefab;

        public override bool Serves(string tool) => tool == "rail";

        public override bool Click(Player player, string tool, KwSeaAim aim)
        {
            if (!aim.Hit) return false;
            var ship = aim.Ship;
            var index = Railing(aim);
            // Over a railing of this ship, aiming straight at it edits it;
            // otherwise the aim settles on the roof or on the deck plank's sheer
            // under it (within reach), there to add one, or to edit the railing
            // already there.
            var roof = index < 0 ? KwSeaRoofSite.At(ship.Blueprint, aim.Point) : null;
            var sheer = index < 0 && roof == null
                ? KwSeaRailSite.Sheer(ship.Blueprint, ship.Keels, aim.Point, Reach)
                : null;
            if (index < 0) index = roof != null
                ? roof.Railed(ship.Blueprint)
                : sheer == null ? -1
                    : KwSeaRailSite.Over(ship.Blueprint, sheer.Value.Index);
            if (index >= 0) Edit(player, ship, index, aim.Point);
            else if (roof != null) KwSeaRailAdd.Roof(player, ship, roof, aim.Point);
            else if (sheer != null) KwSeaRailAdd.Hull(player, ship, sheer.Value);
            // The click counts as handled only when something was aimed at.
            return index >= 0 || roof != null || sheer != null;
        }

        /// The aimed-at railing's plank, or -1 when the aim is on no railing.
        private static int Railing(KwSeaAim aim) =>
            aim.Tag != null && aim.Tag.Kind == "rail" && aim.Tag.Piece >= 0
                && aim.Tag.Piece < aim.Ship.Blueprint.Pieces.Count ? aim.Tag.Piece : -1;

        /// Opens the edit window over one railing with its saved values, once the
        /// rules allow; the window's remove asks for the railing's removal.
        private static void Edit(Player player, KwSeaShip ship, int index,
            Vector3 point)
        {
            var piece = ship.Blueprint.Pieces[index];
            var zero = Values(piece);  // the saved text, in the form's language
            var reason = zero == null
                ? "This railing's saved text does not read"
                : KwSeaRules.Why(player, ship, ship.World(point));
            if (reason != null) { player.Message(MessageHud.MessageType.Center, reason); return; }
            var looks = KwShipBody.Drawn
                ? ship.Visual.GetComponent<KwShipRailLooks>()?.Of(piece) : null;
            var title = KwRoofRail.TryParse(KwSeaPiece.Text(piece), out _)
                ? "Roof railing" : "Railing";
            KwSeaWindow.Open(player, ship, index, Edits, zero, title,
                looks != null ? new Renderer[] { looks } : new Renderer[0],
                () => KwSeaAsk.Send(player, ship, new KwSeaEdit("rail", ship.Revision,
                    "Railing removed", new List<KwSeaPart> { KwSeaPart.Remove(index) }), point),
                "rail", "Railing changed", point);
        }

        /// The one railing's values in the form's language, a hull railing's with
        /// its runs and its sides added.
        private static KwPartValues Values(KwBpPiece piece)
        {
            var text = KwSeaPiece.Text(piece);
            var zero = Edits.Read(text, KwBiomeTiers.Of(piece.Data),
                KwSeaPiece.Tiered(piece));
            // Roof railings and text that does not read as a span come back without runs or sides.
            if (zero == null || KwRoofRail.TryParse(text, out _)
                || !KwSpan.TryParse(text, out var span)) return zero;
            var runs = KwSeaRailSite.Runs(piece);
            zero.Set("runs", runs);
            zero["sides"] = KwRailBow.Name(KwRailText.Sides(span.Rail), runs);
            return zero;
        }

        public override bool Hover(Player player, string tool, KwSeaAim aim) =>
            aim.Hit && KwSeaRailAdd.Hover(aim, Railing(aim) >= 0);

        public override void Unhover() => KwSeaGhost.Clear();

        public override KwSeaPick Pick(KwSeaAim aim)
        {
            var index = Railing(aim);
            if (index >= 0)
                return new KwSeaPick(this, index, aim.Tag.Part, 0,
                    "railing", aim.Point);
            var pool = aim.Hit ? aim.Ship.GetComponent<KwShipRails>() : null;
            if (pool == null) return null;
            KwSeaPick best = null;
            foreach (var stretch in pool.Stretches)
            {
                var d = stretch.Distance(aim.Point);
                // Stretches count only within 0.75, and the nearest one wins.
                if (d <= 0.75f && (best == null || d < best.Distance))
                    best = new KwSeaPick(this, stretch.Piece, stretch.Part, d,
                        "railing", aim.Point);
            }
            return best;
        }

        public override KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick) =>
            KwSeaRailCut.Removal(ship, pick);

        public override string Check(KwSeaShip ship, KwSeaEdit edit)
        {
            foreach (var part in edit.Parts)
            {
                // Pieces this kind does not own, and removals with no piece, pass unchecked.
                var text = part.Piece != null && Owns(part.Piece)
                    ? KwSeaPiece.Text(part.Piece) : "";
                string reason = null;
                if (part.Piece != null && Owns(part.Piece)
                    && !KwRoofRail.TryParse(text, out _) && !KwSpan.TryParse(text, out _))
                    reason = "That railing does not read";
                if (reason != null) return reason;
            }
            return null;
        }

        public override void Owner(KwSeaShip ship, KwSeaChanges mine, ZDO zdo) =>
            KwSeaShields.Owner(ship, mine, zdo);

        public override void Redraw(KwSeaShip ship, KwSeaChanges mine) =>
            KwSeaRailDraw.Redraw(ship, mine);
    }
}
