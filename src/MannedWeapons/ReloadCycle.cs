namespace MannedWeapons
{
    /// <summary>How long one weapon's loading takes.</summary>
    public sealed class ReloadCycle
    {
        /// <summary>Takes the time spent in each stage of the cycle, in order.</summary>
        public ReloadCycle(params float[] steps) => Steps = steps;

        /// <summary>Seconds after firing before the next shot.</summary>
        public float Rest { get; set; } = 0.5f;

        /// <summary>The ammo type the cycle loads from.</summary>
        public string AmmoType { get; set; } = "";

        /// <summary>
        /// The stage at which ammo is taken during the cycle.
        /// </summary>
        public int TakeAt { get; set; } = 1;

        /// <summary>Time spent in each stage of the cycle, in order.</summary>
        public float[] Steps { get; }

        /// <summary>True when the cycle finishes while the loader lets go.</summary>
        public bool FinishOnLetGo { get; set; } = true;
    }
}
