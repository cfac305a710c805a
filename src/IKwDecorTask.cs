namespace Broadside;

// A piece of decorating work done a step at a time; Step is true while there is more to do.
public interface IKwDecorTask
{
    bool Step();
}
