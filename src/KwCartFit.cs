/*
 * Names the four answers to whether something fits a cart.
 */
namespace Broadside;

public enum KwCartFit { NotReady, Fits, Full, TooBig }
