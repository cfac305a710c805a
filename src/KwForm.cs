using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A small modal window of boxes for entering numbers, choices and button presses. The caller is told
    /// of every change and, when the window closes, of the committed values.
    /// </summary>
    public static class KwForm
    {
        /// <summary>One open window's state and callbacks; null when nothing is open.</summary>
        private sealed class Session
        {
            public Session(KwFormValues values, Action<KwFormValues> change, Action<KwFormValues> done,
                bool noted = false, Func<KwFormValues, bool> accept = null)
            {
                Values = values;
                Change = change;
                Done = done;
                Noted = noted;
                Accept = accept;
            }

            /// <summary>What the boxes say.</summary>
            public KwFormValues Values { get; }
            /// <summary>Called on every change, with a copy.</summary>
            public Action<KwFormValues> Change { get; }
            /// <summary>Called once with the values when the window closes by OK, or with null when it is abandoned.</summary>
            public Action<KwFormValues> Done { get; }
            /// <summary>Whether the page has a note under the boxes.</summary>
            public bool Noted { get; }
            /// <summary>Given the values when OK is pressed: true and the window closes; false and it stays open.</summary>
            public Func<KwFormValues, bool> Accept { get; }
        }

        private static Session session;
        /// <summary>The frame the window last closed, so a key pressed on that frame still counts as the window's.</summary>
        private static int closedFrame = -1;
        private static bool registered;

        /// <summary>Whether a window is open.</summary>
        public static bool IsOpen
        {
            get { return session != null; }
        }

        /// <summary>
        /// Whether a key pressed this frame belongs to the window rather than the game: a window is open now,
        /// or one closed on this very frame.
        /// </summary>
        internal static bool TakesKeys
        {
            get { return session != null || Time.frameCount == closedFrame; }
        }

        /// <summary>
        /// Open the window for the local player, closing any open one first. Without a local player, or when
        /// the view cannot be shown, onDone is called with null at once.
        /// </summary>
        public static void Open(string title, IReadOnlyList<KwField> fields,
            Action<KwFormValues> onChange, Action<KwFormValues> onDone, bool noted = false,
            Func<KwFormValues, bool> accept = null)
        {
            // Closing first hands any earlier window's done callback null before this one's boxes
            // replace it.
            Close();
            // The view is freshened before every Show, so nothing from an earlier window is drawn
            // in this one.
            KwFormView.Fresh();
            // A null field list opens a window with no rows rather than failing.
            IReadOnlyList<KwField> rows = fields ?? Array.Empty<KwField>();
            KwFormValues values = new KwFormValues(rows);
            bool shown = false;
            if (Player.m_localPlayer != null)
                Safe("Broadside form", () => shown = KwFormView.Show(title ?? "", rows, values, noted));
            // Show failing, throwing or finding no local player all end here, so the caller always
            // hears back once.
            if (!shown)
            {
                Call("Broadside form done", onDone, null);
                return;
            }
            // Joins the window stack only once a window is really shown.
            Register();
            Session fill = new Session(values, onChange, onDone, noted, accept);
            session = fill;
            // The change callback may itself close or refill the window, so focus is given only if
            // this session is still the open one.
            Changed();
            if (session == fill)
                KwFormView.FocusFirst();
        }

        /// <summary>Close, abandoning: the caller's done callback gets null.</summary>
        public static void Close()
        {
            Finish(null);
        }

        /// <summary>
        /// Replace the open window's boxes with new ones, keeping its callbacks; what was typed into the old boxes
        /// is not carried over. Does nothing with no window open, and closes the window when the new boxes cannot be shown.
        /// </summary>
        public static void Refill(string title, IReadOnlyList<KwField> fields)
        {
            // Held locally because Close or a callback can clear the field while this runs.
            Session open = session;
            if (open == null)
                return;
            IReadOnlyList<KwField> rows = fields ?? Array.Empty<KwField>();
            KwFormValues values = new KwFormValues(rows);
            bool shown = false;
            Safe("Broadside form", () => shown = KwFormView.Show(title ?? "", rows, values, open.Noted));
            if (!shown)
            {
                Close();
                return;
            }
            // A new session with the old callbacks: the Done of the old one is never called, so
            // the caller still hears back exactly once.
            session = new Session(values, open.Change, open.Done, open.Noted, open.Accept);
            Changed();
        }

        /// <summary>Say something in the window's note; a no-op with no window open.</summary>
        public static void Say(string text)
        {
            if (session != null)
                Safe("Broadside form note", () => KwFormView.Say(text ?? ""));
        }

        /// <summary>Report a change in the boxes, with a copy of the values.</summary>
        internal static void Changed()
        {
            Session fill = session;
            if (fill != null)
                Call("Broadside form change", fill.Change, fill.Values.Copy());
        }

        /// <summary>OK: commit what the boxes say, let the accept gate look at it, and close.</summary>
        internal static void Ok()
        {
            Session open = session;
            if (open == null)
                return;
            // Boxes still being typed in are committed before the values are read.
            KwFormView.CommitAll();
            bool accepted = true;
            // CommitAll or Accept may close the window; checking the session each time stops a
            // second Finish.
            if (session == open && open.Accept != null)
                Safe("Broadside form ok", () => accepted = open.Accept(open.Values.Copy()));
            // Copied so the done callback cannot change the values the session kept.
            if (session == open && accepted)
                Finish(open.Values.Copy());
        }

        /// <summary>
        /// Per-frame keys for the window: the window closes when it should no longer stay, Enter or the
        /// keypad's Enter commits, and Tab and Shift+Tab step through the boxes.
        /// </summary>
        internal static void Tick()
        {
            if (session == null)
                return;
            // Checked before any key is read, so keys never reach a window that should already be
            // gone.
            if (!Stays())
            {
                Close();
                return;
            }
            KwFormView.Tick();
            // Enter wins over Tab when both are down on one frame.
            if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                Ok();
            else if (ZInput.GetKeyDown(KeyCode.Tab, false))
                KwFormView.Tab(ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false) ? -1 : 1);
        }

        /// <summary>The window's root was destroyed, so the boxes are gone: forget them and abandon the session.</summary>
        internal static void Lost()
        {
            // The boxes are forgotten first, so the Hide in Finish does not touch destroyed
            // objects.
            KwFormView.Forget();
            Finish(null);
        }

        /// <summary>Run a step of the window through the patch guard; false when the step failed.</summary>
        internal static bool Safe(string what, Action action)
        {
            // A failure is swallowed here and reported as false, so one bad step or callback
            // cannot stop the window's flow.
            try { PatchGuard.Guard.Run(what, action); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>End the open session, if any: hide the boxes and hand the values to the done callback.</summary>
        private static void Finish(KwFormValues values)
        {
            Session fill = session;
            if (fill == null)
                return;
            // Cleared before the callback so Done can open a new window without it being closed
            // again.
            session = null;
            // Lets TakesKeys keep the Enter that closed the window from also reaching the game.
            closedFrame = Time.frameCount;
            Safe("Broadside form", KwFormView.Hide);
            Call("Broadside form done", fill.Done, values);
        }

        /// <summary>Hand a value to a callback, when there is one, through the patch guard.</summary>
        private static void Call<T>(string what, Action<T> callback, T value)
        {
            if (callback != null)
                Safe(what, () => callback(value));
        }

        /// <summary>False once the window should close: no player, a dead or teleporting one, or another window taking the screen.</summary>
        private static bool Stays()
        {
            Player me = Player.m_localPlayer;
            return me != null && !me.IsDead() && !me.IsTeleporting() && !OtherWindow();
        }

        /// <summary>True while another of the game's windows is open.</summary>
        private static bool OtherWindow()
        {
            TextInput entry = TextInput.instance;
            return entry != null && entry.m_panel != null && entry.m_panel.activeSelf
                || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                || Menu.IsVisible() || Console.IsVisible() || Hud.IsPieceSelectionVisible();
        }

        /// <summary>Join the window stack once, so that clicks on the window do not fall through to the game.</summary>
        private static void Register()
        {
            // Harmony patches and the stack entry are added once per run, however many windows
            // open.
            if (registered)
                return;
            registered = true;
            WindowInput.GameWindow.Install(new Harmony("evdenia.broadside.form"));
            // The entry is open while IsOpen, closes by Close, and lets clicks through only when
            // the pointer is off the window.
            WindowInput.GameWindow.Add(() => IsOpen, Close, () => !KwFormView.PointerOver());
        }
    }
}
