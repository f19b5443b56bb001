/*
 * Extension methods that give each CalibrationFunctionEquationWinCtrl.CalibrationModes value a
 * short display label, a longer description and an icon bitmap for the UI. Four modes have
 * explicit entries in each method. Any other value falls back to its enum name as text and to the
 * empty icon.
 */
using Numerics;
using FilmQaWinCtrl;
using BasicsWinCtrl;
using Basics;


namespace FilmQaWinCtrl
{
    public static class CalibrationFunctionEquationWinCtrlExtensions
    {
        /// <summary>
        /// Gives the short label shown for a mode; an unlisted value is shown by its enum name, so
        /// adding a mode without a case here still displays something.
        /// </summary>
        public static string DisplayName(this CalibrationFunctionEquationWinCtrl.CalibrationModes mode)
        {
            switch(mode)
            {
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . AutoSelect                         : return "auto select";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelNoWeight              : return "single channel averaged pixel";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelSeparatePixelTotalLeastSquare : return "single channel separate pixels";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . MultiChannelNoWeight               : return "multi-channel";
            default: return mode.ToString();
            }
        }
        /// <summary>
        /// Gives the longer explanation, suited to a tooltip, for each mode; an unlisted value
        /// again falls back to its enum name.
        /// </summary>
        public static string Description(this CalibrationFunctionEquationWinCtrl.CalibrationModes mode)
        {
            switch(mode)
            {
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . AutoSelect                         : return "Automatically select available calibration mode with highes accuracy.";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelNoWeight              : return "Correlates calibration dose values vs averaged pixel value for each channel separately.";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelSeparatePixelTotalLeastSquare : return "Correlates calibration dose values vs all single pixel values for each channel separately.";
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . MultiChannelNoWeight               : return "Correlates multi-channel dose vs pixel values.";
            default: return mode.ToString();
            }
        }

        /// <summary>
        /// Renders the icon for the mode at the requested size, with a new bitmap from ToBitmap on
        /// each call.
        /// </summary>
        public static System.Drawing.Bitmap ToIconBitmap(this CalibrationFunctionEquationWinCtrl.CalibrationModes Mode, BasicsWinCtrl.IconSize Size)
        {
            switch(Mode)
            {
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelNoWeight              : return Resources.Icons.PreDef.CalibrationSingleChannel                       .ToBitmap(Size);
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . SingleChannelSeparatePixelTotalLeastSquare : return Resources.Icons.PreDef.CalibrationSingleChannelSeparatePixelTotalLeastSquare.ToBitmap(Size);
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . MultiChannelNoWeight               : return Resources.Icons.PreDef.CalibrationMultiChannel                        .ToBitmap(Size);
            case CalibrationFunctionEquationWinCtrl.CalibrationModes   . AutoSelect                         : return Resources.Icons.PreDef.CalibrationAutoSelect                          .ToBitmap(Size);
            // Unlisted modes get the empty icon instead of an exception, so the UI can still lay
            // out the item.
            default                                                      : return Resources.Icons.PreDef.Empty                                          .ToBitmap(Size);
            }
        }
}
}
