using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Triple channel dose map: a common factor teta scales the intensity X of all three channels (scanner light), chosen so that the three channel doses agree best.
    /// Channel names, units, ranges and validity are those of the density map it derives from.
    /// </summary>
    [System.ComponentModel.DisplayName("Dose map using triple channel intensity optimization")]
    [DisplayIconAttribute("DoseMapFromRGB")]
    public class BitmapColorMapFromCalibrationFunction_ChannelIntensity : BitmapColorMapFromCalibrationFunction_TripleChannelDensity
    {
        const double teta_Min = 0.2;
        const double teta_Max = 5.0;

        NewtonScalar ns_Solver = new NewtonScalar();

        public BitmapColorMapFromCalibrationFunction_ChannelIntensity() { }

        public BitmapColorMapFromCalibrationFunction_ChannelIntensity(BitmapColorMapFromCalibrationFunction_ChannelIntensity From) : base(From) { }

        /// <summary>
        /// The channel value X0 that teta keeps fixed: 0 scales the intensity X itself.
        /// </summary>
        protected virtual double X0 => 0;

        /// <summary>
        /// The channel value is taken to move with one factor teta in all three channels: X(teta) = X0 + teta s with
        /// s = X[c] − X0. The common teta is the one at which the three channel doses
        /// D(teta) = From(X(teta)) agree best, a stationary point of S = ½·Σ(Di − Dj)² over the pairs
        /// R-G, G-B and B-R; the channels returned are the doses at that teta, each scaled to 0..1
        /// by its channel range.
        /// </summary>
        public override ColorF ColorFMap(ColorF colF)
        {
            CalibrationFunction calFct = CalibrationFunction;
            Func<double, int, double[]>[] From = { calFct.FromRed.Fcts, calFct.FromGreen.Fcts, calFct.FromBlue.Fcts };
            double X0 = this.X0;
            double[] s = { colF.R - X0, colF.G - X0, colF.B - X0 };

            double teta = 1;
            try
            {
                // F is dS/dteta; with dD/dteta = From'(X)·s and d²D/dteta² = From''(X)·s², dF is
                // Σ (Di' − Dj')² + (Di − Dj)·(Di'' − Dj'').
                ns_Solver.F = delegate(double tx)
                {
                    tx = Math.Max(teta_Min, Math.Min(teta_Max, tx));
                    double[] D = new double[3], D1 = new double[3];
                    for (int c = 0; c < 3; c++)
                    {
                        double[] Dc = From[c](X0 + tx * s[c], 1);
                        D[c] = Dc[0];
                        D1[c] = Dc[1] * s[c];
                    }
                    return (D[0] - D[1]) * (D1[0] - D1[1]) + (D[1] - D[2]) * (D1[1] - D1[2]) + (D[2] - D[0]) * (D1[2] - D1[0]);
                };

                ns_Solver.dF = delegate(double tx)
                {
                    tx = Math.Max(teta_Min, Math.Min(teta_Max, tx));
                    double[] D = new double[3], D1 = new double[3], D2 = new double[3];
                    for (int c = 0; c < 3; c++)
                    {
                        double[] Dc = From[c](X0 + tx * s[c], 2);
                        D[c] = Dc[0];
                        D1[c] = Dc[1] * s[c];
                        D2[c] = Dc[2] * s[c] * s[c];
                    }
                    return (D[0] - D[1]) * (D2[0] - D2[1]) + (D1[0] - D1[1]) * (D1[0] - D1[1])
                         + (D[1] - D[2]) * (D2[1] - D2[2]) + (D1[1] - D1[2]) * (D1[1] - D1[2])
                         + (D[2] - D[0]) * (D2[2] - D2[0]) + (D1[2] - D1[0]) * (D1[2] - D1[0]);
                };

                // Newton starts at teta = 1, the unperturbed film.
                teta = Math.Max(teta_Min, Math.Min(teta_Max, ns_Solver.solve(teta)));
                if (double.IsNaN(teta)) teta = 1;
            }
            catch (Exception)
            {
                // A failure of the solver or the calibration falls back to the unperturbed pixel
                // instead of aborting the whole map.
                teta = 1;
            }

            return ColorF.FromArgb(colF.A,
                                   (float)Range[ColorChannel.Red].ScaleTo01(From[0](X0 + teta * s[0], 0)[0]),
                                   (float)Range[ColorChannel.Green].ScaleTo01(From[1](X0 + teta * s[1], 0)[0]),
                                   (float)Range[ColorChannel.Blue].ScaleTo01(From[2](X0 + teta * s[2], 0)[0]),
                                   true
                                   );
        }

        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromCalibrationFunction_ChannelIntensity(this); }

        #endregion
    }
}
