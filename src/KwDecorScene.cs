/*
 * Holds the fixed description of a decoration scene: its parts, laid out in the scene's own
 * metres, and its placing needs, likes and spacing. Both types are read-only except for the
 * scene's settable options.
 */
using System.Collections.Generic;

namespace Broadside;

public sealed class KwSceneMember
{
    /// <summary>
    /// Extra 0 marks a required part: KwSceneShape treats a scene as invalid when such a part has
    /// no matching prop.
    /// </summary>
    public KwSceneMember( string piece, float x, float z, float yaw = 0f, int extra = 0,
                          KwDecorPlace place = KwDecorPlace.Ground, bool ends = false )
    {
        Piece = piece;
        X = x;
        Z = z;
        Yaw = yaw;
        Extra = extra;
        Place = place;
        // When a site frame is mirrored, an Ends member turns to 180 minus its yaw instead of
        // minus its yaw.
        Ends = ends;
    }

    public string Piece { get; }
    public float X { get; }
    public float Z { get; }
    public float Yaw { get; }
    public int Extra { get; }
    public KwDecorPlace Place { get; }
    public bool Ends { get; }
}

public sealed class KwDecorScene
{
    public KwDecorScene( string id, string name, int level, KwFacing facing )
    {
        Id = id;
        Name = name;
        Level = level;
        Facing = facing;
    }

    public List<KwSceneMember> Members { get; set; } = new List<KwSceneMember>();
    public List<(float, float, float, float)> Aprons { get; set; } = new List<(float, float, float, float)>();
    public float Margin { get; set; } = 1.2f;
    /// <summary>
    /// KwDecorScenes.Order lists one entry per copy; a value of 1 or less gives only the parent
    /// entry.
    /// </summary>
    public int Copies { get; set; } = 1;
    public int Later { get; set; } = 3;
    public float Apart { get; set; } = 18f;

    public string Id { get; }
    public string Name { get; }
    public int Level { get; }
    public KwFacing Facing { get; }
    public KwNeed Needs { get; set; }
    public KwLike Likes { get; set; }
    public string Beside { get; set; }
    public bool ApronWet { get; set; }
}
