namespace MannedWeapons
{
    /// <summary>One weapon's words.</summary>
    public sealed class WeaponWords
    {
        /// <summary>The weapon's own name.</summary>
        public string Name { get; set; } = "";

        /// <summary>How its hover text says it is ready.</summary>
        public string Loaded { get; set; } = "";

        /// <summary>How its hover text says it wants loading.</summary>
        public string Empty { get; set; } = "";

        /// <summary>What the key says to take the weapon.</summary>
        public string Hold { get; set; } = "";

        /// <summary>What the key says to let it go.</summary>
        public string LetGo { get; set; } = "";

        /// <summary>What is said when there is no ammo left to take.</summary>
        public string NoAmmo { get; set; } = "";

        /// <summary>What is said when someone else already holds it.</summary>
        public string InUse { get; set; } = "$msg_inuse";

        /// <summary>What someone who cannot reach the weapon is told when they try it.</summary>
        public string Unreachable { get; set; } = "You cannot reach it from here";
    }
}
