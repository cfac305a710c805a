using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The ladder tool's aim: the piece hit first, taken at once if it is a
    /// hatch or a ladder; else the first hatch whose opening the aim ray passes
    /// through before it hits anything.
    /// </summary>
    public readonly struct KwLadderAim
    {
        /// <summary>How far the aim reaches.</summary>
        private const float Reach = 50f;

        public KwLadderAim(Piece piece, KwHatchCover hatch, Vector3 point)
        {
            Piece = piece;
            Hatch = hatch;
            Point = point;
        }

        /// <summary>The piece aimed at, if any: a hatch's lids count too.</summary>
        public Piece Piece { get; }

        /// <summary>The hatch aimed at, if any.</summary>
        public KwHatchCover Hatch { get; }

        /// <summary>The shot's own point.</summary>
        public Vector3 Point { get; }

        public static KwLadderAim Of(Player player)
        {
            Transform camera = GameCamera.instance.transform;
            Ray ray = new Ray(camera.position, camera.forward);
            bool hit = Physics.Raycast(ray, out RaycastHit hitInfo, Reach,
                player.m_placeRayMask, QueryTriggerInteraction.Ignore);
            // What the shot reached, and the piece it belongs to.
            Piece piece = hit ? hitInfo.collider.GetComponentInParent<Piece>() : null;
            KwHatchCover hatch = piece != null ? piece.GetComponent<KwHatchCover>() : null;
            // A hatch or ladder hit first wins over any opening crossed on the way.
            if (hatch != null || (piece != null && KwLadderTool.IsLadder(piece)))
            {
                return new KwLadderAim(piece, hatch, hitInfo.point);
            }
            // Else the first hatch opening the ray passes through before it hits.
            KwHatchCover crossed = Crossed(ray, hit ? hitInfo.distance : Reach,
                out Vector3 mouth);
            return crossed != null
                ? new KwLadderAim(crossed.GetComponent<Piece>(), crossed, mouth)
                : new KwLadderAim(piece, null, hit ? hitInfo.point : Vector3.zero);
        }

        private static KwHatchCover Crossed(Ray ray, float before, out Vector3 at)
        {
            KwHatchCover best = null;
            at = Vector3.zero;
            foreach (KwHatchCover hatch in KwHatchCover.All)
            {
                // A destroyed hatch compares equal to null in Unity, so it is skipped before its
                // transform is read.
                if (hatch == null)
                {
                    continue;
                }
                Transform between = hatch.transform;
                Plane sheet = new Plane(between.up, between.position);
                if (!sheet.Raycast(ray, out float distance) || distance > before)
                {
                    continue;
                }
                // Within the opening and its rim: the mouth is climbed through.
                Vector3 forked = KwMesh.ToKit(between.InverseTransformPoint(
                    ray.GetPoint(distance)));
                // The rim counts as part of the opening, so aiming at the frame still finds the
                // hatch.
                if (Mathf.Abs(forked.x) > hatch.Opening.x / 2f + KwHatch.Rim)
                {
                    continue;
                }
                if (Mathf.Abs(forked.y) > hatch.Opening.y / 2f + KwHatch.Rim)
                {
                    continue;
                }
                best = hatch;
                at = ray.GetPoint(distance);
                // Shrinking the limit keeps the nearest opening along the ray when several are
                // crossed.
                before = distance;
            }
            return best;
        }
    }
}
