/*
 * Shows or hides two rows, broadside and shot arcs, in a key list found by name under the key
 * hints. Show runs each frame, given whether the steered ship has cannons, and it makes a row by
 * cloning the list's first child.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The helm's key rows: the steering reel's prompts, set by its own code, with rows of ours grown alongside them.
    /// </summary>
    public static class KwHelmRows
    {
        public const string BroadsideRow = "Broadside_FireBroadside", ArcsRow = "Broadside_ShotArcs";
        private const string Label = "Text", Key = "key_bkg/Key";
        /// <summary>
        /// Cached once found. Unity's null check makes a destroyed list be looked up again.
        /// </summary>
        private static Transform list;

        public static void Show(bool cannons)
        {
            Transform keys = Find(); if (keys == null) return;
            Row(keys, BroadsideRow, KwBroadside.KeyName, KwArmWords.BroadsideRow, cannons);
            Row(keys, ArcsRow, KwBroadside.ArcsKeyName, KwArmWords.ArcsRow(KwShotArcs.On), cannons);
        }

        private static Transform Find()
        {
            if (list == null && KeyHints.instance != null) list = KeyHints.instance.transform.Find("Broadside_HelmKeys");
            return list;
        }

        private static void Row(Transform keys, string name, string key, string words, bool shown)
        {
            Transform row = keys.Find(name);
            // A row is made only when it must be shown and there is a child to copy. Renaming the
            // clone lets later Find calls return it.
            if (row == null && shown && keys.childCount > 0) { row = UnityEngine.Object.Instantiate(keys.GetChild(0).gameObject, keys, false).transform; row.name = name; }
            if (row == null) return;
            if (row.gameObject.activeSelf != shown) row.gameObject.SetActive(shown);
            if (shown)
            {
                Set(row, Label, words);
                Set(row, Key, key);
            }
        }

        private static void Set(Transform row, string path, string text)
        {
            TMPro.TMP_Text t = row.Find(path)?.GetComponent<TMPro.TMP_Text>();
            // The text is written only when it differs, not every frame.
            if (t != null && t.text != text) t.text = text;
        }
    }
}
