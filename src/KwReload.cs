/*
 * Names six reload states, Ready through Gone, as a plain enum with no behaviour.
 */
namespace Broadside;

public enum KwReload { Ready, Wait, Asked, Begun, Short, Gone }
