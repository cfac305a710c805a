namespace MannedWeapons
{
    /// <summary>Where a weapon rests once left to its own devices.</summary>
    /// <param name="yaw">Where it points at rest, in degrees from the way it faces.</param>
    /// <param name="pitch">How far up it points at rest.</param>
    public sealed class WeaponRest(float yaw = 0f, float pitch = 0f)
    {
        /// <summary>Where it points at rest, in degrees from the way it faces.</summary>
        public float Yaw { get; } = yaw;

        /// <summary>How far up it points at rest.</summary>
        public float Pitch { get; } = pitch;
    }
}
