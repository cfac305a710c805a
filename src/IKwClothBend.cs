using UnityEngine;

namespace Broadside;

// Bends a sail's placed points after they are set.
public interface IKwClothBend
{
    void Bend(KwSailPoint[] points, Vector3[] placed);
}
