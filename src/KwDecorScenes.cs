/*
 * Defines the built-in scenes as one static table and offers lookup by id and a placing order.
 * Find matches a scene by its Id. Order lists every scene once in table order, and only after that
 * lists the extra copies, so each scene gets its first place before any of them is repeated.
 */
using System;
using System.Collections.Generic;

namespace Broadside;

public static class KwDecorScenes
{
    /// <summary>
    /// Short names for the places used inside the table below.
    /// </summary>
    private const KwDecorPlace Shore = KwDecorPlace.Shore;
    private const KwDecorPlace Wall = KwDecorPlace.Wall;

    /// <summary>
    /// Shorthand for the long member constructor, so each table row fits on one line.
    /// </summary>
    private static KwSceneMember M( string piece, float x, float z, float yaw = 0f, int extra = 0,
                                    KwDecorPlace place = KwDecorPlace.Ground, bool ends = false )
    {
        return new KwSceneMember( piece, x, z, yaw, extra, place, ends );
    }

    public static readonly KwDecorScene[] All = new KwDecorScene[]
    {
        new KwDecorScene( "carpentry", "a carpentry yard", 1, KwFacing.Open )
        {
            // In each Members list, a fourth argument of 1 or 2 is the member's Extra, so that
            // member is not required. Wall members do not count toward a shape's ground bounds.
            // Beside names another scene by its Id from this same table.
            Needs = KwNeed.Land,
            Likes = KwLike.Yard | KwLike.BackToWall | KwLike.Dry | KwLike.Central,
            Copies = 2,
            Later = 4,
            Apart = 20f,
            Members =
            {
                M( "leanto", 0f, -1.6f ),
                M( "shavings", -0.5f, 2f ),
                M( "sawhorses", -0.5f, 2f ),
                M( "dryingrack", 3.55f, -1.6f, 90f, 1 ),
                M( "nailbarrels", -3f, -0.3f, 0f, 1 ),
                M( "toolwall", 0f, 0f, 0f, 1, Wall ),
                M( "pitsaw", -5.3f, -1.6f, 90f, 1 ),
                M( "figurebench", 0f, -2.55f, 0f, 1 ),
            },
            Aprons = { ( -2.4f, 3f, 2.4f, 5.5f ) },
        },

        new KwDecorScene( "fishing", "a fishing corner", 1, KwFacing.Water )
        {
            Needs = KwNeed.WaterFront,
            Likes = KwLike.Quay,
            ApronWet = true,
            Copies = 2,
            Later = 3,
            Apart = 16f,
            Members =
            {
                M( "netrack", 0f, -1f ),
                M( "creels", -1.1f, 0.6f ),
                M( "anchor", 1.1f, 0.7f, 0f, 1, Shore ),
                M( "mooringpost", 2.5f, 1.9f, 0f, 1, Shore ),
                M( "hangnet", 0f, 0f, 0f, 1, Wall ),
                M( "creels", -2.7f, -0.7f, 90f, 2 ),
            },
            Aprons = { ( -1.8f, 1.2f, 1.8f, 3f ) },
        },

        new KwDecorScene( "slip", "a ship slip", 3, KwFacing.Slip )
        {
            Needs = KwNeed.Slip | KwNeed.Land,
            Likes = KwLike.Yard,
            ApronWet = true,
            Margin = 1.5f,
            Members =
            {
                M( "hullribs", 0f, 0.4f, 90f ),
                M( "scaffold", 0.4f, -2.45f ),
                M( "shavings", -3.7f, -4.3f, 0f, 1 ),
                M( "sawhorses", -3.7f, -4.3f, 0f, 1 ),
                M( "nailbarrels", 3.3f, -4f, 0f, 2 ),
            },
            Aprons = { ( -5f, 2.2f, 5f, 3.4f ) },
        },

        new KwDecorScene( "steam", "steam bending", 2, KwFacing.Heart )
        {
            Needs = KwNeed.Land,
            Likes = KwLike.Yard | KwLike.Dry,
            Beside = "carpentry",
            Members =
            {
                M( "steambox", 0f, 0f, ends: true ),
                M( "sparrack", 0.2f, -2f ),
                M( "tarpot", 4f, 1f ),
            },
            Aprons = { ( -2f, 0.8f, 2.6f, 3f ), ( -3.6f, -0.8f, -1.7f, 0.8f ) },
        },

        new KwDecorScene( "rope", "rope works", 3, KwFacing.Path )
        {
            Needs = KwNeed.Land,
            Likes = KwLike.Dry | KwLike.Path,
            Members =
            {
                M( "ropewalk", 0f, 0f, ends: true ),
                M( "ropespool", -3.4f, 0f, 90f ),
                M( "ropecoils", 3.2f, 0.1f ),
                M( "ropecoils", -3.3f, -1.6f, 0f, 1 ),
            },
            Aprons = { ( -4f, 0.7f, 4f, 2f ) },
        },

        new KwDecorScene( "gear", "a ship gear store", 2, KwFacing.Path )
        {
            Needs = KwNeed.NearWater,
            Likes = KwLike.Path | KwLike.Quay,
            Members =
            {
                M( "oarrack", -3.4f, 0f ),
                M( "shieldrack", -1f, -0.05f ),
                M( "sparrack", 2.6f, 0.15f ),
                M( "ironanchor", -5.6f, 0.35f, 90f, 1 ),
                M( "nailbarrels", 5.6f, 0.15f, 0f, 2 ),
            },
            Aprons = { ( -4.4f, 0.8f, 4.8f, 2.4f ) },
        },

        new KwDecorScene( "sail", "a sail loft", 4, KwFacing.Open )
        {
            Likes = KwLike.BackToWall,
            Beside = "rope",
            Members =
            {
                M( "sailframe", 0f, 0f ),
                M( "sailbolts", 2.45f, 0.2f ),
                M( "pennants", 0.8f, -1.5f, 0f, 1 ),
            },
            Aprons = { ( -1.5f, 0.6f, 3.3f, 2.6f ) },
        },

        new KwDecorScene( "notice", "a notice board", 2, KwFacing.Path )
        {
            Needs = KwNeed.PathFront,
            Likes = KwLike.Entrance,
            Margin = 1f,
            Members = { M( "noticeboard", 0f, 0f ) },
            Aprons = { ( -1f, 0.3f, 1f, 1.6f ) },
        },

        new KwDecorScene( "vane", "a weather vane", 3, KwFacing.Heart )
        {
            Needs = KwNeed.Land,
            Likes = KwLike.High,
            Margin = 2f,
            Members = { M( "vane", 0f, 0f ) },
        },

        new KwDecorScene( "salvage", "a salvage heap", 4, KwFacing.Heart )
        {
            Needs = KwNeed.Land,
            Likes = KwLike.Outskirts | KwLike.Wet,
            Margin = 1.5f,
            Members = { M( "salvage", 0f, 0f ) },
        },

        new KwDecorScene( "quayanchor", "a ship's anchor by the quay", 4, KwFacing.Water )
        {
            Needs = KwNeed.Quay | KwNeed.Land,
            Likes = KwLike.Quay,
            Margin = 1f,
            Members = { M( "ironanchor", 0f, 0f ) },
        },
    };

    /// <summary>
    /// Array.Find returns null when no scene has that id.
    /// </summary>
    public static KwDecorScene Find( string id ) => Array.Find( All, s => s.Id == id );

    // (scene, repeat). The parent, then its extra copies in turn.
    public static List<ValueTuple<KwDecorScene, int>> Order()
    {
        List<ValueTuple<KwDecorScene, int>> order = new List<ValueTuple<KwDecorScene, int>>();
        foreach( KwDecorScene scene in All )
        {
            order.Add( new ValueTuple<KwDecorScene, int>( scene, 0 ) );
        }

        // Scenes with Copies 1 add nothing here. In this table only carpentry and fishing have
        // Copies 2, so the list holds the 11 parents followed by (carpentry, 1) and (fishing, 1),
        // 13 entries in all.
        foreach( KwDecorScene scene in All )
        {
            for( int repeat = 1; repeat < scene.Copies; repeat++ )
            {
                order.Add( new ValueTuple<KwDecorScene, int>( scene, repeat ) );
            }
        }

        return order;
    }
}
