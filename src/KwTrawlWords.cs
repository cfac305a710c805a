/*
 * Builds the text players read at the trawl winch. Hover reads the step, fish count and fare from
 * the winch's ZDO. It adds a fare line only while the net is out, and a building hint only while
 * the net is stowed and the winch is on no ship, then localizes the whole text. FullNow and
 * SnaggedNow are the notices KwTrawlWinch.Tell shows when the fare changes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>The trawl net's words: the hover on the winch, what the cast
    /// and the haul say, and the notices.</summary>
    public static class KwTrawlWords
    {
        public const string Cast = "You cast the trawl net";
        public const string Hauled = "You haul in the trawl net";
        public const string Busy = "The net winch is busy";
        /// <summary>
        /// Also the hover's last line while the net is stowed and the winch has no ship.
        /// </summary>
        public const string NotAboard = "Build the net winch on a launched ship to trawl";
        public const string ArmInboard = "The winch's arm must reach out over the water: build it at the stern or a side rail, facing out";
        public const string Shallow = "Too shallow to trawl here";
        public const string SnaggedNow = "The trawl net is snagged on the sea floor";
        public const string FullNow = "The trawl net is full";
        /// <summary>The use key prompt that leads the winch's actions.</summary>
        private const string Key = "[<color=yellow><b>$KEY_Use</b></color>] ";
        public static string Hover(KwTrawlWinch winch, ZDO zdo)
        {
            KwTrawlStep step = KwTrawlState.Step(zdo);
            // The count is set against Capacity, so a full net reads 12 of 12 fish.
            string text = "Trawl net winch\n"
                + Doing(step) + "\n"
                + $"Net: {KwTrawlState.Count(zdo)} of {KwTrawlTune.Capacity} fish";
            if (step == KwTrawlStep.Out)
            {
                // Speed here is the winch's smoothed KwTrawlSpeed reading.
                text += "\n" + Fares(KwTrawlState.Fare(zdo), winch.Speed);
            }
            else if (step == KwTrawlStep.Stowed && winch.Ship == null)
            {
                text += "\n" + NotAboard;
            }
            // Localizing the whole text fills in the $KEY_Use token of the key prompt.
            return Localization.instance.Localize(text);
        }

        private static string Doing(KwTrawlStep step)
        {
            switch (step)
            {
                // Only Stowed and Out lead with the use key prompt; the other steps show progress
                // text alone.
                case KwTrawlStep.Stowed:
                    return Key + "Cast the net";
                case KwTrawlStep.Casting:
                    return "Paying out the net";
                case KwTrawlStep.Out:
                    return Key + "Haul in the net";
                case KwTrawlStep.Hauling:
                    return "Hauling in the net";
                // Landing, and any step not named above, ends up here.
                default:
                    return "Emptying the net on the deck";
            }
        }

        /// <summary>How the net is faring while out: trawling at the speed,
        /// too slow, too fast, snagged, full, or with no fish to catch.</summary>
        private static string Fares(KwTrawlFare fare, float speed)
        {
            switch (fare)
            {
                case KwTrawlFare.Trawling:
                    return string.Format("Trawling at {0:0.0} m/s", speed);
                case KwTrawlFare.Slack:
                    // The range quoted is 1.5 to 4.5 m/s, the band where KwTrawlTune.Share gives
                    // the full catch.
                    return string.Format(
                        "Too slow ({0:0.0} m/s): the net hangs slack; trawl at {1:0.0} to {2:0.0} m/s",
                        speed, KwTrawlTune.Trawling, KwTrawlTune.Lifting);
                case KwTrawlFare.Lifting:
                    return string.Format("Too fast ({0:0.0} m/s): the net lifts and catches less", speed);
                case KwTrawlFare.Snagged:
                    return "Snagged: the sea floor is too near";
                case KwTrawlFare.Full:
                    return "The net is full: haul it in";
                case KwTrawlFare.NoFish:
                    return "No fish in these waters";
                // Any fare not named above reads as the net going out.
                default:
                    return "The net is going out";
            }
        }
    }
}
