/*
 * Adds a Broadside tag to the build menu's usage-tag list, placed directly after Transport, and
 * moves the mod's pieces under it. Patches on ByUsagePieceList insert the tag id when at least one
 * available piece is owned, supply its display label, fill it with owned pieces plus the repair
 * and remove tools, and strip owned pieces from the Transport list. A BuildUi patch shows the
 * tag's button only while Broadside or Transport is the selected tag. Every patch decides
 * membership through KwBuildMenu.Owns.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    public static class KwBuildMenu
    {
        /// <summary>
        /// Tag values are compared by plain equality against m_availableTags entries and button tag
        /// ids, so this id must differ from every tag value the game adds itself.
        /// </summary>
        public const int TagId = 19287;
        /// <summary>
        /// The TextMeshPro indent tag makes the label render indented, like a sub-entry under
        /// Transport.
        /// </summary>
        public const string Label = "<indent=1em>Broadside";
        /// <summary>
        /// The position of Transport in the array Enum.GetValues returns, not the flag's bit value,
        /// because the tag lists hold these positions; if Transport were the third value this would
        /// be 2.
        /// </summary>
        public static readonly int Transport = System.Array.IndexOf(
            (Piece.UsageTagFlags[])System.Enum.GetValues(
                typeof(Piece.UsageTagFlags)), Piece.UsageTagFlags.Transport);

        /// <summary>
        /// True for both tags, so the Broadside button stays visible while either Transport or
        /// Broadside itself is selected.
        /// </summary>
        public static bool Opens(int tagId)
        {
            return tagId == TagId || tagId == Transport;
        }

        /// <summary>
        /// Null is never owned; blueprint entries are checked before the cached prefab set.
        /// </summary>
        public static bool Owns(Piece piece)
        {
            return piece != null &&
                (KwBpEntries.IsEntry(piece.gameObject) || Kit().Contains(
                    piece.gameObject));
        }

        private static readonly HashSet<GameObject> kit = new HashSet<GameObject>();
        /// <summary>
        /// Starts at -1, which no real total can equal, so the first call always builds the set.
        /// </summary>
        private static int kitCount = -1;

        private static HashSet<GameObject> Kit()
        {
            GameObject crane = KwCargoPrefabs.Crane;
            GameObject crate = KwCargoPrefabs.Crate;
            GameObject decor = KwDecorTool.Made;

            // The summed size of every source list, plus one for each existing single prefab, is
            // the only change signal: the set is rebuilt only when this total differs from the
            // last build.
            int count = KwPrefabs.All.Count +
                KwCannonPrefabs.All.Count + KwDockside.All.Count +
                KwCrates.All.Count + KwPiles.All.Count + KwHammocks.All.Count +
                KwTrawl.All.Count + KwPierPrefabs.All.Count +
                (crane != null ? 1 : 0) + (crate != null ? 1 : 0) +
                (decor != null ? 1 : 0);
            if (count == kitCount)
                return kit;

            // Duplicates across lists collapse in the set, so kit.Count can fall below count; that
            // is why the saved total, not kit.Count, is compared.
            kit.Clear();
            kit.UnionWith(KwPrefabs.All);
            kit.UnionWith(KwCannonPrefabs.All);
            kit.UnionWith(KwDockside.All);
            kit.UnionWith(KwCrates.All);
            kit.UnionWith(KwPiles.All);
            kit.UnionWith(KwHammocks.All);
            kit.UnionWith(KwTrawl.All);
            kit.UnionWith(KwPierPrefabs.All);
            if (crane != null)
                kit.Add(crane);
            if (crate != null)
                kit.Add(crate);
            if (decor != null)
                kit.Add(decor);

            kitCount = count;
            return kit;
        }

    }

    [HarmonyPatch(typeof(ByUsagePieceList), "UpdateAvailableTags")]
    public static class KwBuildMenuTags
    {
        [HarmonyPostfix]
        static void Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
        {
            PatchGuard.Guard.Run(
                "Broadside build menu entry",
                Insert, __instance, pieceTable);
        }

        private static void Insert(ByUsagePieceList list, PieceTable table)
        {
            // Transport must be listed, since the new tag goes right after it, and the early
            // return keeps repeated calls from adding the tag twice.
            int transport = list.m_availableTags.IndexOf(KwBuildMenu.Transport);
            if (transport < 0 || list.m_availableTags.Contains(
                KwBuildMenu.TagId))
                return;

            // The first owned piece is enough; the tag is inserted once and the loop ends.
            foreach (Piece piece in table.m_availablePieces)
            {
                if (!KwBuildMenu.Owns(piece))
                    continue;
                list.m_availableTags.Insert(transport + 1, KwBuildMenu.TagId);
                return;
            }
        }
    }

    [HarmonyPatch(typeof(ByUsagePieceList), "GetTagDisplayName")]
    public static class KwBuildMenuName
    {
        [HarmonyPrefix]
        static bool Prefix(ByUsagePieceList __instance, int index,
            ref string __result)
        {
            List<int> tags = __instance.m_availableTags;
            // Out-of-range indices and other tags fall through to the game's own name lookup.
            if (index < 0 || index >= tags.Count ||
                tags[index] != KwBuildMenu.TagId)
                return true;
            __result = KwBuildMenu.Label;
            return false;
        }
    }

    [HarmonyPatch(typeof(ByUsagePieceList), "GetAvailablePiecesWithTag")]
    public static class KwBuildMenuPieces
    {
        [HarmonyPrefix]
        static bool Prefix(int tagId, PieceTable pieceTable,
            IList<Piece> resultOut)
        {
            // Any other tag runs the original; for Broadside the original is skipped, so the list
            // holds only what Fill adds.
            if (tagId != KwBuildMenu.TagId)
                return true;

            PatchGuard.Guard.Run(
                "Broadside build menu pieces",
                Fill, pieceTable, resultOut);
            return false;
        }

        [HarmonyPostfix]
        static void Postfix(int tagId, IList<Piece> resultOut)
        {
            // Only the Transport list is filtered, so owned pieces show up under Broadside alone.
            if (tagId != KwBuildMenu.Transport)
                return;

            PatchGuard.Guard.Run(
                "Broadside build menu transport",
                Drop, resultOut);
        }

        private static void Fill(PieceTable table, IList<Piece> result)
        {
            foreach (Piece piece in table.m_availablePieces)
            {
                // The repair and remove tools are kept so the Broadside tab still offers them.
                if (piece.m_repairPiece || piece.m_removePiece ||
                    KwBuildMenu.Owns(piece))
                    result.Add(piece);
            }
        }

        private static void Drop(IList<Piece> result)
        {
            // Walking backwards means RemoveAt never shifts an element that has not been checked
            // yet.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                if (KwBuildMenu.Owns(result[i]))
                    result.RemoveAt(i);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "SetCurrentTag")]
    public static class KwBuildMenuOpen
    {
        [HarmonyPrefix]
        static void Prefix(BuildUi __instance, int tagId)
        {
            // Runs as a prefix, with the tag that is about to become current.
            PatchGuard.Guard.Run(
                "Broadside build menu sublist",
                Show, __instance, tagId);
        }

        private static void Show(BuildUi menu, int tagId)
        {
            bool open = KwBuildMenu.Opens(tagId);
            foreach (BuildUiTagButton button in menu.m_tagButtons)
            {
                // SetActive is called only when the state differs, so unchanged buttons are left
                // alone.
                if (button.m_tagId == KwBuildMenu.TagId &&
                    button.gameObject.activeSelf != open)
                    button.gameObject.SetActive(open);
            }
        }
    }
}
