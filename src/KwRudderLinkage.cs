using UnityEngine;

namespace Broadside
{
    // Keeps the helm turned with the blade, and whenever the blade turns or
    // the parts change, sets the steering lines and rods between the blade's
    // yoke ends and the helm's ends.
    public sealed class KwRudderLinkage : MonoBehaviour
    {
        private KwRudderLinkParts parts = new KwRudderLinkParts();
        private Transform blade;
        private Quaternion last;
        private bool dirty;
        public bool Steered => blade && parts.Steered;
        private static readonly Vector3 BarBack = KwMesh.ToUnity(new Vector3(-0.14f, 0f, 0.12f));

        // Where the hand stands with the blade at its current turn.
        public Vector3 HandLocal => HandAt(Turn);
        // A fixed step from the hand, where the one steering stands.
        public Vector3 FeetLocal => HandLocal + KwMesh.ToUnity(new Vector3(0f, KwRudderLay.Side, -KwRudderLay.Hand));
        public Quaternion Turn => blade ? blade.localRotation : Quaternion.identity;

        /// <summary>
        /// The hand's spot for a turn that need not be the blade's current one, so it can be asked
        /// ahead of a turn.
        /// </summary>
        public Vector3 HandAt(Quaternion turn) => At(turn, parts.Hand);

        /// <summary>
        /// The bar's end, a fixed step back and up from the hand, turned with the helm.
        /// </summary>
        public Vector3 BarAt(Quaternion turn) => At(turn, parts.Hand + BarBack);

        public void Set(Transform blade, KwRudderLinkParts parts)
        {
            this.blade = blade;
            this.parts = parts;
            dirty = true; // New parts: redraw on the next frame.
        }

        private void LateUpdate()
        {
            if (!blade)
            {
                return;
            }
            // The blade's local turn is compared with the last drawn one so the helm and lines are
            // only touched when something moved.
            Quaternion turn = blade.localRotation;
            if (!dirty && turn == last)
            {
                return;
            }
            last = turn;
            dirty = false;
            if (parts.Helm)
            {
                // The helm copies the blade's turn exactly, so both swing about their own pivots
                // by the same angle.
                parts.Helm.localRotation = turn;
            }
            // Two sides, one per yoke end; YokeEnds, DeckEnds, Lines and Rods are read at indices
            // 0 and 1.
            for (int i = 0; i < 2; i++)
            {
                Link(i);
            }
        }

        private void Link(int i)
        {
            // Without a helm there is no deck end to reach, so the lines and rods are left as they
            // stand.
            if (!parts.Helm)
            {
                return;
            }
            // Both ends are taken in the shared parent space, so a line can run straight between
            // them.
            Vector3 yoke = On(blade, parts.YokeEnds[i]);
            Vector3 deck = On(parts.Helm, parts.DeckEnds[i]);
            LineRenderer line = parts.Lines[i];
            if (line)
            {
                line.SetPosition(0, yoke);
                line.SetPosition(1, deck);
            }
            Transform rod = parts.Rods[i];
            if (rod)
            {
                rod.localPosition = yoke; // The rod hangs from the yoke's end.
            }
        }

        // Where a point local to a part stands in the part's parent space.
        private static Vector3 On(Transform part, Vector3 local) =>
            part ? part.localPosition + part.localRotation * local : local;

        private Vector3 At(Quaternion turn, Vector3 local)
        {
            // The helm's position is the pivot when there is one; otherwise points turn about the
            // blade.
            Transform part = parts.Helm ? parts.Helm : blade;
            return part ? part.localPosition + turn * local : local;
        }
    }
}
