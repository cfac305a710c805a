using UnityEngine;

namespace Broadside;

// How one point of a sail moves: its stowed place, its travel to full, and how it billows and swings.
public struct KwSailPoint
{
    public Vector3 Rest, Delta;
    public float Belly, Wide, Across, Down, Flap, Hang;
}
