namespace Broadside;

// One broadside order on one side: what it counted and what the reloads will be short of.
public struct KwVolley
{
    public bool Port;
    public int Aboard, Fired, Reloading, Empty, Reloads, Short;
    public string ShortOf;
}
