using UnityEngine;

namespace Broadside;

// What the helmsman holds to steer: where he stands, which way he faces, and how he holds it.
public interface IKwHelmGrip
{
    Vector3 Stand { get; }
    Vector3 Bow { get; }
    Transform Parts { get; }
    bool Crowded(Player player);
    KwHelmHold Hold(Player player, float dt);
    void Reset();
}
