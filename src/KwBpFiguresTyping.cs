using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// The input fields' validator, and the game's text-input question answered
    /// "visible" while a figure box has the focus, so its keys stay with the text.
    /// The validator lets only what a ship length can say through: digits, one point
    /// or comma, a sign first.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    static class KwBpFiguresTyping
    {
        [HarmonyPostfix]
        static void Postfix(ref bool __result)
        {
            // Only ever turns false into true; a true answer is never taken back.
            if (!__result && KwBpFiguresView.Typing) __result = true;
        }

        static char Accept(string text, int at, char added)
        {
            if (added >= '0' && added <= '9') return added;
            // The whole text is checked, so a point and a comma can never both appear.
            if ((added == '.' || added == ',')
                && text.IndexOf('.') < 0 && text.IndexOf(',') < 0) return added;
            // The sign is allowed only at the first place and only once.
            if (added == '-' && at == 0 && text.IndexOf('-') < 0) return added;
            // Returning the null character makes the field drop the key.
            return '\0';
        }

        /// The one validator instance the fields share, so KwBpFiguresView can
        /// compare against it.
        public static readonly TMPro.TMP_InputField.OnValidateInput Rule = Accept;
    }

    /// While a figure box has the focus, the inventory key is forgotten before
    /// InventoryGui.Update reads it, so typing does not close the inventory.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class KwBpFiguresInventoryKey
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // ZInput may not exist yet while the menus load.
            if (KwBpFiguresView.Typing && ZInput.instance != null)
            {
                ZInput.ResetButtonStatus("Inventory");
            }
        }
    }
}
