/*
 * Totals sail area and power for each sail kind over a blueprint's masts and bowsprits, in three
 * four-slot arrays indexed by the kind's value. Power is signed by which way the piece faces and
 * is kept both at full sail and scaled to half sail. Drive and Side then average a polar value per
 * kind, weighted by that kind's pooled power.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What a hull's sails add up to: the area and power of each kind, at full and at half sail.
    /// </summary>
    public sealed class KwSailMix
    {
        public static readonly KwSailMix None = new KwSailMix();

        private readonly float[] full = new float[4];
        private readonly float[] half = new float[4];
        private readonly float[] area = new float[4];

        public static KwSailMix Of(KwBlueprint blueprint)
        {
            KwSailMix mix = new KwSailMix();
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                float across = Vector3.Dot(piece.Rotation * Vector3.forward, Vector3.forward);
                // Facing along or against world forward gives a way of 1 or -1. Within 0.1 of
                // crosswise it gives 0, so such a piece adds area but no power.
                float way = Mathf.Abs(across) < 0.1f ? 0f : Mathf.Sign(across);
                if (piece.Prefab == "KW_gen_sail" && KwMastSpec.TryParse(KwShipParts.Saved(piece), out KwMastSpec mast))
                {
                    mix.Mast(mast, way);
                    continue;
                }
                if (piece.Prefab == "KW_gen_bowsprit")
                {
                    mix.Jibs(blueprint, piece, way);
                }
            }
            return mix;
        }

        public float Area(KwSailKind kind) => area[(int)kind];
        public float SquareArea => area[0];
        public float AlongArea => area[1] + area[2] + area[3];

        /// <summary>How much of the driving power is square sail.</summary>
        public float SquareShare => Share(full, KwSailKind.Square);

        /// <summary>The drive at a bearing, its kinds pooled by their power.</summary>
        public float Drive(float angle, bool halfSail)
        {
            return Sum(halfSail ? half : full,
                (KwSailKind kind, float bearing) => KwSailPolar.Drive(kind, bearing), angle);
        }

        public float Side(float angle, bool halfSail)
        {
            return Sum(halfSail ? half : full,
                (KwSailKind kind, float bearing) => KwSailPolar.Side(kind, bearing), angle);
        }

        /// <summary>
        /// Only positive full power counts, so a kind whose pieces all face backwards or across
        /// reports false despite having area.
        /// </summary>
        public bool Has(KwSailKind kind) => full[(int)kind] > 0f;

        /// <summary>
        /// The best drive at full sail over every bearing from 0 to 180 degrees.
        /// </summary>
        public float Best
        {
            get
            {
                float fastest = 0f;
                // Only whole degrees are tried, 181 samples in all, and the result is never below
                // 0.
                for (int bearing = 0; bearing <= 180; bearing++)
                {
                    fastest = Mathf.Max(fastest, Drive(bearing, false));
                }
                return fastest;
            }
        }

        /// <summary>A hull with one kind of sail only.</summary>
        public static KwSailMix Only(KwSailKind kind)
        {
            KwSailMix mix = new KwSailMix();
            // Gives one unit of area and power, facing forward, with half sail at half strength.
            mix.Add(kind, 1f, 1f, 1f, 0.5f);
            return mix;
        }

        private void Mast(KwMastSpec mast, float way)
        {
            for (int i = 0; i < mast.Sails.Count; i++)
            {
                KwSailSpec sail = mast.Sails[i];
                // The half-sail share comes from the sail's slot on its mast at half speed.
                Add(KwSailPolar.Of(sail), sail.Area, sail.Power, way, KwShipSail.Share(mast, i, Ship.Speed.Half));
            }
        }

        private void Jibs(KwBlueprint blueprint, KwBpPiece piece, float way)
        {
            KwJibStay stay = KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit bowsprit)
                ? KwJibStay.InBlueprint(blueprint, piece) : null;
            if (stay == null)
            {
                return;
            }
            float along = KwJibPlan.Area(bowsprit, stay);
            // Jib power is its area times the bowsprit cloth's drive. Its half share uses slot 0
            // of the stay's mast.
            Add(KwSailKind.Jib, along, along * KwSailCloth.Drive(bowsprit.Cloth), way, KwShipSail.Share(stay.Mast, 0, Ship.Speed.Half));
        }

        private void Add(KwSailKind kind, float sailArea, float power, float way, float halfShare)
        {
            int at = (int)kind;
            // Area is counted whatever the way; only power carries its sign.
            area[at] += sailArea;
            full[at] += way * power;
            half[at] += way * power * halfShare;
        }

        private static float Sum(float[] powers, System.Func<KwSailKind, float, float> of, float angle)
        {
            float total = 0f;
            float share = 0f;
            for (int i = 0; i < powers.Length; i++)
            {
                // Negative power from reversed pieces counts as none. Example: a full power of 2
                // for square sail and 1 for kind 2, with polar values 0.8 and 0.5, gives (1.6 +
                // 0.5) / 3 = 0.7.
                float power = Mathf.Max(0f, powers[i]);
                total += power;
                share += power * of((KwSailKind)i, angle);
            }
            // With no positive power at all, the result is 0.
            return total > 0f ? share / total : 0f;
        }

        private static float Share(float[] powers, KwSailKind kind)
        {
            float total = 0f;
            foreach (float power in powers)
            {
                total += Mathf.Max(0f, power);
            }
            return total > 0f ? Mathf.Max(0f, powers[(int)kind]) / total : 0f;
        }
    }
}
