using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>A post cap that takes its look from the biome tier of the keel it sits on.</summary>
    public sealed class KwTierCap : MonoBehaviour, IPlaced, Hoverable
    {
        /// <summary>How far around the cap keels are looked for.</summary>
        private const float Reach = 20f;
        /// <summary>How close a keel's post top must be to the cap.</summary>
        private const float Snapped = 0.1f;

        private string hover = "";

        private void Start()
        {
            // Dresses from what the ZDO holds on every load; no keel is looked up here.
            PatchGuard.Guard.Run("Broadside post cap tier", Dress);
        }

        public void OnPlaced()
        {
            // The keel is looked for only when placed, and its tier is stored so later loads need
            // no keel.
            PatchGuard.Guard.Run("Broadside post cap tier", Adopt);
        }

        private void Dress()
        {
            ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
                KwBiomeDress.Wear(transform, Look(Utils.GetPrefabName(gameObject), zdo.GetString("kw_span", ""), KwBiomeTiers.Of(zdo)));
            hover = Words(zdo);
        }

        /// <summary>The material for a cap: the head look of the tier when the cap has a head, else the tier's keel look.</summary>
        public static Material Look(string prefab, string saved, KwBiomeTier tier)
        {
            KwCapSpec spec;
            string style;
            // Only a style that KwCapHeads knows gets the head look; any other falls to the keel
            // look.
            Material look = KwCapHeads.Of(KwCapSpec.TryParse(saved ?? "", out spec) ? spec.Style : KwCapSpec.Old(prefab, out style) ? style : "") != null
                ? KwHeadLooks.For(tier)
                : null;
            // A head look missing for a tier also falls back to the keel look.
            if (look == null)
                look = KwBiomeLooks.For(KwPart.Keel, tier);
            return look;
        }

        /// <summary>Whether a material is the plain meadows look.</summary>
        public static bool Undressed(Material material)
        {
            return material == KwBiomeLooks.For(KwPart.Keel, KwBiomeTiers.Meadows) || KwHeadLooks.IsMeadows(material);
        }

        private string Words(ZDO zdo)
        {
            KwCapSpec spec;
            if (zdo != null && KwCapSpec.TryParse(zdo.GetString("kw_span", ""), out spec))
            {
                return "Post cap: " + spec.Name.ToLowerInvariant() + (spec.Inboard ? ", facing inboard" : "")
                    + "\nLength " + spec.Length.ToString("0.0", CultureInfo.InvariantCulture) + "×" + spec.Leaning
                    + ", base " + spec.Width.ToString("0.00", CultureInfo.InvariantCulture)
                    + " × " + spec.Depth.ToString("0.00", CultureInfo.InvariantCulture) + " m";
            }
            string style;
            if (!KwCapSpec.Old(Utils.GetPrefabName(gameObject), out style))
                return "Post cap";
            return "Post cap: " + KwCaps.Find(style).Name.ToLowerInvariant();
        }

        public string GetHoverText()
        {
            return hover.Length > 0 ? hover : "Post cap";
        }

        public string GetHoverName()
        {
            return "Post cap";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>Take the tier of the keel under the cap, then dress again.</summary>
        private void Adopt()
        {
            ZNetView view = GetComponent<ZNetView>();
            Piece keel = KeelUnder(transform.position);
            // With no keel under it the cap keeps the tier it already has.
            if (view == null || view.GetZDO() == null || keel == null)
                return;
            view.GetZDO().Set("kw_tier", KwBiomeTiers.Of(keel.GetComponent<ZNetView>()?.GetZDO()).Id);
            Dress();
        }

        /// <summary>The keel whose post top is at the point, or null.</summary>
        public static Piece KeelUnder(Vector3 point)
        {
            List<Piece> pieces = new List<Piece>();
            // Searches 20 m around, then keeps only keels with a post top within 0.1 m.
            Piece.GetAllPiecesInRadius(point, Reach, pieces);
            foreach (Piece piece in pieces)
            {
                if (!KwKeel.IsKeel(piece))
                    continue;
                foreach (Transform child in piece.transform)
                {
                    // Compared squared to avoid a square root: 0.1 m becomes 0.01.
                    if (child.name == "Post top" && (child.position - point).sqrMagnitude < Snapped * Snapped)
                        return piece;
                }
            }
            return null;
        }
    }
}
