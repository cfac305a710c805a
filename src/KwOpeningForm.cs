using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

    /// The form that asks for a window or a doorway: kept or filled in, its
    /// shape and size, its sill, its frame and its cover; and the count of a
    /// row. A change that gives the form other rows opens it again with them.

    public static class KwOpeningForm {
        const string Number = "count";
        static readonly string[] Fills = { "Keep it", "Fill it in" };
        static readonly string[] Shapes = { "square", "rect", "round", "arch" };
        static readonly string[] ShapeNames = { "Square", "Rectangle", "Round", "Arched" };
        static readonly string[] Frames = { KwOpening.Plain, KwOpening.Heavy, KwOpening.Iron };
        static readonly string[] FrameNames = { "Plain", "Heavy timber", "Iron-banded" };
        static readonly string[] Covers = { KwOpening.None, KwOpening.Lid, KwOpening.Up, KwOpening.Down, KwOpening.Shutters };
        static readonly string[] CoverNames = { "None", "Lid", "Lid flaps up", "Lid flaps down", "Shutters" };
        static readonly string[] DoorCovers = { KwOpening.None, KwOpening.Leaf, KwOpening.DoubleDoor };
        static readonly string[] DoorCoverNames = { "Open", "Door", "Double door" };

        /// A window's rows; a square or round one has no height, a filled-in one nothing but the choice.
        public static List<KwField> Window(KwOpeningAsk ask, bool floored) {
            var fields = new List<KwField> { KwField.Choice(KwOpeningAsk.Fill, "Opening", Fills, ask.Filled ? 1 : 0) };
            if (ask.Filled) return fields;
            fields.Add(KwField.Choice(KwOpeningAsk.Shape, "Shape", ShapeNames, Mathf.Max(0, Array.IndexOf(Shapes, ask.Kind))));
            fields.Add(KwField.Number(KwOpeningAsk.Width, "Width", ask.Wide, 0.2f, 2.5f, 0.05f));
            if (ask.Kind is not ("square" or "round"))
                fields.Add(KwField.Number(KwOpeningAsk.Height, "Height", ask.Tall, 0.2f, 2.5f, 0.05f));
            fields.Add(KwField.Number(KwOpeningAsk.Sill, floored ? "Sill above the floor" : "Sill", ask.Above, 0f, 4f, 0.05f));
            fields.Add(KwField.Choice(KwOpeningAsk.Frame, "Frame", FrameNames, Mathf.Max(0, Array.IndexOf(Frames, ask.Framed))));
            fields.Add(KwField.Choice(KwOpeningAsk.Cover, "Cover", CoverNames, Mathf.Max(0, Array.IndexOf(Covers, ask.Covered))));
            return fields;
        }

        /// A doorway's rows, as wide and tall as the room it has allows.
        public static List<KwField> Doorway(KwOpeningAsk ask, float tallest, float widest) {
            var fields = new List<KwField> { KwField.Choice(KwOpeningAsk.Fill, "Doorway", Fills, ask.Filled ? 1 : 0) };
            if (ask.Filled) return fields;
            fields.Add(KwField.Number(KwOpeningAsk.Width, "Width", Mathf.Min(ask.Wide, widest), 0.6f, Mathf.Max(0.6f, widest), 0.05f));
            fields.Add(KwField.Number(KwOpeningAsk.Height, "Height", Mathf.Min(ask.Tall, tallest), 1.6f, Mathf.Max(1.6f, tallest), 0.05f));
            fields.Add(KwField.Choice(KwOpeningAsk.Frame, "Frame", FrameNames, Mathf.Max(0, Array.IndexOf(Frames, ask.Framed))));
            fields.Add(KwField.Choice(KwOpeningAsk.Cover, "Door", DoorCoverNames, Mathf.Max(0, Array.IndexOf(DoorCovers, ask.Covered))));
            return fields;
        }

        public static KwField NumberRow(int count, int most) => KwField.Number(Number, "How many", count, 1f, most, 1f, "");

        /// The row's count, or none where the form has no count row.
        public static int? Count(KwFormValues form) => form.Has(Number) ? Mathf.Max(1, Mathf.RoundToInt(form.Number(Number))) : null;

        /// What the form asks for, over what was asked before for any row it lacks.
        public static KwOpeningAsk Read(KwFormValues form, KwOpeningAsk was) {
            KwOpeningAsk ask = was.Copy();
            bool door = was.Kind == "door";
            if (form.Has(KwOpeningAsk.Fill)) ask.Filled = form.ChoiceIndex(KwOpeningAsk.Fill) == 1;
            if (form.Has(KwOpeningAsk.Shape)) ask.Kind = Shapes[Mathf.Clamp(form.ChoiceIndex(KwOpeningAsk.Shape), 0, Shapes.Length - 1)];
            if (form.Has(KwOpeningAsk.Width)) ask.Wide = form.Number(KwOpeningAsk.Width);
            if (form.Has(KwOpeningAsk.Height)) ask.Tall = form.Number(KwOpeningAsk.Height);
            if (form.Has(KwOpeningAsk.Sill)) ask.Above = form.Number(KwOpeningAsk.Sill);
            if (form.Has(KwOpeningAsk.Frame)) ask.Framed = Frames[Mathf.Clamp(form.ChoiceIndex(KwOpeningAsk.Frame), 0, Frames.Length - 1)];
            string[] covers = door ? DoorCovers : Covers;
            if (form.Has(KwOpeningAsk.Cover)) ask.Covered = covers[Mathf.Clamp(form.ChoiceIndex(KwOpeningAsk.Cover), 0, covers.Length - 1)];
            return ask;
        }

        /// Opens the form again with its new rows when a change gives it other ones (filled in, or a
        /// shape with or without a height); true when it did, so the change waits for the new form.
        public static Func<KwFormValues, bool> Reshaper(string title, KwOpeningAsk ask,
            Func<KwOpeningAsk, KwFormValues, List<KwField>> fields, Func<KwOpeningAsk, string> note = null) {
            KwOpeningAsk shown = ask;
            return form => {
                KwOpeningAsk now = Read(form, shown);
                bool same = now.Filled == shown.Filled && (now.Kind is "square" or "round") == (shown.Kind is "square" or "round");
                shown = now;
                if (same) return false;
                KwForm.Refill(title + (note?.Invoke(now) ?? ""), fields(now, form));
                return true;
            };
        }
    }
}
