using UnityEngine;

namespace Broadside
{
    /// Where the railing tool's aim settled on the hull's sheer: the plank's
    /// index, the side, the distance from the aim and the point.
    public readonly struct KwSeaSheer
    {
        public KwSeaSheer(int index, float side, float distance, Vector3 point)
        { Index = index; Side = side; Distance = distance; Point = point; }

        public int Index { get; }
        public float Side { get; }
        public float Distance { get; }
        public Vector3 Point { get; }
    }
}
