namespace CyvoBex;

/// <summary>
/// Strength of the dynamics processing; Off leaves only the safety limiter.
/// </summary>
public enum DynamicsMode
{
    Off,
    Soft,
    Medium,
    High
}
