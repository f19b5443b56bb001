using System;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Smoothing of values along the positions of a calibration grid by a function of the position
    /// (e.g. a fitted curve); <see cref="ScannerColorCalibration.GridXSmootherType"/> names the type
    /// used along the lateral (X) grid.
    /// </summary>
    public interface IGridSmootherFunction
    {
        /// <summary>
        /// The smoothed values at the given positions; Position and Value have the same length.
        /// </summary>
        double[] Smooth(double[] Position, double[] Value);
    }
}
