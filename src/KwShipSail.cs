using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Hoists and strikes a hull's sails with its speed setting, easing each sail toward the stage Share
/// gives it. Only the sails' visuals move.
public sealed class KwShipSail : MonoBehaviour {
    /// How far a sail's stage moves per second.
    private const float PerSecond = 0.7f;

    /// The stage each sail was already dressed at, so the first pass leaves those alone.
    public float[] Dressed;
    private Ship ship;
    private KwMastSpec mast;
    private List<KwSailLayout> sails;
    /// <summary>
    /// Empty until Start reads a spec, so Hoist loops over nothing before that.
    /// </summary>
    private float[] stages = [];
    private bool broken;

    /// The stage of each sail in a saved mast spec at the ship's speed setting, or 1 without a ship.
    public static float[] Stages(Ship ship, string saved) {
        // An unreadable spec gives no stages at all.
        if (!KwMastSpec.TryParse(saved, out KwMastSpec spec)) return [];
        float[] stages = new float[spec.Sails.Count];
        for (int i = 0; i < stages.Length; i++)
            stages[i] = ship != null ? Share(spec, i, ship.GetSpeedSetting()) : 1f;
        return stages;
    }

    /// The ease applied to a sail's stage when it is posed.
    public static float HoistOf(float stage) => Mathf.SmoothStep(0f, 1f, stage);

    /// The saved mast spec this sail reads.
    public string Saved = "";

    private void Start() {
        ship = GetComponentInParent<Ship>();
        if (!KwMastSpec.TryParse(Saved, out KwMastSpec spec)) return;
        this.mast = spec;
        this.sails = KwSailLayout.Of(spec);
        this.stages = new float[spec.Sails.Count];
        // -1 marks a sail not yet posed, below every stage Share gives (0 to 1).
        for (int i = 0; i < this.stages.Length; i++) this.stages[i] = -1;
    }

    private void Update() {
        if (this.broken) return;
        // If the guarded run never returns, broken stays set and stops every later update.
        this.broken = true;
        PatchGuard.Guard.Run<KwShipSail>("Broadside ship sail", s => s.Hoist(), this);
        this.broken = false;
    }

    private void Hoist() {
        if (this.ship == null || this.mast == null || this.sails == null) return;
        Ship.Speed setting = this.ship.GetSpeedSetting();
        for (int i = 0; i < this.stages.Length; i++) {
            float target = Share(this.mast, i, setting);
            if (Mathf.Approximately(this.stages[i], target)) continue;
            bool first = this.stages[i] < 0;
            // The first pass jumps straight to the target. After that a stage moves at most
            // PerSecond per second, so struck to full takes about 1.4 s.
            this.stages[i] = first ? target : Mathf.MoveTowards(this.stages[i], target, PerSecond * Time.deltaTime);
            // On the first pass, a sail already dressed at its target is not posed again.
            if (first && this.Dressed != null && i < this.Dressed.Length && Mathf.Approximately(this.Dressed[i], target)) continue;
            // Eased, for example stage 0.25 poses at a hoist of about 0.156.
            float hoist = HoistOf(this.stages[i]);
            KwSailDress.Pose(this.transform, this.sails, i, hoist);
        }
    }

    /// The stage a sail takes at a speed setting: upper sails are set only at full speed; lower ones
    /// a quarter at slow and half at half, or wholly at half where the mast carries more than one
    /// square; everything is struck when stopped or going back.
    public static float Share(KwMastSpec mast, int i, Ship.Speed speed) {
        bool upper = mast.Upper(i);
        bool splits = mast.Squares > 1;
        // For example, at Half a lower sail stands at 0.5 on a one-square mast and at 1 on a
        // two-square one, while an upper sail stays 0.
        return speed switch {
            Ship.Speed.Slow => upper ? 0.0f : 0.25f,
            Ship.Speed.Half => upper ? 0.0f : splits ? 1.0f : 0.5f,
            Ship.Speed.Full => 1.0f,
            _ => 0.0f,
        };
    }
}
