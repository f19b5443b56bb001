using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Triple channel dose map: a common factor teta scales the contrast 1 − X of all three channels (film thickness), chosen so that the three channel doses agree best.
    /// </summary>
    [System.ComponentModel.DisplayName("Dose map using triple channel contrast optimization")]
    [DisplayIconAttribute("DoseMapFromRGB")]
    public class BitmapColorMapFromCalibrationFunction_TripleChannelContrast : BitmapColorMapFromCalibrationFunction
    {
        const double teta_Min = 0.2;
        const double teta_Max = 5.0;
        public static string NameColorChannel_Prefix = "Dose map";

        System.Func<double, int, double[]> FromR = null;
        System.Func<double, int, double[]> FromG = null;
        System.Func<double, int, double[]> FromB = null;

        NewtonScalar ns_Solver = new NewtonScalar();

        public BitmapColorMapFromCalibrationFunction_TripleChannelContrast() { Initialize(); UpdateData(); }

        public BitmapColorMapFromCalibrationFunction_TripleChannelContrast(BitmapColorMapFromCalibrationFunction_TripleChannelContrast From) : base(From) { Initialize(); }

        /// <summary>
        /// The handler runs once straight away and again on every calibration change, so FromR,
        /// FromG and FromB always belong to the current calibration.
        /// </summary>
        void Initialize()
        {
            EventHandler calibrationFunctionChangedHandler = delegate(object sender, EventArgs args)
            {
                CalibrationFunction calFct = CalibrationFunction;

                if (calFct.IsNotNullAndValid())
                {
                    FromR = calFct.FromRed.Fcts;
                    FromG = calFct.FromGreen.Fcts;
                    FromB = calFct.FromBlue.Fcts;
                }
                else
                {
                    FromR = null;
                    FromG = null;
                    FromB = null;
                }

                UpdateData();
            };

            CalibrationFunctionChanged += calibrationFunctionChangedHandler;

            calibrationFunctionChangedHandler(this, EventArgs.Empty);
        }

        void UpdateData()
        {
            CalibrationFunction calFct = CalibrationFunction;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Red);
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Green);
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Blue);

            // With a valid calibration the channels carry dose units and the dose ranges, without
            // one plain colour-channel units over 0..1.
            if (calFct.IsNotNullAndValid())
            {
                UnitId[ColorChannel.Red] = calFct.UnitId;
                UnitId[ColorChannel.Green] = calFct.UnitId;
                UnitId[ColorChannel.Blue] = calFct.UnitId;

                Range[ColorChannel.Red] = calFct.ToRed.Range;
                Range[ColorChannel.Green] = calFct.ToGreen.Range;
                Range[ColorChannel.Blue] = calFct.ToBlue.Range;
            }
            else
            {
                UnitId[ColorChannel.Red] = Basics.UnitId.ColorChannel;
                UnitId[ColorChannel.Green] = Basics.UnitId.ColorChannel;
                UnitId[ColorChannel.Blue] = Basics.UnitId.ColorChannel;

                Range[ColorChannel.Red] = RangeScalar.Zero2One;
                Range[ColorChannel.Green] = RangeScalar.Zero2One;
                Range[ColorChannel.Blue] = RangeScalar.Zero2One;
            }

            Icon = Resources.Icons.PreDef.DoseMapFromRGB;
        }

        public override bool IsValid()
        {
            return FromR != null && FromG != null && FromB != null;
        }

        /// <summary>
        /// The film contrast 1 − X is taken to scale with one factor teta in all three channels. The channel value then is X(teta) = X0 + teta s with
        /// X0 = 1 and s = X[c] - 1. The common teta is the one at which the three channel doses
        /// D(teta) = From(X(teta)) agree best, a stationary point of S = ½·Σ(Di − Dj)² over the pairs
        /// R-G, G-B and B-R; the channels returned are the doses at that teta, each scaled to 0..1
        /// by its channel range.
        /// </summary>
        public override ColorF ColorFMap(ColorF colF)
        {
            double[] X = { colF.R, colF.G, colF.B };
            System.Func<double, int, double[]>[] From = { FromR, FromG, FromB };
            double[] X0 = new double[3], s = new double[3];
            for (int c = 0; c < 3; c++)
            {
                X0[c] = 1;
                s[c] = X[c] - 1;
            }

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
                        double[] Dc = From[c](X0[c] + tx * s[c], 1);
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
                        double[] Dc = From[c](X0[c] + tx * s[c], 2);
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
                                   (float)Range[ColorChannel.Red].ScaleTo01(FromR(X0[0] + teta * s[0], 0)[0]),
                                   (float)Range[ColorChannel.Green].ScaleTo01(FromG(X0[1] + teta * s[1], 0)[0]),
                                   (float)Range[ColorChannel.Blue].ScaleTo01(FromB(X0[2] + teta * s[2], 0)[0]),
                                   true
                                   );
        }

        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromCalibrationFunction_TripleChannelContrast(this); }

        #endregion
    }
}
