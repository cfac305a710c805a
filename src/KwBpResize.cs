using UnityEngine;

namespace Broadside;

/// How an existing blueprint changes size.
///   - Width stretches it sideways (X): every piece moves and every part's text is widened.
///   - Size scales it in X, Z and height, around the aft end and the keel.
internal static class KwBpResize {
    /// The ship with its parts stretched sideways by w.
    public static KwBlueprint Widen(KwBlueprint blueprint, float w, out string error) {
        // The first part whose text cannot be widened stops the whole ship; error then holds that
        // part's reason.
        error = null;
        KwBlueprint widened = new KwBlueprint(blueprint.Name);
        foreach (KwBpPiece piece in blueprint.Pieces) {
            string text = KwBpPartText.Widened(KwBpPartText.Tool(piece),
                KwShipParts.Saved(piece), w, out error);
            if (text == null) return null;
            Vector3 position = piece.Position;
            widened.Pieces.Add(KwBpPartText.Moved(piece,
                new Vector3(position.x * w, position.y, position.z), text, KwRudder.Is(piece.Prefab)));
        }
        return widened;
    }

    /// The same ship made bigger or smaller by s, around the keel and the aft end.
    /// A keel block keeps its own depth; rudders, the bowsprit and caps take the
    /// place their keel post moved to, when they have one.
    public static KwBlueprint Scale(KwBlueprint blueprint, float s, out string error) {
        KwBpHull hull = KwBpHull.Measure(blueprint);
        KwBpPosts posts = new KwBpPosts();
        // All texts are made before any piece is placed, so posts holds every keel post before a
        // rudder, bowsprit or cap asks for its place.
        string[] text = Texts(blueprint, hull, s, posts, out error);
        if (text == null) return null;
        KwBlueprint scaled = new KwBlueprint(blueprint.Name);
        for (int index = 0; index < text.Length; index++) {
            KwBpPiece piece = blueprint.Pieces[index];
            // These parts follow their keel post's new place; with no post they fall back to the
            // plain scaled place.
            Vector3? follows = KwRudder.Is(piece.Prefab) || piece.Prefab == "KW_gen_bowsprit" ||
                KwCaps.Is(piece.Prefab) ? posts.Moved(piece) : null;
            Vector3 place = follows ?? Place(piece, hull, s);
            scaled.Pieces.Add(KwBpPartText.Moved(piece, place, text[index], KwRudder.Is(piece.Prefab)));
        }
        return scaled;
    }

    private static string[] Texts(KwBlueprint blueprint, KwBpHull hull, float s, KwBpPosts posts,
        out string error) {
        string[] text = new string[blueprint.Pieces.Count];
        error = null;
        for (int index = 0; index < text.Length; index++) {
            KwBpPiece piece = blueprint.Pieces[index];
            text[index] = KwBpPartText.Scaled(KwBpPartText.Tool(piece), KwShipParts.Saved(piece),
                s, out error);
            if (text[index] == null) return null;
            if (KwBpPartText.Tool(piece) == "keel") posts.Add(piece, Place(piece, hull, s), text[index]);
        }
        return text;
    }

    private static Vector3 Place(KwBpPiece piece, KwBpHull hull, float s) {
        Vector3 at = piece.Position;
        // A keel block's depth is added before scaling and taken off after, so its top scales
        // around the keel and the block keeps its own depth.
        float own = KwShipParts.Keel(piece, out _, out KwKeelBody body) ? body.Depth : 0f;
        // With keel 0, s 2, y 1 and depth 0.5: 0 + (1.5 * 2) - 0.5 = 2.5.
        float up = hull.Keel + (at.y + own - hull.Keel) * s - own;
        // Z scales around the aft end, so the stern stays put: aft 0, z 4, s 0.5 gives 2.
        return new Vector3(at.x * s, up, hull.Aft + (at.z - hull.Aft) * s);
    }
}
