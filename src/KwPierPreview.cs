using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Previews the dock the held dock tool would build. Runs after the game's own
    /// ghost update, hides the game's placement ghost and marker, and shows the
    /// planned dock, its wording and its cost on the tool instead.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class KwPierPreview
    {
        private static KwPierPlan planned;
        private static string asked = "";
        private static string note = "";

        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool flashGuardStone)
        {
            // Only the local player's aim drives the preview, and the guard-stone flash pass of
            // the ghost update is ignored.
            if (__instance != Player.m_localPlayer || flashGuardStone) return;
            PatchGuard.Guard.Run("Broadside dock preview", Refresh, __instance);
        }

        private static void Refresh(Player player)
        {
            Piece held = KwPierTool.Held(player);
            bool live = held != null && player.TakeInput() && !Hud.IsPieceSelectionVisible() &&
                        !Hotkeys.Typing.Active;
            // The tool wheel is claimed only while the dock tool is held and input reaches the
            // game, not the build menu or a text field.
            KwToolWheel.Own(live);

            // Putting the tool away cancels a pending dock and clears the cached key and plan, so
            // the next time it is held the dock is planned afresh.
            if (held == null) { Away(); return; }

            if (live) KwPierTool.Steer(KwToolWheel.Notches(), KwToolWheel.Alt);
            // The game's own ghost update has already run this frame, so its ghost and marker are
            // hidden again after it.
            Unghost(player);

            KwPierPlan plan = Plan(player);
            KwPierView.Show(plan);
            Panel(player, held, plan);
        }

        private static void Away()
        {
            if (KwPierTool.Pending != null) KwPierTool.Cancel(null);
            KwPierView.Hide();
            asked = "";
            planned = null;
            KwPierPrefabs.Rest();
        }

        private static void Unghost(Player player)
        {
            if (player.m_placementGhost != null && player.m_placementGhost.activeSelf)
                player.m_placementGhost.SetActive(false);
            if (player.m_placementMarkerInstance != null && player.m_placementMarkerInstance.activeSelf)
                player.m_placementMarkerInstance.SetActive(false);
        }

        /// <summary>
        /// What the held tool would build right now, or null before there is a start.
        /// </summary>
        private static KwPierPlan Plan(Player player)
        {
            KwPierStart start = KwPierTool.Pending ?? KwPierAim.Start(player);
            if (start == null)
                return Keep("none", null, "Aim at the shore, or at a dock's end or side, to start a dock");

            // A pending dock that started on a dock it can no longer find as joined is cancelled
            // rather than planned from nothing.
            if (KwPierTool.Pending != null && start.OnDock && start.Joins == null)
            {
                KwPierTool.Cancel("The dock it started on is gone; dock cancelled");
                return Keep("gone", null, "Aim at the shore, or at a dock's end or side, to start a dock");
            }

            // Once started, the end follows the aim; before that, a stub end only lets the start
            // be previewed.
            Vector3? end = KwPierTool.Pending != null ? KwPierAim.End(player, start, out string no) : Stub(start, out no);
            // Only a pending dock's end is snapped.
            if (end.HasValue && KwPierTool.Pending != null) end = KwPierPlan.Snap(start, end.Value);
            if (!end.HasValue)
                return Keep("noend", null, no ?? "Aim at the water or the ground where the dock should end");

            float width = KwPierTool.Width;
            KwPierKind kind = KwPierTool.Kind;
            // The key holds every input to Make, with positions rounded (start to the centimetre,
            // way to the millimetre, end to the decimetre), so small aim jitter reuses the cached
            // plan.
            string key = string.Join("|", start.At.ToString("F2"), (start.Way ?? Vector3.zero).ToString("F3"),
                Round(end.Value), width, kind.Id, KwPierTool.Seed, start.Why);
            if (key == asked && planned != null) return planned;

            bool first = KwPierTool.Pending == null;
            KwPierPlan made = KwPierPlan.Make(start, end.Value, width, kind, KwPierTool.Seed, false, first);
            // Before a start, the start's own reason wins over the click prompt; once started, the
            // wording comes from the plan and the note stays empty.
            return Keep(key, made, first ? start.Why ?? "Click to start it " + start.Says : "");
        }

        // Before a start is chosen: an end two metres ahead along the start's way,
        // or along the camera's level heading when the start has none.
        private static Vector3? Stub(KwPierStart start, out string why)
        {
            why = null;
            Vector3 ahead = GameCamera.instance.transform.forward;
            Vector3 way = start.Way ?? new Vector3(ahead.x, 0f, ahead.z).normalized;
            // A camera looking straight up or down gives no level heading, so world forward is
            // used.
            return start.At + (way.sqrMagnitude > 1e-6f ? way : Vector3.forward) * 2f;
        }

        private static KwPierPlan Keep(string key, KwPierPlan plan, string words)
        {
            asked = key;
            planned = plan;
            note = words;
            return plan;
        }

        // Whole decimetres: small drift in the aim does not re-plan the dock.
        private static string Round(Vector3 end)
        {
            // For example, x of 3.46 and 3.54 both give 35, so both aims plan the same dock.
            return $"{Mathf.Round(end.x * 10f)},{Mathf.Round(end.y * 10f)},{Mathf.Round(end.z * 10f)}";
        }

        /// <summary>
        /// Puts the live wording into the tool's description and, once a dock is
        /// started and plannable with a known material, its cost into the tool's resources.
        /// </summary>
        private static void Panel(Player player, Piece tool, KwPierPlan plan)
        {
            bool started = KwPierTool.Pending != null;
            string words = KwPierWords.Live(plan, note, started);
            // The description is only written when the wording changes.
            if (tool.m_description != words) tool.m_description = words;

            // No cost shows before the click, for a plan that cannot be built, or for an unlearned
            // material.
            bool shown = started && plan != null && plan.Why == null && Known(player, plan.Kind);
            tool.m_resources = shown ? KwPierPrefabs.Shown(plan) : KwPierPrefabs.None;
        }

        /// <summary>
        /// The placement gate, asked of ObjectDB: with cheats off the cost shows
        /// only for materials the player has learned.
        /// </summary>
        private static bool Known(Player player, KwPierKind kind)
        {
            ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind.Item)?.GetComponent<ItemDrop>() : null;
            return item != null && (player.NoCostCheat() || player.m_knownMaterial.Contains(item.m_itemData.m_shared.m_name));
        }
    }
}
