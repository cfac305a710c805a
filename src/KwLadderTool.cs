/*
 * Turns what the player aims at into a ladder plan or a refusal. A hatch takes the nearest spot
 * around its opening. Anything else must yield an edge, on which KwLadderSpans picks a place;
 * clearance and the drop below are then checked, and a drop under 0.6 m refuses. Click builds the
 * plan, while Hover only plans and passes the pick's message to Told, which uses the shared told
 * and quiet fields to show each message once, when it changes.
 */
using UnityEngine;

namespace Broadside
{
    /// Where the ladder would go, and what building it there would come to.
    public sealed class KwLadderPlan
    {
        public KwLadderPlan(Vector3 top, Quaternion turn, float length, string note = "")
        {
            Top = top;
            Turn = turn;
            Length = length;
            Note = note;
        }

        public Vector3 Top { get; }

        /// Turns the ladder to face outward.
        public Quaternion Turn { get; }
        /// <summary>
        /// The drop measured below the top, in metres.
        /// </summary>
        public float Length { get; }
        public string Note { get; }

        /// <summary>
        /// Top to two decimals, yaw to whole degrees, then length.
        /// </summary>
        public override string ToString() => $"{Top:F2}|{Turn.eulerAngles.y:F0}|{Length:F2}";
    }

    /// Applies or refuses a ladder: an edge, a place on it in metres, and turns.
    public static class KwLadderTool
    {
        public const string Tool = "ladder";
        /// <summary>
        /// Aiming at a built ladder is answered with the hint, not a plan.
        /// </summary>
        private const string Made = "KW_gen_ladder";

        /// Said when nothing a ladder can go on is aimed at.
        private const string Hint = "Aim at a hatch, or at the open edge of a deck or a cabin's roof";

        /// <summary>
        /// The last message passed to Told, shared by hovering and clicking.
        /// </summary>
        private static string told = "";

        /// <summary>
        /// Set by Click so the next Told records its message without showing it.
        /// </summary>
        private static bool quiet;

        public static void Click(Player player)
        {
            // A dock's or a loose floor's edge takes the dock ladder.
            if (KwPierLadderTool.Click(player)) return;
            KwLadderPlan plan = Plan(KwLadderAim.Of(player), out string why, out string tell);
            if (plan == null)
            {
                Say(player, why);
                return;
            }
            // How many railing gaps were made; any at all adds the railing clause to the message.
            int gaps = KwLadderGaps.Build(player, plan);
            KwLadderEdges.Forget();
            Quiet();
            // Lower-cases the note's first letter, so "In front of a window" reads ", in front of
            // a window".
            string note = plan.Note.Length > 0 ? ", " + plan.Note[0].ToString().ToLowerInvariant() + plan.Note.Substring(1) : "";
            Say(player, $"Ladder built ({plan.Length:0.0} m){note}" + (gaps > 0 ? "; the railing above it has a gap for it" : ""));
        }

        /// The plan under the aim, without building it.
        public static KwLadderPlan Hover(Player player)
        {
            KwLadderPlan plan = Plan(KwLadderAim.Of(player), out _, out string tell);
            Told(tell);
            return plan;
        }

        /// Shown once, when what it says has changed.
        public static void Told(string tell)
        {
            // An empty message is never shown but still replaces told, so the same message shows
            // again after it. Quiet holds for one call only.
            if (tell != told && tell.Length > 0 && !quiet)
            {
                Tell(tell);
            }
            told = tell;
            quiet = false;
        }

        public static void Quiet() => quiet = true;

        public static KwLadderPlan Plan(KwLadderAim aim, out string why) => Plan(aim, out why, out _);

        public static KwLadderPlan Plan(KwLadderAim aim, out string why, out string tell)
        {
            tell = "";
            // Hatches come first. Tell stays empty for them and for every refusal made before an
            // edge is found.
            if (aim.Hatch != null)
            {
                return Hatch(aim.Hatch, aim.Point, out why);
            }
            why = Hint;
            if (aim.Piece == null || Utils.GetPrefabName(aim.Piece.gameObject) == Made)
            {
                return null;
            }
            // Find may replace the hint with its own reason.
            if (KwLadderEdges.Find(aim.Piece, aim.Point, out why) is not { } edge)
            {
                return null;
            }
            return Edge(edge, aim.Point, out why, out tell);
        }

        /// Whether a piece was built through this.
        public static bool IsLadder(Piece piece) => Utils.GetPrefabName(piece.gameObject) == Made;

        private static KwLadderPlan Hatch(KwHatchCover hatch, Vector3 point, out string why)
        {
            Transform parent = hatch.transform;
            // The aim goes into the hatch's own kit space, where spots lie in its x and y plane;
            // the chosen spot and its facing then come back to world space.
            Vector3 kit = KwMesh.ToKit(parent.InverseTransformPoint(point));
            KwLadderSpot spot = KwLadderSpots.Nearest(KwLadderSpots.Hatch(hatch.Opening), new Vector2(kit.x, kit.y));
            Vector3 at = parent.TransformPoint(KwMesh.ToUnity(new Vector3(spot.At.x, spot.At.y, 0f)));
            Vector3 outward = parent.TransformDirection(KwMesh.ToUnity(new Vector3(spot.Facing.x, spot.Facing.y, 0f)));
            float height = KwLadderDrop.Drop(at, outward, parent, false);
            why = height < 0.6f ? "Nothing to stand a ladder on within 6 m below the hatch" : "";
            return why.Length > 0 ? null : new KwLadderPlan(at, Quaternion.LookRotation(outward), height);
        }

        private static KwLadderPlan Edge(KwLadderEdge edge, Vector3 aim, out string why, out string tell)
        {
            // The bounds come from KwLadderNear's cache, and the aim is measured along the edge.
            KwLadderPick at = KwLadderSpans.Pick(edge, KwLadderNear.Of(edge), edge.Along(aim));
            why = at.Why;
            tell = at.Tell;
            if (at.At is not { } place)
            {
                return null;
            }
            Vector3 top = edge.At(place);
            Vector3 outward = edge.OutwardAt(place);
            // A clearance reason skips the drop and leaves it at 0, so the check below refuses
            // with that reason.
            why = KwLadderDrop.Clear(top, outward, edge.Piece.transform) ?? "";
            float drop = why.Length == 0 ? KwLadderDrop.Drop(top, outward, edge.Piece.transform, true) : 0f;
            if (drop >= 0.6f)
            {
                return new KwLadderPlan(top, Quaternion.LookRotation(outward), drop, at.Note);
            }
            why = why.Length == 0 ? "Nothing to stand a ladder on within 6 m below that edge (a deck, a cabin or the hold's floor)" : why;
            // The pick's note is dropped so that a refused spot is not announced.
            tell = "";
            return null;
        }

        private static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);

        private static void Tell(string text)
        {
            // Nothing is shown while there is no message HUD.
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            }
        }
    }
}
