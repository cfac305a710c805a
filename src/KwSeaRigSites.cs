using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // One post a bowsprit or cap can be built on: the top of a keel piece's post.
    public sealed class KwSeaPost
    {
        public KwSeaPost(int keel, Vector3 top, Vector3 axis, KwKeelBody body, KwBiomeTier tier)
        {
            Keel = keel;
            Top = top;
            Axis = axis;
            Body = body;
            Tier = tier;
        }

        public int Keel { get; }
        public Vector3 Top { get; }
        public Vector3 Axis { get; }
        public KwKeelBody Body { get; }
        public KwBiomeTier Tier { get; }

        /// <summary>
        /// Body.PostHalf is half the post's width, so a half of 0.1 gives a width of 0.2.
        /// </summary>
        public float Width => Body.PostHalf * 2f;
        public float Depth => Body.PostDepth;
    }

    // The blueprint's posts, read from its keel pieces' own text.
    public static class KwSeaRigSites
    {
        // How near a piece must stand to a post's top to be on it, and how near a ray may pass a post's top and still be that post.
        public const float Near = 0.2f;
        public const float Ray = 0.6f;

        // The last blueprint read, with its piece count and posts.
        private static (KwBlueprint, int, List<KwSeaPost>) last = (null, -1, new List<KwSeaPost>());
        private const string PostTop = "Post top";

        public static List<KwSeaPost> Posts(KwBlueprint blueprint)
        {
            // Callers share the returned list, so it must not be changed by them.
            if (ReferenceEquals(KwSeaRigSites.last.Item1, blueprint) && KwSeaRigSites.last.Item2 == blueprint.Pieces.Count)
            {
                return KwSeaRigSites.last.Item3;
            }

            List<KwSeaPost> posts = new List<KwSeaPost>();
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwSeaPost post = KwSeaRigSites.Post(blueprint.Pieces[i], i);
                if (post != null)
                {
                    posts.Add(post);
                }
            }
            KwSeaRigSites.last = (blueprint, blueprint.Pieces.Count, posts);
            return posts;
        }

        // A keel piece's post, from its generated snaps; null for any other piece or one whose text does not read.
        private static KwSeaPost Post(KwBpPiece piece, int index)
        {
            KwKeelSpec spec;
            if (piece.Prefab != "KW_gen_keel" || !KwKeelSpec.TryParse(KwShipParts.Saved(piece), out spec))
            {
                return null;
            }

            KwDef generated = KwKeel.Custom(spec);
            // The generated pivot is two-dimensional; its second value becomes z, with y as zero.
            Vector3 pivot = new Vector3(generated.Pivot.x, 0f, generated.Pivot.y);
            foreach ((string snap, Vector3 place) in generated.Snaps)
            {
                if (snap == KwSeaRigSites.PostTop)
                {
                    // The snap is taken relative to the pivot, turned into Unity axes, then
                    // rotated and moved by the piece; the axis is the piece's forward.
                    return new KwSeaPost(index, piece.Position + piece.Rotation * (KwMesh.ToUnity(place - pivot)), piece.Rotation * Vector3.forward, spec.Body, KwBiomeTiers.Of(piece.Data));
                }
            }
            return null;
        }

        // The post whose top the ray passes nearest, within Ray, ahead of its start and no farther than what it hit.
        public static KwSeaPost Aimed(KwBlueprint blueprint, Vector3 from, Vector3 way, float hit)
        {
            KwSeaPost found = null;
            float best = KwSeaRigSites.Ray;
            foreach (KwSeaPost post in KwSeaRigSites.Posts(blueprint))
            {
                // Distance along the ray to the point nearest the top; with way normalised this is
                // in world units.
                float along = Vector3.Dot(post.Top - from, way);
                float off = (from + way * along - post.Top).magnitude;
                // Posts up to one unit beyond the hit point still count, so a top just behind the
                // surface struck can be chosen.
                if (along > 0f && along < hit + 1f && off < best)
                {
                    best = off;
                    found = post;
                }
            }
            return found;
        }

        // The post whose top is at this place.
        public static KwSeaPost Under(KwBlueprint blueprint, Vector3 place)
        {
            foreach (KwSeaPost post in KwSeaRigSites.Posts(blueprint))
            {
                // Within 0.2 units, compared squared to avoid a square root.
                if ((post.Top - place).sqrMagnitude < KwSeaRigSites.Near * KwSeaRigSites.Near)
                {
                    return post;
                }
            }
            return null;
        }

        // The piece standing at this top, per the caller's kind test, leaving out the one index given.
        public static int On(KwBlueprint blueprint, Vector3 top, System.Func<string, bool> kind, int but = -1)
        {
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwBpPiece piece = blueprint.Pieces[i];
                // The first match wins; if pieces overlap, the lowest index is returned.
                if (i != but && kind(piece.Prefab) && (piece.Position - top).sqrMagnitude < KwSeaRigSites.Near * KwSeaRigSites.Near)
                {
                    return i;
                }
            }
            return -1;
        }

        // A deck or a cabin's roof, facing up.
        public static bool Deck(string name, Vector3 normal)
        {
            // 0.7 is the y a unit normal has when it leans about 45 degrees from straight up;
            // steeper faces are refused.
            return (name == "deck" || name == "cabin_roof") && normal.y > 0.7f;
        }
    }
}
