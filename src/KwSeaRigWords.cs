/*
 * Builds the center-screen lines the rig tools show, from fixed texts and a part's name.
 */
using UnityEngine;

namespace Broadside
{
    // The short lines the rig tools say.
    public static class KwSeaRigWords
    {
        public const string MastPlace = "Click a deck, a cabin's roof or a keel where the mast should stand";
        public const string PostPlace = "Aim at the top of a stem or stern post";
        public const string Capped = "This post has a cap already";
        public const string Sprit = "This post has a bowsprit already";
        public const string NotOnPost = "It stands on a stem or stern post's top only";
        public const string Moved = "A change keeps the part where it stands";

        public static string What(string prefab)
        {
            // Any prefab other than a sail or a bowsprit, caps among them, is called a post cap.
            return prefab == "KW_gen_sail" ? "mast" : prefab == "KW_gen_bowsprit" ? "bowsprit" : "post cap";
        }

        public static string Down(string what)
        {
            return "The " + what + " is down: put it back with the hammer's repair first, or remove it";
        }

        public static string Title(string what)
        {
            // Title("mast") gives "Change this mast (launched ship)", the heading of a placed
            // part's window.
            return "Change this " + what + " (launched ship)";
        }

        public static string Built(string what)
        {
            return Capital(what) + " built";
        }

        public static string Changed(string what)
        {
            return Capital(what) + " changed";
        }

        /// <summary>
        /// With down true, Removed("mast", true) reads "Mast cleared away (it was down: nothing to
        /// give back)".
        /// </summary>
        public static string Removed(string what, bool down)
        {
            return Capital(what) + (down ? " cleared away (it was down: nothing to give back)" : " removed");
        }

        public static string Unread(string what, string why)
        {
            return "That " + what + " cannot be built: " + why;
        }

        private static string Capital(string what)
        {
            // Upper-cases only the first letter, so Built("post cap") gives "Post cap built"; an
            // empty name is returned unchanged instead of failing on what[0].
            return what.Length > 0 ? char.ToUpperInvariant(what[0]) + what.Substring(1) : what;
        }
    }
}
