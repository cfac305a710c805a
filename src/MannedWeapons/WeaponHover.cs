using System.Text;
using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Building the hover text, running the reach check behind it at most four times a second.</summary>
    internal static class WeaponHover
    {
        private const float Every = 0.25f;
        private static MannedWeapon looked;
        private static float lookedAt;
        private static string barred;

        /// <summary>Hover text for the weapon, or empty while its network view is not valid.</summary>
        public static string Text(MannedWeapon weapon)
        {
            if (!weapon.Net.IsValid()) return "";

            WeaponState s = weapon.State;
            Player me = Player.m_localPlayer;
            bool mine = me != null && weapon.HeldBy(me);
            // Someone holding it validly makes it untakeable for everyone else; an invalid holder
            // is treated as absent.
            bool takeable = mine || !WeaponHold.ValidUser(weapon, s.User);
            string barred = mine || !takeable || me == null || weapon.Frame == null ? null : Barred(weapon, me);
            return Localization.instance.Localize(weapon.HoverText(in s, mine, takeable, barred));
        }

        /// <summary>The plain block: name, load state, and the use key or why it cannot be used.</summary>
        public static string Plain(MannedWeapon weapon, in WeaponState s, bool mine, bool takeable, string barred)
        {
            WeaponWords words = weapon.Design.Words;
            StringBuilder builder = new StringBuilder(words.Name);
            builder.Append(s.Loaded ? " (" + words.Loaded + ")" : " (" + words.Empty + ")");

            // A null reason shows the use key; an empty reason shows nothing; any other reason
            // shows greyed out.
            if (mine || takeable && barred == null)
                builder
                    .Append("\n[<color=yellow><b>$KEY_Use</b></color>] ")
                    .Append(mine ? words.LetGo : words.Hold);
            else if (takeable && !string.IsNullOrEmpty(barred))
                builder
                    .Append("\n<color=#888888>")
                    .Append(barred)
                    .Append("</color>");

            return builder.ToString();
        }

        private static string Barred(MannedWeapon weapon, Player me)
        {
            // The result is cached per weapon for Every seconds. Looking at another weapon
            // recomputes it at once.
            if (weapon != looked || Time.time - lookedAt > Every)
            {
                MannedWeapon w = weapon;
                float at = Time.time;
                string reason = WeaponHold.Barred(weapon, me);
                looked = w;
                lookedAt = at;
                barred = reason;
            }
            return barred;
        }
    }
}
