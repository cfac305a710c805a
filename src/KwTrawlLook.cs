using UnityEngine;

namespace Broadside
{
    /// Draws a trawl winch: the turning drum and sheave, the lead line, the tow line and the net.
    public sealed class KwTrawlLook
    {
        /// <summary>
        /// Time constant for easing the net's turn. After 0.25 s the turn has covered about 63% of
        /// the way.
        /// </summary>
        private const float TurnEase = 0.25f;
        /// How much rope the roll's growth takes up, so the drum turns less as the rope builds on it.
        private const float Wind = 6f;
        /// How much a landed net flattens once it has settled.
        private const float Emptied = 0.85f;

        private readonly Transform winch;
        private readonly Transform drum;
        private readonly Transform roll;
        private readonly Transform davit;
        private readonly Transform wheel;
        private readonly Transform heel;
        private readonly LineRenderer drumLine;
        private readonly LineRenderer towLine;
        private GameObject net;

        private float spin;
        private float sheave;
        private bool shown;
        private Quaternion turned = Quaternion.identity;
        /// <summary>
        /// -1 means there is no earlier reading yet; the first Turn only records one and turns
        /// nothing.
        /// </summary>
        private float lastRope = -1f;
        private float lastRoll = -1f;

        private readonly Vector3[] lead = new Vector3[3];
        private readonly Vector3[] tow = new Vector3[KwTrawlLines.Points];

        public KwTrawlLook(Transform winch)
        {
            this.winch = winch;
            drum = winch.Find("drum");
            roll = drum.Find("roll");
            davit = winch.Find("davit");
            wheel = davit.Find("sheave");
            // Find gives null here, and Lead then runs through the davit instead.
            heel = winch.Find("model/heel"); // may be absent
            drumLine = KwCargoModel.Line(winch, "bs_trawl_lead", ZNetScene.instance);
            towLine = KwCargoModel.Line(winch, "bs_trawl_tow", ZNetScene.instance);
        }

        /// <summary>
        /// The drum and the lead are updated every frame, even while no net is shown. Turn runs
        /// before Lead because Lead reads the roll's new scale.
        /// </summary>
        public void Draw(KwTrawlWinch owner, KwTrawlStep step, float t, float dt)
        {
            float rope = KwTrawlTune.Rope(step, t);
            Turn(step, t, rope);
            Lead();

            // This local shadows the field; the field records whether the net object is active.
            float shown = KwTrawlTune.Shown(step, t);
            // The net is only made once some of it shows. With no template, Make gives null and
            // everything is hidden.
            GameObject made = shown > 0f ? Net() : null;
            if (made == null) { Hide(); return; }

            Vector3 eye; Quaternion turn; Vector3 scale;
            if (step == KwTrawlStep.Landing) (eye, turn, scale) = Hung(t, shown);
            else (eye, turn, scale) = Towed(owner.Tow, rope);

            Place(made, eye, turn, scale, dt);
            Tow(eye, rope, owner.Speed);
        }

        public void Destroy()
        {
            if (net != null) Object.Destroy(net);
        }

        // --- the drum and its lead ---

        /// The rope's change in length turns the drum and the sheave; the roll on the drum grows with its load.
        private void Turn(KwTrawlStep step, float t, float rope)
        {
            float load = KwTrawlTune.Roll(step, t);
            // The roll's scale grows from 0.11 when empty to 0.23 when full, and Turn uses it as
            // the radius the rope leaves from.
            float diameter = Mathf.Lerp(0.11f, 0.23f, load);
            davit.localRotation = Quaternion.Euler(0f, KwTrawlTune.Swing(step, t), 0f);
            roll.localScale = new Vector3(1f, diameter, diameter);

            if (lastRope >= 0f)
            {
                // Rope paid out, less what the roll's growth accounts for, divided by the radius,
                // in degrees. Example: 0.1 of rope at 0.11 with no change in load turns the drum
                // about 52°.
                spin += (rope - lastRope - (load - lastRoll) * Wind) / diameter * Mathf.Rad2Deg;
                sheave += (rope - lastRope) / KwTrawlShapes.Sheave * Mathf.Rad2Deg;
            }
            lastRope = rope;
            lastRoll = load;
            // Repeat keeps the Euler angle within 0..360, while spin itself keeps accumulating.
            drum.localRotation = Quaternion.Euler(Mathf.Repeat(spin, 360f), 0f, 0f);
            wheel.localRotation = Quaternion.Euler(Mathf.Repeat(sheave, 360f), 0f, 0f);
        }

        /// Three points: from the roll's surface, through the heel (or the davit without one), to the top of the sheave.
        private void Lead()
        {
            if (drumLine == null) return;
            lead[0] = drum.position + winch.up * roll.localScale.y;      // the roll's surface
            lead[1] = heel != null ? heel.position : davit.position;     // the point it turns about
            lead[2] = wheel.position + davit.up * KwTrawlShapes.Sheave;  // the sheave's top
            KwTrawlLines.Through(drumLine, lead);
        }

        private static (Vector3, Quaternion, Vector3) Towed(KwTrawlTow tow, float rope) => (
            tow.At,
            Quaternion.LookRotation(tow.Way, Vector3.up) * Quaternion.Euler(tow.Pitch, 0f, 0f),
            KwTrawlTune.Bunch(rope));

        /// While landing, the net hangs below the sheave, facing away along the davit, wobbling as it settles.
        private (Vector3, Quaternion, Vector3) Hung(float t, float size)
        {
            Vector3 away = Vector3.ProjectOnPlane(davit.forward, Vector3.up);
            // With the davit pointing straight up or down the projection is near zero, so the
            // winch's forward is used and LookRotation never gets a zero vector.
            Quaternion upFront = Quaternion.LookRotation(away.sqrMagnitude > 0.0001f ? away.normalized : winch.forward, Vector3.up);
            Quaternion turn = upFront * Quaternion.Euler(90f + KwTrawlTune.Wobble(t), 0f, 0f);
            Vector3 scale = KwTrawlTune.Bunch(0.3f) * size;
            // 2.4 s is when the owner drops the catch, so the net flattens as it empties.
            if (t >= 2.4f) scale.z *= Emptied;
            // The net hangs lower as it grows: 0.12 + 0.3·size below the sheave, 0.42 at full
            // size.
            return (wheel.position + Vector3.down * (0.12f + 0.3f * size), turn, scale);
        }

        /// Places the net by its tow eye, easing its turn while it is shown.
        private void Place(GameObject made, Vector3 eye, Quaternion turn, Vector3 scale, float dt)
        {
            // When the net has just been hidden, it snaps to the turn rather than easing from a
            // stale rotation.
            turned = shown ? Quaternion.Slerp(turned, turn, 1f - Mathf.Exp(-dt / TurnEase)) : turn;
            Transform shape = made.transform;
            shape.localScale = scale;
            // Offsets the root so that the scaled, turned tow eye lands exactly on eye.
            shape.SetPositionAndRotation(eye - turned * Vector3.Scale(KwTrawlNet.TowLocal, scale), turned);
            if (!shown) made.SetActive(true);
            shown = true;
        }

        private void Tow(Vector3 eye, float rope, float speed)
        {
            if (towLine == null) return;
            // Sag falls from 1 at rest toward 0.1 as speed rises, and grows with rope from 0 at 1
            // m to full at 9 m. Example: a rope of 5 m gives half.
            float sag = Mathf.Lerp(1f, 0.1f, KwTrawlTune.Ease(speed / 4f)) * Mathf.Clamp01((rope - 1f) / 8f);
            KwTrawlLines.Sagged(towLine, tow, wheel.position, eye, sag);
        }

        private void Hide()
        {
            if (net != null && shown) net.SetActive(false);
            shown = false;
            // With no net, the tow line is a short straight drop of 0.35 below the sheave.
            if (towLine != null) KwTrawlLines.Sagged(towLine, tow, wheel.position, wheel.position + Vector3.down * 0.35f, 0f);
        }

        private GameObject Net()
        {
            // A new copy starts inactive; Place activates it once it has been positioned.
            if (net == null) { net = KwTrawlNet.Make(); net?.SetActive(false); }
            return net;
        }
    }
}
