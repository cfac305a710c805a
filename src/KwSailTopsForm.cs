/*
 * Builds the crow's nest, fighting top and pennant fields from the draft's fitted mast, and reads
 * them back into the draft as one new KwMastTops. Read looks fields up by the same keys Fields
 * gives them, so the two must change together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The crow's nest and the top — and the pennant at its head. Each has a
    // height, suggested from the mast where the station is not rigged.
    internal static class KwSailTopsForm
    {
        private static readonly string[] Nests = { "None", "Round, railed" };
        private static readonly string[] TopLabels = { "None", "Square", "Round" };

        public static List<KwField> Fields(KwSailDraft draft)
        {
            var mast = draft.Fitted;
            var tops = mast.Tops;

            return new List<KwField>
            {
                KwField.Choice("nest", "Crow's nest", Nests, tops.Nest ? 1 : 0),
                KwField.Number("nestAt", "Nest height", tops.Nest ? tops.NestAt : KwMastTopFit.Nest(mast), 1.5f, Most(mast, 0.15f), 0.25f, "m"),
                KwField.Choice("top", "Fighting top", TopLabels, tops.Top),
                KwField.Number("topAt", "Top height", tops.HasTop ? tops.TopAt : KwMastTopFit.Top(mast), 1.5f, Most(mast, 0.6f), 0.25f, "m"),
                Pennant(tops.Pennant)
            };
        }

        public static void Read(KwFormValues values, KwSailDraft draft)
        {
            bool nest = values.ChoiceIndex("nest") == 1;
            // The top index is clamped into KwMastTops.TopShapes, so an index outside that range
            // becomes the nearest shape.
            int top = Mathf.Clamp(values.ChoiceIndex("top"), 0, KwMastTops.TopShapes.Length - 1);
            string pennant = KwPennantLook.CodeOf(values.Choice("pennant"));
            draft.Tops = new KwMastTops(nest, values.Number("nestAt"), top, values.Number("topAt"), pennant);
        }

        private static KwField Pennant(string code)
        {
            string[] choices = KwPennantLook.Choices(code);
            // If the code's label is not among the choices, IndexOf gives -1 and Max picks the
            // first choice.
            int at = System.Array.IndexOf(choices, KwPennantLook.Label(code));
            return KwField.Choice("pennant", "Pennant", choices, System.Math.Max(0, at));
        }

        /// <summary>
        /// The mast height less a margin, never under the 1.5 m lower bound: a 10 m mast gives 9.85
        /// for the nest, a 1.6 m mast gives 1.5 for the top.
        /// </summary>
        private static float Most(KwMastSpec mast, float under)
        {
            return Mathf.Max(1.5f, mast.Mast - under);
        }
    }
}
