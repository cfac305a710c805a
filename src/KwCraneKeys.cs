/*
 * Shows a crane controls panel built from the inventory tooltip prefab, parented under the HUD
 * root and filled with a title and a key list. Show always calls Hide first, so at most one panel
 * exists. Keep re-runs Place only when the screen size differs from the size recorded at the last
 * placement. If the HUD or the prefab is missing, Show creates nothing and Keep stays idle because
 * box is null.
 */
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using TMPro;

namespace Broadside
{
    /// <summary>The controls of the crane while you sit on it, in the tooltip frame the rest of the screen uses. Re-laid-out when the screen size changes.</summary>
    public static class KwCraneKeys
    {
        const float Bottom = 0.1f;   // of the screen height
        static readonly Vector3[] Corners = new Vector3[4];
        static GameObject box;
        static Vector2Int placedFor;

        public static void Show()
        {
            Hide();
            Transform root = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
            // Taken from the player inventory grid's element tooltip, so it is null until
            // InventoryGui exists.
            GameObject tooltip = BoxPrefab();
            if (root == null || tooltip == null) return;
            box = Object.Instantiate(tooltip, root);
            box.name = "KWC_CraneKeys";
            // Last sibling draws above the other HUD children.
            box.transform.SetAsLastSibling();
            Text(box.transform, "Topic", "Cargo crane");
            // The $KEY_ tokens are resolved by Localize when the panel is built, not when a
            // binding changes later.
            Text(box.transform, "Text", Localization.instance.Localize(
                "[<color=yellow><b>$KEY_Left</b></color>] [<color=yellow><b>$KEY_Right</b></color>]  Turn\n" +
                "[<color=yellow><b>$KEY_Forward</b></color>] [<color=yellow><b>$KEY_Backward</b></color>]  Boom out / in\n" +
                "[<color=yellow><b>$KEY_Jump</b></color>]  Raise the hook\n" +
                "[<color=yellow><b>$KEY_Crouch</b></color>]  Lower the hook\n" +
                "[<color=yellow><b>$KEY_Attack</b></color>]  Pick up a crate\n" +
                "[<color=yellow><b>$KEY_Block</b></color>]  Set the crate down\n" +
                "[<color=yellow><b>$KEY_Run</b></color>]  Faster\n" +
                "[<color=yellow><b>$KEY_Use</b></color>]  Leave the crane"));
            Place();
        }

        public static void Hide()
        {
            if (box != null) Object.Destroy(box);
            box = null;
        }

        public static void Keep()
        {
            // For example, going from 1920x1080 to 2560x1440 triggers exactly one re-layout.
            if (box != null && placedFor != new Vector2Int(Screen.width, Screen.height)) Place();
        }

        static GameObject BoxPrefab()
        {
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            UITooltip tip = grid != null && grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponent<UITooltip>() : null;
            return tip != null ? tip.m_tooltipPrefab : null;
        }

        static void Text(Transform root, string name, string text)
        {
            Transform child = Utils.FindChild(root, name);
            TMP_Text label = child != null ? child.GetComponent<TMP_Text>() : null;
            if (label != null) label.text = text;
        }

        /// <summary>Sizes the frame to its text and centres it near the bottom of the screen.</summary>
        static void Place()
        {
            // The layout is rebuilt before the corners are read, so the width matches the new
            // text.
            RectTransform rect = (RectTransform)box.transform.GetChild(0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            // Corners come back as bottom-left, top-left, top-right, bottom-right, so [2].x minus
            // [0].x is the width.
            rect.GetWorldCorners(Corners);
            float width = Corners[2].x - Corners[0].x;
            // With a 1920x1080 screen and a 400 wide frame, the bottom-left corner moves to 760,
            // 108.
            Vector3 goal = new Vector3((Screen.width - width) / 2f, Screen.height * Bottom, Corners[0].z);
            rect.position += goal - Corners[0];
            placedFor = new Vector2Int(Screen.width, Screen.height);
        }
    }
}
