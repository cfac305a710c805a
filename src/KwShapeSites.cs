using UnityEngine;

namespace Broadside
{
    public static class KwShapeSites
    {
        // Where a new keel goes: on a keel rest, or at the joint of the keel aimed at.
        public static KwSite Keel(KwClick aim)
        {
            // A keel rest wins over a keel joint even when the joint is nearer; only with no rest
            // does the keel join at a joint.
            var rest = Nearest(aim.Piece.transform, "Keel rest", aim.Point);
            if (rest != null)
            {
                // On a rest the keel faces the way the player places, laid flat; the site is
                // marked as a rest and takes the standard body.
                return new KwSite(rest.position, Facing(aim.Piece.transform.forward, Way()), true,
                    KwKeel.Standard);
            }
            var joint = Nearest(aim.Piece.transform, "Keel joint", aim.Point);
            if (joint == null)
            {
                return null;
            }
            // Turned to point from the keel's middle out through the joint, so the new keel runs
            // on away from the old one and takes its body.
            var turn = Facing(aim.Piece.transform.forward, joint.position - Middle(aim.Piece));
            return new KwSite(joint.position, turn, false, KwKeel.BodyOf(aim.Piece));
        }

        // The keel's own joint nearest a point.
        public static Transform Joint(Piece keel, Vector3 point)
        {
            return Nearest(keel.transform, "Keel joint", point);
        }

        // A new rib: on a keel's top.
        public static KwSite Rib(KwClick aim)
        {
            if (!KwKeel.IsKeel(aim.Piece))
            {
                return null;
            }
            var top = Nearest(aim.Piece.transform, "Keel top", aim.Point);
            var forward = aim.Piece.transform.forward;
            // A rib faces the keel's own forward, laid flat, and sits on the keel top nearest the
            // click.
            return top == null ? null
                : new KwSite(top.position, Facing(forward, forward), false, KwKeel.BodyOf(aim.Piece));
        }

        // A new mast base: deck, keel or cabin roof.
        public static KwSite Mast(KwClick aim)
        {
            // Masts go on the generated deck, on any keel, or on a cabin roof under the clicked
            // point; anything else gives null.
            var deck = Utils.GetPrefabName(aim.Piece.gameObject) == "KW_gen_deck";
            if (!deck && !KwKeel.IsKeel(aim.Piece) && !KwCabinRoofs.OnRoof(aim.Piece, aim.Point))
            {
                return null;
            }
            return new KwSite(aim.Point, Facing(aim.Piece.transform.forward, Way()), false, KwKeel.Standard);
        }

        // Which way the player is placing: the placement ghost's facing, or the camera's.
        public static Vector3 Way()
        {
            var player = Player.m_localPlayer;
            var ghost = player != null ? player.m_placementGhost : null;
            // An inactive ghost is ignored, so the camera's facing is used whenever no placement
            // ghost is showing.
            return ghost != null && ghost.activeInHierarchy ? ghost.transform.forward
                : GameCamera.instance.transform.forward;
        }

        // An axis laid flat, turned to face the hint.
        public static Quaternion Facing(Vector3 axis, Vector3 hint)
        {
            // Flattened first so the result never pitches; an axis that is straight up leaves a
            // zero vector to look along.
            axis.y = 0f;
            // Flipped when it points away from the hint, so of the axis's two directions the one
            // nearer the hint wins.
            return Quaternion.LookRotation((Vector3.Dot(axis, hint) < 0f ? -axis : axis).normalized);
        }

        // The snappoint nearest a point, by name.
        private static Transform Nearest(Transform piece, string name, Vector3 point)
        {
            Transform best = null;
            var bestDistance = float.MaxValue;
            // Only direct children are searched, not deeper ones.
            foreach (Transform snap in piece)
            {
                var distance = (snap.position - point).sqrMagnitude;
                // The strict less-than keeps the first of equally near snappoints; a name match
                // alone is not enough without the snappoint tag.
                if (snap.name != name || !snap.CompareTag("snappoint") || distance >= bestDistance)
                {
                    continue;
                }
                best = snap;
                bestDistance = distance;
            }
            return best;
        }

        // The middle of a block, where its axis runs.
        public static Vector3 Middle(Piece piece)
        {
            // Without a "model" child or mesh, the piece's own position stands in for its middle.
            var model = piece.transform.Find("model")?.GetComponent<MeshFilter>();
            return model != null && model.sharedMesh != null
                ? model.transform.TransformPoint(model.sharedMesh.bounds.center)
                    : piece.transform.position;
        }
    }
}
