using System;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// <summary>A player's two arms, found by their bones' names.</summary>
public sealed class KwHelmArms
{
    public readonly KwHelmArm Left;
    public readonly KwHelmArm Right;

    private KwHelmArms(KwHelmArm left, KwHelmArm right)
    {
        Left = left;
        Right = right;
    }

    /// <summary>
    /// The order matters: indices 0 to 3 are the left arm and 4 to 7 the right, each as upper,
    /// fore, hand and attach, as read below.
    /// </summary>
    private static readonly string[] Bones =
    {
        "LeftArm", "LeftForeArm", "LeftHand", "LeftHand_Attach",
        "RightArm", "RightForeArm", "RightHand", "RightHand_Attach"
    };

    /// <summary>The two arms of a player, by their bones' names, or null when a bone is missing.</summary>
    public static KwHelmArms? Of(Player player)
    {
        var root = player.m_visual != null ? player.m_visual.transform : player.transform;
        var bone = new Transform[Bones.Length];
        for (var i = 0; i < Bones.Length; i++)
        {
            var found = BundlePrefabs.GameMaterials.Find(root, Bones[i]);
            // One missing bone gives no arms at all, never half a pair.
            if (found == null)
                return null;
            bone[i] = found;
        }

        return new KwHelmArms(new KwHelmArm(bone[0], bone[1], bone[2], bone[3], -1),
            new KwHelmArm(bone[4], bone[5], bone[6], bone[7], 1));
    }
}

/// <summary>A player's arm on one side: three bones and the grip.</summary>
public sealed class KwHelmArm
{
    private readonly float side; // -1 left, +1 right
    private readonly Transform upper;
    private readonly Transform lower;
    private readonly Transform hand;
    private readonly Transform grip;

    public KwHelmArm(Transform upper, Transform lower, Transform hand, Transform grip, float side)
    {
        this.upper = upper;
        this.lower = lower;
        this.hand = hand;
        this.grip = grip;
        this.side = side;
    }

    public Vector3 Grip => grip.position;

    /// <summary>
    ///     Bends the arm so the grip is at the target: all the way when <paramref name="weight" /> is 1,
    ///     not at all when 0. The elbow points away from the body and down, the way elbows do, rather
    ///     than where the bones happened to bend last frame.
    /// </summary>
    public void Reach(Vector3 target, float weight, Transform body)
    {
        // A weight of 0.5 aims at the midpoint between where the grip is and the target.
        var point = Vector3.Lerp(grip.position, target, weight);
        var elbow = Elbow(point, body);
        // Twice: the second pass is measured against where the first one ended up.
        for (var i = 0; i < 2; i++)
            LimbIk.TwoBoneIk.Solve(upper, lower, hand, point - (grip.position - hand.position), elbow);
    }

    private Vector3 Elbow(Vector3 goal, Transform body)
    {
        var root = upper.position;
        var reach = goal - root;
        // The elbow is pushed out to its own side (0.7), back (0.5) and down (0.3), with the part
        // along the reach removed. If little is left (under 0.1 m), it points straight out to the
        // side.
        var swing = Vector3.ProjectOnPlane(body.right * (side * .7f) - body.forward * .5f + Vector3.down * .3f,
            reach.normalized);
        if (swing.sqrMagnitude < .01f)
            swing = body.right * side;
        // The pole sits 0.3 m out from the middle of the reach.
        return root + reach * .5f + swing.normalized * .3f;
    }
}

/// <summary>
///     Walking the player to a spot on the ship, and turning them. Where they stand is kept in the
///     ship's own coordinates, so a drifting ship does not cost a step.
/// </summary>
public sealed class KwHelmFeet
{
    private const float Arrive = 0.06f; // meters from the spot: close enough to stop
    private const float Restart = 0.28f; // how far the spot or the feet may have drifted before walking again
    private const float Slow = 0.3f; // meters from the spot at which the stride has slowed to its walk
    private const float Stride = 0.4f; // the pace once arrived, against 1 before
    private const float GiveUp = 0.6f; // seconds stuck before the spot is taken as where they are
    private const float Still = 0.1f; // m/s below which the feet count as stuck
    private const float TurnRate = 540f; // degrees a second
    private const float Walking = 0.5f; // the least of a direction for it to steer the turning

    private bool arrived; // at the spot once: stand still there, however the ship has drifted
    private float stuck;
    private bool settled; // arrived and standing still: the feet are put down, and the spot reads in the ship's frame
    private Vector3 restFeet;
    private Vector3 restSpot;
    private Vector3 lastFeet; // in the ship's own frame, last frame's

    public void Start(Transform ship, Player me)
    {
        arrived = false;
        settled = false;
        stuck = 0;
        lastFeet = ship.InverseTransformPoint(me.transform.position);
    }

    public void Steer(Transform ship, Vector3 spot, bool crowded, Player me)
    {
        var step = spot - me.transform.position;
        // Only horizontal distance counts, so a pitching deck does not read as being off the spot.
        step.y = 0;
        var distance = step.magnitude;
        var stride = arrived ? Stride : 1;
        var stay = Stays(ship, spot, me, distance, crowded);
        // Speed eases in over the last 0.3 m. At 0.15 m from the spot it is 0.5; once arrived it
        // is capped at 0.4.
        me.m_moveDir = stay || distance < .0001f ? Vector3.zero : step / distance * Mathf.Min(stride, distance / Slow);
    }

    private bool Stays(Transform ship, Vector3 at, Player me, float distance, bool crowded)
    {
        var spot = ship.InverseTransformPoint(at);
        var feet = ship.InverseTransformPoint(me.transform.position);
        // Speed in the ship's frame per fixed step, so it assumes one call per fixed update. The
        // Max keeps a zero step from dividing by zero.
        var moved = (feet - lastFeet).magnitude / Mathf.Max(Time.fixedDeltaTime, .0001f);
        // Updated on every call, before any early return, so the next speed is measured from this
        // frame.
        lastFeet = feet;
        // Standing still with the spot and the feet as they were: the player keeps the exact point
        // they were put on. Measured in the ship's own coordinates, so a ship drifting carries both
        // along instead of costing a step.
        if (settled && !crowded)
        {
            if ((spot - restSpot).magnitude < Restart)
                if ((feet - restFeet).magnitude < Restart)
                    return true;
        }

        // Under 0.1 m/s the stuck time builds up. After 0.6 s the player stays where they are,
        // taken as arrived.
        stuck = moved < Still ? stuck + Time.fixedDeltaTime : 0;
        if (distance < Arrive || stuck > GiveUp)
        {
            settled = true;
            arrived = true;
            stuck = 0;
            restSpot = spot;
            restFeet = feet;
            return true;
        }

        // arrived stays true, since only Start resets it. Walking again after arriving keeps the
        // slower stride and faces the bow.
        settled = false;
        return false;
    }

    /// <summary>Turns toward the direction they are walking, or toward the bow once arrived; returns the turn rate in radians a second.</summary>
    public float Face(Vector3 bow, Player me, float dt)
    {
        var heading = me.m_moveDir;
        // Only a move of more than 0.5 steers the turn, so a slow shuffle near the spot still
        // faces the bow.
        var toward = !arrived && heading.magnitude > Walking ? heading : bow;
        toward.y = 0;
        if (toward.sqrMagnitude < 1e-6f)
            return 0; // nothing to turn with, from either
        var wanted = Quaternion.LookRotation(toward);
        var angle = Utils.GetYawDeltaAngle(me.transform.rotation, wanted);
        // Turns at most 540 degrees a second, so at a 0.02 s step that is 10.8 degrees.
        me.transform.rotation = Quaternion.RotateTowards(me.transform.rotation, wanted, TurnRate * dt);
        // The angle is from before this frame's turn. Within 1 degree the rate reads as zero.
        return Mathf.Abs(angle) <= 1 ? 0 : TurnRate * Mathf.Sign(angle) * Mathf.Deg2Rad;
    }
}

/// <summary>
///     Where the player puts their hands on the wheel's handles, and how they lean and twist.
/// </summary>
public readonly struct KwHelmHold
{
    public KwHelmHold(Vector3? left, Vector3? right, float lean, float twist)
    {
        Left = left;
        Right = right;
        Lean = lean;
        Twist = twist;
    }

    public Vector3? Left { get; } // null: nothing for that hand to hold, so it hangs by the body

    public Vector3? Right { get; }

    public float Lean { get; }

    public float Twist { get; }
}

/// <summary>
///     The key hints beside the game's own while the local player steers one of these ships:
///     pushing off and bailing.
/// </summary>
public static class KwHelmKeys
{
    public const string Container = "Broadside_HelmKeys";
    public const string Template = "CombatHints/Keyboard/PrimaryAttack";
    private static GameObject? list;
    private static KeyHints? missing; // a hints object already tried and refused, so not asked again

    private static readonly (string Name, string Key, string Words)[] Lines =
    {
        ("Broadside_Nudge", "H", "Push off"),
        ("Broadside_Bail", "B", "Bail (in the flooded hold)")
    };

    private static Ship? steered; // what was last seen controlled, so the check is not paid for every frame
    private static bool ours;

    /// <summary>
    ///     Puts a ticker on an object of its own that keeps the hints in step with steering; nothing
    ///     where there is no graphics device.
    /// </summary>
    public static void Install()
    {
        // Without a graphics device there is no HUD to hint on.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        var host = new GameObject("Broadside_HelmKeysTicker");
        // Kept across scene loads, so one ticker serves the whole session.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<KwHelmKeysTicker>();
    }

    public static void Tick()
    {
        // The list is only built once it is needed; while inactive, only an existing list is
        // hidden.
        var active = Steering() && Clear();
        var shown = active ? List() : list;
        // SetActive is called only when the state changes.
        if (shown != null && shown.activeSelf != active)
            shown.SetActive(active);
    }

    private static bool Steering()
    {
        var player = Player.m_localPlayer;
        var ship = player != null && !player.IsDead() ? player.GetControlledShip() : null;
        if (ship != steered)
            (steered, ours) = (ship, ship != null && ship.GetComponent<KwShipBody>() != null);
        return ship != null && ours;
    }

    private static bool Clear()
    {
        return !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible() && !Hud.InRadial()
               && !Game.IsPaused() && (Chat.instance == null || !Chat.instance.IsChatDialogWindowVisible());
    }

    private static GameObject? List()
    {
        var hintsObject = KeyHints.instance;
        // A list destroyed with its parent compares equal to null under Unity's ==, so it is made
        // again under the new hints object.
        if (list != null || hintsObject == null || hintsObject == missing)
            return list;
        // Taken from the game's own key hints rather than built from nothing.
        var template = hintsObject.transform.Find(Template);
        if (template == null)
        {
            missing = hintsObject; // looked for again for a hints object that is a different one
            Log.Warn("Helm key list off: the game's key hints have no " + Template + ".");
            return null;
        }

        return list = Make(hintsObject.transform, template);
    }

    private static GameObject Make(Transform hints, Transform template)
    {
        var row = new GameObject(Container, typeof(RectTransform));
        var transform = (RectTransform)row.transform;
        // false keeps local values, so the anchors below are set against the hints rect.
        transform.SetParent(hints, false);
        transform.anchorMin = Vector2.zero;
        transform.anchorMax = Vector2.one;
        transform.pivot = new Vector2(1, 0);
        transform.offsetMin = Vector2.zero;
        transform.offsetMax = Vector2.zero;
        var layout = row.AddComponent<HorizontalLayoutGroup>();
        // Spacing and alignment come from the template's own row when it has a layout group;
        // otherwise 40 and middle-right.
        var container = template.parent != null ? template.parent.GetComponent<HorizontalLayoutGroup>() : null;
        layout.spacing = container != null ? container.spacing : 40f;
        layout.childAlignment = container != null ? container.childAlignment : TextAnchor.MiddleRight;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        foreach (var (name, key, words) in Lines)
            Line(row.transform, template.gameObject, name, key, words);
        // Built hidden; Tick shows it while steering.
        row.SetActive(false);
        return row;
    }

    private static void Line(Transform row, GameObject template, string name, string key, string words)
    {
        var line = UnityEngine.Object.Instantiate(template, row, false);
        line.name = name;
        // A copy takes the template's active state, so it is switched on here.
        line.SetActive(true);
        Set(line.transform, "Text", words);
        Set(line.transform, "key_bkg/Key", key);
    }

    private static void Set(Transform line, string path, string text)
    {
        var child = line.Find(path);
        var label = child != null ? child.GetComponent<TMPro.TMP_Text>() : null;
        // A missing child or label leaves that line with the template's own text.
        if (label != null)
            label.text = text;
    }
}

/// <summary>The key hints' owner, ticking them every frame.</summary>
public sealed class KwHelmKeysTicker : MonoBehaviour
{
    private void Update()
    {
        try
        {
            // An exception in Tick goes to the guard's report instead of leaving Update unhandled.
            KwHelmKeys.Tick();
        }
        catch (Exception e)
        {
            PatchGuard.Guard.Report(e, "Broadside helm keys");
        }
    }
}
