using UnityEngine;

namespace Broadside
{
    // The wind on a sail, laid level: where it blows and how hard, the sail's
    // own forward and left, and how the ship is moving.
    public readonly struct KwSailAir
    {
        public KwSailAir(Vector3 wind, float strength, Vector3 forward, Vector3 left, Vector3 speed)
        {
            // Directions are flattened to the level plane and normalised; a vertical or zero
            // vector comes out zero.
            Wind = Level(wind);
            // Strength is kept within 0 to 1.
            Strength = Mathf.Clamp01(strength);
            Speed = speed;
            Forward = Level(forward);
            Left = Level(left);
        }

        public Vector3 Wind { get; }
        public float Strength { get; }
        public Vector3 Forward { get; }
        public Vector3 Left { get; }
        public Vector3 Speed { get; }

        // The world's wind on this cloth; none where there is no weather.
        public static KwSailAir Here(Transform cloth, Vector3 speed)
        {
            // With no weather manager the wind is zero and its strength nothing.
            var env = EnvMan.instance;
            return new KwSailAir(
                env != null ? env.GetWindDir() : Vector3.zero,
                env != null ? env.GetWindIntensity() : 0f,
                cloth.forward,
                -cloth.right,
                speed);
        }

        private static Vector3 Level(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z).normalized;
        }
    }
}
