using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A ship's headsails. Each jib is posed by the share of sail the mainsail carries at the
    /// ship's speed setting, and the whole set eases towards a new setting over time.
    /// </summary>
    public sealed class KwShipJibs : MonoBehaviour
    {
        /// <summary>
        /// The eased stage moves at most 0.7 a second, so a full swing from 0 to 1 takes about 1.4
        /// seconds.
        /// </summary>
        private const float PerSecond = 0.7f;

        private Ship ship;
        private KwMastSpec mast;
        private List<KwJib> jibs = new List<KwJib>();
        /// <summary>
        /// Below zero means never posed; the first Hoist takes the share at once instead of easing
        /// in from nothing.
        /// </summary>
        private float stage = -1f;
        private bool broken;

        /// <summary>Wires a blueprinted ship's jibs — nothing when the piece flies none, or the
        /// blueprint carries no stay for them to reach for.</summary>
        public static void Add(Transform holder, KwBlueprint blueprint, KwBpPiece piece)
        {
            if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit sprit) || sprit.Jibs == 0)
                return;
            KwJibStay stay = KwJibStay.InBlueprint(blueprint, piece);
            if (stay == null)
                return;
            // The bowsprit holder takes the piece's layer and local pose, so the jibs sit and
            // render where the piece does.
            Transform bowsprit = new GameObject("bowsprit") { layer = holder.gameObject.layer }.transform;
            bowsprit.SetParent(holder, false);
            bowsprit.SetLocalPositionAndRotation(piece.Position, piece.Rotation);
            KwShipJibs set = bowsprit.gameObject.AddComponent<KwShipJibs>();
            set.mast = stay.Mast;
            set.jibs = KwJibDress.Dress(bowsprit, sprit, stay);
            KwJibSwing.Add(bowsprit, set.jibs);
        }

        private void Start()
        {
            ship = GetComponentInParent<Ship>();
        }

        private void Update()
        {
            if (broken)
                return;
            // Set before the guarded run and cleared after it, so if Hoist throws and the run does
            // not return, the flag stays set and later frames skip the jibs.
            broken = true;
            PatchGuard.Guard.Run<KwShipJibs>("Broadside ship jibs", s => s.Hoist(), this);
            broken = false;
        }

        private void Hoist()
        {
            if (ship == null || mast == null || jibs.Count == 0)
                return;
            float share = KwShipSail.Share(mast, 0, ship.GetSpeedSetting());
            // Once settled on the share, no pose is redone each frame.
            if (stage >= 0f && Mathf.Approximately(stage, share))
                return;
            // SmoothStep then shapes the linear stage, so the jibs start and stop gently, not at a
            // constant rate.
            stage = stage < 0f ? share : Mathf.MoveTowards(stage, share, PerSecond * Time.deltaTime);
            foreach (KwJib jib in jibs)
                KwJibDress.Pose(jib, Mathf.SmoothStep(0f, 1f, stage));
        }

    }
}
