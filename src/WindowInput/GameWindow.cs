using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WindowInput;

/// <summary>
/// The plug-in's windows over the game: while one is open the player takes no input (unless the
/// window lets clicks through), and Escape closes it instead of opening the menu.
/// </summary>
public static class GameWindow
{
    private sealed class Entry
    {
        public Func<bool> Open;
        public Action Close;
        public Func<bool> ClicksPass;
    }

    private static readonly List<Entry> windows = new List<Entry>();
    private static bool installed;

    public static void Install(Harmony harmony)
    {
        if (installed) return;
        installed = true;
        harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(GameWindow), nameof(TakeInput)));
        harmony.Patch(AccessTools.Method(typeof(Menu), "Update"), prefix: new HarmonyMethod(typeof(GameWindow), nameof(MenuUpdate)) { priority = Priority.First });
    }

    /// <summary>Adds a window: open while <paramref name="open"/>, shut by <paramref name="close"/>, and letting the game have clicks while <paramref name="clicksPass"/>.</summary>
    public static void Add(Func<bool> open, Action close, Func<bool> clicksPass) =>
        windows.Add(new Entry { Open = open, Close = close, ClicksPass = clicksPass });

    private static Entry Top()
    {
        foreach (Entry window in windows)
            if (window.Open()) return window;
        return null;
    }

    private static void TakeInput(ref bool __result)
    {
        Entry top = __result ? Top() : null;
        if (top != null && (top.ClicksPass == null || !top.ClicksPass())) __result = false;
    }

    // Returning false skips Menu.Update, so the Escape that closed the window does not open the menu.
    private static bool MenuUpdate()
    {
        Entry top = Top();
        if (top == null || !ZInput.GetKeyDown(KeyCode.Escape)) return true;
        top.Close();
        return false;
    }
}
