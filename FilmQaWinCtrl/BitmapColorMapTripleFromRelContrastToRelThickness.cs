using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Relative thickness from the net contrast, the drop of the pixel value below that of unexposed film: the measured net contrast of the pixel divided by the net contrast the calibration expects for the dose.
    /// </summary>
    [System.ComponentModel.DisplayName("Relative thickness map from net contrast")]
    public class BitmapColorMapTripleFromRelContrastToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapTripleFromRelContrastToRelThickness() : base()
        {
        }


        public BitmapColorMapTripleFromRelContrastToRelThickness(BitmapColorMapTripleFromRelContrastToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// t = (X0 − X) / (X0 − Xe) per channel, with X the pixel value, Xe the pixel value the
        /// calibration gives for the dose and X0 that of unexposed film. Example: X0 = 0.8,
        /// expected 0.5 and measured 0.47 give t = 0.33 / 0.3 = 1.1. The first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            Func<IDifferentiableScalarFunction, double, double, double> NetRatio = (To, Dose, Pixel) =>
            {
                double X0 = To.Fct(0);
                return (X0 - Pixel) / (X0 - To.Fct(Dose));
            };
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(NetRatio(CalibrationFunction.ToRed, colDblDose.R, colDblPixel.R)),
                                     (float)Range[ColorChannel.Green].ScaleTo01(NetRatio(CalibrationFunction.ToGreen, colDblDose.G, colDblPixel.G)),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(NetRatio(CalibrationFunction.ToBlue, colDblDose.B, colDblPixel.B)),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapTripleFromRelContrastToRelThickness(this); }

        #endregion
    }
}
