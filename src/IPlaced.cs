namespace Broadside;

// A piece told when it has been placed.
public interface IPlaced
{
    void OnPlaced();
}
