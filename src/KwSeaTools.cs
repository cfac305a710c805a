using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// the tools' clicks and hovers on a launched ship, handed to whichever kind serves the tool
public static class KwSeaTools
{
    // a tool's click on a launched ship, done by the kind the aim met
    public static bool Click(Player player, string tool)
    {
        KwSeaAim aim = KwSeaAim.Of(player);
        if (aim == null) return false;

        foreach (KwSeaKind kind in KwSeaKinds.All)
            if (kind.Serves(tool) && kind.Click(player, tool, aim)) return true;

        // the ship won the hit but nothing there took the click: say why and keep the click
        player.Message(MessageHud.MessageType.Center,
            Served(tool) ? KwSeaWords.Nothing : KwSeaWords.DockOnly(tool));
        // True even on failure so the click is not handed on to ordinary building.
        return true;
    }

    // a tool held up on a launched ship: the first kind that serves it and shows a preview keeps it, the others'
    // previews are withdrawn, and a ghost left on the crosshair is cleared when no kind shows one
    public static bool Hover(Player player, string tool)
    {
        // While a panel is open the tools leave the ghost alone, so hovering cannot replace the
        // edit preview.
        if (KwSeaWindow.IsOpen) return true;   // a panel open keeps the ghost and the hide as the window left them

        // An open form without a sea panel suppresses aiming entirely.
        KwSeaAim aim = tool != null && !KwForm.IsOpen ? KwSeaAim.Of(player) : null;

        KwSeaKind shown = null;
        if (aim != null) foreach (KwSeaKind kind in KwSeaKinds.All)
                if (shown == null && kind.Serves(tool) &&
                    KwShipBodyStep(() => kind.Hover(player, tool, aim))) shown = kind;
        // Unhovering before recording keeps a kind that still shows its preview from being
        // withdrawn and re-added.
        Unhover(shown);
        if (shown != null) hovering.Add(shown);
        // Only cleared when a ship was aimed at; off the ship the ghost belongs to others.
        if (aim != null && shown == null) KwSeaGhost.Clear();

        return aim != null;   // whether the aim met a launched ship
    }

    // the kinds whose previews are up, withdrawn when the aim moves on
    private static readonly HashSet<KwSeaKind> hovering = new();

    public static void Unhover(KwSeaKind keep = null)
    {
        hovering.RemoveWhere(kind =>
        {
            if (kind == keep) return false;
            KwShipBody.Step("Broadside sea unhover", kind.Unhover);
            // Every kind but the kept one is withdrawn and forgotten.
            return true;
        });
    }

    // whether any kind serves the tool
    private static bool Served(string tool)
    {
        foreach (KwSeaKind kind in KwSeaKinds.All) if (kind.Serves(tool)) return true;
        return false;
    }

    // a hover the step skipped reads as not shown
    private static bool KwShipBodyStep(System.Func<bool> hover)
    {
        bool shown = false;
        KwShipBody.Step("Broadside sea hover", () => shown = hover());
        return shown;
    }
}
