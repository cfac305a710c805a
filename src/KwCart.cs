using UnityEngine;

namespace Broadside;

// A wheeled thing on the flat: where its axle is and which way it faces.
public struct KwCart
{
    public Vector3 Axle, Ahead;
}
