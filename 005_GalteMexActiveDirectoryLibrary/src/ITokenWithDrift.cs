/*
 * Exposes drift as a step count and as text, plus ResetDrift.
 */
namespace GalteMex.ActiveDirectory.Library
{
    public interface ITokenWithDrift
    {
        int DriftSteps { get; }
        string Drift { get; }
        void ResetDrift();
    }
}
