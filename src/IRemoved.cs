namespace Broadside;

// A piece told before it is taken down.
public interface IRemoved
{
    void OnRemoved();
}
