using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
    // ===== patches: one cut per group of holes, kept between calls ========
    // Each group's patch is cut once and reused for as long as the same
    // holes make up that group.
    public sealed class KwHolePatches {
        private readonly KwHoleMesh data;
        private readonly KwHoleIndex index;
        private Dictionary<string, KwHolePatch> patches = new Dictionary<string, KwHolePatch>();

        // The points each hole reaches, cached by key; keys that are no
        // longer passed in are dropped.
        private readonly Dictionary<string, HashSet<long>> near = new Dictionary<string, HashSet<long>>();
        private string joined = "";

        public KwHolePatches(KwHoleMesh data) { this.data = data; index = new KwHoleIndex(data); }

        // Patches every group of holes that reaches at least one point,
        // reusing the last call's patch where the group is unchanged.
        // Returns false when the non-empty patches are the same as last
        // time; otherwise cut is their join, or null when there are none.
        public bool Cut(List<KwHoleShape> holes, List<string> keys, out KwHoleMesh cut) {
            var now = new Dictionary<string, KwHolePatch>();
            // Only groups with at least one hole reaching a point are patched; near is filled by
            // Groups just before this filter reads it.
            foreach (var g in Groups(holes, keys).Where(g => g.Exists(i => near[keys[i]].Count > 0))) {
                // The group key is its hole keys in list order, so the same holes passed in a
                // different order make a new key and a fresh cut.
                var key = string.Join("|", g.Select(i => keys[i]));
                // A group found in the last call's patches is reused as is; any change in its
                // members gives a new key and a new patch.
                now[key] = patches.TryGetValue(key, out var front) ? front
                    : KwHoleCut.Patch(data, g.ConvertAll(i => holes[i]), true, index);
            }
            // Cached reach sets are pruned only after the groups are built, so a key dropped this
            // call is never read again.
            foreach (var dead in near.Keys.Where(k => !keys.Contains(k)).ToList()) near.Remove(dead);
            patches = now;
            var work = now.Where(p => !p.Value.Empty).Select(p => p.Key).ToList();
            cut = null;
            // The join of non-empty patch keys stands for the whole result; an unchanged join
            // means the previous cut still holds and no new mesh is built.
            if (string.Join(";", work) == joined) return false;
            joined = string.Join(";", work);
            cut = work.Count > 0 ? KwHoleCut.Join(data, work.ConvertAll(k => now[k])) : null;
            return true;
        }

        // Holes whose reached points overlap are cut together. Union, so
        // two holes that share nothing still join through a third.
        private List<List<int>> Groups(List<KwHoleShape> holes, List<string> keys) {
            // Built in hole order, which also fills the per-key cache that Cut reads after Groups
            // returns.
            var near = holes.Select((h, i) => Near(h, keys[i])).ToList();
            var group = Enumerable.Range(0, holes.Count).ToArray();
            for (var a = 0; a < holes.Count; a++)
                for (var b = a + 1; b < holes.Count; b++)
                    if (group[b] != group[a] && near[a].Overlaps(near[b])) {
                        var keep = group[b];
                        // Relabels every member of b's group, not just b, so earlier unions
                        // through b stay joined.
                        for (var f = 0; f < group.Length; f++) group[f] = group[f] == keep ? group[a] : group[f];
                    }
            return Enumerable.Range(0, holes.Count).GroupBy(i => group[i]).Select(g => g.ToList()).ToList();
        }

        // Every point the index finds near this hole, cached per key.
        // Packed index in data.Subs << 32 | point.
        private HashSet<long> Near(KwHoleShape hole, string key) {
            if (near.TryGetValue(key, out var set)) return set;
            set = new HashSet<long>();
            for (var i = 0; i < data.Subs.Count; i++)
                foreach (var point in index.Near(i, new List<KwHoleShape> { hole }))
                    set.Add(((long)i << 32) | (uint)point);
            return near[key] = set;
        }
    }
}
