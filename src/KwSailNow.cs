using UnityEngine;

namespace Broadside
{
    // Everything that is the weather at one moment, on one figure: how much of the fill rides
    // along, the way the canvas is blown, how it billows, its flap and the way the sail leans on
    // the ship. Each is computed once and then reused for every point of the sail and for its
    // edge, which is what makes the whole thing cheap enough to run every couple of frames.
    public struct KwSailNow
    {
        public float Fill, Billow, Breath, Flap;
        public float K1, K2, Kf, Way, Spill, PhaseA, PhaseB, FlapA, FlapB;
        public Vector3 Normal, Swing;

        public Vector3 At(in KwSailPoint p)
        {
            // Spill grows with the eased distance from the line, so a gust runs faster across the
            // outer cloth than near the mast.
            var line = Way * p.Across + Spill * p.Wide;
            var front = p.Belly * Billow;
            var canvas = p.Flap * Flap;
            // Below 0.0005 the waves are skipped, so cloth that is held or has no belly stays
            // still and skips the sines.
            front = front > 0.0005f
                ? front * (0.6f * Mathf.Sin(K1 * (line + 0.6f * p.Down) - PhaseA)
                          + 0.4f * Mathf.Sin(K2 * (0.4f * line + p.Down) - PhaseB))
                : 0f;
            canvas = canvas > 0.0005f
                ? canvas * (0.65f * Mathf.Sin(Kf * (line + 0.45f * p.Down) - FlapA)
                          + 0.35f * Mathf.Sin(1.5f * Kf * (0.5f * line + p.Down) - FlapB))
                : 0f;
            // Fill moves each point between stowed and full, the three waves push along the
            // normal, and Swing is scaled by how far the point hangs.
            return p.Rest + p.Delta * Fill + Normal * (p.Belly * Breath + front + canvas) + Swing * p.Hang;
        }
    }
}
