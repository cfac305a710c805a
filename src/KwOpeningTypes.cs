using System;
using UnityEngine;

namespace Broadside
{
    /// One entry in the quick buttons: a name and the shape it asks for.
    public sealed class KwOpeningType
    {
        public KwOpeningType (string name, KwOpeningAsk ask, float spacing)
        {
            Name = name; Ask = ask; Spacing = spacing;
        }
        public string Name { get; }
        public KwOpeningAsk Ask { get; }
        public float Spacing { get; }
        public bool Doorway { get { return Ask.Kind == "door"; } }
    }

    /// The named shortcuts the panel offers, and the names an opening is
    /// written up under.
    public static class KwOpeningTypes
    {
        public const float SingleWide = 1.3f;
        public const float DoubleWide = 2.2f;
        public const float DoorTall = 2f;
        public const float OpenLeastWide = 1.2f;
        public const float OpenLeastHigh = 1f;
        public const float GunportSpacing = 2f;
        public const float WindowSpacing = 1.5f;
        public const float DoorSpacing = 3f;

        static KwOpeningType Window (string name, string shape,
            float wide, float tall, string cover, float above, float spacing)
        {
            return new KwOpeningType (name, new KwOpeningAsk {
                Kind = shape, Wide = wide, Tall = tall,
                Covered = cover, Above = above
            }, spacing);
        }

        static KwOpeningType Door (string name, float wide, string cover)
        {
            return new KwOpeningType (name, new KwOpeningAsk {
                Kind = "door", Wide = wide, Tall = DoorTall,
                Covered = cover, Above = 0f
            }, DoorSpacing);
        }

        /// What width the chosen cover makes the doorway.
        public static float DoorWidth (string cover, float open)
        {
            // A door cover fixes the width; an open doorway keeps the width asked for.
            return cover == "door2" ? DoubleWide
                 : cover == "door" ? SingleWide
                 : open;
        }

        /// The windows, in the order they are listed.
        public static readonly KwOpeningType[] Windows = {
            Window ("Square gunport, lid flaps down", "square",
                    0.7f, 0.7f, "down", 0.5f, GunportSpacing),
            Window ("Square gunport, lid flaps up", "square",
                    0.7f, 0.7f, "up", 0.5f, GunportSpacing),
            Window ("Round porthole, round lid", "round",
                    0.45f, 0.45f, "lid", 1.1f, 1.5f),
            Window ("Small round porthole, open", "round",
                    0.3f, 0.3f, "none", 1.2f, 1.5f),
            Window ("Rectangle window, shutters", "rect",
                    0.6f, 0.9f, "shutters", 0.8f, WindowSpacing),
            Window ("Arched window, shutters", "arch",
                    0.6f, 0.9f, "shutters", 0.8f, WindowSpacing),
            Window ("Plain rectangle opening", "rect",
                    0.6f, 0.9f, "none", 0.8f, WindowSpacing),
        };

        public static readonly KwOpeningType[] Doors = {
            Door ("Single door", SingleWide, "door"),
            Door ("Double door", DoubleWide, "door2"),
            Door ("Open doorway, no door", SingleWide, "none"),
        };

        /// The same shape, kind and size, so a button lights up for the
        /// opening that is selected whose written shape reads back the
        /// same.
        public static bool Same (KwOpeningAsk a, KwOpeningAsk b)
        {
            return a.Kind == b.Kind && a.Framed == b.Framed &&
                   a.Covered == b.Covered &&
                   Mathf.Abs (a.Wide - b.Wide) < 0.01f &&
                   (a.Kind == "door" || Mathf.Abs (a.High - b.High) < 0.01f);
        }

        /// A quick-button entry for a shape, named by its own words.
        public static KwOpeningType Own (KwOpeningAsk ask)
        {
            return new KwOpeningType (Describe (ask), ask.Copy (),
                ask.Kind == "door" ? DoorSpacing
                    : ask.Kind == "square" ? GunportSpacing
                    : WindowSpacing);
        }

        /// The name an opening is written up under: the matching button's
        /// name, or the shape's own words.
        public static string Name (KwOpeningAsk ask)
        {
            var list = ask.Kind == "door" ? Doors : Windows;
            // The first button whose shape matches gives the name, so list order decides ties.
            var match = Array.Find (list, t => Same (t.Ask, ask));
            return match == null ? Describe (ask) : match.Name;
        }

        /// The shape's own words, for a shape no button offers (a round
        /// window kept at a width of its own, say).
        public static string Describe (KwOpeningAsk ask)
        {
            string frame = ask.Framed == "heavy" ? ", heavy timber"
                         : ask.Framed == "iron" ? ", iron-banded" : "";
            if (ask.Kind == "door") {
                return ask.Covered == "none"
                    ? string.Format ("Open doorway {0:0.0#} m wide{1}", ask.Wide, frame)
                    : (ask.Covered == "door2" ? "Double" : "Single")
                      + " door" + frame;
            }
            // Round and square shapes give one size; others show width by height.
            string span = (ask.Kind == "round" || ask.Kind == "square")
                ? string.Format ("{0:0.0#} m", ask.Wide)
                : string.Format ("{0:0.0#} x {1:0.0#} m", ask.Wide, ask.Tall);
            return Shape (ask.Kind) + " " + span + frame + ", "
                + Cover (ask.Covered);
        }

        static string Shape (string shape)
        {
            switch (shape) {
                case "round": return "Round porthole";
                case "square": return "Square port";
                case "arch": return "Arched window";
                default: return "Rectangle window";
            }
        }

        static string Cover (string cover)
        {
            switch (cover) {
                case "down": return "lid flaps down";
                case "up": return "lid flaps up";
                case "lid": return "round lid";
                case "shutters": return "shutters";
                default: return "open";
            }
        }
    }
}
