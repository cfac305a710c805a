using UnityEngine;

namespace Broadside;

// One opening in the hull's skin: where the port comes out, the way a shell
// leaves it, and the band of skin it can be cut through.
public sealed class KwGunport
{
    const float Flat = 0.7f;

    public KwGunport(KwBpPiece piece, KwOpeningSurface wall, Vector2 middle, float sill)
    {
        Piece = piece;
        Wall = wall;
        Middle = middle;
        At = KwShipOpeningPlan.Ship(piece, wall.Point(middle.x, middle.y, 0));

        var way = piece.Rotation * KwMesh.ToUnity(wall.Out(middle.x, middle.y));
        way.y = 0;
        // A way with a horizontal part of 0.7 or less means tilted more than about 46° off level.
        // Such an opening gets no way and is not Upright.
        Way = way.sqrMagnitude > Flat * Flat ? way.normalized : Vector3.zero;
        Sill = sill;
        // Top mirrors the sill about the middle. With the middle at 1.5 and the sill at 1.0, the
        // top is 2.0.
        Top = 2 * At.y - sill;
    }

    public KwBpPiece Piece { get; }
    public KwOpeningSurface Wall { get; }
    public Vector2 Middle { get; }
    public Vector3 At { get; }
    public Vector3 Way { get; }
    public float Sill { get; }
    public float Top { get; }
    public bool Upright => Way != Vector3.zero;

    // How far along the way the skin's inner face runs at this height.
    public float Inside(float height)
    {
        var local = Quaternion.Inverse(Piece.Rotation)
            * (new Vector3(At.x, height, At.z) - Piece.Position);
        var cell = KwMesh.ToKit(local);
        var (near, far) = Wall.Range(Middle.x);
        // Heights above or below the wall's band read the skin at its nearest edge.
        var end = Mathf.Clamp(cell.z, near, far);
        return Vector3.Dot(KwShipOpeningPlan.Ship(Piece, Wall.Point(Middle.x, end, -Wall.Thick)) - At, Way);
    }
}
