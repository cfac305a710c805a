using UnityEngine;

namespace Broadside
{
    // A post cap's mesh: its head warped to it where the style has one loaded, else its carving drawn.
    public static class KwCapMesh
    {
        public static Mesh Of(KwCapSpec spec)
        {
            KwCapHead head = KwCapHeads.Of(spec.Style);
            if (head != null) return head.Made(spec);
            var b = new MeshBuilder(Vector3.zero);
            KwCaps.Draw(b, spec);
            return b.ToMesh(KwCapSpec.Made);
        }
    }
}
