using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Relative thickness from the dose difference: the dose each channel reads from its own pixel value, relative to the dose of the dose map.
    /// </summary>
    [System.ComponentModel.DisplayName("Relative thickness map from dose difference")]
    public class BitmapColorMapTripleFromDoseDiffToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapTripleFromDoseDiffToRelThickness() : base()
        {
        }


        public BitmapColorMapTripleFromDoseDiffToRelThickness(BitmapColorMapTripleFromDoseDiffToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// t = 1 + (From(X) − D) / D per channel, with From(X) the dose the calibration gives for the
        /// pixel value X of that channel alone and D the dose of the dose map. Example: a channel
        /// reading 2.2 Gy where the map holds 2.0 Gy gives t = 1.1. The first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            Func<IDifferentiableScalarFunction, double, double, double> DoseRatio = (From, Dose, Pixel) => 1 + (From.Fct(Pixel) - Dose) / Dose;
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(DoseRatio(CalibrationFunction.FromRed, colDblDose.R, colDblPixel.R)),
                                     (float)Range[ColorChannel.Green].ScaleTo01(DoseRatio(CalibrationFunction.FromGreen, colDblDose.G, colDblPixel.G)),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(DoseRatio(CalibrationFunction.FromBlue, colDblDose.B, colDblPixel.B)),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapTripleFromDoseDiffToRelThickness(this); }

        #endregion
    }
}
