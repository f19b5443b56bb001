/*
 * Gives readable labels for the grid smoothing correlation modes of the scanner calibration, so
 * that lists can show words instead of enum member names.
 */
using System;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Texts of the <see cref="ScannerColorCalibration"/> modes.
    /// </summary>
    public static class ScannerColorCalibrationExtensions
    {
        public static string DisplayName(this ScannerColorCalibration.GridSmoothingCorrelationModes Mode)
        {
            switch (Mode)
            {
                case ScannerColorCalibration.GridSmoothingCorrelationModes.Independent:
                    return "channels independent";
                case ScannerColorCalibration.GridSmoothingCorrelationModes.Joint:
                    return "channels joint";
                default:
                    // Any other value, including a number outside the declared members, shows as
                    // its enum text.
                    return Mode.ToString();
            }
        }
    }
}
