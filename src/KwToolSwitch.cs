using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // A tool's click over a part that belongs to another tool: the hand
    // switches to that tool, and the part opens for editing.
    public static class KwToolSwitch
    {
        public static bool Click(Player player, string tool)
        {
            // No switching while a form is open.
            KwSwitchTarget target = KwForm.IsOpen ? null : Target(player, tool);
            // A target whose tool can't be put in the hand is not handled, and the click goes on
            // to the other handlers.
            if (target == null || !Select(player, target.Tool)) return false;

            // Forgetting the tip lets it show again for the same target after the switch.
            KwToolSwitchHint.Forget();
            if (target.Kind != null && target.Part != null) KwEdit.Open(player, target.Kind, target.Part);
            else KwHouseTools.Click(player, target.Tool);
            return true;
        }

        // The tool one click would switch to: an opening's tool for the
        // opening aimed at, or the tool of the part under the cursor.
        public static KwSwitchTarget Target(Player player, string tool)
        {
            KwClick? aim     = KwTools.Aim(player);
            bool waits       = KwToolActs.Waits(tool);
            // Tools that wait on a pending click skip openings; an opening found takes precedence
            // over the part's own tool.
            KwSwitchTarget opening = waits ? null : Opening(player, tool, aim);
            KwSwitchTarget own     = opening == null && aim != null ? Own(aim.Value.Piece) : null;

            string switched  = KwSwitchRule.Choose(
                tool,
                waits,
                opening?.Tool,
                own?.Tool,
                () => KwToolActs.Acts(player, tool, aim.Value)
            );
            // Any non-null tool from the rule means switch; the target is the opening, or else the
            // part.
            KwSwitchTarget target = switched == null ? null : opening ?? own;
            // No target when the player's menu lacks that tool.
            return target == null || ToolPiece(player, target.Tool) == null ? null : target;
        }

        // The tool the player holds in place mode, or null for anything else.
        public static string Held(Player player)
        {
            Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
            string name = held != null ? held.name : "";
            if (!name.StartsWith(KwToolPieces.ToolPrefix, System.StringComparison.Ordinal)) return null;
            return name.Substring(KwToolPieces.ToolPrefix.Length);
        }

        // The tool piece into the player's hand, as the menu does.
        public static bool Select(Player player, string tool)
        {
            Piece piece = ToolPiece(player, tool);
            // Set-then-read checks the engine really took the piece.
            if (piece == null || !player.SetSelectedPiece(piece) || player.GetSelectedPiece() != piece) return false;
            player.PlayButtonSound();
            return true;
        }

        // The tool's piece, but only when the player's build menu has it
        // available.
        private static Piece ToolPiece(Player player, string tool)
        {
            PieceTable table = player.m_buildPieces;
            string name      = KwToolPieces.ToolPrefix + tool;
            GameObject prefab = table != null ? table.m_pieces.Find(p => p != null && p.name == name) : null;
            Piece piece       = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Listed but not yet available in the menu counts as absent.
            if (piece == null || !table.m_availablePieces.Contains(piece)) return null;
            return piece;
        }

        private static KwSwitchTarget Opening(Player player, string tool, KwClick? aim)
        {
            bool opens = KwSwitchRule.Opens(tool);
            // Tools that don't open things only look for openings when the aimed piece is an
            // opening's hull.
            if (!opens && (aim == null || KwOpeningHull.ToolOf(aim.Value.Piece) == null)) return null;

            KwOpeningSight aimed = KwOpeningAimed.Of(player);
            Piece house          = aimed.Site?.Piece;
            // Without opening rights, the opening must be in the piece actually aimed at.
            if (aimed.Opening == null || house == null || (!opens && aim.Value.Piece != house)) return null;

            bool doorway = aimed.Opening.IsDoorway;
            return new KwSwitchTarget(
                KwSwitchRule.OpeningTool(doorway),
                null,
                null,
                doorway ? "doorway" : "window",
                house.GetInstanceID() + "/" + aimed.Opening.Id
            );
        }

        private static KwSwitchTarget Own(Piece piece)
        {
            KwEditKind kind = KwSwitchRule.KindOf(Utils.GetPrefabName(piece.gameObject));
            if (kind == null) return null;

            return new KwSwitchTarget(kind.Tool, kind, piece, kind.One, piece.GetInstanceID().ToString());
        }
    }

    // What a click would switch to. Kind and Part name the part to edit once
    // switched; Key tells one target from another.
    public sealed class KwSwitchTarget
    {
        public KwSwitchTarget(string tool, KwEditKind kind, Piece part, string one, string key)
        {
            Tool = tool;
            Kind = kind;
            Part = part;
            One  = one;
            Key  = key;
        }

        public string Tool { get; }
        public KwEditKind Kind { get; }
        public Piece Part { get; }
        public string One { get; }
        public string Key { get; }
        public string Hint => KwSwitchRule.Hint(One, Tool);
    }

    // The tip: a short message over a part naming the tool a click would
    // switch to; cleared again a moment after the cursor leaves.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class KwToolSwitchHint
    {
        /// <summary>
        /// The hover check runs at most every 0.15 s; the tip clears 0.3 s after the last target
        /// was seen.
        /// </summary>
        private const float Every = 0.15f;
        private const float Gone  = 0.3f;

        private static float next;
        private static float seen;
        private static float saidAt = -1f;
        private static string said = "";

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside tool switch hint", Hover, __instance);
        }

        // After a click switched tools: forget what was said, so the tip
        // shows again for the same target.
        public static void Forget()
        {
            said = "";
        }

        private static void Hover(Player player)
        {
            // Only the local player shows tips.
            if (player != Player.m_localPlayer || Time.time < next) return;
            next = Time.time + Every;

            string held      = KwToolSwitch.Held(player);
            KwSwitchTarget target = held != null && !KwForm.IsOpen ? KwToolSwitch.Target(player, held) : null;
            // The key joins held tool, target tool and target, so the same tip isn't said again
            // each check.
            if (target != null) Say(player, held + "|" + target.Tool + "|" + target.Key, target.Hint);
            else if (said.Length > 0 && Time.time - seen > Gone) Clear(player, held != null);
        }

        private static void Say(Player player, string key, string hint)
        {
            seen = Time.time;
            // The same key is said once; seen still refreshes, holding off the clear.
            if (key == said) return;

            said = key;
            player.Message(MessageHud.MessageType.Center, hint);
            // The hint counter after saying it, compared later to tell whether a newer message
            // came.
            saidAt = KwToolHint.Since;
        }

        // Only erased when it's still this tip's own: a newer message stays.
        private static void Clear(Player player, bool held)
        {
            said = "";
            // Blanks the centre message only while a tool is held and nothing has been said since
            // this tip.
            if (held && KwToolHint.Since == saidAt) player.Message(MessageHud.MessageType.Center, "");
        }
    }
}
