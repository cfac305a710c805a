/*
 * Names five kinds of grid cell, from ground to blocked.
 */
namespace Broadside;

public enum KwCellKind { Ground, Deck, Water, Void, Blocked }
