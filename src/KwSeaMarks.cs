using System;
using System.Collections.Generic;
using System.Linq;

namespace Broadside
{
    /// <summary>
    /// Clears every record a removed part leaves on a ship's ZDO, keyed by the part's blueprint
    /// index.
    /// </summary>
    public static class KwSeaMarks
    {
        // Every spot one named part leaves behind: its holes with the boards they
        // sat on, its wear, its rails, its shape stakes. The one place a removal
        // looks for those records, so each caller has to say in the text only.
        public static void Drop(ZDO zdo, ISet<int> indices)
        {
            Drop(hash => zdo.GetString(hash, ""), (hash, text) => zdo.Set(hash, text), indices);
        }

        public static void Drop(Func<int, string> get, Action<int, string> set, ISet<int> indices)
        {
            // An empty set drops nothing, so no record is even read.
            if (indices.Count == 0) return;
            DropHoles(get, set, h => indices.Contains(h.Part));
            // Each record is written back only when its text changed, so an untouched key costs no
            // ZDO write.
            Put(get, set, KwHullHoleText.WearHash, Wear(get(KwHullHoleText.WearHash), indices));
            Put(get, set, KwShipRails.Hash, Rails(get(KwShipRails.Hash), indices));
            Put(get, set, KwRigMarks.Hash, Rig(get(KwRigMarks.Hash), indices));
        }

        // Removes the holes a predicate names and frees exactly the boards
        // those holes were patched onto, and no other patch.
        public static void DropHoles(ZDO zdo, Func<KwHullHole, bool> drop)
        {
            DropHoles(hash => zdo.GetString(hash, ""), (hash, text) => zdo.Set(hash, text), drop);
        }

        public static void DropHoles(Func<int, string> get, Action<int, string> set, Func<KwHullHole, bool> drop)
        {
            var result = Holes(get(KwHullHoleText.HolesHash), get(KwHullPatchText.Hash), drop);
            Put(get, set, KwHullHoleText.HolesHash, result.Item1);
            Put(get, set, KwHullPatchText.Hash, result.Item2);
        }

        public static (string Holes, string Patches) Holes(string holesText, string patchesText, Func<KwHullHole, bool> drop)
        {
            List<KwHullHole> all = KwHullHoleText.Read(holesText);
            List<KwHullHole> dropped = all.FindAll(h => drop(h));
            // With no hole dropped, both texts come back as given, not rewritten, so their form
            // and order stay as stored.
            if (dropped.Count == 0) return (holesText, patchesText);
            Dictionary<int, float> patches = KwHullPatchText.Read(patchesText);
            // A patch is keyed by hole id, so only the patches of dropped holes go; a patch whose
            // hole stays is kept.
            foreach (KwHullHole hole in dropped) patches.Remove(hole.Id);
            return (KwHullHoleText.Write(all.FindAll(h => !drop(h))), KwHullPatchText.Write(patches));
        }

        // Wear is looked up by the board's own number, so the removed ones take
        // their wear with them.
        public static string Wear(string text, ISet<int> indices)
        {
            Dictionary<int, float> wear = KwHullHoleText.ReadWear(text);
            // With no removed index present, the text is returned unparsed and unchanged.
            if (!wear.Keys.Any(indices.Contains)) return text;
            return KwHullHoleText.WriteWear(wear
                .Where(w => !indices.Contains(w.Key)).ToDictionary(w => w.Key, w => w.Value));
        }

        // A rail starting from a part that left the ship goes with it. One the
        // same removal did not touch is never rewritten.
        public static string Rails(string text, ISet<int> indices)
        {
            HashSet<ValueTuple<int, int>> pairs = KwShipRails.Parse(text);
            // Only the first index of a pair decides; a rail ending at a removed part but starting
            // at a kept one stays.
            if (!pairs.Any(p => indices.Contains(p.Item1))) return text;
            return KwShipRails.Write(new HashSet<ValueTuple<int, int>>(pairs.Where(p => !indices.Contains(p.Item1))));
        }

        // Each rig bit rests on one part. A part that left the blueprint takes
        // its bits with it. A text with nothing from this removal left is put
        // back as it was.
        public static string Rig(string text, ISet<int> indices)
        {
            List<KwRigMark> all = KwRigMarks.Read(text);
            if (!all.Exists(m => indices.Contains(m.Piece))) return text;
            return KwRigMarks.Write(all.FindAll(m => !indices.Contains(m.Piece)));
        }

        private static void Put(Func<int, string> get, Action<int, string> set, int hash, string text)
        {
            // Comparing first avoids setting a key to the value it already holds.
            if (get(hash) != text) set(hash, text);
        }
    }
}
