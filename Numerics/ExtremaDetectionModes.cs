namespace Numerics
{
    /// <summary>Which local extrema of a profile are shown or used.</summary>
    public enum ExtremaDetectionModes
    {
        None = 0,
        Min = 1,
        Max = 2,
        Both = 3,
        /// <summary>Minima and maxima, as the profile at hand shows them.</summary>
        Dynamic = 4,
    }
}
