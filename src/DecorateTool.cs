/*
 * Handles clicks with the decorate tool and shows one HUD line styled after the game's centre
 * message. Clicking with the tool never runs the game's own placement. The first click locks a
 * site at the aim point, and a later click inside that locked grid starts placing the plans it
 * shows. Holding the tool keeps the driver alive each ghost update. While a site is locked, Esc
 * releases it instead of opening the menu.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Broadside
{
    /// <summary>A line of text near the top of the screen, styled like the centre message.</summary>
    public static class KwDecorHud
    {
        /// <summary>
        /// Does nothing while no label can be built, and skips rewriting when the same text is
        /// already visible, so calling it every frame costs little.
        /// </summary>
        public static void Show(string text)
        {
            TextMeshProUGUI label = Line();
            if (label == null ||
                (text == said && label.gameObject.activeSelf)) return;
            said = text;
            label.text = text;
            label.gameObject.SetActive(true);
        }

        public static void Hide()
        {
            if (label != null && label.gameObject.activeSelf)
                label.gameObject.SetActive(false);
            // Clearing the remembered text means the next Show always writes its text, even if it
            // matches the last.
            said = "";
        }

        private static string said = "";
        /// <summary>
        /// Fraction of the centre message's font size.
        /// </summary>
        private const float Size = 0.5f;

        /// <summary>
        /// Offset in canvas units from the top edge, and the size of the text box.
        /// </summary>
        private const float Below = 124f;
        private const float Width = 1400f;
        private const float Height = 240f;

        private static TextMeshProUGUI label;

        /// <summary>
        /// Builds the label once and then returns the cached one. Until MessageHud exists and its
        /// centre text has a canvas, it returns null, so Show stays silent.
        /// </summary>
        private static TextMeshProUGUI Line()
        {
            TMP_Text styleFrom = MessageHud.instance != null
                ? MessageHud.instance.m_messageCenterText
                : null;
            if (label != null) return label;
            if (styleFrom == null ||
                styleFrom.canvas == null) return label;

            var holder = new GameObject("BS_DecorateLines",
                typeof(RectTransform));
            // Parenting with worldPositionStays false makes the label take the root canvas's local
            // coordinates.
            holder.transform.SetParent(
                styleFrom.canvas.rootCanvas.transform, false);
            label = holder.AddComponent<TextMeshProUGUI>();
            label.font = styleFrom.font;
            label.fontSharedMaterial = styleFrom.fontSharedMaterial;
            label.color = styleFrom.color;
            label.fontSize = styleFrom.fontSize * Size;
            label.alignment = TextAlignmentOptions.Top;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.richText = true;
            label.alpha = 1f;

            RectTransform at = label.rectTransform;
            // With pivot and anchors both at top centre, the anchored position (0, -124) puts the
            // box's top edge 124 units below the top of the screen.
            at.pivot = at.anchorMax = at.anchorMin =
                new Vector2(0.5f, 1f);
            at.anchoredPosition = new Vector2(0f, -Below);
            at.sizeDelta = new Vector2(Width, Height);
            return label;
        }
    }

    /// <summary>Clicking with the tool locks a site, then places its decorations.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class KwDecorClick
    {
        /// <summary>
        /// Returns true for any other piece, so normal building is untouched. For the tool it
        /// reports no placement and skips the original.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece,
            ref bool __result)
        {
            if (!KwDecorTool.Is(piece)) return true;
            __result = false;
            PatchGuard.Guard.Run<Player>(
                "Broadside auto-decorate click", Click, __instance);
            return false;
        }

        /// <summary>
        /// The order of checks matters. A busy placer blocks everything. A click inside a ready
        /// grid places. Any other aimed click locks a fresh site, which replaces the old one.
        /// </summary>
        private static void Click(Player player)
        {
            // The ghost, the grid and the counts are all the local
            // player's.
            if (player != Player.m_localPlayer) return;

            KwDecorDriver.Ensure();
            Vector3? at = KwDecorDriver.Aim;
            if (KwDecorPlacer.Busy)
            {
                Say(player, "Still placing the last decorations");
            }
            else if (KwDecorSession.Ready && at.HasValue
                && KwDecorSession.Read.Grid.Contains(at.Value))
            {
                Place(player);
            }
            else if (!at.HasValue)
            {
                Say(player, "Aim at the ground, a dock or the "
                    + "water within reach");
            }
            else if (KwDecorKind.All().Count == 0)
            {
                Say(player, "No dockside decorations are loaded");
            }
            else // A site, read now.
            {
                // Arguments are evaluated left to right, so Full assigns pin through its out
                // parameter before pin is passed as Lock's third argument.
                KwDecorSession.Lock(at.Value, KwDecorAim.Full(at.Value,
                    KwDecorDriver.AimPiece, KwDecorSession.Half,
                    out Vector3 pin), pin);
            }
        }

        private static void Place(Player player)
        {
            List<KwDecorPlan> shown = KwDecorSession.Shown();
            string missing = KwDecorCost.MissingStation(player, shown);
            if (missing != null)
            {
                Say(player, "Needs a "
                    + KwDecorWords.Localize(missing) + " in range");
                return;
            }

            // Holding the alternate place button changes an unaffordable order into a partial one.
            bool few = ZInput.GetButton("AltPlace")
                || ZInput.GetButton("JoyAltPlace");
            // If the whole sum can be paid, every shown plan goes. Otherwise only Shift picks an
            // affordable subset. For example, with 10 shown and too little for all, a plain click
            // places none and reports all 10.
            List<KwDecorPlan> going = KwDecorCost.CanPay(player,
                KwDecorCost.Sum(shown))
                ? shown
                : few ? KwDecorCost.Affordable(player, shown)
                    : new List<KwDecorPlan>();
            if (going.Count == 0)
            {
                Say(player, few
                    ? "Not enough to pay for any of them"
                    : "Not enough for all " + shown.Count
                        + ": Shift + click places those you can pay for");
                return;
            }

            // The grid is read from the session before Cancel runs.
            KwDecorPlacer.Start(player, going, KwDecorSession.Read.Grid);
            KwDecorSession.Cancel();
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    /// <summary>Keeps the grid up to date while the tool is held.</summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwDecorHold
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer
                && KwDecorTool.Held(__instance))
            {
                KwDecorDriver.Ensure();
            }
        }
    }

    /// <summary>Esc lets go of a locked site before it opens the menu.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class KwDecorEscape
    {
        [HarmonyPrefix]
        private static bool Prefix(Menu __instance)
        {
            if (!KwDecorSession.Locked) return true;
            if (__instance.m_root == null
                || __instance.m_root.gameObject.activeSelf
                || !ZInput.GetKeyDown(KeyCode.Escape)) return true;
            // Skipping Menu.Update for this frame keeps the same Esc press from opening the menu.
            // The next Esc, with nothing locked, opens it as usual.
            KwDecorSession.Cancel();
            return false;
        }
    }
}
