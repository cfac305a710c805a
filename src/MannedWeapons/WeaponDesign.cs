using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Everything that tells one manned weapon from the next.</summary>
    public sealed class WeaponDesign
    {
        /// <summary>Greatest grip on a weapon, in metres.</summary>
        public const float MostUse = 4.5f;

        /// <summary>Names the weapon and derives its hold, trigger and steer contexts from the name.</summary>
        public WeaponDesign(string name, WeaponKeys keys)
        {
            // The contexts label Safe.Run calls, so errors from each path can be told apart by the
            // weapon's name.
            Name = name;
            Keys = keys;
            HoldContext = name + " hold";
            TriggerContext = name + " trigger";
            SteerContext = name + " steer";
        }

        /// <summary>The weapon's name.</summary>
        public string Name { get; }

        /// <summary>The network keys and the shared record's keys.</summary>
        public WeaponKeys Keys { get; }

        /// <summary>How far each way it turns and how the view leads it.</summary>
        public WeaponArcs Aim { get; set; } = new WeaponArcs();

        /// <summary>The time its loading takes.</summary>
        public ReloadCycle Reload { get; set; } = new ReloadCycle(1f);

        /// <summary>Where its crew stands and how they move while they work.</summary>
        public OperatorBody Body { get; set; } = new OperatorBody();

        /// <summary>Its words.</summary>
        public WeaponWords Words { get; set; } = new WeaponWords();

        /// <summary>What the weapon rests at when left alone; null leaves it where it stopped.</summary>
        public WeaponRest Rest { get; set; }

        private float use = 4.5f;
        private float holder = 6f;

        /// <summary>Greatest crew-to-weapon distance (m); capped at MostUse, the client use range.</summary>
        public float UseRange {
            get => use;
            // Setting a value above MostUse stores MostUse; for example, 6 is stored as 4.5.
            set => use = Mathf.Min(value, MostUse);
        }

        /// <summary>Greatest holder-to-weapon distance (m); never less than UseRange.</summary>
        public float HolderRange { get => Mathf.Max(holder, use + 0.5f); set => holder = value; }

        internal readonly string HoldContext;
        internal readonly string TriggerContext;
        internal readonly string SteerContext;
    }
}
