/*
 * After ObjectDB wakes, adds the mod's prefabs to the hammer's build table in a fixed order. It
 * then lets each add-on group append its own pieces.
 */
using System;
using System.Linq;
using HarmonyLib;
using PatchGuard;
using UnityEngine;
namespace Broadside {
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class KwHammer {
        /// <summary>
        /// Last priority, so the hammer's table is already set up by other Awake postfixes.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix() => Refresh();
        private static readonly string[] Steps = {
            "KW_dockguide", "KW_keelcradle", "KW_tool_keel", "KW_nameboard", "KW_tool_rib", "KW_tool_planking",
            "KW_tool_deck", "KW_tool_rail", "KW_hatch_", "KW_tool_ladder", "KW_tool_cabin", "KW_tool_doorway",
            "KW_tool_window", "KW_rudder_meadows", "KW_rudder_blackforest", "KW_rudder_swamp", "KW_rudder_mountains",
            "KW_rudder_plains", "KW_rudder_mistlands", "KW_rudder_ashlands", "KW_helm", "KW_tool_sail",
            "KW_tool_bowsprit", "KW_tool_cap", "KW_anchor", "KW_bpstation", "KW_bp_" };
        /// <summary>
        /// Index of the first prefix that matches, so the order of Steps matters.
        /// "KW_rudder_swamp_x" gives 15, and names that match nothing get 27 and sort after every
        /// step.
        /// </summary>
        private static int Order(string name) {
            int step = Array.FindIndex(Steps, s => name.StartsWith(s, StringComparison.Ordinal));
            return step >= 0 ? step : Steps.Length;
        }
        public static void Refresh() => Guard.Run("Broadside hammer", Apply);
        private static void Apply() {
            ObjectDB db = ObjectDB.instance;
            GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            // Does nothing when there is no ObjectDB, no hammer, no piece table, or no prefabs
            // yet.
            if (table == null || KwPrefabs.All.Count == 0) return;
            System.Collections.Generic.List<GameObject> pieces = table.m_pieces;
            // Leaves out generated, cap and held rudder-tier pieces. The rest are sorted by step
            // and then by name within a step.
            foreach (GameObject piece in KwPrefabs.All.Where(p => !p.name.StartsWith("KW_gen_") && !p.name.StartsWith("KW_cap_") && !KwRudderTiers.Held(p.name)).OrderBy(p => Order(p.name)).ThenBy(p => p.name))
                if (!pieces.Contains(piece)) pieces.Add(piece);
            KwCannonHammer.Add(db, pieces);
            KwPierHammer.Add(pieces);
            KwPileHammer.Add(db, pieces);
            KwCrateHammer.Add(db, pieces);
            KwDockHammer.Add(db, pieces);
            KwHammockHammer.Add(db, pieces);
            KwTrawlHammer.Add(db, pieces);
            KwDecorTool.AddTo(pieces);
            Log.Info($"Broadside: {KwPrefabs.All.Count} pieces and {KwCannonHammer.Offered} of {KwCannonPrefabs.All.Count} cannons in the hammer's Misc tab.");
        }
    }
}
