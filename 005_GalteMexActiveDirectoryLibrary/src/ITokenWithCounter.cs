/*
 * Read-only Counter property; SetCounter is the only member that changes it.
 */
namespace GalteMex.ActiveDirectory.Library
{
    public interface ITokenWithCounter
    {
        int Counter { get; }
        void SetCounter(int newCounter);
    }
}
