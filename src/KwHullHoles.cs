using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>"Damage was dealt to a ship piece." A hit on a piece that carries hull holes becomes a hole in the hull;
/// a burst's hit is first pointed at the burst's own centre by <see cref="KwHullBurst"/>.</summary>
[HarmonyPatch]
public static class KwHullDamagePatch
{
    /// <summary>"Damage was dealt to a ship piece." A hit the piece took is handed to its hull holes, except when it
    /// was refused, routed elsewhere, came from the ash ocean, or lands on the piece's own origin.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    [HarmonyPostfix]
    private static void Damaged(WearNTear __instance, float damage, HitData hitData, bool __result)
    {
        // A refused hit, a hit at or below zero damage, or one the router is already re-dealing
        // cuts no hole, so a routed hit is never counted twice.
        if (!__result || hitData == null || damage <= 0 || KwShipHitRouter.Routing)
            return;
        // Only pieces carrying hull holes take part; every other structure keeps its plain wear.
        if (!__instance.TryGetComponent(out KwHullHoles holes))
            return;
        // A blow that has sunk to the piece's own point has nothing left to find.
        if (hitData.m_hitType == HitData.HitType.AshlandsOcean ||
            (hitData.m_point - __instance.transform.position).sqrMagnitude < 0.0025f)
            return;
        // The piece's health is passed along with the damage so the hull can weigh the blow
        // against what the piece could take.
        Take(holes, hitData.m_point, hitData.m_dir, damage, __instance.m_health);
    }

    /// <summary>Hands the hit to the hull inside the ship body's guarded step.</summary>
    private static void Take(KwHullHoles holes, Vector3 point, Vector3 way, float damage, float health)
    {
        // The hole is cut inside the ship body's named step, so a throw there is handled by that
        // step rather than breaking the game's own damage call.
        KwShipBody.Step("Broadside hull holes", () => holes.Take(point, way, damage, health));
    }

    /// <summary>"A structure is being damaged." A hit the ship shot sends on is not dealt here; any other hit on a
    /// holed hull inside a burst is pointed at the burst's centre.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    [HarmonyPrefix]
    private static bool Sent(WearNTear __instance, HitData hit)
    {
        // A hit the ship shot takes over is dropped here, so the game never deals it as well.
        if (KwShipShot.Send(__instance, hit))
            return false;
        // The hit is moved before the game deals it, so the postfix on ApplyDamage sees the
        // burst's centre and way.
        KwHullBurst.Mend(__instance, hit);
        return true;
    }

    /// <summary>Opens the burst window around a projectile's area damage.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.DoAOE))]
    [HarmonyPrefix]
    private static void Bursting(Projectile __instance, Vector3 hitPoint)
        => KwHullBurst.Begin(hitPoint, __instance.m_vel, __instance.transform.forward);

    /// <summary>Closes the burst window, also when the area damage throws.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.DoAOE))]
    [HarmonyFinalizer]
    private static void Burst() => KwHullBurst.End();

    /// <summary>Opens the burst window around an area effect's hits.</summary>
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.CheckHits))]
    [HarmonyPrefix]
    private static void AreaBursting(Aoe __instance)
        => KwHullBurst.Begin(__instance.transform.position, Vector3.zero, Vector3.zero);

    /// <summary>Closes the burst window, also when the hit check throws.</summary>
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.CheckHits))]
    [HarmonyFinalizer]
    private static void AreaBurst() => KwHullBurst.End();
}

/// <summary>The window the burst's <see cref="WearNTear.Damage"/> calls live in, see <see cref="KwHullDamagePatch.Bursting"/>.
/// Static because the calls run on the main thread and never nest.</summary>
public static class KwHullBurst
{
    /// <summary>
    /// Set only between a prefix and its finalizer; a finalizer runs on throw too, so a failed
    /// burst never leaves it set.
    /// </summary>
    private static bool bursting;
    private static Vector3 centre, way;

    public static void Begin(Vector3 at, Vector3 velocity, Vector3 forward)
    {
        bursting = true;
        centre = at;
        // A still or near-still projectile has no usable velocity, so its forward stands in; an
        // area effect passes zero for both and its way stays zero.
        way = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : forward;
    }

    /// <summary>
    /// Centre and way are left as they were; nothing reads them while the window is closed.
    /// </summary>
    public static void End() => bursting = false;

    /// <summary>Inside a burst, a hit on a piece with hull holes takes the burst's centre and way.</summary>
    public static void Mend(WearNTear wear, HitData hit)
    {
        // Outside a burst, or on a piece without hull holes, the hit keeps its own point and way.
        if (!bursting || hit == null || wear.GetComponent<KwHullHoles>() == null)
            return;
        // Every hull piece in a burst is struck from the same centre, so one blast cuts where it
        // went off rather than at each piece's nearest face.
        hit.m_point = centre;
        hit.m_dir = way;
    }
}

/// <summary>One hole in a hull, kept in the frame of the piece it was cut in.</summary>
public readonly struct KwHullHole
{
    public KwHullHole(int part, Vector3 place, Vector3 normal, float radius)
    {
        Part = part;
        Place = place;
        Normal = normal;
        Radius = radius;
    }

    /// <summary>The blueprint index of the piece the hole was cut in, its places in that piece's own kit frame.</summary>
    public int Part { get; }
    public Vector3 Place { get; }
    public Vector3 Normal { get; }
    public float Radius { get; }
    public float Area => Mathf.PI * Radius * Radius;

    /// <summary>
    /// Positions are rounded to the millimetre before mixing, so a hole read back from its text
    /// keeps the same id; distinct holes can still share an id.
    /// </summary>
    public int Id => Part * 73856093 ^ Mathf.RoundToInt(Place.x * 1000) * 19349663
        ^ Mathf.RoundToInt(Place.y * 1000) * 83492791 ^ Mathf.RoundToInt(Place.z * 1000) * 668265263;

    /// <summary>Id and radius on one line.</summary>
    public string Key => Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
        + Radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the radius changes; part, place and normal stay, so the grown hole keeps its id.
    /// </summary>
    public KwHullHole Grown(float radius) => new(Part, Place, Normal, radius);
}

/// <summary>The ZDO's one line of text per value: holes are positions in a part's own frame, never a ZDOID or an
/// index that a reload could change; wear is a score per part.</summary>
public static class KwHullHoleText
{
    /// <summary>The word is part of the save format.</summary>
    public const string HolesKey = "kw_holes";
    public const string WearKey = "kw_hull_wear";
    private static readonly System.Globalization.CultureInfo Plain = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Stable hashes so every client looks up the same ZDO field.
    /// </summary>
    public static readonly int HolesHash = HolesKey.GetStableHashCode();
    public static readonly int WearHash = WearKey.GetStableHashCode();

    public static string Write(List<KwHullHole> holes)
    {
        var text = new System.Text.StringBuilder();
        foreach (KwHullHole hole in holes)
        {
            if (text.Length > 0)
                text.Append(';');
            // One hole is eight comma fields: part, place x y z, normal x y z, radius; Read drops
            // any line that is not exactly that.
            text.Append(hole.Part.ToString(Plain)).Append(',').Append(Join(hole.Place, "0.###")).Append(',')
                .Append(Join(hole.Normal, "0.##")).Append(',').Append(hole.Radius.ToString("0.###", Plain));
        }
        return text.ToString();
    }

    public static List<KwHullHole> Read(string text)
    {
        List<KwHullHole> holes = new();
        // A null or empty text gives no holes, since the one empty line fails the field count.
        foreach (string line in (text ?? "").Split(';'))
        {
            string[] fields = line.Split(',');
            if (fields.Length == 8 && int.TryParse(fields[0], System.Globalization.NumberStyles.Integer, Plain, out int part)
                && Numbers(fields, 1, out float[] n))
                holes.Add(new KwHullHole(part, new Vector3(n[0], n[1], n[2]), new Vector3(n[3], n[4], n[5]).normalized, n[6]));
        }
        return holes;
    }

    /// <summary>The score per part, keyed by the blueprint index of the piece.</summary>
    public static string WriteWear(Dictionary<int, float> wear)
    {
        var text = new System.Text.StringBuilder();
        foreach (KeyValuePair<int, float> part in wear)
        {
            if (text.Length > 0)
                text.Append(';');
            // One decimal is kept, so a score of 12.34 comes back as 12.3.
            text.Append(part.Key.ToString(Plain)).Append(':').Append(part.Value.ToString("0.#", Plain));
        }
        return text.ToString();
    }

    public static Dictionary<int, float> ReadWear(string text)
    {
        Dictionary<int, float> wear = new();
        foreach (string entry in (text ?? "").Split(';'))
        {
            string[] fields = entry.Split(':');
            // Malformed entries are skipped; a repeated part keeps its last score.
            if (fields.Length == 2 && int.TryParse(fields[0], System.Globalization.NumberStyles.Integer, Plain,
                    out int part) && float.TryParse(fields[1], System.Globalization.NumberStyles.Float, Plain, out float score))
                wear[part] = score;
        }
        return wear;
    }

    private static string Join(Vector3 v, string format) => v.x.ToString(format, Plain) + "," + v.y.ToString(format, Plain)
        + "," + v.z.ToString(format, Plain);

    /// <summary>Reads every field from <paramref name="from"/> on as a number; false if any is not one.</summary>
    private static bool Numbers(string[] fields, int from, out float[] numbers)
    {
        // Numbers is only called after the field count is checked, so the length here is never
        // negative.
        numbers = new float[fields.Length - from];
        for (int i = from; i < fields.Length; i++)
            if (!float.TryParse(fields[i], System.Globalization.NumberStyles.Float, Plain, out numbers[i - from]))
                return false;
        return true;
    }
}

/// <summary>The vessel's holes: a shared ZDO, so the holed ship is a shared fact and any client can plug it.</summary>
public sealed class KwHullHoles : MonoBehaviour
{
    /// <summary>The mend rpc, carrying the id of the hole to mend.</summary>
    public const string MendRpc = "KW_HoleMend";

    private float polled;
    private const float Poll = 0.5f;

    /// <summary>How far above the waterline a hole still counts as below it.</summary>
    private const float BelowWaterline = 0.2f;

    private ZNetView view;
    private Ship ship;
    private KwBlueprint blueprint;
    private KwHullPartMap map;
    private float waterline;
    private string text = "";

    /// <summary>The hull's patches, if any; their leaking list stands in for the holes.</summary>
    public KwHullPatches Patches { get; set; }
    /// <summary>
    /// Callers that ask what is leaking get the patches' view when a patch set is attached, not the
    /// raw holes.
    /// </summary>
    public List<KwHullHole> Leaking => Patches != null ? Patches.Leaking : Holes;

    public List<KwHullHole> Holes { get; private set; } = new();
    public int Version { get; private set; }

    /// <summary>The blueprint the hull was built from.</summary>
    public KwBlueprint Blueprint => blueprint;

    public void Set(KwBlueprint blueprint, float waterline)
    {
        view = GetComponent<ZNetView>();
        ship = GetComponent<Ship>();
        this.blueprint = blueprint;
        this.waterline = waterline;
        if (view == null || !view.IsValid())
            return;
        // Mend runs on whichever client gets the rpc; Mend itself returns unless that client owns
        // the ZDO.
        view.Register<int>(MendRpc, (_, id) =>
            PatchGuard.Guard.Run("Broadside hull mend", () => Mend(id)));
        // Read here, not through the change-check, which matches text against text it last returned.
        text = view.GetZDO().GetString(KwHullHoleText.HolesHash, "");
        List<KwHullHole> named = KwHullHoleText.Read(text);
        float now = Time.time;
        Holes = named;
        polled = now;
        Version++;
    }

    private void Update()
    {
        // The ZDO text is compared at most every half second rather than every frame.
        if (Time.time - polled < Poll)
            return;
        polled = Time.time;
        Read();
    }

    private void Read()
    {
        string loaded = view != null && view.IsValid() ? view.GetZDO().GetString(KwHullHoleText.HolesHash, "") : "";
        // Same text means same holes; only a changed string is parsed.
        if (loaded == text)
            return;
        // The count below the waterline is taken from the old holes first so the warning fires
        // only when that count rises.
        int below = Below(Holes);
        text = loaded;
        Holes = KwHullHoleText.Read(loaded);
        Version++;
        Player player = Player.m_localPlayer;
        // Only crew aboard this ship are warned, and on every client whose copy sees the new hole.
        if (Below(Holes) > below && player != null && ship != null && ship.IsPlayerInBoat(player))
            player.Message(MessageHud.MessageType.Center,
                "The hull is holed below the waterline! Patch it with a Wooden Repair Kit, bail with B in the hold", 0, null);
    }

    private int Below(List<KwHullHole> holes)
    {
        int count = 0;
        foreach (KwHullHole hole in holes)
            count += hole.Place.y < waterline + BelowWaterline ? 1 : 0;
        return count;
    }

    /// <summary>A ball struck the hull where it is at. The map is the blueprint's, built once: the ball's hit point
    /// and way are world, the piece map is kit.</summary>
    public void Take(Vector3 point, Vector3 way, float damage, float health, bool face = false)
    {
        // Only the owner writes holes, so two clients never cut the same hit into the ZDO.
        if (view == null || !view.IsValid() || !view.IsOwner() || blueprint == null)
            return;
        // The map is built once on first hit and reused; a later change of blueprint in Set keeps
        // the old map.
        map ??= KwHullPartMap.Of(blueprint);
        ZDO zdo = view.GetZDO();
        // Holes and wear are read fresh from the ZDO, not from the cached list, since another
        // owner may have written since.
        List<KwHullHole> holes = KwHullHoleText.Read(zdo.GetString(KwHullHoleText.HolesHash, ""));
        Dictionary<int, float> wear = KwHullHoleText.ReadWear(zdo.GetString(KwHullHoleText.WearHash, ""));
        Matrix4x4 into = Into();
        // Hit point and way are world; the map is in the hull's frame, so both are carried into it
        // first.
        if (!KwHullDamage.Take(map, holes, wear, into.MultiplyPoint3x4(point), into.MultiplyVector(way),
                damage, health, face))
            return;
        zdo.Set(KwHullHoleText.HolesHash, KwHullHoleText.Write(holes));
        zdo.Set(KwHullHoleText.WearHash, KwHullHoleText.WriteWear(wear));
        // Read refreshes the cached holes at once and raises the waterline warning for the owner
        // too.
        Read();
    }

    /// <summary>A hole of a given radius cut through the hull, on the owner.</summary>
    public void Pierce(Vector3 point, Vector3 way, float radius)
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || blueprint == null)
            return;
        map ??= KwHullPartMap.Of(blueprint);
        ZDO zdo = view.GetZDO();
        List<KwHullHole> holes = KwHullHoleText.Read(zdo.GetString(KwHullHoleText.HolesHash, ""));
        Dictionary<int, float> wear = KwHullHoleText.ReadWear(zdo.GetString(KwHullHoleText.WearHash, ""));
        Matrix4x4 into = Into();
        if (!KwHullDamage.Pierce(map, holes, wear, into.MultiplyPoint3x4(point), into.MultiplyVector(way), radius))
            return;
        zdo.Set(KwHullHoleText.HolesHash, KwHullHoleText.Write(holes));
        zdo.Set(KwHullHoleText.WearHash, KwHullHoleText.WriteWear(wear));
        Read();
    }

    /// <summary>World into the hull's kit frame, the ship's own body pose so the inverse is exact.</summary>
    private Matrix4x4 Into()
    {
        Rigidbody body = ship != null ? ship.m_body : null;
        // The transform's own inverse where there is no body.
        if (body == null)
            return transform.worldToLocalMatrix;
        // Built from the body's pose with unit scale, so any scale on the transform does not enter
        // the inverse.
        return Matrix4x4.TRS(body.position, body.rotation, Vector3.one).inverse;
    }

    private void Mend(int id)
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
            return;
        ZDO zdo = view.GetZDO();
        List<KwHullHole> holes = KwHullHoleText.Read(zdo.GetString(KwHullHoleText.HolesHash, ""));
        // The first hole with the id is mended; holes sharing an id are removed one per ask.
        int index = holes.FindIndex(hole => hole.Id == id);
        if (index < 0)
            return;
        int part = holes[index].Part;
        holes.RemoveAt(index);
        Dictionary<int, float> wear = KwHullHoleText.ReadWear(zdo.GetString(KwHullHoleText.WearHash, ""));
        // A part's wear is cleared only when its last hole is gone.
        if (!holes.Exists(hole => hole.Part == part))
            wear.Remove(part);
        zdo.Set(KwHullHoleText.HolesHash, KwHullHoleText.Write(holes));
        zdo.Set(KwHullHoleText.WearHash, KwHullHoleText.WriteWear(wear));
        Read();
    }

    /// <summary>Asks the owner to mend the hole with this id.</summary>
    public void AskMend(int id)
    {
        // The rpc goes to the owner; a hole already mended there is just not found.
        if (view != null && view.IsValid())
            view.InvokeRPC(MendRpc, id);
    }
}
