using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What a dock costs in the menu. Same logs either way, so both a requirement list and the
    /// plain item list the name lookup wants.
    /// </summary>
    public static class KwPierCost
    {
        const float PerDeckArea = 0.5f;
        const float PerLength = 0.25f;
        const float PerPiling = 0.25f;

        /// <summary>Logs per section: deck run plus deck area plus every post in it.</summary>
        public static int Amount(KwPierSpec spec)
        {
            // Each station's x is its left pile depth and y its right; a zero means no pile on
            // that side.
            float depth = 0f;
            foreach (var d in spec.Depths) depth += d.x + d.y;
            var need = spec.Length * spec.Width * PerDeckArea + spec.Length * PerLength + depth * PerPiling;
            // The 0.001 stops float error from pushing an exact total up a log, and every section
            // costs at least one. For length 4, width 2 and depths summing to 8: 4 + 1 + 2 = 7.
            return Mathf.Max(1, Mathf.CeilToInt(need - 0.001f));
        }

        /// <summary>
        /// What a whole build costs: the same formula summed over every section.
        /// </summary>
        public static int Amount(IEnumerable<KwPierSpec> sections)
        {
            int amount = 0;
            foreach (var spec in sections) amount += Amount(spec);
            return amount;
        }

        /// <summary>The recipe, or none when the material item is missing from the game db.</summary>
        public static Piece.Requirement[] Requirements(KwPierKind kind, int amount, bool recover)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind.Item)?.GetComponent<ItemDrop>() : null;
            // Returns an empty recipe when the item is missing or the amount is zero or less.
            if (item == null || amount <= 0) return new Piece.Requirement[0];
            return new[] { new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = recover } };
        }

        public static List<(string Prefab, int Amount)> Items(KwPierKind kind, int amount)
        {
            return new List<(string Prefab, int Amount)> { (kind.Item, amount) };
        }
    }
}
