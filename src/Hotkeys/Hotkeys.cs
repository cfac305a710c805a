/*
 * Builds short display names for key bindings and tells whether the player is currently typing.
 * KeyNames turns a KeyboardShortcut into a plus-joined label. Typing.Active is true when chat has
 * focus, the console or text input dialog is visible, a UI input field is focused, or any window
 * check registered through AddWindow reports open.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Hotkeys
{
    internal static class KeyNames
    {
        /// <summary>
        /// An unbound shortcut gives an empty string; otherwise the modifiers come first in their
        /// stored order, then the main key, e.g. LeftControl with Alpha1 gives Ctrl+1.
        /// </summary>
        public static string Short(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
                return "";
            var keys = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers)
                keys.Add(Short(modifier));
            keys.Add(Short(shortcut.MainKey));
            return string.Join("+", keys);
        }

        public static string Short(KeyCode key)
        {
            string raw = key.ToString();
            // Digit keys such as Alpha7 are six characters long and lose the prefix, giving 7.
            if (raw.StartsWith("Alpha") && raw.Length == 6)
                return raw.Substring(5);
            // Strips a Left or Right prefix; names without one give an empty side and fall to the
            // default.
            string side = raw.StartsWith("Left") ? raw.Substring(4)
                        : raw.StartsWith("Right") ? raw.Substring(5)
                        : "";
            switch (side)
            {
                case "Shift":
                case "Alt":
                case "Command":
                    return side;
                case "Control":
                    return "Ctrl";
                // Prefixed keys outside the list keep their full name, e.g. LeftArrow stays
                // LeftArrow.
                default:
                    return raw;
            }
        }
    }

    internal static class Typing
    {
        private static readonly List<System.Func<bool>> Windows = new List<System.Func<bool>>();

        public static bool Active =>
            ChatFocused || Console.IsVisible() || TextInput.IsVisible() ||
            InputFieldSelected || WindowOpen;

        /// <summary>
        /// Null checks are dropped rather than stored, so WindowOpen never calls a null delegate.
        /// </summary>
        public static void AddWindow(System.Func<bool> open)
        {
            if (open != null)
                Windows.Add(open);
        }

        private static bool ChatFocused => Chat.instance != null && Chat.instance.HasFocus();

        private static bool InputFieldSelected
        {
            get
            {
                GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (selected == null || !selected.activeInHierarchy)
                    return false;
                // A TextMeshPro field on the selection decides alone; the legacy InputField is
                // checked only when no TextMeshPro field is present.
                TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
                if (tmp != null)
                    return tmp.isFocused;
                InputField legacy = selected.GetComponent<InputField>();
                return legacy != null && legacy.isFocused;
            }
        }

        private static bool WindowOpen
        {
            get
            {
                foreach (System.Func<bool> open in Windows)
                    if (open())
                        return true;
                return false;
            }
        }
    }
}
