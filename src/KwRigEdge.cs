using UnityEngine;

namespace Broadside
{
    /// <summary>One edge of the open deck: where it starts, which way is
    /// outboard, what is below it, whether it is railed and roofed, plus
    /// how far along it sits and which side it takes.</summary>
    public sealed class KwRigEdge
    {
        public KwRigEdge(Vector3 at, Vector3 outward, Vector3 below, float face, bool railed,
            KwRigCabin roof, KwBiomeTier tier)
        {
            At = at; Out = outward; Below = below; Face = face;
            Railed = railed; Roof = roof; Tier = tier;
        }

        public Vector3 At { get; }
        public Vector3 Out { get; }
        /// <summary>
        /// Out turned a quarter turn in plan, (x, y) to (-y, x); any height in Out is dropped.
        /// </summary>
        public Vector3 Way => new Vector3(-Out.y, Out.x, 0f);
        public Vector3 Below { get; }
        public float Face { get; }
        public bool Railed { get; }
        public KwRigCabin Roof { get; }
        public KwBiomeTier Tier { get; }
        /// <summary>
        /// Along and Side start at zero and are set after construction.
        /// </summary>
        public float Along { get; set; }
        public float Side { get; set; }
    }
}
