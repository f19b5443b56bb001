/*
 * Extension methods on CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes give each
 * calibration mode a display label, a tooltip, an icon bitmap and flags for which data sources it
 * draws on. Every method is a standalone switch or comparison on the mode value, with no shared
 * state and no required call order. Four modes are handled explicitly, and any other value falls
 * back to its enum name, the empty icon, or false.
 */
using System;
using System.Drawing;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    public  static class CalibrationFromHyperScanWinCtrlExtensions
    {
        /// <summary>
        /// Gives the user-facing label for a mode; an unlisted value returns Mode.ToString(), which
        /// is the member name for a defined value or the number for an undefined cast value.
        /// </summary>
        public static string DisplayName( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode )
        {
            switch ( Mode )
            {
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel:
                    return "Hyper scan and single channel calibration";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromSingleChannel:
                    return "Single channel calibration";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAveragedCalibrationPatches:
                    return "Hyper scan calibration with simple calibration points";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanCorrectedCalibrationPatches:
                    return "Hyper scan calibration with corrected calibration points";
                default:
                    return Mode.ToString( );
            }
        }
        /// <summary>
        /// Holds its own copy of the same strings as DisplayName, so editing a label in one method
        /// leaves the other unchanged.
        /// </summary>
        public static string ToolTipText( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode )
        {
            switch ( Mode )
            {
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel:
                    return "Hyper scan and single channel calibration";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromSingleChannel:
                    return "Single channel calibration";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAveragedCalibrationPatches:
                    return "Hyper scan calibration with simple calibration points";
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanCorrectedCalibrationPatches:
                    return "Hyper scan calibration with corrected calibration points";
                default:
                    return Mode.ToString( );
            }
        }

        /// <summary>
        /// Picks the predefined icon that matches the mode and renders it at the requested Size;
        /// unlisted modes get the Empty icon rendered at that size.
        /// </summary>
        public static Bitmap ToIconBitmap( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode, IconSize Size )
        {
            switch ( Mode )
            {
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel:
                    return global::Resources.Icons.PreDef.CalibrationHyperScanAndSingleChannel.ToBitmap( Size );
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromSingleChannel:
                    return global::Resources.Icons.PreDef.CalibrationSingleChannel.ToBitmap( Size );
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAveragedCalibrationPatches:
                    return global::Resources.Icons.PreDef.CalibrationHyperScanAveragedCalibrationPatches.ToBitmap( Size );
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanCorrectedCalibrationPatches:
                    return global::Resources.Icons.PreDef.CalibrationHyperScanCorrectedCalibrationPatches.ToBitmap( Size );
                default:
                     // The fallback keeps unknown modes returning a rendered icon instead of
                     // throwing, so a list of modes can still be drawn.
                     return global::Resources.Icons.PreDef.Empty.ToBitmap( Size );
            }
        }

        /// <summary>
        /// True for the three modes that use hyper scan data, including the combined mode; false
        /// for CalibrationFromSingleChannel and any other value.
        /// </summary>
        public  static bool IncludesHyperScan( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode )
        {
            switch ( Mode )
            {
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel:
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAveragedCalibrationPatches:
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanCorrectedCalibrationPatches:
                    return true;

                default:
                    break;
            }

            return false;
        }

/// <summary>
/// True for the combined mode and the single-channel mode, so the combined mode also answers true
/// in IncludesHyperScan.
/// </summary>
public  static bool IncludesSingleChannel( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode )
        {
            switch ( Mode )
            {
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel:
                case CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromSingleChannel:
                    return true;

                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Differs from IncludesSingleChannel only for the combined mode:
        /// CalibrationFromHyperScanAndSingleChannel gives false here but true there, because it
        /// also uses hyper scan data.
        /// </summary>
        public static bool IsSingleChannelOnly( this CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes Mode )
        {
            return Mode == CalibrationFromHyperScanWinCtrl.CalibrationDisplayModes.CalibrationFromSingleChannel;
        }

    }
}
