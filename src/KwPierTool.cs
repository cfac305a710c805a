using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The dock tool, used in two clicks: the first picks where the dock starts, the second where it ends, and then it is built. Width and material are settings changed through <see cref="Steer"/>.
    /// <para>Hooks `Player.TryPlacePiece`, which every placement goes through, and takes over only while the dock tool is the piece being placed.</para>
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class KwPierTool
    {
        public const float MinWidth = 1.5f;
        public const float MaxWidth = 6f;
        public const float WidthStep = 0.5f;

        private static KwPierStart pending;

        /// <summary>Where the first click started the dock, or null while nothing is pending.</summary>
        public static KwPierStart Pending { get { return pending; } }

        /// <summary>The dock width, in <see cref="WidthStep"/> steps between <see cref="MinWidth"/> and <see cref="MaxWidth"/>.</summary>
        public static float Width { get; private set; } = 3f;

        public static KwPierKind Kind { get; private set; } = KwPierKinds.Wood;
        public static int Seed { get { return seed; } }    // read-only outside.

        /// <summary>The seed for the next dock, renewed after each build.</summary>
        private static int seed = NewSeed();

        /// <summary>
        /// Takes the click when the dock tool is the piece being placed and leaves every other piece to the game.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // This name must match the one KwPierToolLook gives the piece.
            if (piece == null || piece.name != "BS_tool_pier") { return true; }

            // Returning false skips the game's own placement; __result takes what Click returns.
            __result = PatchGuard.Guard.Run("Broadside dock tool", Click, __instance, piece);
            return false;
        }

        /// <summary>The dock tool piece while the player holds it in place mode, or null.</summary>
        public static Piece Held(Player player)
        {
            Piece chosen = player.InPlaceMode() ? player.GetSelectedPiece() : null;
            return chosen != null && chosen.name == "BS_tool_pier" ? chosen : null;
        }

        /// <summary>Two clicks in turn. Click 1 starts the dock, click 2 ends and builds it.</summary>
        /// <param name="player">Current player.</param>
        /// <param name="piece">Equipped pier piece.</param>
        /// <returns>True only when a dock was built.</returns>
        private static bool Click(Player player, Piece piece)
        {
            if (pending != null) { return Second(player, piece, pending); }
            return First(player);
        }

        private static bool First(Player player)
        {
            KwPierStart start = KwPierAim.Start(player);
            // A start with Why set was understood but refused, so its own reason is shown instead
            // of the general hint.
            if (start == null || start.Why != null) { return Say(player, start?.Why ?? "Aim at the shore, or at a dock's end or side, to start a dock"); }

            pending = start;
            return Say(player, "Dock started " + start.Says + ": now click the water where it ends (right click or Esc cancels)");
        }

        private static bool Second(Player player, Piece piece, KwPierStart start)
        {
            if (start.OnDock && start.Joins == null)
            {
                // The dock it started on is gone, so there is nothing to extend from.
                Cancel(null);
                return Say(player, "The dock it started on is gone; dock cancelled");
            }

            Vector3? land = KwPierAim.End(player, start, out string why);
            if (land == null) { return Say(player, why ?? "Aim at the water or the ground where the dock should end"); }

            KwPierPlan plan = KwPierPlan.Make(start, KwPierPlan.Snap(start, land.Value), Width, Kind, seed, true, false);
            // When the plan has a Why, nothing is built and the start stays pending, so the player
            // can click another end.
            return plan.Why == null ? Build(player, piece, plan) : Say(player, plan.Why);
        }

        private static bool Build(Player player, Piece piece, KwPierPlan plan)
        {
            // Set before the check so the piece lists this dock's own cost.
            piece.m_resources = KwPierCost.Requirements(plan.Kind, plan.Cost, false);
            // The cost check is skipped under the no-cost cheat or the free-build world key.
            if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                string shortfall = KwBpCost.Missing(player, KwPierCost.Items(plan.Kind, plan.Cost));
                if (shortfall != null) { return Say(player, "This dock needs " + shortfall); }
            }

            int made = KwPierBuild.Spawn(player, plan);
            int next = NewSeed();
            // Cleared and reseeded even when nothing spawned, so a failed build needs a fresh
            // first click and gets a new layout.
            pending = null;
            seed = next;
            if (made == 0) { return Say(player, "The dock could not be made (the log says why)"); }

            Say(player, KwPierWords.Built(plan, made));
            return true;
        }

        /// <summary>Steps the width (with <b>Alt</b> held) or the material by `notches`.</summary>
        public static void Steer(int notches, bool alt)
        {
            if (notches == 0) { return; }

            if (alt)
            {
                // Snapped to 0.5 steps, then clamped: from 5.5, two notches give 6.5, which is
                // held at 6.
                Width = Mathf.Clamp(Snap(Width + notches * WidthStep), MinWidth, MaxWidth);
                return;
            }

            Kind = KwPierKinds.Step(Kind, notches);
        }

        /// <summary>
        /// Drops the pending dock, telling the local player `words` when they are given.
        /// </summary>
        public static void Cancel(string words)
        {
            pending = null;
            if (words != null && Player.m_localPlayer != null) { Say(Player.m_localPlayer, words); }
        }

        private static float Snap(float width)
        {
            return Mathf.Clamp(Mathf.Round(width / WidthStep) * WidthStep, MinWidth, MaxWidth);
        }

        /// <summary>A fresh seed per dock, so the plank layout varies.</summary>
        private static int NewSeed()
        { return (int)((uint)(System.Environment.TickCount * unchecked((int)0x9E3779B1)) >> 1) | 1; }

        private static bool Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            // Always false, so every path that only shows a message reports no placement.
            return false;
        }
    }
}
