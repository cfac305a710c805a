using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
    /// The blueprints in the hammer's build menu: one entry per file, appended after
    /// its pieces. Rebuilt whenever the player takes the build mode; asking the
    /// library first makes a fresh installation's files show up without opening the
    /// shelf.
    [HarmonyPatch(typeof(Player), "SetPlaceMode")]
    public static class KwBpHammer
    {
        static int putVersion = -1, putCount = -1;
        static PieceTable putIn;

        [HarmonyPrefix]
        static void Prefix(Player __instance, PieceTable buildPieces)
        {
            // Errors here are caught so entering build mode still works.
            PatchGuard.Guard.Run("Broadside blueprint hammer", Ensure, __instance, buildPieces);
        }

        /// Puts the entries into the hammer's table again once the ship bodies are
        /// drawn, and refreshes the menu if the player is building.
        public static void Refresh()
        {
            PieceTable table = Table();
            Player player = Player.m_localPlayer;
            if (table == null || !KwShipBody.Drawn) return;
            Put(table, player);
            if (player != null && player.InPlaceMode()) player.UpdateAvailablePiecesList();
        }

        static void Ensure(Player player, PieceTable table)
        {
            // Only the local player's hammer table is filled; other tables and players are left
            // alone.
            if (player != Player.m_localPlayer || table == null || table != Table()) return;
            KwBpLibrary.Names(); // asks once, if it has not yet
            // Put runs only when the table changed, so entering build mode normally costs a scan.
            if (!Intact(table)) Put(table, player);
        }

        /// Whether the table still holds what Put left: the same table and library
        /// version, as many entries, and no other "KW_" piece after the first entry.
        static bool Intact(PieceTable table)
        {
            if (table != putIn || putVersion != KwBpLibrary.Version) return false;
            int found = 0;
            foreach (GameObject piece in table.m_pieces)
            {
                if (KwBpEntries.IsEntry(piece)) found++;
                else if (found > 0 && piece != null && piece.name.StartsWith("KW_", StringComparison.Ordinal)) return false;
            }
            return found == putCount;
        }

        static void Put(PieceTable table, Player player)
        {
            List<GameObject> entries = KwBpEntries.Current();
            // Removes old entries by name, including ones from a previous Put, before appending
            // the current set at the end.
            table.m_pieces.RemoveAll(p => p != null && p.name.StartsWith("KW_bp_", StringComparison.Ordinal));
            table.m_pieces.AddRange(entries);
            putIn = table;
            putVersion = KwBpLibrary.Version;
            putCount = entries.Count;
            KwBpEntries.WantIcons();
            if (player == null) return;
            foreach (GameObject entry in entries)
                player.m_knownRecipes.Add(entry.GetComponent<Piece>().m_name);
        }

        static PieceTable Table()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // Null at any step, such as before the object database loads, means there is no table.
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}
