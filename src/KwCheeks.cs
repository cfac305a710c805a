/*
 * Holds five carriage measures as one immutable value; KwShipSpec reads the inner and outer cheek
 * faces from it.
 */
namespace Broadside {
public readonly struct KwCheeks {
    public KwCheeks(float inner, float outer, float ahead, float strap, float tube) {
        Inner = inner; Outer = outer; Ahead = ahead; Strap = strap; Tube = tube;
    }
    public float Inner { get; }      // inside face
    public float Outer { get; }      // outside face
    public float Ahead { get; }
    public float Strap { get; }
    public float Tube { get; }
}
}
