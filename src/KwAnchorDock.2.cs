namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    // The windlass's lead. Every two seconds, with the player near, it asks whether what stands about it
    // is what it was last drawn from, and only on a change does it plan again, so a ship costs nothing
    // while the deck is still.
    public sealed class KwAnchorDock : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Every is the seconds between checks; Near is the distance to the player and Around the
        /// radius searched for pieces, both in metres.
        /// </summary>
        private const float Every = 2f, Near = 40f, Around = 30f;

        private ZNetView view;
        private Transform anchor;
        private GameObject fairlead;
        private LineRenderer cable;
        private KwAnchorLead lead;
        /// <summary>
        /// Starts at a value no sum is likely to hit, so the first check always plans.
        /// </summary>
        private long sign = long.MinValue;
        private float next;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            anchor = transform.Find("anchor");
            // A random first delay keeps many windlasses loaded together from all checking on the
            // same frame.
            next = Random.Range(0.2f, 1f);
            // Off where ship bodies are not drawn, so nothing is ever planned or shown.
            if (!KwShipBody.Drawn) enabled = false;
        }

        private void Update()
        {
            // The time moves on before the player check, so a far player still waits Every
            // seconds.
            if (Time.time < next || view == null || !view.IsValid()) return;
            next = Time.time + Every;

            var me = Player.m_localPlayer;
            if (me == null || (me.transform.position - transform.position).sqrMagnitude >= Near * Near) return;

            KwShipBody.Step("Broadside anchor lead", Refresh);
        }

        private static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");
        /// <summary>
        /// One shared list for all windlasses, cleared around each use, saves allocating a list on
        /// every check.
        /// </summary>
        private static readonly List<Piece> Found = new List<Piece>();

        // Plans and draws the lead again when the builder pieces about the windlass have changed.
        private void Refresh()
        {
            Found.Clear();
            Piece.GetAllPiecesInRadius(transform.position, Around, Found);
            long next = Sign(Found);
            Found.Clear();
            // An unchanged sign keeps the old lead and drawing, with no planning.
            if (next == sign) return;
            sign = next;
            lead = Plan();
            Draw();
        }

        // A sum over the builder pieces of their ids and saved records, so it changes when one is placed,
        // removed or changed; being a sum, it does not depend on the order of the pieces.
        private static long Sign(List<Piece> pieces)
        {
            long sign = 0;
            foreach (var other in pieces)
            {
                // Only pieces KwBpDock names count, so other builds nearby do not cause a new
                // plan.
                var zdo = KwBpDock.NameOf(other) != null ? other.m_nview.GetZDO() : null;
                if (zdo == null) continue;
                // The +1 lets a piece with a zero hash still change the sum; a wrapping sum still
                // does not depend on order.
                sign += zdo.m_uid.GetHashCode() * 2654435761L + 1 + zdo.GetString(KwShieldRecord.Hash, "").GetStableHashCode();
            }
            return sign;
        }

        // Without a dock, every piece about the windlass.
        private List<Piece> Round()
        {
            var all = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, Around, all);
            return all;
        }

        // A piece as the planner reads it: its name, where it sits, and for generated pieces and hatches
        // the settings they were saved with.
        private static KwBpPiece Read(Piece piece)
        {
            var name = KwBpDock.NameOf(piece);
            if (name == null) return null;
            var data = name.StartsWith("KW_gen_", System.StringComparison.Ordinal)
                       || KwHatch.Opening(name).HasValue
                ? KwBpData.Capture(piece.m_nview.GetZDO())
                : new List<KwBpValue>();
            return new KwBpPiece(name, piece.transform.position, piece.transform.rotation, data);
        }

        private KwAnchorLead Plan()
        {
            var dock = KwBpDock.Find(transform.position);
            // With a dock, the planner gets the whole ship, not only what lies within Around.
            var all = dock != null ? KwBpDock.Ship(dock) : Round();

            var pieces = new List<KwBpPiece>(all.Count + 1);
            KwBpPiece mine = null;
            foreach (var piece in all)
            {
                var read = Read(piece);
                if (read != null) pieces.Add(read);
                if (piece.gameObject == gameObject) mine = read;
            }
            if (mine == null)
                pieces.Add(mine = new KwBpPiece("KW_anchor", transform.position, transform.rotation,
                                                new List<KwBpValue>()));

            return KwAnchorPlan.For(pieces, mine);
        }

        private void Draw()
        {
            // The fairlead is made again on every draw, so the old one goes first.
            if (fairlead != null) Destroy(fairlead);
            fairlead = null;

            if (lead == null || !lead.Found)
            {
                if (anchor != null) KwAnchorLook.Stow(anchor);
                if (cable != null) cable.enabled = false;
                return;
            }

            fairlead = KwAnchorLook.Fairlead(transform, lead);
            // The cable is made once and then reused, only shown or hidden.
            cable ??= KwAnchorLook.Cable(transform);
            cable.enabled = true;
            KwAnchorLook.Set(cable, transform, lead.Cable(true), null);
            if (anchor != null) KwAnchorLook.Hang(anchor, lead);
        }

        public string GetHoverText()
        {
            // Empty until the first plan runs.
            var off = lead == null ? "" : lead.Found
                ? $"\nIts anchor hangs over the side at the fairlead ({KwAnchorRoute.Length(lead.Deck):0.0} m of cable on deck)"
                : $"\nIts anchor stays on the deck: {lead.Why}";
            return $"Anchor windlass{off}\nOn a launched ship, E drops or weighs the anchor";
        }
        public string GetHoverName() => "Anchor windlass";
        public float GetHoverOffset() => 0;
    }
}
