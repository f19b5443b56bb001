using System;
using System.ComponentModel;
using System.Drawing;
using Basics;
using Numerics;
using Resources;

namespace FilmQaWinCtrl {
    /// <summary>Color channel value vs dose, weighted rational cubic function.</summary>
    [DisplayName("Color rational (cubic) vs dose - X( D ) = P3( D ) / (D + F)"),
    Description("Color channel value X is a rational (cubic) function of absorbed dose D" + "\n" +
    "X( D ) = (A + B D + C D^2 + E D^3) / (D + F)" + "\n" + "X = red, green, blue, 0 ≤ X ≤ 1" + "\n" + "D in Gy."),
    CalibrationEquationWeightSupported]
    public class CalibrationEquation_RationalCubic : CalibrationEquation {

        #region Constants and Properties

        /// <summary>Rational function over W, X, and Y with cubic polynomial order.</summary>
        const int CubicOrder = 3;

        /// <summary>Icon for film dose calibration function.</summary>
        public static Icon Icon { get { return Icons.PreDef.CalibrationEquationRationalCubic; } }

        /// <summary>
        /// Four points for the four numerator coefficients of the cubic fit.
        /// </summary>
        public override int CalibrationMinNumOfPoints { get { return CubicOrder + 1; } }

        #endregion Constants

        #region Calibration
        /// <summary>Return the inverse of a linear rational function with cubic order.</summary>
        /// <param name="fct">The polynomial function, must be a rational function with cubic polynomial order.</param>
        /// <param name="X">X-values, e.g. sensitometric curve function values, to which the inverse function is fitted.</param>
        /// <param name="Dose">Dose-values for X-values, argument arry of the inverse function.</param>
        /// <param name="Range">Argument range of the inverse function, probably dose range, also can be null, in which case no Range is set.</param>
        /// <returns>The inverse of <paramref name="fct"/>, or null if the polynomial order does not match.</returns>
        IDifferentiableScalarFunction
         DifferentiableScalarFunction_RationalFirstOrder_Inverse(DifferentiableScalarFunction_RationalFirstOrderInvertible fct, double[] X, double[] Dose, IRangeScalar Range)
        {
            // The order check is repeated here so that a wrong order gives an exception request
            // and a null result instead of the throw from the inverse's constructor.
            double[] ap = ((DifferentiableScalarFunction_RationalFirstOrder)fct).P_Coeff;
            if (!(ap.Length == CubicOrder + 1))
            {
                ExceptionRequest(GetType().Name +
                    ": Polynomial order mismatch, polynomial order = " + (((DifferentiableScalarFunction_RationalFirstOrder)fct).P_Coeff.Length - 1).ToString() +
                    ", expected order = " + CubicOrder.ToString() + ".");
                return null; // 20190821
            }
            else
            {
                // The constructor chooses whichever cubic root best reproduces Dose from X, here
                // the red, green or blue values.
                DifferentiableScalarFunction_RationalCubicInverse ret = new DifferentiableScalarFunction_RationalCubicInverse(fct, X, Dose);
                // Links the forward fit to its inverse.
                fct.Inverse = ret;
                // A null Range makes the inverse fall back to its RangeMaximum.
                ret.Range = Range;
                return ret;
            }
        }

        /// <summary>Optimize color-label calibration parameters. For all color-labels (channel) red, green, blue.
        /// Mathematical equation to describe film calibration: doseConv = (a+bx+cx^2+ex^3) / (dx+f).</summary> 
        /// <param name="CalibrationPoints">CalibrationPoints[0] is the calibration points of dose,
        /// CalibrationPoints[1, 2, 3] is the calibration points of red, green, blue.
        /// The arrays CalibrationPoints[j], j = 0, 1, 2, 3 should all have the same length.</param>
        /// <returns>Calibration-function for film dose determination (not multichannel).
        /// Any exceptions are handled inside this function with calls of the <see cref="Basics.ObjectParameterized.ExceptionResponse"/> event handler.</returns>
        public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            CalibrationFunction calibrationfunction = new CalibrationFunction();
            DifferentiableScalarFunction_RationalFirstOrderInvertible FromR = null, FromG = null, FromB = null;
            IDifferentiableScalarFunction ToR = null, ToG = null, ToB = null;
            // A null input is handled like an empty set: nothing is fitted and no exception is
            // requested.
            if (CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints)
            {
                ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> statistics = CalibrationPoints.Statistics();
                // Dose range widened by 0.1 % and clipped to non-negative values, so a 0–4.5 Gy
                // set becomes about 0–4.5045 Gy.
                IRangeScalar range = statistics[CalibrationPointIndices.Target].Range.WidenRelative(0.001).Restrict(RangeScalar.Zero2PosInf); // 20181116
                // May be null; how a null weight array is treated is left to the fitting
                // constructor.
                double[] Weights = CalibrationPoints[CalibrationPointIndices.Weight]; // 20131126

                // Each channel sits in its own try block, so one failed fit leaves only that
                // channel's From and To null and the other channels still calibrate.
                try { FromR = new DifferentiableScalarFunction_RationalFirstOrderInvertible(Weights, CalibrationPoints[CalibrationPointIndices.Target], 
                    CalibrationPoints[CalibrationPointIndices.Red], CubicOrder); FromR.Range = range;
                    ToR = DifferentiableScalarFunction_RationalFirstOrder_Inverse(FromR, CalibrationPoints[CalibrationPointIndices.Red],
                    CalibrationPoints[CalibrationPointIndices.Target], statistics[CalibrationPointIndices.Red].Range.WidenRelative(0.001).Restrict(RangeScalar.Zero2One)); // 20181116
                }
                catch (Exception ex) { ExceptionRequest("CalibrationEquation_RationalCubic.Correlate: Exception correlating Red calibration points.", ex); }
                try { FromG = new DifferentiableScalarFunction_RationalFirstOrderInvertible(Weights,
                    CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green], CubicOrder); FromG.Range = range;
                    ToG = DifferentiableScalarFunction_RationalFirstOrder_Inverse(FromG, CalibrationPoints[CalibrationPointIndices.Green],
CalibrationPoints[CalibrationPointIndices.Target], statistics[CalibrationPointIndices.Green].Range.WidenRelative(0.001).Restrict(RangeScalar.Zero2One)); // 20181116
                }
                catch (Exception ex) { ExceptionRequest("CalibrationEquation_RationalCubic.Correlate: Exception correlating Green calibration points.", ex); }
                try { FromB = new DifferentiableScalarFunction_RationalFirstOrderInvertible(Weights,
                    CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue], CubicOrder); FromB.Range = range;
                    ToB = DifferentiableScalarFunction_RationalFirstOrder_Inverse(FromB, CalibrationPoints[CalibrationPointIndices.Blue],
                    CalibrationPoints[CalibrationPointIndices.Target], statistics[CalibrationPointIndices.Blue].Range.WidenRelative(0.001).Restrict(RangeScalar.Zero2One)); // 20181116
                }
                catch (Exception ex) { ExceptionRequest("CalibrationEquation_RationalCubic.Correlate: Exception correlating Blue calibration points.", ex); }
                // Assign order here is (To, From) per channel, the reverse of
                // CalibrationFunction_Create in the linear equation; keep the two consistent with
                // Assign's parameter order.
                calibrationfunction.Assign(ToR, FromR, ToG, FromG, ToB, FromB);
            }
            else //  20191226
                if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0) ExceptionRequest("Insufficient number of calibration points, number of points = " +
                    CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");
            // Always replaced, so with too few points the old calibration is discarded for an
            // empty one.
            this.CalibrationFunction = calibrationfunction;
        }

        #endregion Calibration
    }
}
