/*
 * Lets a player name the ship on the board. The name lives in the board's ZDO, and Refresh polls
 * it every second and redraws the lettering only when it changes. E opens a text box of up to 32
 * characters; SetText cleans the result, stores it after claiming ownership and redraws at once.
 * Both opening the box and storing the name are refused without PrivateArea access.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// E opens a one-line text box.
    public sealed class KwNameBoardPiece : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private ZNetView view;
        private List<TMPro.TMP_Text> texts = new List<TMPro.TMP_Text>();
        /// <summary>
        /// Differs from an empty name, so the first Refresh draws even when no name is set.
        /// </summary>
        private string shown = "\u0001";

        private void Start()
        {
            view = GetComponent<ZNetView>();
            // Without a view or ZDO, the board gets no lettering and no polling.
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            texts = KwNameText.Add(transform);
            InvokeRepeating(nameof(Refresh), 0f, 1f);
        }

        /// Redraws only when the name has changed since the last look.
        private void Refresh() => PatchGuard.Guard.Run("Broadside name board", () =>
        {
            string name = Name;
            if (name != shown)
            {
                KwNameText.Show(texts, shown = name);
            }
        });

        private string Name => view != null && view.IsValid() ? view.GetZDO().GetString(KwNameBoard.Hash, "") : "";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || view == null || !view.IsValid() || TextInput.instance == null || !PrivateArea.CheckAccess(transform.position))
            {
                return false;
            }
            TextInput.instance.RequestText(this, "The ship's name", KwNameBoard.Longest);
            return true;
        }

        public string GetText() => Name;

        public void SetText(string text)
        {
            // Access is checked again here, because the text arrives after the box was opened.
            if (view == null || !view.IsValid() || !PrivateArea.CheckAccess(transform.position))
            {
                return;
            }
            view.ClaimOwnership();
            view.GetZDO().Set(KwNameBoard.Hash, KwNameBoard.Clean(text));
            Refresh();
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText() => Hover(Name);

        /// The hover text for a board with this name.
        public static string Hover(string name)
        {
            string key = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ");
            // noparse keeps any rich-text tags typed into the name from being applied.
            return name.Length > 0 ? $"Name board: <noparse>{name}</noparse>\n{key}Rename the ship" : $"Name board\n{key}Name the ship";
        }

        public string GetHoverName() => "Name board";
        public float GetHoverOffset() => 0f;
    }
}
