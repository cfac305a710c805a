/*
 * Names what can bound a ladder, from solid to opening.
 */
namespace Broadside;

public enum KwLadderBoundKind { Solid, NoFloor, End, Ladder, Door, Doorway, Window, Opening }
