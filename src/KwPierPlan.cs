using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A dock as it is to be laid: its sections and where each begins along the run. The dock
    /// runs flat along <see cref="Way"/>, with <see cref="Right"/> across it; sections are laid
    /// only in the gaps between docks already built at that height.
    /// </summary>
    public sealed class KwPierPlan
    {
        /// <summary>How far a piling is sunk into the bottom.</summary>
        public const float Embed = 0.3f;

        /// <summary>The shortest dock, in metres.</summary>
        public const float MinLength = 2f;

        /// <summary>The longest dock; a longer one is cut to this.</summary>
        public const float MaxLength = 40f;

        /// <summary>The longest single section; longer runs are cut into several.</summary>
        public const float MaxSection = 12f;

        /// <summary>How deep a piling may reach under the deck.</summary>
        public const float MaxPiling = 20f;

        /// <summary>How high a dock's deck may stand over the ground or the water.</summary>
        public const float MaxHigh = 8f;

        /// <summary>The step lengths are snapped to, in metres.</summary>
        public const float Step = 0.5f;

        /// <summary>The step a free dock's heading is snapped to, in degrees.</summary>
        public const float Degree = 1f;

        /// <summary>The shortest run worth laying a section on.</summary>
        private const float MinRun = 1f;

        /// <summary>How far above the deck the ground is probed from.</summary>
        private const float Above = 1.5f;

        public List<KwPierSpec> Sections { get; } = new List<KwPierSpec>();

        /// <summary>Where each section begins, in metres along the dock.</summary>
        public List<float> Offsets { get; } = new List<float>();

        private KwPierPlan(KwPierStart start, Vector3 way, float width, KwPierKind kind) { At = start.At; Way = way; Width = width; Kind = kind; Joined = start.OnDock; }

        public Vector3 At { get; }

        /// <summary>The way the dock runs, flat.</summary>
        public Vector3 Way { get; }

        /// <summary>
        /// Rotation that points a piece's forward along the run.
        /// </summary>
        public Quaternion Turn { get { return Quaternion.LookRotation(Way); } }

        /// <summary>Across it, to its right as the player faces it.</summary>
        public Vector3 Right { get { return Vector3.Cross(Vector3.up, Way); } }

        public float Width { get; }
        public KwPierKind Kind { get; }
        public bool Joined { get; }

        public float Length { get; private set; }

        /// <summary>Whether the dock was cut short to <see cref="MaxLength"/>.</summary>
        public bool Cut { get; private set; }

        /// <summary>How many docks lie wholly inside the run.</summary>
        public int Crosses { get; private set; }

        public Vector3 SectionAt(int index) { return At + Way * Offsets[index]; }

        public int Cost { get; private set; }

        /// <summary>Why the dock may not be built, or null when it may.</summary>
        public string Why { get; private set; }

        /// <summary>Keeps the first reason given.</summary>
        public void Refuse(string why)
        {
            // Later reasons are dropped, so whichever check runs first decides the message.
            if (Why == null) Why = why;
        }

        /// <summary>Plans a dock from its start to <paramref name="end"/>, checks it and prices it.</summary>
        public static KwPierPlan Make(KwPierStart start, Vector3 end, float width, KwPierKind kind,
            int seed, bool flash, bool stub = false)
        {
            Vector3 way = start.Way ?? Flat(end - start.At);
            var plan = new KwPierPlan(start, way.sqrMagnitude > 1e-6f ? way : Vector3.forward, width, kind);
            // With a fixed way, length is the end's projection on it and may be negative.
            // Otherwise it is the flat distance.
            float length = start.Way != null ? Vector3.Dot(end - start.At, plan.Way) : new Vector2(end.x - start.At.x, end.z - start.At.z).magnitude;

            // Searched up to Reach past the clamped end, so a dock just beyond the end is found
            // and can be met.
            var crossed = KwPierMeet.Crossings(start, plan.Way, width, Mathf.Min(length, MaxLength) + KwPierMeet.Reach);
            plan.Measure(length, crossed);
            // Runs after Measure, so a too-short or too-low reason takes precedence over the
            // start's own.
            if (start.Why != null) plan.Refuse(start.Why);
            plan.Lay(seed, crossed);
            // Checks and price come after Lay because both read the laid sections.
            KwPierChecks.Run(plan, flash);
            plan.Cost = KwPierCost.Amount(plan.Sections);
            // A stub ends with the start's reason alone, even null, replacing any reason found
            // above.
            if (stub) plan.Why = start.Why;
            return plan;
        }

        public static Vector3 Snap(KwPierStart start, Vector3 end)
        {
            Vector3 to = end - start.At;
            if (start.Way != null)
            {
                // Lengths snap to 0.5 m. A free dock also snaps its heading to whole degrees from
                // +z, so 3.26 m becomes 3.5 m.
                float along = Mathf.Round(Vector3.Dot(to, start.Way.Value) / 0.5f) * 0.5f;
                return start.At + start.Way.Value * along;
            }
            float deg = Mathf.Round(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg / Degree) * Degree;
            float m = Mathf.Round(new Vector2(to.x, to.z).magnitude / 0.5f) * 0.5f;
            return start.At + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * m;
        }

        private void Measure(float length, List<Vector2> crossed)
        {
            length = Mathf.Round(length / 0.5f) * 0.5f;
            Cut = length > MaxLength;
            Length = Mathf.Min(length, MaxLength);

            // End where a dock in reach past the end begins.
            Vector2 last = crossed.Count > 0 ? crossed[crossed.Count - 1] : Vector2.zero;
            // A dock that begins within Reach of the end and runs past it ends the plan at its
            // near edge. A length of 10 with a crossing of (10.6, 14) gives 10.6. Such a plan
            // skips the minimum length.
            bool joins_close = crossed.Count > 0 && last.y > Length && last.x <= Length + KwPierMeet.Reach;
            if (joins_close)
            {
                float meet = last.x;
                Length = meet;
                Cut = false;
            }
            // Counts only crossings lying strictly inside the run.
            Crosses = crossed.FindAll(s => s.x > 0f && s.y < Length).Count;

            if (!joins_close && Length < MinLength) Refuse($"Too short: a dock is at least {MinLength:0} m long");
            // A refused short plan is still raised to 2 m, so it has sections to lay and show.
            Length = joins_close ? Length : Mathf.Max(Length, MinLength);

            float over = At.y - KwPierAim.Sea;
            // The deck must stand at least 0.5 m above sea level.
            if (over < 0.5f) Refuse($"Too low: the deck would be {over:0.0} m over the sea ({0.5f:0.0} m at least)");
        }

        private void Lay(int seed, List<Vector2> crossed)
        {
            // Sections are laid only in the gaps between the docks the run crosses.
            float done = 0f;
            foreach (Vector2 s in crossed)
            {
                // Crossings are sorted and merged, so done only grows and a crossing at or past
                // the end stops the loop.
                if (s.x >= Length) break;
                Run(done, s.x, seed);
                done = Mathf.Max(done, s.y);
            }
            Run(done, Length, seed);
            if (Sections.Count == 0) Refuse("The docks already meet here");
        }

        /// <summary>
        /// Runs of equal length reaching from <paramref name="from"/> to <paramref name="to"/>,
        /// each no longer than <see cref="MaxSection"/>, so a long stretch is cut into several
        /// pieces of the same length rather than full ones and a short one.
        /// </summary>
        private void Run(float from, float to, int seed)
        {
            float stretch = to - from;
            // Gaps under 1 m get no section.
            if (stretch < MinRun) return;

            // The tolerance keeps a 24 m stretch at 2 sections despite float error. A 30 m stretch
            // gives 3 sections of 10 m, and any stretch over 1 m gives at least one.
            int count = Mathf.CeilToInt(stretch / MaxSection - 0.001f);
            float length = stretch / count;

            for (int i = 0; i < count; i++)
            {
                // Only the first section of a run starting at zero, off any dock, counts as not
                // joined.
                bool joins = i > 0 || from > 0f || Joined;
                Offsets.Add(from + length * i);
                // Seeds differ by 7919 per section within a plan.
                Sections.Add(new KwPierSpec(length, Width, joins, seed + Sections.Count * 7919,
                    Depths(from + length * i, length, joins)));
            }
        }

        private Vector2[] Depths(float from, float length, bool joined)
        {
            int count = KwPierSpec.StationsFor(length);

            // The offset a post is dropped at, for every station of a section this long — known
            // from its length alone, so the run is read at its decks before they are built.
            var shape = new KwPierSpec(length, Width, joined, 0, new Vector2[count]);
            float x = KwPierShape.PostX(shape, Kind);

            var depths = new Vector2[count];
            // A joined section leaves station 0 unprobed, at (0, 0). x is the left post's depth, y
            // the right one's.
            for (int i = joined ? 1 : 0; i < count; i++)
            {
                float along = from + KwPierShape.PostZ(shape, Kind, i);
                Vector3 point = At + Way * along;
                depths[i] = new Vector2(Depth(point - Right * x, along, i), Depth(point + Right * x, along, i));
            }
            return depths;
        }

        private float Depth(Vector3 point, float along, int station)
        {
            float deck = At.y;
            // The ray starts 1.5 m above the deck and reaches 20 m below it. It finds ground a
            // little above the deck, and a miss means deeper than a piling may go.
            if (!Physics.Raycast(new Vector3(point.x, deck + Above, point.z), Vector3.down,
                    out RaycastHit hit, Above + MaxPiling, Ground))
            {
                Refuse($"Too deep for pilings {along:0} m out ({MaxPiling:0} m at most)");
                return MaxPiling;
            }

            float bottom = hit.point.y;
            // Over water, height is measured to the sea surface rather than the bottom.
            float stand = Mathf.Max(bottom, KwPierAim.Sea);
            // Station 0 is allowed to sit on ground up to the deck.
            if (bottom > deck + 0.02f && station > 0) Refuse($"The ground rises through the dock {along:0} m out");
            else if (deck - stand > MaxHigh)
                Refuse($"Too high: the deck would stand {deck - stand:0.0} m over the " +
                       $"{(bottom >= KwPierAim.Sea ? "ground" : "water")} {along:0} m out ({MaxHigh:0} m at most)");
            // Piling length includes the 0.3 m sunk in. A deck at 5 over a bottom at 2 gives 3.3,
            // never below zero.
            return Mathf.Max(0f, deck - bottom + Embed);
        }

        private static readonly int Ground = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small");

        public string Key()
        {
            var inv = CultureInfo.InvariantCulture;
            string head = string.Join("|", At.ToString("F2"), Way.ToString("F3"), Kind.Id,
                Why != null ? "x" : "ok");
            return $"{head}|{string.Join(";", Sections.ConvertAll(s => s.ToString()))}|{Length.ToString("F1", inv)}";
        }

        /// <summary>
        /// A purely vertical vector becomes zero, which Make replaces with forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z).normalized; }
    }
}
