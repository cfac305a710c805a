/*
 * Expresses a blueprint piece's position and rotation in the windlass's own frame, and moves
 * kit-axis points between that frame and the piece's. Of builds the pose by undoing the windlass's
 * rotation. Local, Out and Way each convert to Unity axes with KwMesh, transform, and convert
 * back.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A piece relative to the windlass: its position and turn in the
    /// windlass's own axes.
    /// </summary>
    public readonly struct KwAnchorPose
    {
        public KwAnchorPose(Vector3 position, Quaternion turn)
        {
            Position = position;
            Turn = turn;
        }

        public Vector3 Position { get; }
        public Quaternion Turn { get; }

        public static KwAnchorPose Of(KwBpPiece windlass, KwBpPiece piece)
        {
            var back = Back(windlass.Rotation);

            return new KwAnchorPose(back * (piece.Position - windlass.Position),
                back * piece.Rotation);
        }

        public static Quaternion Back(Quaternion q)
        {
            // This is the conjugate. For a unit quaternion it is the inverse, so rotating by it
            // undoes q.
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public Vector3 Local(Vector3 kit)
        {
            return KwMesh.ToKit(Back(Turn) * (KwMesh.ToUnity(kit) - Position));
        }

        public Vector3 Out(Vector3 kit)
        {
            return KwMesh.ToKit(Turn * KwMesh.ToUnity(kit) + Position);
        }

        public Vector3 Way(Vector3 kit)
        {
            return KwMesh.ToKit(Turn * KwMesh.ToUnity(kit));
        }
    }
}
