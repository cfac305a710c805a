/*
 * Builds the solids that a ship's fittings put in the anchor lead's way. Add is the entry point
 * for each placed piece: hatches become several boxes, and every other piece passes through Of,
 * which matches the prefab name to a mast, ladder, stem post, bowsprit, rudder, cap or windlass
 * shape. Most shapes are sized from the piece's saved string, and a piece whose string fails to
 * parse adds nothing. Other kit pieces fall back to a box measured from their meshes and cached by
 * prefab name. Own gives the windlass's own parts in its local frame.
 */
namespace Broadside
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    // The solids the fittings on a ship put in the way of the anchor's lead, each taken from its saved
    // settings or, for other kit pieces, from its mesh.
    public static class KwAnchorFixtures
    {
        // A ladder's radius.
        private const float Ladder = 0.30f;

        // A post cap's box.
        private const float CapLong = 0.80f, CapWide = 0.45f, CapHigh = 1.80f;

        // The rudder's box: how far aft and forward of its origin, how wide either side, and how far it
        // stands above its fit.
        private const float RudderAft = 2.2f, RudderFore = 1.2f, RudderWide = 0.6f, RudderOver = 1.5f;

        public static void Add(List<KwAnchorSolid> into, KwBpPiece piece, KwAnchorPose pose, KwBlueprint ship)
        {
            // A hatch is recognised by having an opening size, and it gives a frame plus a lid or
            // doors, so it skips the single-solid path below.
            var opening = KwHatch.Opening(piece.Prefab);
            if (opening.HasValue)
            {
                Hatch(into, pose, opening.Value, piece.Prefab == "KW_hatch_large");
                return;
            }

            // Of returns null for pieces with nothing to block, and those are simply left out of
            // the list.
            var solid = Of(piece, pose, ship);
            if (solid != null) into.Add(solid);
        }

        // A fitting's solid, or null where it has none.
        private static KwAnchorSolid Of(KwBpPiece piece, KwAnchorPose pose, KwBlueprint ship)
        {
            var prefab = piece.Prefab;
            string saved = KwShipParts.Saved(piece);
            if (prefab == "KW_gen_sail") return Mast(pose, saved);

            if (prefab == "KW_gen_ladder")
            {
                if (!KwLadder.TryLength(saved, out var length)) return null;
                // The column starts 0.12 above the piece's origin and runs down by a negative
                // height, so it covers the whole ladder below that point.
                return new KwAnchorColumn("a ladder", pose.Out(Vector3.zero) + new Vector3(0, 0, 0.12f),
                                          -length - 0.12f, Ladder);
            }

            if (prefab == "KW_gen_keel") return Post(pose, saved);

            if (prefab == "KW_gen_bowsprit")
            {
                if (!KwBowsprit.TryParse(saved, out var bowsprit)) return null;
                return new KwAnchorRod("the bowsprit", pose, bowsprit.Along(-0.35f), bowsprit.Tip,
                                       bowsprit.Radius + 0.03f);
            }

            // The rudder's height comes from how it fits the ship, not from its own saved string.
            if (KwRudder.Is(prefab)) return Rudder(pose, KwShipParts.Fit(ship, piece));

            if (KwCaps.Is(prefab))
                return new KwAnchorBox("a post cap", pose, new Vector3(-CapLong, -CapWide, -0.30f),
                                       new Vector3(CapLong, CapWide, CapHigh));

            if (KwAnchor.Is(prefab))
                return new KwAnchorBox("another windlass", pose, new Vector3(-0.36f, -0.84f, 0),
                                       new Vector3(0.36f, 0.84f, 0.90f));

            // The fallback for any other name: a non-kit or generated prefab, or one whose meshes
            // cannot be measured, has no solid.
            var kit = Kit(prefab);
            if (!kit.HasValue) return null;
            return new KwAnchorBox(Name(prefab), pose, kit.Value.Min, kit.Value.Max);
        }

        // The windlass's own parts, about its origin.
        public static List<KwAnchorSolid> Own()
        {
            // An identity pose at the origin keeps every part in the windlass's own frame.
            var pose = new KwAnchorPose(Vector3.zero, Quaternion.identity);
            var solids = new List<KwAnchorSolid>();
            // Each side repeats the same parts mirrored across y. Box sorts the bounds, so the
            // negative side still gives min below max: for side -1, y0 = -0.38 and y1 = -0.54 give
            // a y range of -0.54 to -0.38.
            foreach (float side in new[] { -1f, 1f })
            {
                solids.Add(Box(pose, -0.34f, 0.34f, side * 0.38f, side * 0.54f, 0, 0.08f));                  // barrel
                solids.Add(Box(pose, -0.17f, 0.17f, side * 0.40f, side * 0.52f, 0.08f, CapLong));            // standards
                solids.Add(Box(pose, -0.03f, 0.03f, side * 0.60f, side * 0.64f, 0.475f, 0.82f));
                solids.Add(Box(pose, -0.03f, 0.03f, side * 0.62f, side * 0.82f, 0.765f, 0.815f));
                solids.Add(new KwAnchorDisc("the windlass's drum", side * KwAnchorShapes.FlangeIn, side * KwAnchorShapes.FlangeOut, KwAnchorShapes.Flange));    // barrel heads
            }
            solids.Add(Box(pose, -0.06f, 0.06f, -0.52f, 0.52f, CapLong, 0.88f));                             // the bitt bar
            return solids;
        }

        private static KwAnchorBox Box(KwAnchorPose at, float x0, float x1, float y0, float y1, float z0, float z1)
            => new KwAnchorBox("the windlass", at, new Vector3(Mathf.Min(x0, x1), Mathf.Min(y0, y1), z0),
                               new Vector3(Mathf.Max(x0, x1), Mathf.Max(y0, y1), z1));

        private static KwAnchorSolid Mast(KwAnchorPose pose, string saved)
        {
            // The saved string must read "mast|length", with the length parsed in invariant
            // culture and greater than zero.
            string[] words = saved.Split('|');
            if (words.Length < 2 || words[0] != "mast"
                || !float.TryParse(words[1], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out float length)
                || length <= 0)
                return null;

            // The mast is a column up from its foot, a little wider than the spar.
            return new KwAnchorColumn("the mast", pose.Out(Vector3.zero), length,
                                      KwSailLayout.RadiusOf(length) + 0.04f);
        }

        // The keel's stem post, where the keel has one: a box standing at its end.
        private static KwAnchorSolid Post(KwAnchorPose pose, string saved)
        {
            if (!KwKeelSpec.TryParse(saved, out var k) || !k.Post) return null;
            var body = k.Body;
            // On a flat keel the post's centre sits half a post depth past the keel's end, so the
            // post stands beyond it. Otherwise it sits half a depth short, so the post ends flush
            // with the end.
            float along = k.Length + (k.Flat ? body.PostDepth / 2 : -body.PostDepth / 2);
            float rise = k.RiseAt(along) + k.PostAbove + body.Depth;
            // The box's floor works out to the keel's rise at the post, and its top stands
            // PostAbove plus the body depth over that.
            var min = new Vector3(along - body.PostDepth / 2, -body.PostHalf, rise - k.PostAbove - body.Depth);
            var max = new Vector3(along + body.PostDepth / 2, body.PostHalf, rise);
            return new KwAnchorBox("the stem post", pose, min, max);
        }

        // A hatch: its frame around the opening, from under the deck to 15 cm above it, and its lid or
        // its pair of doors standing open.
        private const float Frame = 0.10f, Deck = 0.12f, Lid = 0.10f;
        private const float Tilt = 20f * Mathf.Deg2Rad;

        private static void Hatch(List<KwAnchorSolid> into, KwAnchorPose pose, Vector2 opening, bool doors)
        {
            // The frame reaches Frame past the opening on every side. An opening of 1 by 1 gives a
            // width and half of 0.6 each.
            float width = opening.x / 2 + Frame, half = opening.y / 2 + Frame;
            into.Add(new KwAnchorBox("a hatch", pose, new Vector3(-width, -half, -Deck), new Vector3(width, half, 0.15f)));

            // Taken as a fraction of the lid's or door's length, this is how far it leans past
            // upright when open: about 0.34 at 20 degrees.
            float thick = Mathf.Sin(Tilt);
            if (!doors)
            {
                // The single lid is hinged on the -x edge and stands as tall as the frame is wide.
                // For the 1 by 1 opening its top is at 1.35, and it spans x from about -1.11 to
                // -0.5.
                into.Add(new KwAnchorBox("a hatch's lid", pose, new Vector3(-width - 2 * width * thick - Lid, -half, 0.15f),
                                         new Vector3(-width + Lid, half, 0.15f + 2 * width)));
                return;
            }

            foreach (float side in new[] { -1f, 1f })
            {
                // Each door is hinged at its own y edge, stands half tall and leans outward. Min
                // and max keep the box ordered on the negative side.
                float far = side * (half - Lid), near = side * (half + half * thick + Lid);
                into.Add(new KwAnchorBox("a hatch's door", pose, new Vector3(-width, Mathf.Min(far, near), 0.15f),
                                         new Vector3(width, Mathf.Max(far, near), 0.15f + half)));
            }
        }

        private static KwAnchorSolid Rudder(KwAnchorPose pose, KwRudderFit fit) =>
            new KwAnchorBox("the rudder", pose, new Vector3(-RudderAft, -RudderWide, -0.5f),
                            new Vector3(RudderFore, RudderWide, fit.Height + RudderOver));

        // Other ship pieces of the kit, measured once from their meshes and kept; generated pieces are not.
        private static (Vector3 Min, Vector3 Max)? Kit(string prefab)
        {
            if (prefab.StartsWith("KW_gen_", StringComparison.Ordinal)
                || !KwBlueprintStation.IsShipPiece(prefab))
                return null;
            // Each prefab is measured once, and whatever the measurement gives, box or null, is
            // stored and returned on later calls.
            return Boxes.TryGetValue(prefab, out var known) ? known : Boxes[prefab] = Measure(prefab);
        }


        private static readonly Dictionary<string, (Vector3 Min, Vector3 Max)?> Boxes = new Dictionary<string, (Vector3, Vector3)?>();

        private static (Vector3 Min, Vector3 Max)? Measure(string prefab)
        {
            var built = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (built == null) return null;

            var low = Vector3.positiveInfinity;
            var high = Vector3.negativeInfinity;
            foreach (var filter in built.GetComponentsInChildren<MeshFilter>(true))
            {
                var bounds = filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
                // The c loop visits the eight corners of the mesh's local bounds: bits 0, 1 and 2
                // of c choose the -x or +x, -y or +y, and -z or +z face in turn.
                for (int c = 0; c < 8 && filter.sharedMesh != null; c++)
                {
                    var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Each corner goes from the child mesh's space to the prefab root's space,
                    // then into the kit's axes.
                    var p = KwMesh.ToKit(built.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)));
                    low = Vector3.Min(low, p);
                    high = Vector3.Max(high, p);
                }
            }
            // With no mesh found, low stays at +infinity and high at -infinity, so the test fails
            // and the prefab has no box.
            return low.x <= high.x ? (low, high) : null;
        }

        /// <summary>
        /// Only the wheel and the name board get their own names; every other measured piece is
        /// called a fitting.
        /// </summary>
        private static string Name(string prefab) => prefab == "KW_helm" ? "the captain's wheel"
                                                   : prefab == "KW_nameboard" ? "a name board" : "a fitting";
    }
}
