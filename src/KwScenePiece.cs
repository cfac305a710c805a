using UnityEngine;

namespace Broadside;

public sealed class KwScenePiece
{
    public KwScenePiece( KwSceneMember member, KwDecorKind kind )
    {
        Member = member;
        Kind = kind;
        // The rect is in the scene's axes and only honours quarter turns of the member's yaw. The
        // frame's own turn is applied later.
        Rect = KwRect.About( member.X, member.Z, kind.Fit.Width, kind.Fit.Depth, member.Yaw );
    }

    public KwSceneMember Member { get; }
    public KwDecorKind Kind { get; }
    public KwRect Rect { get; }

    // A wall part stands against a wall rather than holding ground in the yard.
    public bool Stands => Member.Place != KwDecorPlace.Wall;
}
