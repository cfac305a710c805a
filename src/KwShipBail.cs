using Hotkeys;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Bailing. A player who stands in a flooded hold and holds B scoops a
/// bucket of water out of it every second. Each scoop costs stamina. The
/// water is taken out by the ship's owner over RPC.
/// </summary>
public sealed class KwShipBail : MonoBehaviour
{
    public const string Rpc = "KW_Bail";
    private const float Every = 1f;
    private const float Bucket = 0.012f;
    private const float Stamina = 3f;
    // Arm's length: the water must reach within this far below the player.
    private const float Reach = 1.2f;
    // How far below the lowest deck a player must stand to be in the hold.
    private const float UnderDeck = 0.3f;
    // The point tested for being inside the hull sits this far above the feet.
    private const float Feet = 0.3f;
    // Less water than this is no water.
    private const float Least = 0.003f;

    private ZNetView view;
    private Ship ship;
    private KwShipFlood flood;
    private float deckLow = float.MaxValue;
    private float last = -99f;

    public void Set(KwShipFlood flood, KwBpHull hull)
    {
        var view = GetComponent<ZNetView>();
        var ship = GetComponent<Ship>();
        // The parameter flood is captured by the RPC handler below, so bailing goes to the flood
        // given here.
        this.view = view;
        this.ship = ship;
        this.flood = flood;
        deckLow = hull.DeckLow;

        if (view != null && view.IsValid())
        {
            view.Register<float, int>(Rpc, (sender, bucket, hold) =>
                PatchGuard.Guard.Run("Broadside bailing", () =>
                    flood.Bail(Mathf.Clamp(bucket, 0f, Bucket), hold)));
        }
    }

    private void Update()
    {
        var me = Player.m_localPlayer;

        if (me == null || ship == null || flood == null
            || !Hotkey.KeyHeld(KeyCode.B) || Typing.Active
            || !ship.IsPlayerInBoat(me) || !me.TakeInput())
        {
            return;
        }

        var why = Why(me, out var hold);

        // An empty reason means nothing to say, so only named reasons are shown, and once per key
        // press.
        if (why == null && Time.time - last >= Every)
        {
            Scoop(me, hold);
        }
        else if (!string.IsNullOrEmpty(why) && Input.GetKeyDown(KeyCode.B))
        {
            me.Message(MessageHud.MessageType.Center, why);
        }
    }

    // Null when bailing is possible. Otherwise it names what is missing, or
    // is empty when there is nothing to say.
    private string Why(Player me, out int hold)
    {
        hold = -1;

        var holds = flood != null ? flood.Holds : null;

        if (holds == null || !flood.Solved || flood.Volume < Least)
        {
            // Empty rather than null: bailing is refused silently while the flood is unsolved or
            // nearly dry.
            return "";
        }

        var local = transform.InverseTransformPoint(me.transform.position);

        if (!InHold(local))
        {
            return "Stand in the flooded hold to bail";
        }

        hold = holds.At(local.z);

        // The hold must hold water, and its surface must be within arm's reach.
        if (!holds.Wet(hold) || holds.VolumeOf(hold) < Least
            || holds.LevelOf(hold) - Vector3.Dot(holds.Up, local) <= -Reach)
        {
            return "No water to bail here: stand where the hold is flooded";
        }

        if (!me.HaveStamina(Stamina))
        {
            return "Too tired to bail";
        }

        return null;
    }

    // Below the lowest deck and inside the hull.
    private bool InHold(Vector3 local)
    {
        // The test point is lifted above the feet so a player standing on the hull bottom still
        // reads as inside.
        return local.y <= deckLow - UnderDeck && KwFloodLevel.Inside(flood.Slices, local + Vector3.up * Feet);
    }

    // The water is taken out by the ship's owner. The percentage shown is the
    // expected result.
    private void Scoop(Player me, int hold)
    {
        last = Time.time;
        view.InvokeRPC(Rpc, Bucket, hold);
        me.UseStamina(Stamina);
        me.m_zanim.SetTrigger("interact");

        var percent = Mathf.RoundToInt(100f
            * Mathf.Max(0f, flood.Volume - Bucket) / Mathf.Max(flood.Capacity, 0.001f));

        me.Message(MessageHud.MessageType.Center, string.Format("Bailing: the hold is {0}% flooded", percent));
    }
}
