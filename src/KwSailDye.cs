using System;
using UnityEngine;

namespace Broadside
{
    // The colours a sail can be dyed, muted to sit with the game's own. The code is what is
    // written out; the label is what is shown.
    public static class KwSailDye
    {
        static readonly (string code, string label, Color32 colour)[] Dyes =
        {
            ("red",    "Red",    new Color32(140, 42,  32,  255)),
            ("blue",   "Blue",   new Color32(46,  68,  118, 255)),
            ("green",  "Green",  new Color32(60,  94,  50,  255)),
            ("yellow", "Yellow", new Color32(196, 156, 62,  255)),
            ("black",  "Black",  new Color32(32,  29,  26,  255)),
            ("white",  "White",  new Color32(236, 228, 212, 255)),
            ("brown",  "Brown",  new Color32(98,  64,  38,  255)),
        };

        public static int Count => Dyes.Length;
        /// <summary>
        /// An out-of-range index is clamped to the nearest dye instead of throwing.
        /// </summary>
        public static string Code(int index) => Dyes[Mathf.Clamp(index, 0, Dyes.Length - 1)].code;
        public static Color32 Colour(int index) => Dyes[Mathf.Clamp(index, 0, Dyes.Length - 1)].colour;
        public static string[] Labels =>
            Array.ConvertAll(Dyes, d => d.label);

        public static int Index(string code)
        {
            // an unknown code reads as the first colour
            return Math.Max(0, Array.FindIndex(Dyes, d => d.code == code));
        }
    }
}
