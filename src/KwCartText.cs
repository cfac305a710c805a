/*
 * Holds the lines the cart shows the player: refusal reasons chosen by KwCartLoad.Refusal, and
 * hover text that KwCartStore passes through Localization so its $ tokens are filled in.
 */
namespace Broadside;

/// <summary>What the cart says to the player.</summary>
public static class KwCartText
{
    /// <summary>
    /// Returned when some block of cells fits the crate but none of that size is free.
    /// </summary>
    public const string Full = "The cart has no room for this crate";
    public const string TooBig = "This crate is too big for the cart";
    public const string NotReady = "The cart is not ready yet";
    public const string NoRoom = "No room beside the cart to set the crate down";
    public const string Falling = "The crate is falling";

    public const string NothingIn = "The cart carries crates now: nothing more goes in here";

    /// <summary>
    /// The leading newline sets this under the crate's own hover text, which it is appended to.
    /// </summary>
    public static string UnloadLine => "\n" + KwArmWords.AltUse + " Unload beside the cart";

    public static string Draining(string name) => name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open\n<color=#888888>Take the goods out: the cart carries crates now, nothing more goes in</color>";

    public static string Empty(string cart) => cart + "\n<color=#888888>Carries crates: lower them onto it with a cargo crane</color>";
}
