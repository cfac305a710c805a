using UnityEngine;

namespace Hotkeys
{
    /// <summary>Keys read for the plug-in's own commands; none count while text is being typed.</summary>
    internal static class Hotkey
    {
        /// <summary>True on the frame the key went down.</summary>
        public static bool Pressed(KeyCode key) => !Typing.Active && ZInput.GetKeyDown(key);

        /// <summary>True while the key is held.</summary>
        public static bool KeyHeld(KeyCode key) => !Typing.Active && ZInput.GetKey(key);
    }
}
