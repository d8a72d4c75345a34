/*
 * Interface giving implementers a single read-only ShortMessage string.
 */
namespace GalteMex.ActiveDirectory.Library
{
    public interface IExceptionWithShortMessage
    {
        string ShortMessage { get; }
    }
}
