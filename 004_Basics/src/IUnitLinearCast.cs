namespace Basics {

    /// <summary>
    /// A cast that is linear in SI: value = SI * Multiplier + Setoff.
    /// </summary>
    public interface IUnitLinearCast : IUnitCast {

        double Multiplier { get; }

        double Setoff { get; }

        /// <summary>
        /// Converts an SI difference to this cast: the setoff cancels, so only the multiplier acts.
        /// </summary>
        double FromSI_diff(double SI);

        /// <summary>
        /// Converts a difference given in this cast to SI.
        /// </summary>
        double ToSI_diff(double Value);
    }
}
