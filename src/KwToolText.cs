using System.Linq;

namespace Broadside
{
    // The building blocks of the tools' help lines.
    public static class KwToolText
    {
        public const string Click = "Click";
        public const string ShiftClick = "Shift + click";
        public const string Wheel = "Wheel";
        public const string ShiftWheel = "Shift + wheel";

        // One line each: the input in yellow bold brackets, then what it does.
        public static string Lines(params (string, string)[] lines)
        {
            // Each line's input goes in yellow bold brackets: ("Click", "x") gives
            // "[<color=yellow><b>Click</b></color>] x".
            return string.Join("\n", System.Array.ConvertAll(lines, line => "[<color=yellow><b>" + line.Item1 + "</b></color>] " + line.Item2));
        }

        public static string OtherParts => Lines((Click, "any other part: switch to its tool and change it"));

        public static string WithEdits(string one, string many, params (string, string)[] lines)
        {
            return Lines(
                lines
                    .Concat(new[] { (Click, one + ": change it"), (ShiftClick, one + ": change every " + many + " on the dock") })
                    .ToArray()
            );
        }
    }
}
