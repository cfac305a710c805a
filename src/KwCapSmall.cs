using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The two small carvings: a turned finial and a plain bevelled block with
    // a short ridge board.
    public static class KwCapSmall
    {
        const int TurnedSides = 10;
        public const float FinialFoot = 0.07f;

        // The finial's turned profile: radius against height.
        static readonly Vector2[] Profile =
        {
            new Vector2(0.13f, 0.07f),
            new Vector2(0.13f, 0.1f),
            new Vector2(0.075f, 0.12f),
            new Vector2(0.06f, 0.18f),
            new Vector2(0.105f, 0.22f),
            new Vector2(0.13f, 0.28f),
            new Vector2(0.105f, 0.34f),
            new Vector2(0.055f, 0.37f),
            new Vector2(0.07f, 0.395f),
            new Vector2(0.04f, 0.42f),
            new Vector2(0.006f, 0.5f),
        };

        public const float Board = 0.04f;
        const float BoardX = 0.19f, BoardY = 0.25f;
        const float SlopeTop = 0.115f;   // The block's pitched top, where the ridge board sits.
        const float RidgeX = 0.035f, RidgeTop = 0.15f;

        // A foot up to the profile's first ring, then the turned body swept
        // up the axis.
        public static void Finial(KwCapPen b)
        {
            // The foot rises to the first ring's height, so the turned body starts where the foot
            // ends.
            KwCaps.Foot(b, Profile[0].y, 0.14f, BoardX);
            List<Vector3> axis = new List<Vector3>();
            List<Vector2> radii = new List<Vector2>();
            // A straight vertical axis; each ring is round, with the profile radius used both
            // ways.
            foreach (Vector2 p in Profile) { axis.Add(new Vector3(0f, 0f, p.y)); radii.Add(new Vector2(p.x, p.x)); }
            // Ten sides is enough for the turned look; more sides add faces on every ring.
            KwCapSweep.Tube(b, axis, radii, KwCapSweep.Round(TurnedSides));
        }

        // A flat board, a bevelled block on it, and a ridge board along its top.
        public static void Plain(KwCapPen b)
        {
            b.Box(new Vector3(-BoardX, -BoardY, 0f), new Vector3(BoardX, BoardY, Board));
            // The block's base is inset 1 cm from the board's edges, and its top narrows to a thin
            // pitched ridge line.
            const float SlopeBottom = BoardX - 0.01f, FlatY = 0.24f, SlopeBottomY = 0.025f, SlopeTopY = 0.225f;
            b.Hexa(new[]
            {
                new Vector3(-SlopeBottom, -FlatY, Board), new Vector3(SlopeBottom, -FlatY, Board), new Vector3(SlopeBottom, FlatY, Board), new Vector3(-SlopeBottom, FlatY, Board),
                new Vector3(-SlopeBottomY, -SlopeTopY, SlopeTop), new Vector3(SlopeBottomY, -SlopeTopY, SlopeTop), new Vector3(SlopeBottomY, SlopeTopY, SlopeTop), new Vector3(-SlopeBottomY, SlopeTopY, SlopeTop),
            });
            // The ridge board starts at 0.11, below the block's top at 0.115, so the two overlap
            // and no gap shows.
            b.Box(new Vector3(-RidgeX, -FlatY, 0.11f), new Vector3(RidgeX, FlatY, RidgeTop));
        }
    }
}
