using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Relative thickness from the optical density of the film layer whose thickness varies, the base being a fixed fraction of the density of unexposed film.
    /// </summary>
    [System.ComponentModel.DisplayName("Relative thickness map from optical density with fixed base fraction")]
    public class BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness() : base()
        {
        }


        public BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness(BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// Fraction of the density of unexposed film that belongs to the base, which does not vary
        /// with the thickness; 0 gives the plain density ratio, 1 the net density ratio.
        /// </summary>
        public static double Fraction = 0.5;

        /// <summary>
        /// t = (d(X) − F d0) / (d(Xe) − F d0) per channel, with d = −log10, X the pixel value, Xe the
        /// pixel value the calibration gives for the dose, d0 the density of unexposed film and F
        /// the fixed <see cref="Fraction"/>. The first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            double F = Fraction;
            Func<IDifferentiableScalarFunction, double, double, double> LayerRatio = (To, Dose, Pixel) =>
            {
                double db = F * X2d(To.Fct(0));
                return (X2d(Pixel) - db) / (X2d(To.Fct(Dose)) - db);
            };
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(LayerRatio(CalibrationFunction.ToRed, colDblDose.R, colDblPixel.R)),
                                     (float)Range[ColorChannel.Green].ScaleTo01(LayerRatio(CalibrationFunction.ToGreen, colDblDose.G, colDblPixel.G)),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(LayerRatio(CalibrationFunction.ToBlue, colDblDose.B, colDblPixel.B)),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness(this); }

        #endregion
    }
}
