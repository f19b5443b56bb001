using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// One relative thickness for all three channels: the optical densities of the three channels together against the densities the calibration expects for their doses.
    /// </summary>
    [System.ComponentModel.DisplayName("Single relative thickness map from dose map and calibration function")]
    public class BitmapColorMapSingleFromDosePixelToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapSingleFromDosePixelToRelThickness() : base()
        {
            Icon = Resources.Icons.PreDef.FilmRelThicknessConst;
        }


        public BitmapColorMapSingleFromDosePixelToRelThickness(BitmapColorMapSingleFromDosePixelToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// t = Σ d(X) / Σ d(Xe) over the three channels, written to all three, with d = −log10, X
        /// the pixel value and Xe the pixel value the calibration gives for the dose of that
        /// channel. The first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            double Measured = X2d(colDblPixel.R) + X2d(colDblPixel.G) + X2d(colDblPixel.B);
            double Expected = X2d(CalibrationFunction.ToRed.Fct(colDblDose.R)) + X2d(CalibrationFunction.ToGreen.Fct(colDblDose.G)) + X2d(CalibrationFunction.ToBlue.Fct(colDblDose.B));
            double t = Measured / Expected;
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(t),
                                     (float)Range[ColorChannel.Green].ScaleTo01(t),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(t),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapSingleFromDosePixelToRelThickness(this); }

        #endregion
    }
}
