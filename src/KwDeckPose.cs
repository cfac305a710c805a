using UnityEngine;

namespace Broadside;

// Where a carriage stands on deck and which way it faces.
public struct KwDeckPose
{
    public Vector3 At, Ahead;
}
