using System.Collections.Generic;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Broadside
{
    // The tool pieces. Their prefabs are real pieces in the build menu, so the
    // ghost, rotation, models and icon are the engine's; what happens when one
    // is placed is this.
    //
    // A tool intercepts at TryPlacePiece: the piece itself is never placed.
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    public static class KwTools
    {
        /// <summary>
        /// The first click of a two-click tool, kept until the same tool clicks again; any tool's
        /// second click clears it.
        /// </summary>
        private static KwClick? pending;
        private static string pendingTool = "";

        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Only pieces named with the tool prefix are handled here; all others go on to the
            // engine's own placement.
            if (piece == null || !piece.name.StartsWith(KwToolPieces.ToolPrefix)) return true;

            // Returning false with a false result skips the original, so the tool piece itself is
            // never placed.
            __result = false;
            PatchGuard.Guard.Run("Broadside tool click", Click, __instance, piece.name.Substring(KwToolPieces.ToolPrefix.Length));
            return false;
        }

        // One click of a tool. Tools with a way of their own come first;
        // otherwise the first click marks a start and the next one builds
        // from there.
        private static void Click(Player player, string tool)
        {
            // The order matters: sea tools, then switching to another part's tool, then edits,
            // then one-click tools; the first that takes the click ends it.
            if (KwSeaTools.Click(player, tool)) return;
            if (KwToolSwitch.Click(player, tool)) return;
            if (KwEdit.Click(player, tool)) return;
            if (OwnWay(player, tool)) return;

            KwClick? aimed = Aim(player);
            KwClick? taken = aimed.HasValue ? Resolve(aimed.Value, tool) : null;
            // A click on nothing usable leaves any pending start as it was.
            if (!taken.HasValue) { Say(player, Missed(tool, aimed)); return; }

            // A start made with another tool, or whose piece is gone, counts as none, so this
            // click starts afresh.
            KwClick? start = Pending(tool);
            if (!start.HasValue) {
                pending     = taken;
                pendingTool = tool;
                Say(player, KwToolPieces.Label(tool) + " from " + taken.Value.Piece.m_name + ": " + Next(taken.Value));
                return;
            }
            // Cleared before building, so a failing build still leaves no start behind.
            pending = null;

            Second(player, tool, start.Value, taken.Value);
        }

        // What the tool takes, for a click on anything else.
        private static string Missed(string tool, KwClick? aimed)
        {
            if (tool == "rail") return "Click a rib, a keel end piece, the hull's planking or a cabin's roof";
            if (tool == "deck") return "Click a rib, a keel end piece or a deck";
            return "Click a rib or a keel end piece";
        }

        private static string Next(KwClick first) =>
            IsRib(first.Piece)
                ? "now click another rib or a keel end"
                : "now click a rib, or the keel line's other end to lay its whole length";

        // The tools that don't build between two clicks.
        private static bool OwnWay(Player player, string tool)
        {
            if (tool == "ladder") KwLadderTool.Click(player);
            else if (tool == "keel" || tool == "rib") KwShapeTool.Click(player, tool);
            else if (tool == "sail") KwSailTool.Click(player);
            else if (tool == "bowsprit") KwBowspritTool.Click(player);
            else if (tool == "cap") KwCapTool.Click(player);
            else if (!KwHouseTools.Click(player, tool) && !KwRoofRailTool.Click(player, tool)) return false;
            return true;
        }

        // The parts planned between the two clicks: built at once, or handed
        // to the span form where the tool has one.
        private static void Second(Player player, string tool, KwClick first, KwClick second)
        {
            // The same piece clicked twice cancels rather than building.
            if (first.Piece == second.Piece) { Say(player, KwToolPieces.Label(tool) + " cancelled"); return; }

            string said = KwSpans.Plans(first, second, Slant(), tool, out List<KwPlan> plans, false);

            // Tools with a span form get the plans first and build from the form; none are spawned
            // here.
            if (plans.Count > 0 && KwSpanForm.Takes(tool)) {
                KwSpanForm.Open(player, tool, plans, said);
                return;
            }
            foreach (KwPlan p in plans) Spawn(player, tool, p.Position, Quaternion.LookRotation(p.Direction), p.Span.ToString());

            // With nothing planned, the planner's own message wins over the stock one.
            Say(player, plans.Count == 0 ? (said ?? "Nothing to build there") : Built(tool, plans.Count, said));
        }

        // "Rail built" says what was made, not how many; a run of them does.
        private static string Built(string tool, int count, string said)
        {
            string made = count == 1
                ? KwToolPieces.Label(tool) + " built"
                : count + " " + KwToolPieces.Label(tool).ToLowerInvariant() + " parts built";
            return said == null ? made : made + "\n" + said;
        }

        public static GameObject Spawn(Player player, string tool, Vector3 at, Quaternion turn, string saved, KwBiomeTier tier = null, List<KwBpValue> keep = null)
        {
            // The part's prefab must be registered as PartPrefix plus the tool name; Part in
            // KwToolPieces makes one for each name in Tools.
            GameObject part = Object.Instantiate(ZNetScene.instance.GetPrefab(KwToolPieces.PartPrefix + tool), at, turn);
            ZDO zdo        = part.GetComponent<ZNetView>().GetZDO();

            // Kept blueprint values go on first, so the span and tier set after them take
            // precedence.
            if (keep != null) KwBpData.Apply(zdo, keep);
            // Only decks store a seeded span; other parts keep the text as given.
            zdo.Set("kw_span", tool == "deck" ? KwSpan.Seeded(saved) : saved);

            if (tier != null) zdo.Set("kw_tier", tier.Id);

            part.GetComponent<Piece>()
                .SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);

            KwUndo.Made(player, part, tool, true);

            return part;
        }

        // One-click tools: a fresh piece, with the player's biome applied.
        public static void Build(Player player, string tool, Vector3 at, Quaternion turn, string saved, KwBiomeTier tier)
        {
            Spawn(player, tool, at, turn, saved, tier);
            Say(player, Named(tool, tier) + " built");
        }

        // A tiered part's name: the tier's, then the part's.
        public static string Named(string tool, KwBiomeTier tier)
        {
            return tier.Name + " " + KwToolPieces.Label(tool).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the start only for the same tool, and while its piece still exists.
        /// </summary>
        public static KwClick? Pending(string tool) =>
            pending.HasValue && pendingTool == tool && pending.Value.Piece != null ? pending : null;

        // The piece under the cursor, straight ahead from the game camera up
        // to 50 metres.
        public static KwClick? Aim(Player player)
        {
            Transform cam = GameCamera.instance.transform;
            // The ray runs from the camera, not the player, using the player's placement mask.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask)) return null;

            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // NaN marks no deck height; only EndRib sets one, and only for decks.
            return piece == null ? (KwClick?)null : new KwClick(piece, hit.point, float.NaN);
        }

        // A rib or keel end counts as clicked; for the deck tool a deck, and
        // for the rail tool planking, stands for the rib at its nearer end.
        public static KwClick? Resolve(KwClick click, string tool)
        {
            // Ribs and keel ends count as they are, whatever the tool.
            if (IsRib(click.Piece) || KwKeelEnds.Of(click.Piece) != null) return click;

            string prefab = Utils.GetPrefabName(click.Piece.gameObject);
            bool same     = tool == "deck"    && prefab == "KW_gen_deck"
                         || tool == "rail"    && prefab == "KW_gen_planking";
            // A deck clicked with the deck tool, or planking with the rail tool, stands for the
            // rib at its nearer end; anything else gives null.
            return same ? EndRib(click, tool == "deck") : null;
        }

        // The rib at an end of a part's line, with its deck height kept too.
        private static KwClick? EndRib(KwClick click, bool deck)
        {
            ZDO zdo = click.Piece.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || !KwSpan.TryParse(zdo.GetString("kw_span", ""), out KwSpan span)) return null;

            // The two ends of its line; the point clicked is near one of them,
            // and the rib is the nearest piece to an end.
            Vector3 a = click.Piece.transform.position;
            // The part runs span.Length along its forward axis from its own position: a 3 m span
            // at the origin facing +z ends at (0, 0, 3).
            Vector3 b = a + click.Piece.transform.forward * span.Length;
            bool near = (click.Point - b).sqrMagnitude < (click.Point - a).sqrMagnitude;

            Piece end = RibAt(near ? b : a);
            // With no rib at the nearer end, the far end's rib is tried.
            if (end == null) end = RibAt(near ? a : b);
            // For decks the click's height above the rib is kept, so the new deck lies at the same
            // height.
            return end == null ? (KwClick?)null : new KwClick(end, click.Point, deck ? click.Point.y - end.transform.position.y : float.NaN);
        }

        private static Piece RibAt(Vector3 point)
        {
            List<Piece> near = new List<Piece>();
            // A rib must lie within 0.4 m of the line's end to be found.
            Piece.GetAllPiecesInRadius(point, 0.4f, near);
            return near.Find(IsRib);
        }

        public static bool IsRib(Piece piece) => KwRibs.Of(piece, out _, out _);

        // Shift held on the second click.
        public static bool Slant() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
