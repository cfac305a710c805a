/*
 * Holds the crane's and crate's player-facing strings as constants and builds the crane's hover
 * text. Hover reads the crane's Operating flag, operator id and crate id, and picks one control
 * line and an optional crate line.
 */
namespace Broadside;

// What a crane and a crate say to players, kept in one place.
public static class KwCraneText
{
    public const string CraneDescription = "A crane for loading and unloading ships. Work it with E like a ship's helm, one person"
        + " at a time; it lifts cargo and storage crates with everything inside, off ships and onto them.";

    public const string CrateDescription = "A crate for cargo, 24 slots. Only a cargo crane can lift it, with everything inside.";

    /// <summary>
    /// One action per line, joined by newlines; each key is a $KEY_ token in yellow bold, and Run
    /// and Use appear here as well as the movement keys.
    /// </summary>
    public const string KeyLines =
        "[<color=yellow><b>$KEY_Left</b></color>] [<color=yellow><b>$KEY_Right</b></color>]  Turn\n"
        + "[<color=yellow><b>$KEY_Forward</b></color>] [<color=yellow><b>$KEY_Backward</b></color>]  Boom out / in\n"
        + "[<color=yellow><b>$KEY_Jump</b></color>]  Raise the hook\n"
        + "[<color=yellow><b>$KEY_Crouch</b></color>]  Lower the hook\n"
        + "[<color=yellow><b>$KEY_Attack</b></color>]  Pick up a crate\n"
        + "[<color=yellow><b>$KEY_Block</b></color>]  Set the crate down\n"
        + "[<color=yellow><b>$KEY_Run</b></color>]  Faster\n"
        + "[<color=yellow><b>$KEY_Use</b></color>]  Leave the crane";

    public const string NotReady = "The crane is not ready yet";
    public const string Holding = "The hook already holds a crate";
    public const string NoCrate = "Lower the hook onto a crate";
    public const string InUse = "Someone has that crate open";
    public const string NoAnswer = "The crate did not answer";
    public const string Empty = "Nothing hangs from the hook";
    public const string Hanging = "The crate hangs from a crane";

    public static string Hover(KwCrane crane)
    {
        Player player = Player.m_localPlayer;
        ZDOID operatorId = crane.Operator;
        // Operating wins first; otherwise a missing operator or one equal to the local player's id
        // offers Work, and with no local player only a missing operator does.
        string line = crane.Operating ? "[<color=yellow><b>$KEY_Use</b></color>] Leave the crane"
            : operatorId.IsNone() || (player != null && operatorId == player.GetZDOID())
            ? "[<color=yellow><b>$KEY_Use</b></color>] Work the crane"
            : "<color=#888888>Someone is working the crane</color>";

        // Empty unless the crane holds a crate id, so the text is otherwise two lines.
        string crate = crane.Crate.IsNone() ? "" : "\nA crate hangs from the hook";
        return "Cargo crane\n" + line + crate;
    }
}
