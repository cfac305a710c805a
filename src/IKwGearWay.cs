using UnityEngine;

namespace Broadside;

// Where a steering shaft may run: the height over a point, the run between two and the corners it may turn.
public interface IKwGearWay
{
    float? Over(Vector3 p);
    float? At(float x, float y);
    bool Run(Vector3 a, Vector3 b);
    bool Corner(Vector3 p);
}
