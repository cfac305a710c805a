using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The controller that keeps the two figure lines fresh: wired once from
    /// KwBpFiguresParts, then catching up while the shelf is open. Slow loops, each
    /// behind its own freshness key so a quiet poll repaints nothing.
    sealed class KwBpFiguresView : MonoBehaviour
    {
        const float DockEvery = 0.5f, PickEvery = 0.2f, ShapeEvery = 0.15f;
        /// <summary>
        /// One default per box, in box order; Typed passes them to KwBpShape in that order, the
        /// third starting at 100.
        /// </summary>
        static readonly float[] Defaults = { 0f, 0f, 100f };

        readonly float[] values = (float[])Defaults.Clone();
        KwBpFiguresParts parts;
        KwBlueprint picked;
        string pickKey = "", pickName = "";
        // What the dock line was drawn for: the piece count plus a sum over every
        // ship piece's ZDO uid and revision.
        long dockSign = long.MinValue;
        KwBpDockInfo dock;
        float dockAt, pickAt, shapeAt;
        bool shapeDirty = true;
        bool broken;
        /// <summary>
        /// Starts well behind frame 0 so Typing is false before any box has had the focus.
        /// </summary>
        static int typedFrame = -10;

        /// True while a figure box had the focus this frame or the last:
        /// KwBpFiguresTyping and KwBpFiguresInventoryKey read it.
        public static bool Typing => Time.frameCount - typedFrame <= 1;

        public void Wire(KwBpFiguresParts made)
        {
            parts = made;
            for (int b = 0; b < parts.Boxes.Length; b++)
            {
                // A copy per loop pass, so each listener keeps its own box index.
                int which = b;
                parts.Boxes[b].onValueChanged.AddListener(text => Run(() => Typed(which, text)));
                // Leaving a box rewrites it with the stored value, so text that did not parse is
                // put back.
                parts.Boxes[b].onEndEdit.AddListener(_ => Run(() => Shown(which)));
            }
            Restart();
        }

        /// Opening fresh: the default values in every box, the ship's own shape, and
        /// every line redrawn on its cadence.
        public void Restart()
        {
            Defaults.CopyTo(values, 0);
            for (int b = 0; b < values.Length; b++) Shown(b);
            // Reopening drops any typed shape and returns to the ship's own.
            KwBpFiguresPanel.Set(KwBpShape.Same);
            // Clearing the keys makes the next Dock and Pick redraw even if nothing changed.
            dockSign = long.MinValue;
            pickKey = "";
            dockAt = 0f;
            pickAt = 0f;
            shapeAt = 0f;
            shapeDirty = true;
        }

        void Update()
        {
            if (broken || !KwBpShelf.Shelf.IsOpen) return;
            // Set before the run and cleared after, so an exception leaves it true and stops
            // further Ticks until Restart.
            broken = true;
            PatchGuard.Guard.Run("Broadside ship figures", Tick);
            broken = false;
        }

        void Tick()
        {
            // Runs every frame, so focus is seen at once; the other lines wait their cadence.
            Boxes();
            float now = Time.time;
            if (now >= dockAt)
            {
                dockAt = now + DockEvery;
                Dock();
            }
            if (now >= pickAt)
            {
                pickAt = now + PickEvery;
                Pick();
            }
            // The picked line redraws only after something marked it dirty, at most every 0.15 s.
            if (shapeDirty && now >= shapeAt)
            {
                shapeAt = now + ShapeEvery;
                shapeDirty = false;
                ShowPicked();
            }
        }

        void Boxes()
        {
            foreach (TMPro.TMP_InputField box in parts.Boxes)
            {
                // The shared validator, set again if something replaced it.
                if (box.onValidateInput != KwBpFiguresTyping.Rule) box.onValidateInput = KwBpFiguresTyping.Rule;
                if (box.isFocused) typedFrame = Time.frameCount;
            }
        }

        void Dock()
        {
            Component station = KwBpShelf.Shelf.Station;
            dock = station != null ? KwBpDock.Find(station.transform.position) : null;
            if (dock == null || KwBpJobs.Busy)
            {
                // While a job runs, the ship on the dock is not read.
                parts.DockHead.text = KwBpFiguresText.Header(dock == null
                    ? "No dry dock" : "On the dock: building...");
                if (dock == null)
                    parts.DockBody.text = KwBpFiguresText.Quiet("No keel block guide"
                        + " or row of keel blocks within 12 m.");
                // Keeps the sign while building so the same ship is not redrawn when the job ends;
                // with no dock the line is forced to redraw next time.
                dockSign = dock == null ? long.MinValue : dockSign;
                return;
            }
            List<Piece> pieces = KwBpDock.Ship(dock);
            long sign = Sign(pieces);
            // The same pieces at the same revisions give the same sign, so the body is not
            // rebuilt.
            if (sign == dockSign) return;
            dockSign = sign;
            parts.DockHead.text = KwBpFiguresText.Header(pieces.Count == 0
                ? "The dock is empty" : "The ship on the dock");
            parts.DockBody.text = pieces.Count == 0
                ? KwBpFiguresText.Quiet("Build a ship on it, or a saved one onto it, to see its figures.")
                : Figures(KwBlueprint.Capture("dock", dock.Frame, KwBpStrays.Aboard(dock)));
            // The picked ship's overhang check depends on the dock, so it redraws too.
            shapeDirty = true;
        }

        static long Sign(List<Piece> pieces)
        {
            long sign = pieces.Count;
            foreach (Piece piece in pieces)
            {
                ZDO z = piece != null && piece.m_nview != null ? piece.m_nview.GetZDO() : null;
                // Multiplying by large odd constants spreads each uid and revision so that changes
                // rarely cancel out; overflow simply wraps.
                if (z != null) sign += z.m_uid.GetHashCode() * 2654435761L + z.DataRevision * 40503L;
            }
            return sign;
        }

        void Pick()
        {
            List<string> picked = KwBpShelf.Shelf.PickedFiles;
            // Includes the library version so a rewritten file is reloaded; with none or many
            // picked only the count matters.
            string key = picked.Count == 1 ? picked[0] + "#" + KwBpLibrary.Version : "#" + picked.Count;
            if (key == pickKey) return;
            pickKey = key;
            pickName = picked.Count == 1 ? picked[0] : "";
            // Load may return null for a file that cannot be read, which ShowPicked reports.
            this.picked = picked.Count == 1 ? KwBpLibrary.Load(picked[0]) : null;
            shapeDirty = true;
        }

        void ShowPicked()
        {
            bool ok = picked != null;
            parts.Note.text = "";
            if (!ok)
            {
                parts.PickHead.text = KwBpFiguresText.Header(pickName.Length == 0
                    ? "A saved ship" : KwBpFiguresText.Plain(pickName));
                parts.PickBody.text = KwBpFiguresText.Quiet(pickName.Length == 0
                    ? "Pick one of your ships on the left to see its figures as it would be built back onto the dock." : "This ship's file could not be read (the log says why).");
                return;
            }
            string why;
            // With no dock the overhang is not checked, only the reshape.
            KwBlueprint shaped = KwBpBuildBack.Refused(picked, dock, out why);
            KwBpShape shape = KwBpFiguresPanel.Shape;
            string words = shape.IsSame ? ""
                : (shaped == null ? ", as saved" : ", " + shape.Label);
            parts.PickHead.text = KwBpFiguresText.Header(KwBpFiguresText.Plain(pickName) + words);
            parts.PickBody.text = Figures(shaped ?? picked);
            parts.Note.color = KwBpFiguresText.Note;
            parts.Note.text = why != null ? "Cannot be built so: " + why : "";
        }

        static string Figures(KwBlueprint ship) =>
            KwBpFiguresText.Lines(KwBpFigures.Of(ship, KwBpShipRef.Game()));

        /// A box's text moved: parse what fits (either separator), ignore what does
        /// not, and repaint the shape.
        void Typed(int which, string text)
        {
            float value;
            // A comma is read as a point, so "12,5" gives 12.5; text that does not parse leaves
            // the stored value.
            if (!float.TryParse((text ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
                || float.IsNaN(value) || float.IsInfinity(value)) return;
            values[which] = value;
            KwBpFiguresPanel.Set(new KwBpShape(values[0], values[1], values[2]));
            shapeDirty = true;
        }

        /// The box with the stored value, without the listener hearing back, only
        /// when it differs.
        void Shown(int which)
        {
            string show = KwBpFiguresPanel.Shown(values[which]);
            // Writing without notify keeps Typed from hearing its own write.
            if (parts.Boxes[which].text != show) parts.Boxes[which].SetTextWithoutNotify(show);
        }

        /// <summary>
        /// Any error inside a box listener is caught here rather than escaping into the input
        /// field.
        /// </summary>
        static void Run(Action action) => KwForm.Safe("Broadside ship figures box", action);
    }
}
