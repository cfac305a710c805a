/*
 * Routes a rig tool's click by tool name to the mast, bowsprit or cap handler, and shows the cap
 * tool's ghost on hover. Each handler first opens the window of an aimed placed piece of its kind.
 * Otherwise it finds the post or deck spot the aim reaches, checks what already stands there and
 * whether the player is within reach, and then opens a window, sends a cap straight away, or shows
 * a message. Messages go through Say, which returns true, so the click counts as handled.
 */
using UnityEngine;

namespace Broadside
{
    // The three rig tools' hovers and clicks; out of reach a click only says so.
    public static class KwSeaRigTools
    {
        /// <summary>
        /// Yields the aimed rig index only when it lies inside the blueprint and its prefab is a
        /// rig piece, else -1, so callers can index Pieces[rig] without a bounds check.
        /// </summary>
        private static int Rigged(KwSeaAim aim)
        {
            int rig = aim.Rig != null ? aim.Rig.Piece : -1;
            return rig >= 0 && rig < aim.Ship.Blueprint.Pieces.Count && KwSeaRig.Is(aim.Ship.Blueprint.Pieces[rig].Prefab) ? rig : -1;
        }

        public const string Far = "Move closer to build there";

        public static bool Click(Player player, string tool, KwSeaAim aim)
        {
            // While a form is open the click is swallowed without acting.
            if (KwForm.IsOpen)
            {
                return true;
            }

            int rig = KwSeaRigTools.Rigged(aim);
            switch (tool)
            {
                case "cap":
                    return KwSeaRigTools.Cap(player, aim, rig);
                case "bowsprit":
                    return KwSeaRigTools.Sprit(player, aim, rig);
                // Any tool name but cap or bowsprit, unknown ones included, falls to the mast
                // handler.
                default:
                    return KwSeaRigTools.Mast(player, aim, rig);
            }
        }

        // The cap tool's ghost on an aimed post within reach that has no cap yet.
        public static bool Hover(Player player, string tool, KwSeaAim aim)
        {
            if (tool != "cap" || KwForm.IsOpen)
            {
                return false;
            }
            KwSeaPost post = KwSeaRigTools.Post(aim);
            // On returns -1 when no cap stands within Near of the top, which is the only case that
            // shows the ghost.
            if (post == null || !aim.Within(player, post.Top) || KwSeaRigSites.On(aim.Ship.Blueprint, post.Top, KwCaps.Is) >= 0)
            {
                return false;
            }
            KwSeaRigGhost.Cap(aim.Ship, KwSeaRigTools.NewCap(post), true);
            return true;
        }

        private static bool Mast(Player player, KwSeaAim aim, int rig)
        {
            // Any aimed rig piece, bowsprit or cap included, opens its own window here.
            if (rig >= 0)
            {
                return KwSeaRigTools.Edit(player, aim, rig);
            }
            if (!aim.Hit || !KwSeaRigSites.Deck(aim.Name, aim.Normal))
            {
                return KwSeaRigTools.Say(player, "Click a deck, a cabin's roof or a keel where the mast should stand");
            }
            return !aim.Within(player, aim.Point)
                ? KwSeaRigTools.Say(player, KwSeaRigTools.Far)
                : KwSeaRigWindows.NewMast(player, aim.Ship, aim.Point, KwShapeSites.Facing(Vector3.forward, aim.Ship.LocalWay(KwShapeSites.Way())));
        }

        // A bowsprit mounts only on a stem or a stern post, pointing straight past it; aiming at a tip that already holds one
        // reads that bowsprit's own window instead.
        private static bool Sprit(Player player, KwSeaAim aim, int rig)
        {
            KwBlueprint blueprint = aim.Ship.Blueprint;
            // An aimed mast or cap does not open here: the post search runs first, and that piece
            // is edited only when no post is found.
            if (rig >= 0 && blueprint.Pieces[rig].Prefab == "KW_gen_bowsprit")
            {
                return KwSeaRigTools.Edit(player, aim, rig);
            }
            KwSeaPost post = KwSeaRigTools.Post(aim);
            if (post == null)
            {
                if (rig < 0)
                {
                    return KwSeaRigTools.Say(player, "Aim at the top of a stem or stern post");
                }
                return KwSeaRigTools.Edit(player, aim, rig);
            }
            int held = KwSeaRigSites.On(blueprint, post.Top, p => p == "KW_gen_bowsprit");
            if (held >= 0 || !aim.Within(player, post.Top))
            {
                // A bowsprit already on the post is opened even when the post top is out of reach;
                // Edit then checks reach at its own point.
                return held >= 0
                    ? KwSeaRigTools.Edit(player, aim, held)
                    : KwSeaRigTools.Say(player, KwSeaRigTools.Far);
            }
            return KwSeaRigWindows.NewSprit(player, aim.Ship, post, KwShapeSites.Facing(post.Axis, aim.Ship.LocalWay(KwShapeSites.Way())));
        }

        // A post holds one cap at a time; a free post within reach gets the current cap at once, without a window.
        private static bool Cap(Player player, KwSeaAim aim, int rig)
        {
            KwBlueprint blueprint = aim.Ship.Blueprint;
            if (rig >= 0 && KwCaps.Is(blueprint.Pieces[rig].Prefab))
            {
                return KwSeaRigTools.Edit(player, aim, rig);
            }
            KwSeaPost post = KwSeaRigTools.Post(aim);
            if (post == null)
            {
                if (rig < 0)
                {
                    return KwSeaRigTools.Say(player, "Aim at the top of a stem or stern post");
                }
                return KwSeaRigTools.Edit(player, aim, rig);
            }
            int held = KwSeaRigSites.On(blueprint, post.Top, KwCaps.Is);
            if (held >= 0 || !aim.Within(player, post.Top))
            {
                return held >= 0
                    ? KwSeaRigTools.Edit(player, aim, held)
                    : KwSeaRigTools.Say(player, KwSeaRigTools.Far);
            }

            KwSeaRigGhost.Clear();
            // Only the spec's words are used here; NewCap asks KwCapTool.Current again for the
            // piece's text.
            KwCapSpec spec = KwCapTool.Current(post.Width, post.Depth);
            // Index -1 makes Edit build an Add, and the given done text replaces the usual built
            // line.
            KwSeaAsk.Send(player, aim.Ship, KwSeaRigWindows.Edit(aim.Ship, -1, KwSeaRigTools.NewCap(post), "post cap", spec.Words + ": post cap built"), post.Top);
            return true;
        }

        // The current cap, sized to the post, at its top.
        private static KwBpPiece NewCap(KwSeaPost post)
        {
            return KwSeaPiece.Make("KW_gen_cap", post.Top, KwShapeSites.Facing(post.Axis, post.Axis), KwCapTool.Current(post.Width, post.Depth).ToString(), post.Tier);
        }

        // The post the aim passes nearest, no farther than what it hit.
        private static KwSeaPost Post(KwSeaAim aim)
        {
            // With no hit the limit is 50, and Aimed accepts along up to hit + 1, so posts up to
            // 51 units along the ray count.
            return KwSeaRigSites.Aimed(aim.Ship.Blueprint, aim.From, aim.Way, aim.Hit ? Vector3.Distance(aim.From, aim.Point) : 50f);
        }

        // A placed rig part's window, within reach only.
        private static bool Edit(Player player, KwSeaAim aim, int index)
        {
            // Reach is checked at the point KwSeaRigPick gives for the piece, not at the aimed
            // point.
            Vector3 at = KwSeaRigPick.Reached(aim, index);
            return !aim.Within(player, at)
                ? KwSeaRigTools.Say(player, KwSeaRigTools.Far)
                : KwSeaRigWindows.Open(player, aim.Ship, index);
        }

        private static bool Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return true;
        }
    }
}
