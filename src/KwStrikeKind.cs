/*
 * Names four strike kinds, None, Target, Ground and Sea, as a plain enum.
 */
namespace Broadside;

public enum KwStrikeKind { None, Target, Ground, Sea }
