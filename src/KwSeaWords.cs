/*
 * Constant messages, plus two builders that put a tool's name or a target's description into a
 * sentence.
 */
namespace Broadside;

// the lines the sea tools and the edit panel say
public static class KwSeaWords
{
    /// <summary>
    /// Shown when a kind serves the tool but turned the click down; DockOnly is used when no kind
    /// serves it.
    /// </summary>
    public const string Nothing = "Nothing this tool changes there on a launched ship";
    public const string Unchanged = "Nothing changed";
    public const string Panel = "the same on a launched ship where it floats, a workbench in range; its cost or refund is yours (hammer's remove: that part only)";

    /// <summary>
    /// Lowercased with the invariant culture so the name reads mid-sentence.
    /// </summary>
    public static string DockOnly(string tool) => "The " + KwToolWords.Name(tool).ToLowerInvariant() + " works only on the dry dock";
    public static string NearMiss(string what) => "Aim right at the " + what + " to remove it (the hull under it breaks the whole ship up)";
}
