using System.Collections.Generic;
using UnityEngine;

// One rope: its name, thickness, the points it runs through and where it is
// made fast, if anywhere.
namespace Broadside
{
    /// <summary>
    /// Points run from where the rope leaves the mast or sail to its end; Tie is null where the
    /// rope is not made fast to the ship.
    /// </summary>
    public sealed class KwRigRope
    {
        public KwRigRope(string name, float width, List<Vector3> points, KwRigTie tie)
        {
            Name = name;
            Width = width;
            Points = points;
            Tie = tie;
        }

        public string Name { get; }

        public float Width { get; }

        public List<Vector3> Points { get; }

        public KwRigTie Tie { get; }
    }
}
