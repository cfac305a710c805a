namespace MannedWeapons
{
    /// <summary>
    /// Every key a weapon keeps in the shared record and every call name it registers, each
    /// built from the weapon's prefix.
    /// </summary>
    public sealed class WeaponKeys
    {
        /// <summary>
        /// Stage keys can be renamed per weapon; every record key is a stable hash of prefix_name,
        /// so peers agree on it.
        /// </summary>
        public WeaponKeys(string prefix, string stage = "stage", string step = "step", string stepAt = "step_at")
        {
            Prefix = prefix;
            User = Hash("user");
            Yaw = Hash("yaw");
            Pitch = Hash("pitch");
            Stage = Hash(stage);
            Step = Hash(step);
            StepAt = Hash(stepAt);
            Shots = Hash("shots");
            ShotAt = Hash("shot_at");
            Request = prefix + "_request";
            Release = prefix + "_release";
            Answer = prefix + "_answer";
            Call = prefix + "_call";
            Called = prefix + "_called";
            Order = prefix + "_order";
        }

        /// <summary>The prefix shared by the weapon's handlers and every record.</summary>
        public string Prefix { get; }

        /// <summary>The holding player's id on the weapon's record.</summary>
        public int User { get; }
        /// <summary>The bearing.</summary>
        public int Yaw { get; }
        /// <summary>The elevation.</summary>
        public int Pitch { get; }
        /// <summary>This weapon's loading stage.</summary>
        public int Stage { get; }
        /// <summary>The step within the stage.</summary>
        public int Step { get; }
        /// <summary>When the step began.</summary>
        public int StepAt { get; }
        /// <summary>How many shots have gone.</summary>
        public int Shots { get; }
        /// <summary>When the last shot went.</summary>
        public int ShotAt { get; }

        /// <summary>
        /// The names for taking the weapon, letting it go, and the owner's reply.
        /// </summary>
        public string Request { get; }
        public string Release { get; }
        public string Answer { get; }

        /// <summary>The call that fetches a holder to do the job.</summary>
        public string Call { get; }

        /// <summary>Whether the caller may take the job on.</summary>
        public string Called { get; }

        /// <summary>The direct order to a ready weapon.</summary>
        public string Order { get; }

        /// <summary>
        /// A stable hash is needed because string.GetHashCode can differ between runs or machines.
        /// </summary>
        private int Hash(string name) => StringExtensionMethods.GetStableHashCode(Prefix + "_" + name);
    }
}
