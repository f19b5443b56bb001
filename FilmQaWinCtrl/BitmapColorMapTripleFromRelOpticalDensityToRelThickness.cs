using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Relative thickness from the net optical density, the optical density above that of unexposed film: the measured net density of the pixel divided by the net density the calibration expects for the dose.
    /// </summary>
    [System.ComponentModel.DisplayName("Relative thickness map from net optical density")]
    public class BitmapColorMapTripleFromRelOpticalDensityToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapTripleFromRelOpticalDensityToRelThickness() : base()
        {
        }


        public BitmapColorMapTripleFromRelOpticalDensityToRelThickness(BitmapColorMapTripleFromRelOpticalDensityToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// t = (d(X) − d0) / (d(Xe) − d0) per channel, with d = −log10, X the pixel value, Xe the
        /// pixel value the calibration gives for the dose and d0 the density of unexposed film.
        /// Example: d0 = 0.3, expected density 0.8 and measured 0.85 give t = 0.55 / 0.5 = 1.1. The
        /// first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            Func<IDifferentiableScalarFunction, double, double, double> NetRatio = (To, Dose, Pixel) =>
            {
                double d0 = X2d(To.Fct(0));
                return (X2d(Pixel) - d0) / (X2d(To.Fct(Dose)) - d0);
            };
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(NetRatio(CalibrationFunction.ToRed, colDblDose.R, colDblPixel.R)),
                                     (float)Range[ColorChannel.Green].ScaleTo01(NetRatio(CalibrationFunction.ToGreen, colDblDose.G, colDblPixel.G)),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(NetRatio(CalibrationFunction.ToBlue, colDblDose.B, colDblPixel.B)),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapTripleFromRelOpticalDensityToRelThickness(this); }

        #endregion
    }
}
