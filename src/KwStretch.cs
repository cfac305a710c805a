using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>One gun’s length: everything at or behind the breech seam
    /// <see cref="BreechCut"/> is moved back by <see cref="Back"/> along the
    /// bore, and everything at or ahead of the chase seam
    /// <see cref="ChaseCut"/> is moved forward by <see cref="Fore"/>; what
    /// lies between stays where it is.</summary>
    public readonly struct KwStretch
    {
        /// <summary>Builds a spec.</summary>
        public KwStretch(float breechCut, float back, float chaseCut, float fore)
        {
            BreechCut = breechCut;
            Back = back;
            ChaseCut = chaseCut;
            Fore = fore;
        }

        /// <summary>No stretch at all.</summary>
        public static KwStretch None => default;

        /// <summary>The breech seam.</summary>
        public float BreechCut { get; }

        /// <summary>How far back the breech leg’s parts move.</summary>
        public float Back { get; }

        /// <summary>The chase seam.</summary>
        public float ChaseCut { get; }

        /// <summary>How far forward the chase leg’s parts move.</summary>
        public float Fore { get; }

        /// <summary>One position along the bore, moved.</summary>
        public float X(float x)
        {
            // The seams themselves belong to the moving legs. With BreechCut -0.12, Back 0.48: x
            // -0.62 becomes -1.10 and x 0 stays at 0.
            return x <= BreechCut ? x - Back : x >= ChaseCut ? x + Fore : x;
        }

        /// <summary>One point, moved.</summary>
        public Vector3 At(Vector3 p)
        {
            return new Vector3(X(p.x), p.y, p.z);
        }

        /// <summary>A barrel outline, both legs moved.</summary>
        public Vector2[] Outline(IReadOnlyList<Vector2> outline)
        {
            var moved = new Vector2[outline.Count];
            for (int i = 0; i < moved.Length; i++)
            {
                moved[i] = new Vector2(X(outline[i].x), outline[i].y);
            }
            return moved;
        }

        /// <summary>The breech at this length: moved back by
        /// <see cref="Back"/>; unchanged when nothing moves back.</summary>
        public KwBreech Breech(KwBreech breech)
        {
            // With Back 0 the breech is returned as it was, without a call to Moved.
            return Back != 0 ? breech.Moved(-Back) : breech;
        }
    }
}
