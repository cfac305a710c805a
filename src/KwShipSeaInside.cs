using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Reads where the sea stands across a launched hull: each ring's two side points at the waterline are
/// checked against the water, the line through them gives the ring's level, and the flood handover is
/// stepped for the hull and for each hold of KwFloodHolds.
public sealed class KwShipSeaInside : MonoBehaviour {
    /// Seconds between checks.
    private const float Every = 0.1f;
    /// Water levels at or below this count as no sea.
    private const float NoWater = -1000f;
    /// The least breadth a ring's side points are set apart.
    private const float Narrowest = 0.4f;
    /// The camera distance past which Update does not look.
    private const float Far = 150f;
    /// What Gap returns where no ring gives a reading.
    private const float NoGap = 99f;

    private readonly KwFloodHandover handover = new();
    /// <summary>
    /// Holds the list Set was handed, not a copy.
    /// </summary>
    private List<(float Station, Vector2[] Point)> rings = [];
    /// <summary>
    /// Far in the past, so the first Update looks at once, with its step capped to a second.
    /// </summary>
    private float at = -99f;
    private float[] halves = [];
    private float waterline;
    /// <summary>
    /// One cached water volume per side point, two per ring, and the last slot for the deck check.
    /// </summary>
    private WaterVolume[] seas = [];
    private KwShipFlood flood;

    /// Counts the looks Update has taken.
    public int Version { get; private set; }

    /// Each ring's station along the hull and its own points.
    public List<(float Station, Vector2[] Point)> Rings => this.rings;

    /// This hull's hold books, null without a flood.
    public KwFloodHolds Holds => this.Flood != null ? this.Flood.Holds : null;

    /// The handover's own reading, so the flood's gauge can show it through KwFloodHolds.
    public bool Sinking => this.handover.Sinking;

    /// Whether k reads as sea, for the flood's Share.
    public bool Sea(int k) => this.handover.Sea(k);

    /// <summary>
    /// Cached once found. While none is found, every read looks again.
    /// </summary>
    private KwShipFlood Flood => this.flood != null ? this.flood : (this.flood = GetComponent<KwShipFlood>());

    /// Each ring's surface normal in the ship's own frame, refreshed each time Update looks.
    public Vector2[] Normals { get; private set; } = [];

    /// Each ring's surface level along its own normal, same cadence as Normals.
    public float[] Levels { get; private set; } = [];

    /// Whether each ring's cut found the sea this time.
    public bool[] Found { get; private set; } = [];

    /// Arms the reader with the hull's rings and its waterline, and works out each ring's half breadth
    /// once here rather than every time Update looks.
    public void Set(List<(float Station, Vector2[] Point)> sections, float line) {
        int n = sections.Count;
        this.rings = sections;
        this.waterline = line;
        this.halves = new float[n];
        // Slot 2r is ring r's port point, 2r+1 its starboard, and 2n the flood's top point.
        this.seas = new WaterVolume[2 * n + 1];
        this.Normals = new Vector2[n];
        this.Levels = new float[n];
        this.Found = new bool[n];
        for (int r = 0; r < n; r++)
            this.halves[r] = Mathf.Max(KwSectionMath.Breadth(sections[r].Point, line), Narrowest) / 2f;
    }

    /// Whether the hold under a world point reads as sea.
    public static bool SeaAt(Component ship, Vector3 world) {
        KwShipSeaInside probe = ship.GetComponent<KwShipSeaInside>();
        KwFloodHolds holds = probe != null ? probe.Holds : null;
        // The hold is picked by the point's station along the hull's local z.
        return holds != null && probe.Sea(holds.At(ship.transform.InverseTransformPoint(world).z));
    }

    private void Update() {
        // While skipped, the time since the last look keeps growing, which the cap below bounds.
        if (Time.time - this.at < Every || Distant()) return;
        // The step handed on is capped at a second.
        float dt = Mathf.Min(Time.time - this.at, 1f);
        this.at = Time.time;
        // World up in the hull's frame. h is local forward with its part along up taken out.
        Vector3 up = this.transform.InverseTransformDirection(Vector3.up);
        Vector3 h = Vector3.forward - up.z * up;
        for (int r = 0; r < this.rings.Count; r++)
            this.Found[r] = this.Line(r, up, h.z > Every ? h / h.z : Vector3.forward);
        this.Decide(dt);
        this.Version++;
    }

    /// Cuts ring r's two side points against the water and keeps the line through them, its normal
    /// turned toward up, in the ship's own frame.
    private bool Line(int r, Vector3 up, Vector3 slide) {
        float z = this.rings[r].Station;
        float half = this.halves[r];
        // If either side finds no water, the ring is unread and its Normals and Levels keep their
        // last values.
        if (!this.Surface(2 * r, new Vector3(-half, this.waterline, z), slide, z, out Vector2 port)
            || !this.Surface(2 * r + 1, new Vector3(half, this.waterline, z), slide, z, out Vector2 starboard)) return false;
        Vector2 flat = starboard - port;
        // Perpendicular to the line from port to starboard. Where the two points nearly meet, up's
        // x and y stand in.
        Vector2 normal = flat.sqrMagnitude > 1e-6f ? new Vector2(-flat.y, flat.x).normalized : new Vector2(up.x, up.y).normalized;
        // Flipped so the normal never points against the hull's up.
        if (normal.x * up.x + normal.y * up.y < 0) normal = -normal;
        this.Normals[r] = normal;
        // The line's offset along its normal, taken at port. Starboard gives the same.
        this.Levels[r] = Vector2.Dot(normal, port);
        return true;
    }

    /// Reads the water level over a local point and carries it along slide to the ring's plane;
    /// false where no water is found.
    private bool Surface(int i, Vector3 local, Vector3 slide, float plane, out Vector2 point) {
        Vector3 world = this.transform.TransformPoint(local);
        // Sampled from sea level in world terms. Slot i's cached volume is passed by ref so it is
        // reused.
        float level = Floating.GetWaterLevel(new Vector3(world.x, SeaLevel, world.z), ref this.seas[i]);
        Vector3 map = this.transform.InverseTransformPoint(new Vector3(world.x, level, world.z));
        // Shifts the point along slide onto z equal to the ring's station. Slide's z is 1, so it
        // lands exactly there.
        map += slide * (plane - map.z);
        point = new Vector2(map.x, map.y);
        // The point is written even on failure, but the false return keeps Line from using it.
        return level > NoWater;
    }

    /// Steps the flood handover: the hull's sinking first, then each hold.
    private void Decide(float dt) {
        KwFloodHolds holds = this.Holds;
        if (holds == null || this.Flood == null) return;
        // Sinking is stepped before any hold.
        this.handover.Sink(this.DeckUnder(this.Flood), this.Flood.Share, dt);
        for (int k = 0; k < holds.Holds; k++) {
            // A hold's gap is only measured while the sea still reaches it.
            this.handover.Step(k, holds.Holds, holds.Wet(k), holds.VolumeOf(k),
                holds.Wet(k) ? this.Gap(holds, k) : 0f, dt);
        }
    }

    /// How far, on average, the rings inside hold k that found the sea read above the hold's own level
    /// plane, or NoGap where none does.
    private float Gap(KwFloodHolds holds, int k) {
        Vector3 normal = holds.Up;
        // Widened by 0.01 at each end, so a ring on a boundary counts for both holds beside it.
        float aft = holds.Aft(k) - 0.01f;
        float fore = holds.Fore(k) + 0.01f;
        float secured = holds.LevelOf(k);
        float sum = 0;
        int n = 0;
        for (int r = 0; r < this.rings.Count; r++) {
            float station = this.rings[r].Station;
            // Rings or a hold plane nearly edge-on, with y under 0.1, are left out to keep the
            // division steady.
            if (station < aft || station > fore || !this.Found[r]
                || Mathf.Abs(this.Normals[r].y) < 0.1f || Mathf.Abs(normal.y) < 0.1f) continue;
            // The water's height over the plane's at this station, each read as y = (level −
            // n.z·z)/n.y. For example, level 2 on normal y 1 over a flat plane at 1.5 gives 0.5.
            sum += this.Levels[r] / this.Normals[r].y - (secured - normal.z * station) / normal.y;
            n++;
        }
        return n > 0 ? sum / n : NoGap;
    }

    /// Whether the water stands above the flood's top point.
    private bool DeckUnder(KwShipFlood flooding) {
        Vector3 top = this.transform.TransformPoint(flooding.Top);
        // Uses the last seas slot, apart from the ring points.
        return Floating.GetWaterLevel(new Vector3(top.x, SeaLevel, top.z), ref this.seas[this.seas.Length - 1]) > top.y;
    }

    /// Whether the local camera is too far off the hull for the reading to matter.
    private bool Distant() =>
        GameCamera.instance != null && (GameCamera.instance.transform.position - this.transform.position).sqrMagnitude > Far * Far;

    /// The world's water level, 30 without a zone system.
    private static float SeaLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}
