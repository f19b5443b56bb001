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

    }
}
