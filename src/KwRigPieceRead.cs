/*
 * Each blueprint piece, as adjusted by KwCapEdit.AsBuilt, is sent by prefab to a reader for a
 * mast, bowsprit, cap or rudder. Other prefabs give null, as do masts and bowsprits whose saved
 * data does not parse and rudders with no known tier; such pieces stay out of KwRigParts. Each
 * reader builds the main spar in kit coordinates and sets the cost and other figures. A bowsprit
 * also looks up the mast its jib stays to and, if it carries jibs, its drive.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // A blueprint's saved parts, read back: each part's spar and cost, the
    // masts, the bowsprit with the mast it stays up from, and the rudders.
    internal static class KwRigPieceRead
    {
        /// <summary>
        /// The item charged for a cap whose saved data did not parse.
        /// </summary>
        private const string Wood = "Wood";

        public static KwRigPiece Of(KwBlueprint blueprint, int index)
        {
            KwBpPiece piece = KwCapEdit.AsBuilt(blueprint.Pieces[index]);
            string prefab = piece.Prefab;
            if (prefab == "KW_gen_sail")
            {
                return Mast(index, piece);
            }
            if (prefab == "KW_gen_bowsprit")
            {
                return Sprit(blueprint, index, piece);
            }
            if (KwCaps.Is(prefab))
            {
                return Cap(index, piece);
            }
            if (KwRudder.Is(prefab))
            {
                return Rudder(blueprint, index, piece);
            }
            return null;
        }

        private static KwRigPiece Mast(int index, KwBpPiece piece)
        {
            string data = KwShipParts.Saved(piece);
            if (!KwMastSpec.TryParse(data, out KwMastSpec spec))
            {
                return null;
            }
            float radius = KwSailLayout.RadiusOf(spec.Mast);
            // Runs from just below the base, at z -0.1, to the mast height, with the top radius at
            // 72% of the base.
            KwRigSpar spar = new KwRigSpar(-1, new Vector3(0f, 0f, -0.1f),
                new Vector3(0f, 0f, spec.Mast), radius, radius * 0.72f, 0f, 8);
            KwRigPiece made = new KwRigPiece(index, KwRigPiece.MastKind, piece, spar)
            {
                Mast = spec,
                Cost = KwRigCost.Mast(data),
                Way = Way(piece)
            };
            made.Sails.AddRange(KwSailLayout.Of(spec));
            return made;
        }

        private static KwRigPiece Sprit(KwBlueprint blueprint, int index, KwBpPiece piece)
        {
            if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit spec))
            {
                return null;
            }
            // Starts 0.35 behind the bowsprit's origin along its own line and ends at its tip.
            KwRigSpar spar = new KwRigSpar(-1, spec.Along(-0.35f), spec.Tip,
                spec.Radius, spec.Radius * 0.7f, 0f, 10);
            KwRigPiece made = new KwRigPiece(index, KwRigPiece.SpritKind, piece, spar)
            {
                Cost = KwRigCost.Bowsprit(blueprint, piece),
                Foremast = Foremast(blueprint, piece)
            };
            // Without a stay, or with no jibs, Way, JibPower and JibHalf stay 0.
            if (KwJibStay.InBlueprint(blueprint, piece) is KwJibStay stay && spec.Jibs != 0)
            {
                float area = KwJibPlan.Area(spec, stay);
                made.Way = Way(piece);
                made.JibPower = area * KwSailCloth.Drive(spec.Cloth);
                made.JibHalf = KwShipSail.Share(stay.Mast, 0, Ship.Speed.Half);
            }
            return made;
        }

        private static float Way(KwBpPiece piece)
        {
            // A piece's forward axis within about 5.7° of square to ship forward gives 0 (|dot| <
            // 0.1). Otherwise the result is the sign: 1 facing forward, -1 facing aft.
            float along = Vector3.Dot(piece.Rotation * Vector3.forward, Vector3.forward);
            return Mathf.Abs(along) >= 0.1f ? Mathf.Sign(along) : 0f;
        }

        private static KwRigPiece Cap(int index, KwBpPiece piece)
        {
            // Unreadable data falls back to a default spec. It takes the legacy style if Old finds
            // one for the prefab, or else the first listed style, and costs one Wood.
            bool saved = KwCapSpec.TryParse(KwShipParts.Saved(piece), out KwCapSpec spec);
            if (!saved)
            {
                spec = new KwCapSpec(KwCapSpec.Old(piece.Prefab, out string legacy) ?
                    legacy : KwCaps.Styles[0].Id, 0.4f, 0.3f, 1f, 0f, false);
            }
            // The radius of a circle with the same area as Width × Depth. For 0.4 × 0.3 = 0.12,
            // that is sqrt(0.12/π) ≈ 0.195.
            float radius = Mathf.Sqrt(spec.Width * spec.Depth / Mathf.PI);
            KwRigSpar spar = new KwRigSpar(-1, Vector3.zero,
                new Vector3(0f, 0f, Height(spec)), radius, radius * 0.8f, 0f, 8);
            return new KwRigPiece(index, KwRigPiece.CapKind, piece, spar)
            {
                Cap = spec,
                Cost = saved ? spec.Cost() : new List<(string, int)> { (Wood, 1) }
            };
        }

        public static float Height(KwCapSpec spec)
        {
            return 0.2f + spec.Length;
        }

        private static KwRigPiece Rudder(KwBlueprint blueprint, int index, KwBpPiece piece)
        {
            KwRudderTier tier = KwRudderTiers.Of(piece.Prefab);
            if (tier == null)
            {
                return null;
            }
            // Rudders get an empty spar, and Cost stays the empty default list.
            return new KwRigPiece(index, KwRigPiece.RudderKind, piece,
                new KwRigSpar())
            {
                Tier = tier,
                Fit = KwShipParts.Fit(blueprint, piece)
            };
        }

        // The mast a sprit's nearest jib lies forward of.
        private static int Foremast(KwBlueprint blueprint, KwBpPiece sprit)
        {
            // The masts list and indexes list are filled together, so the choice KwJibStay makes
            // can be turned back into a blueprint index. Masts that do not parse are skipped here,
            // as in Mast.
            List<(Vector3, KwMastSpec)> masts = new List<(Vector3, KwMastSpec)>();
            List<int> indexes = new List<int>();
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwBpPiece p = blueprint.Pieces[i];
                if (p.Prefab != "KW_gen_sail" ||
                    !KwMastSpec.TryParse(KwShipParts.Saved(p), out KwMastSpec spec))
                {
                    continue;
                }
                masts.Add((p.Position, spec));
                indexes.Add(i);
            }
            KwJibStay.Of(sprit.Position, sprit.Rotation, masts, out int chosen);
            return chosen < 0 ? -1 : indexes[chosen];
        }
    }
}
