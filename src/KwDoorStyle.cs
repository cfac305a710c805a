/*
 * Names three door styles: plain, strapped and banded.
 */
namespace Broadside;

public enum KwDoorStyle { Plain, Strapped, Banded }
