/*
 * Interface giving implementers a single read-only DisplayName string.
 */
namespace GalteMex.ActiveDirectory.Library
{
    public interface IHaveDisplayName
    {
        string DisplayName { get; }
    }
}
