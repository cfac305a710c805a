/*
 * Lays out each rope of one mast as a list of points in the mast's frame, and asks a KwRigPlan for
 * a tie at the far end of each rope. Fixed gives the shrouds, a forestay when no sail is square,
 * each square sail's braces, the top square's halyard, and each other sail's boom sheet. Moving
 * gives the ropes that follow a sail between stowed and set, and All joins both with every sail
 * fully set. The plan caches ties by rope name, so a rope asked for again at another f reuses its
 * first tie. A side or deck rope with no tie sags to a loose point 0.18 above its aim.
 */
using System.Collections.Generic;
using UnityEngine;

// Every rope a mast and its sails are fitted with - the one place their
// shapes are written down, so a finished ship and its preview get the same
// ropes in the same places.
namespace Broadside
{
    public static class KwRigRopes
    {
        /// <summary>
        /// Right (-1) comes first. Side ties are claimed in call order, and each end is handed on
        /// to later ones, so the right-hand rope of a pair picks its spot first.
        /// </summary>
        private static readonly float[] Sides = { -1f, 1f };

        // Every rope a finished build is fitted with, its sails set.
        public static List<KwRigRope> All(KwRigPlan plan, List<KwSailLayout> sails)
        {
            // Fixed runs first, so shrouds and braces claim their side spots before any sheet
            // does.
            var ropes = Fixed(plan, sails);
            for (int i = 0; i < sails.Count; i++)
            {
                ropes.AddRange(Moving(plan, sails, i, 1f));
            }

            return ropes;
        }

        // The shrouds, the forestay where no sail is square, and each sail's
        // ropes that do not move with its sheet.
        public static List<KwRigRope> Fixed(KwRigPlan plan, List<KwSailLayout> sails)
        {
            var ropes = new List<KwRigRope>();
            // sails must hold at least one layout. The first layout is taken as the lowest, and
            // the shrouds and forestay start from its mast 0.32 below height Mast.
            KwSailLayout lowest = sails[0];
            Vector3 crown = new Vector3(0f, 0f, lowest.Mast - 0.32f);
            foreach (float side in Sides)
            {
                // A shroud runs from the crown's side to a deck-level aim abaft and out. With Mast
                // 10 and Wide 2.5, it is aimed at (-0.8, ±2.5, 0).
                ropes.Add(
                    ToSide(
                        plan,
                        "shroud_" + Name(side),
                        0.04f,
                        crown + new Vector3(0f, side * lowest.Radius, 0f),
                        new Vector3(-Abaft(lowest), side * Wide(lowest), 0f),
                        KwTieKind.Deadeye
                    )
                );
            }

            // This count decides both whether a forestay is fitted and which square sail carries
            // the halyard.
            int squares = sails.FindAll(s => s.Square).Count;
            if (squares == 0)
            {
                // With no square sail, the forestay runs from the crown's fore side to a deck
                // point 0.4 of Mast ahead, for example 4 ahead for Mast 10.
                ropes.Add(
                    ToDeck(
                        plan,
                        "forestay",
                        0.04f,
                        crown + new Vector3(lowest.Radius, 0f, 0f),
                        new Vector3(0.4f * lowest.Mast, 0f, 0f)
                    )
                );
            }

            for (int i = 0; i < sails.Count; i++)
            {
                if (!sails[i].Square)
                {
                    Along(plan, ropes, sails[i], i);
                    continue;
                }

                // The square sail at index squares - 1 carries the halyard. That index is the
                // highest square only while all the squares come first in sails.
                Square(plan, ropes, sails[i], i, i == squares - 1, squares > 1);
            }

            return ropes;
        }

        private static void Square(
            KwRigPlan plan,
            List<KwRigRope> ropes,
            KwSailLayout s,
            int i,
            bool highest,
            bool stacked
        )
        {
            if (highest)
            {
                // When squares are stacked, the fall runs from the block round a point at 45
                // degrees, scaled to Radius + 0.07, and a sheave just past the mast's radius, then
                // down to 0.3.
                Vector3 sheave = new Vector3(0f, s.Radius + 0.03f, 0f);
                Vector3 side = new Vector3(0.71f, 0.71f, 0f) * (s.Radius + 0.07f);
                List<Vector3> down = stacked
                    ? new List<Vector3>
                    {
                        side + new Vector3(0f, 0f, s.Block.z),
                        sheave + new Vector3(0f, 0f, s.Block.z),
                        sheave + new Vector3(0f, 0f, 0.3f),
                    }
                    // A lone square's fall goes straight down from the block.
                    : new List<Vector3> { new Vector3(s.Block.x, 0f, 0.3f) };

                // The yard's centre and the block go in front, so each fall runs yard, block, then
                // down. Its last point is the one Belayed ties to the mast.
                down.InsertRange(
                    0,
                    new[] { new Vector3(s.YardX, 0f, s.At + s.Spar), s.Block }
                );
                ropes.Add(Belayed(plan, "halyard", down, s.Radius));
            }

            foreach (float side in Sides)
            {
                Vector3 yardarm = new Vector3(
                    s.YardX,
                    side * (s.Width / 2f + 0.15f),
                    s.At
                );
                // The brace lead sits further abaft on taller masts and higher tiers. Mast 10 at
                // Tier 1 gives x = -3 - 0.4 = -3.4.
                Vector3 lead = new Vector3(
                    -0.3f * s.Mast - 0.4f * s.Spec.Tier,
                    side * Wide(s),
                    0f
                );
                ropes.Add(ToSide(
                    plan,
                    $"brace{i}_{Name(side)}",
                    0.028f,
                    yardarm,
                    lead,
                    KwTieKind.Cleat
                ));
            }
        }

        private static void Along(
            KwRigPlan plan,
            List<KwRigRope> ropes,
            KwSailLayout s,
            int i
        )
        {
            // The clew sits 0.1 beyond the sail's width aft of the mast at height At. Its sheet is
            // aimed at 0.85 of that width aft, at deck level.
            Vector3 clew = new Vector3(-s.Width - 0.1f, 0f, s.At);
            ropes.Add(ToDeck(
                plan,
                "sheet_boom" + i,
                0.028f,
                clew,
                new Vector3(-s.Width * 0.85f, 0f, 0f)
            ));

            // Only shape 1 gets a lift, from the clew up to the mast's after side 0.1 above the
            // block. It has no tie, so the plan is never asked for one.
            if (s.Spec.Shape != 1)
            {
                return;
            }

            ropes.Add(new KwRigRope(
                "lift",
                0.028f,
                KwSailRigging.Sag(clew, new Vector3(-s.Radius, 0f, s.Block.z + 0.1f)),
                null
            ));
        }

        // One sail's own ropes for the sheet f of the way between stowed and
        // set: a square's sheets, or another sail's halyard and, for shape 2,
        // its peak.
        public static List<KwRigRope> Moving(
            KwRigPlan plan,
            List<KwSailLayout> sails,
            int i,
            float f
        )
        {
            KwSailLayout s = sails[i];
            Vector3 origin = s.ClothOrigin;
            var ropes = new List<KwRigRope>();
            if (s.Square)
            {
                Vector3[] clews = KwSailCanvas.Clews(s, f);
                for (int l = 0; l < clews.Length; l++)
                {
                    // Each sheet is tied off where its clew goes once the sail
                    // is set.
                    ropes.Add(
                        Sheet(
                            plan,
                            sails,
                            i,
                            l,
                            origin + clews[l],
                            origin + (f >= 1f ? clews[l] : KwSailCanvas.Clews(s, 1f)[l])
                        )
                    );
                }

                return ropes;
            }

            (Vector3 Head, Vector3 Inner) raised = KwSailCanvas.Top(s, f);
            Vector3 head = raised.Head;
            Vector3 peak = raised.Inner;
            // The stay point is Spar + 0.05 out to the side at the block's x, so this halyard
            // comes down beside the mast from block height to 0.3.
            Vector3 stay = new Vector3(s.Block.x, s.Spar + 0.05f, 0f);
            ropes.Add(
                Belayed(
                    plan,
                    "halyard" + i,
                    new List<Vector3>
                    {
                        origin + head,
                        s.Block,
                        stay + new Vector3(0f, 0f, s.Block.z),
                        stay + new Vector3(0f, 0f, 0.3f),
                    },
                    s.Radius
                )
            );
            // Shape 2 also gets an untied peak line, from just aft of and above the inner top
            // corner to the mast's after side 0.1 above the block.
            if (s.Spec.Shape == 2)
            {
                ropes.Add(
                    new KwRigRope(
                        "peak" + i,
                        0.028f,
                        new List<Vector3>
                        {
                            origin + peak + new Vector3(-0.1f, 0f, 0.04f),
                            new Vector3(-s.Radius, 0f, s.Block.z + 0.1f),
                        },
                        null
                    )
                );
            }

            return ropes;
        }

        private static KwRigRope Sheet(
            KwRigPlan plan,
            List<KwSailLayout> sails,
            int i,
            int c,
            Vector3 clew,
            Vector3 set
        )
        {
            KwSailLayout s = sails[i];
            string name = $"sheet{i}_{c}";
            // The side the clew is set on is the side the sheet goes to.
            float side = Mathf.Sign(set.y);
            // Above the first sail, past the first tier, a sheet goes down to
            // the sail below rather than to the ship's side.
            if (s.Spec.Tier != 0 && i > 0)
            {
                // The sheet goes to the lower sail's yardarm on the same side, 0.8 of its spar
                // above its At, and no tie is asked for.
                KwSailLayout below = sails[i - 1];
                return new KwRigRope(
                    name,
                    0.028f,
                    KwSailRigging.Sag(
                        clew,
                        new Vector3(below.YardX, side * below.Width / 2f, below.At + below.Spar * 0.8f)
                    ),
                    null
                );
            }

            // The sheet is aimed at least 0.8 abaft, and further on tall masts: Mast 10 gives
            // max(0.8, 1.5) = 1.5.
            Vector3 aim = new Vector3(
                -Mathf.Max(0.8f, 0.15f * s.Mast),
                side * Wide(s),
                0f
            );
            KwRigTie tie = plan.Side(name, set, aim, KwTieKind.Cleat);
            return new KwRigRope(name, 0.028f, KwSailRigging.Sag(clew, tie?.End ?? Loose(aim)), tie);
        }

        private static KwRigRope Belayed(
            KwRigPlan plan,
            string name,
            List<Vector3> fall,
            float radius
        )
        {
            // The tie is looked for at the fall's last point. When one is found, that point moves
            // onto the tie's end, which changes the caller's list in place.
            KwRigTie tie = plan.Mast(name, fall[fall.Count - 1], radius);
            if (tie != null)
            {
                fall[fall.Count - 1] = tie.End;
            }

            return new KwRigRope(name, 0.028f, fall, tie);
        }

        private static KwRigRope ToSide(
            KwRigPlan plan,
            string name,
            float width,
            Vector3 from,
            Vector3 aim,
            KwTieKind kind
        )
        {
            KwRigTie tie = plan.Side(name, from, aim, kind);
            return new KwRigRope(name, width, KwSailRigging.Sag(from, tie?.End ?? Loose(aim)), tie);
        }

        private static KwRigRope ToDeck(
            KwRigPlan plan,
            string name,
            float width,
            Vector3 from,
            Vector3 aim
        )
        {
            KwRigTie tie = plan.Down(name, from, aim);
            return new KwRigRope(name, width, KwSailRigging.Sag(from, tie?.End ?? Loose(aim)), tie);
        }

        private static Vector3 Loose(Vector3 aim)
        {
            // With no tie, the rope ends 0.18 above its aim rather than at a found spot.
            return new Vector3(aim.x, aim.y, 0.18f);
        }

        private static string Name(float side)
        {
            // Any negative side is right and every other side is left, which gives the suffixes of
            // the shroud and brace names.
            return side < 0f ? "r" : "l";
        }

        private static float Abaft(KwSailLayout m)
        {
            // This is 0.08 of the mast's height, held between 0.4 and 1.6: Mast 3 gives 0.4, Mast
            // 10 gives 0.8 and Mast 25 gives 1.6.
            return Mathf.Clamp(0.08f * m.Mast, 0.4f, 1.6f);
        }

        // How far out to the side a rope is aimed.
        private static float Wide(KwSailLayout s)
        {
            // The result is never under 2.5. For example, Side 1 and Width 3 give max(1.8, 1.8,
            // 2.5) = 2.5.
            return Mathf.Max(s.Side * 1.8f, s.Width * 0.6f, 2.5f);
        }
    }
}
