using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Relative thickness from the optical density of the film layer whose thickness varies, the base fraction of the density of unexposed film being calculated per pixel so that the three channels agree best.
    /// </summary>
    [System.ComponentModel.DisplayName("Relative thickness map from optical density with calculated base fraction")]
    public class BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness : BitmapColorMapTripleFromDosePixelToRelThickness
    {
        public BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness() : base()
        {
        }


        public BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness(BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness From) : base(From)
        {
        }

        /// <summary>
        /// t = (d(X) − F d0) / (d(Xe) − F d0) per channel, as with the fixed fraction, but F in 0..1
        /// is calculated for each pixel as the value at which the thicknesses of the three channels
        /// agree best (least Σ(ti − tj)² over the pairs R-G, G-B and B-R, golden section search).
        /// The first argument is not used.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored, ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            CalibrationFunction CalibrationFunction = this.CalibrationFunction;
            IDifferentiableScalarFunction[] To = { CalibrationFunction.ToRed, CalibrationFunction.ToGreen, CalibrationFunction.ToBlue };
            double[] Dose = { colDblDose.R, colDblDose.G, colDblDose.B };
            double[] Pixel = { colDblPixel.R, colDblPixel.G, colDblPixel.B };
            double[] d = new double[3], de = new double[3], d0 = new double[3];
            for (int c = 0; c < 3; c++)
            {
                d[c] = X2d(Pixel[c]);
                de[c] = X2d(To[c].Fct(Dose[c]));
                d0[c] = X2d(To[c].Fct(0));
            }
            Func<double, int, double> t = (F, c) => (d[c] - F * d0[c]) / (de[c] - F * d0[c]);
            Func<double, double> S = F =>
            {
                double s = 0;
                for (int c = 0; c < 3; c++) s += (t(F, c) - t(F, (c + 1) % 3)) * (t(F, c) - t(F, (c + 1) % 3));
                return double.IsNaN(s) ? double.PositiveInfinity : s;
            };

            // Golden section search for the least spread on 0..1.
            double Golden = (Math.Sqrt(5) - 1) / 2;
            double a = 0, b = 1;
            double x1 = b - Golden * (b - a), x2 = a + Golden * (b - a);
            double S1 = S(x1), S2 = S(x2);
            for (int i = 0; i < 60; i++)
            {
                if (S1 <= S2) { b = x2; x2 = x1; S2 = S1; x1 = b - Golden * (b - a); S1 = S(x1); }
                else { a = x1; x1 = x2; S1 = S2; x2 = a + Golden * (b - a); S2 = S(x2); }
            }
            double Fraction = 0.5 * (a + b);

            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(t(Fraction, 0)),
                                     (float)Range[ColorChannel.Green].ScaleTo01(t(Fraction, 1)),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(t(Fraction, 2)),
                                     true
                                     );
        }

        #region IClonable

        override public object Clone() { return new BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness(this); }

        #endregion
    }
}
