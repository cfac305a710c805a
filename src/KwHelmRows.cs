using Hotkeys;
using UnityEngine;

namespace Broadside;

// The helm's two key rows, copied off the first row under the helm keys, so
// they pick up size, font and spacing from the live HUD instead of restating
// them.
public static class KwHelmRows
{
    // The names of the rows this mod adds.
    public const string BroadsideRow = "Broadside_FireBroadside";
    public const string ArcsRow = "Broadside_ShotArcs";

    const string Label = "Text";
    const string Key = "key_bkg/Key";

    static Transform list;

    public static void Show(bool cannons)
    {
        var keys = Find();

        // Until the helm key list exists on the HUD, nothing is shown or hidden.
        if (keys == null) return;

        Row(keys, BroadsideRow, KwBroadside.KeyName,
            "Fire the broadside you look toward (loads from the ship's piles, then your pack)", cannons);
        Row(keys, ArcsRow, KwBroadside.ArcsKeyName, KwArmWords.ArcsRow(KwShotArcs.On), cannons);
    }

    static Transform Find()
    {
        // A destroyed Transform compares equal to null in Unity, so a lost list is looked up
        // again.
        if (list == null && KeyHints.instance != null)
            list = KeyHints.instance.transform.Find("Broadside_HelmKeys");

        return list;
    }

    static void Row(Transform keys, string name, string key, string words, bool shown)
    {
        var row = keys.Find(name);
        // A row is only made when it is first to be shown, and only if there is a first row to
        // copy.
        if (row == null && shown && keys.childCount > 0)
        {
            // With false, the copy keeps its local layout under the list instead of its world
            // position.
            row = Object.Instantiate(keys.GetChild(0).gameObject, keys, false).transform;
            row.name = name;
        }

        if (row == null) return;

        // SetActive is only called on a change, not every frame.
        if (row.gameObject.activeSelf != shown) row.gameObject.SetActive(shown);
        if (!shown) return;

        Set(row, Label, words);
        Set(row, Key, key);
    }

    // The text is written only when it changed.
    static void Set(Transform row, string path, string text)
    {
        var label = row.Find(path)?.GetComponent<TMPro.TMP_Text>();
        if (label != null && label.text != text) label.text = text;
    }
}
