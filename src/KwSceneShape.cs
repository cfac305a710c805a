using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public sealed class KwSceneShape
{
    public KwSceneShape( KwDecorScene scene )
    {
        Scene = scene;
        Valid = true;
        foreach( KwSceneMember member in scene.Members )
        {
            // A member whose prop no longer exists is dropped. An optional one (Extra not 0) goes
            // quietly, but a required one makes the shape invalid while the other pieces are still
            // kept.
            KwDecorKind kind = KwDecorKind.Find( member.Piece );
            if( kind != null )
            {
                Pieces.Add( new KwScenePiece( member, kind ) );
            }
            else if( member.Extra == 0 )
            {
                Valid = false;
            }
        }

        Measure();
    }

    public KwDecorScene Scene { get; }
    public List<KwScenePiece> Pieces { get; } = new List<KwScenePiece>();

    // False when some required part no longer exists as a prop, or nothing stands.
    public bool Valid { get; private set; }

    // The members' ground, and the run they stand along.
    public KwRect Bounds { get; private set; }
    public float Front { get; private set; }
    public float Back { get; private set; }

    private void Measure()
    {
        KwRect? bounds = null;
        float front = float.MinValue;
        float back = float.MaxValue;
        foreach( KwScenePiece piece in Pieces )
        {
            // Wall parts take no part in Bounds, Front or Back.
            if( !piece.Stands )
            {
                continue;
            }

            bounds = bounds.HasValue
                ? new KwRect( Mathf.Min( bounds.Value.MinX, piece.Rect.MinX ), Mathf.Min( bounds.Value.MinZ, piece.Rect.MinZ ),
                    Mathf.Max( bounds.Value.MaxX, piece.Rect.MaxX ), Mathf.Max( bounds.Value.MaxZ, piece.Rect.MaxZ ) )
                : piece.Rect;
            // Optional pieces widen Bounds but never move Front or Back.
            if( piece.Member.Extra == 0 )
            {
                front = Mathf.Max( front, piece.Rect.MaxZ );
                back = Mathf.Min( back, piece.Rect.MinZ );
            }
        }

        // With no standing piece the shape is invalid, and Bounds, Front and Back are all zero;
        // with no required standing piece Front and Back are zero.
        Valid &= bounds.HasValue;
        Bounds = bounds ?? default;
        Front = bounds is null || front == float.MinValue ? 0f : front;
        Back = bounds is null || back == float.MaxValue ? 0f : back;
    }
}
