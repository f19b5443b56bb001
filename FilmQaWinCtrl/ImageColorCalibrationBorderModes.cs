using System;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// How an <see cref="ImageColorCalibration"/> treats image positions beyond its outermost
    /// calibrators along one axis.
    /// </summary>
    public enum ImageColorCalibrationBorderModes
    {
        /// <summary>The outermost calibrator applies up to the border of the calibrated region.</summary>
        BoundaryValue,
        /// <summary>Only the extent covered by reference data (calibrators with their averaging regions) is compensated.</summary>
        RestrictToReferenceData
    }
}
