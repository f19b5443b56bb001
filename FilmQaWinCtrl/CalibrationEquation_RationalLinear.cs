using System;
using System.ComponentModel;
using System.Drawing;
using Basics;
using Numerics;
using Resources;

namespace FilmQaWinCtrl {
    /// <summary>Color channel value vs dose, weighted linear function.</summary>
    [DisplayName("Color rational (linear) vs dose - X( D ) = (A + B D) / (D + C)"),
    Description("Color channel value X is a rational (linear) function of absorbed dose D" + "\n" +
    "X( D ) = (A + B D) / (D + C)" + "\n" + "X = red, green, blue, 0 ≤ X ≤ 1" + "\n" + "D in Gy."),
    CalibrationEquationWeightSupported]
    public class CalibrationEquation_RationalLinear : CalibrationEquationWeightedBitmap {

        #region Constants and Properties

        /// <summary>Rational function with linear numerator and denominator is a one-to-one mapping that can be inverted.</summary>
        const int LinearOrder = 1;

        /// <summary>Percentage widening of range of values and colors in order to safely cover all data points.</summary>
        const double RangeWiden = 0.05;

        /// <summary>True if this calibration equation is the default one.</summary>
        public static bool IsDefault = false;

        /// <summary>Predefined calibration points EBT3, Epson 10000XL.</summary>
        public static readonly ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsEBT3Epson10000XL = new ArrayOfAnyType<CalibrationPointIndices, double[]>(
            new CalibrationPointIndices[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
            new double[][] {
                new double[] { 4.499, 4.499, 4.3, 4.3, 4.3, 3.1, 3.1, 3.1, 2.997, 2.997, 2.001, 2.001, 2d, 2d, 2d, 1.1, 1.1, 1.1, 0.996, 0.996, 0.5, 0.5, 0.5, 0.498, 0.498,
                    0.25, 0.249, 0.249, 0.2, 0.1, 0.05, 0.02, 0.01, 0d, 0d, 0d, 0d, 0d },
                new double[] { 0.3108567940795, 0.316975661860075, 0.317250324254215, 0.318181124589914, 0.32669565880827, 0.36577401388571, 0.373983367666133,
                    0.376562142366674, 0.380880445563439, 0.383077744716564, 0.443595025558862, 0.443595025558862, 0.443595025558862, 0.443595025558862,
                    0.443595025558862, 0.529442282749676, 0.534065766384375, 0.534554055085069, 0.539879453727016, 0.543038071259632, 0.6069275959411,
                    0.614602883955139, 0.615060654612039, 0.619195849546044, 0.621972991531243, 0.653345540550851, 0.66138704509041, 0.664682993820096,
                    0.671229114213779, 0.695063706416419, 0.716426337071794, 0.716655222400244, 0.719981689173724, 0.721644922560464, 0.721644922560464,
                    0.721644922560464, 0.721644922560464, 0.721644922560464 },
                new double[] { 0.388937209124895, 0.389761196307317, 0.396566720073243, 0.39127183947509, 0.401113908598459, 0.444403753719387, 0.45284199282826,
                    0.452429999237049, 0.456382085908293, 0.458045319295033, 0.512260624093996, 0.512260624093996, 0.512260624093996, 0.512260624093996,
                    0.512260624093996, 0.577752346074617, 0.579873350118257, 0.57940032043946, 0.58466468299382, 0.587106126497292, 0.621774624246586,
                    0.628747997253376, 0.628091859311818, 0.629343099107347, 0.631631952391852, 0.647928587777523, 0.654108491645686, 0.655512321660182,
                    0.65806057831693, 0.670328831921874, 0.681971465629053, 0.683634699015793, 0.681513694972152, 0.68567940794995, 0.68567940794995,
                    0.68567940794995, 0.68567940794995, 0.68567940794995 },
                new double[] { 0.300389105058366, 0.300236514839399, 0.305760280766003, 0.299778744182498, 0.305607690547036, 0.317524986648356, 0.323994811932555,
                    0.322743572137026, 0.323521782253758, 0.323720149538415, 0.339864194705119, 0.339864194705119, 0.339864194705119, 0.339864194705119,
                    0.339864194705119, 0.35722896162356, 0.358312352178225, 0.357289997711147, 0.358831158922713, 0.360158693827726, 0.368871595330739,
                    0.372060730907149, 0.370977340352483, 0.372106507972839, 0.371633478294041, 0.374196993972686, 0.377218280308232, 0.377538719768063,
                    0.377386129549096, 0.380254825665675, 0.383184557869841, 0.384252689402609, 0.38097199969482, 0.384359502555886, 0.384359502555886,
                    0.384359502555886, 0.384359502555886, 0.384359502555886 }
            }) { ReadOnly = true };

        /// <summary>Predefined calibration points XRQA, Epson 10000XL.</summary>
        public static readonly ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsXRQAEpson10000XL = new ArrayOfAnyType<CalibrationPointIndices, double[]>(
            new CalibrationPointIndices[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
            new double[][] {
                new double[] { 16d, 8.009, 3.994, 2.001, 1.007, 0d, 16d, 8.009, 3.994, 2.001, 1.007, 0d },
                new double[] { 0.150125, 0.186913, 0.247379, 0.338402, 0.446062, 0.782515, 0.152946, 0.188899, 0.252406, 0.344451, 0.451135, 0.781155 },
                new double[] { 0.086249, 0.128351, 0.188254, 0.257914, 0.321419, 0.450595, 0.089516, 0.130022, 0.193006, 0.262034, 0.323517, 0.450191 },
                new double[] { 0.040223, 0.047556, 0.052022, 0.062323, 0.073872, 0.092923, 0.043716, 0.044374, 0.057135, 0.065994, 0.07435, 0.093535 }
            }) { ReadOnly = true };

        /// <summary>Predefined calibration points XRRV, Epson 10000XL.</summary>
        public static readonly ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsXRRVEpson10000XL = new ArrayOfAnyType<CalibrationPointIndices, double[]>(
            new CalibrationPointIndices[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
            new double[][] {
                new double[] { 16d, 8.009, 3.994, 2.001, 1.007, 0d, 16d, 8.009, 3.994, 2.001, 1.007, 0d },
                new double[] { 0.150125, 0.186913, 0.247379, 0.338402, 0.446062, 0.782515, 0.152946, 0.188899, 0.252406, 0.344451, 0.451135, 0.781155 },
                new double[] { 0.086249, 0.128351, 0.188254, 0.257914, 0.321419, 0.450595, 0.089516, 0.130022, 0.193006, 0.262034, 0.323517, 0.450191 },
                new double[] { 0.040223, 0.047556, 0.052022, 0.062323, 0.073872, 0.092923, 0.043716, 0.044374, 0.057135, 0.065994, 0.07435, 0.093535 }
            }) { ReadOnly = true };

        /// <summary>Assign to predefined calibration EBT3, Epson 10000XL.</summary>
        public static CalibrationEquation_RationalLinear CalibrationEquationCalibrationPointsEBT3Epson10000XL // 20190306
        {         
         // Builds a new equation and refits the fixed points on every get, so each access costs a
         // full fit.
         get {
               CalibrationEquation_RationalLinear CR = new CalibrationEquation_RationalLinear();
               CR.Correlate(CalibrationEquation_RationalLinear.CalibrationPointsEBT3Epson10000XL);
               return CR; }
        }
        /// <summary>Assign to predefined calibration XRQA, Epson 10000XL.</summary>
        public static CalibrationEquation_RationalLinear CalibrationEquationCalibrationPointsXRQAEpson10000XL // 20190306
        {
            get
            {
                CalibrationEquation_RationalLinear CR = new CalibrationEquation_RationalLinear();
                CR.Correlate(CalibrationEquation_RationalLinear.CalibrationPointsXRQAEpson10000XL);
                return CR;
            }
        }
        /// <summary>Assign to predefined calibration XRRV, Epson 10000XL.</summary>
        public static CalibrationEquation_RationalLinear CalibrationEquationCalibrationPointsXRRVEpson10000XL // 20190306
        {
            get
            {
                CalibrationEquation_RationalLinear CR = new CalibrationEquation_RationalLinear();
                CR.Correlate(CalibrationEquation_RationalLinear.CalibrationPointsXRRVEpson10000XL);
                return CR;
            }
        }
        /// <summary>Icon for film dose calibration function.</summary>
        public static Icon Icon { get { return IsDefault ? Icons.PreDef.CalibrationEquationRationalLinearMarked : Icons.PreDef.CalibrationEquationRationalLinear; } }

        /// <summary>
        /// Three points for the three parameters A, B and C of (A + B D) / (D + C).
        /// </summary>
        public override int CalibrationMinNumOfPoints { get { return LinearOrder + 2; } }

        #endregion Constants

        #region Calibration

        /// <summary>Correlates color-label calibration parameters in order to optimize osa-circle calibration. For all color-labels (channel) red, green, blue.
        /// Rational linear function D-vs-t. Used for calculation (i) of mean osa-circle values and (ii) standard deviations.</summary>
        /// <param name="CalibrationPoints">
        /// <list type="definition">
        ///<item><term>CalibrationPoints[0]</term><description> is the calibration points of dose,</description></item>
        ///<item><term>CalibrationPoints[1, 2, 3]</term><description> is the calibration points of red, green, blue values.</description></item>
        ///<item><term>The arrays <c>CalibrationPoints[j]</c>, j = 0, 1, 2, 3 should all have the same length.</term><description></description></item>
        ///</list></param>
        /// <returns>Calibration-function for film dose determination (not multichannel, dose).</returns>
        /// <remarks> Any exceptions are handled inside this function with calls of the <see cref="ExceptionRequest"/>.</remarks>
        /// <exception cref="Exception"/>
        public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints) {
            CalibrationFunction calibrationfunction = new CalibrationFunction();
            IDifferentiableScalarFunction FromR = null, FromG = null, FromB = null;
            IDifferentiableScalarFunction ToR = null, ToG = null, ToB = null;
            // Null input is handled like an empty set.
            if (CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            // Fewer points than the minimum leave an empty calibration; an exception is requested
            // only when some points exist, so a call with no points clears silently.
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints)
            {
                double[] Weights = CalibrationPoints[CalibrationPointIndices.Weight]; // 20131126
                try {
                    // Fit runs in the dose-to-color direction: Target is the argument and the
                    // channel value is the fitted value.
                    FromR = new DifferentiableScalarFunction_RationalLinear(Weights, CalibrationPoints[CalibrationPointIndices.Target],
                    CalibrationPoints[CalibrationPointIndices.Red]); // Polynomial fit
                        // The inverse comes straight from the rational linear fit; no root choice
                        // is needed as in the cubic case.
                        ToR = (FromR as DifferentiableScalarFunction_RationalLinear).Inverse;
                    } catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Red calibration points.", ex); }
                try { FromG = new DifferentiableScalarFunction_RationalLinear(Weights, CalibrationPoints[CalibrationPointIndices.Target],
                    CalibrationPoints[CalibrationPointIndices.Green]); // Polynomial fit
                    ToG = (FromG as DifferentiableScalarFunction_RationalLinear).Inverse;
                    } catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Green calibration points.", ex); }
                try { FromB = new DifferentiableScalarFunction_RationalLinear(Weights, CalibrationPoints[CalibrationPointIndices.Target],
                    CalibrationPoints[CalibrationPointIndices.Blue]); // Polynomial fit
                    ToB = (FromB as DifferentiableScalarFunction_RationalLinear).Inverse;
                    } catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Blue calibration points.", ex); }
                // Passes From as the first three functions, which CalibrationFunction_Create names
                // dsfTo; the other Correlate overload passes To first. The Range assignments there
                // follow these names.
                calibrationfunction = CalibrationFunction_Create(FromR, FromG, FromB, ToR, ToG, ToB, CalibrationPoints);
            } else //  20191226
                if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0) ExceptionRequest("Insufficient number of calibration points, number of points = " +
                    CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");
            // Always replaced, including with an empty function when there are too few points.
            this.CalibrationFunction = calibrationfunction;
        }

        /// <summary>Correlates color-label calibration parameters in order to optimize a single overall film sensitometry curve. For all color-labels (channel) red, green, blue.
        /// Rational linear polynomial function D-vs-t. Used for calculation (i) of (channel) osa-values and (ii) corrections (used for final images).</summary>
        /// <param name="w">RGB-weight factors for weighted least squares regression. All elements must be positive and finite. Both weights and weighted data may have units.
        /// Weighted data points are wxi and wyi making the residuals wyi - wf(xi). w and wxi, wyi must have the same unit. Must not be a null reference.</param>
        /// <param name="x">Argument values of the bivariate function f(x) for which corresponding reference/target values are pairwise available. Must not be a null reference.</param>
        /// <param name="y">Reference values (of one of color-labels (channel) red, green, blue) for correlation against arguments. 
        /// Could be considered as interpolated argument values of <paramref name="x"/> at argument points <paramref name="y"/>. Length of <paramref name="y"/> == length of <paramref name="x"/>. Must not be a null reference.</param>
        /// <param name="ValueTarget_SI">Target values of that regression curve, e.g. dose data. Length of <paramref name="storageResult"/> == length of <paramref name="x"/>.</param>
        /// <returns>Regression results.</returns>
        /// <exception cref="ArgumentNullException"/>>
        public override void Correlate(double[] w, double[][] R, double[][] G, double[][] B, double[] ValueTarget_SI) {
            CalibrationFunction calibrationfunction = new CalibrationFunction();
            ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            // Each inner array is averaged to one value per point, so inner arrays must be
            // non-empty and the outer lengths must match ValueTarget_SI.
            CalibrationPoints[CalibrationPointIndices.Red] = R.Convert<double[], double>(dax => dax.Average());
            CalibrationPoints[CalibrationPointIndices.Green] = G.Convert<double[], double>(dax => dax.Average());
            CalibrationPoints[CalibrationPointIndices.Blue] = B.Convert<double[], double>(dax => dax.Average());
            // Weight holds the weight factors w passed by the caller.
            CalibrationPoints[CalibrationPointIndices.Weight] = w;
            CalibrationPoints[CalibrationPointIndices.Target] = ValueTarget_SI;
            if (ValueTarget_SI.LengthSafe() >= CalibrationMinNumOfPoints)
            {
                double[] Weights = CalibrationPoints[CalibrationPointIndices.Weight]; // 20131126
                IDifferentiableScalarFunction FromR = null, FromG = null, FromB = null; // Bivariate function functions from color is one of red, green, blue to osaBL-dose calibration results...
                IDifferentiableScalarFunction ToR = null, ToG = null, ToB = null; // ... any exceptions are handled hierin // 20131125
                try
                {
                    // The fit here takes the averaged-over-pixels double[][] directly with the
                    // dose as fitted value, the opposite direction to the other overload.
                    FromR = new DifferentiableScalarFunction_RationalLinear(Weights, R, ValueTarget_SI); // RationalLinear polynomial fit
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Red calibration points.", ex); }
                try
                {
                    FromG = new DifferentiableScalarFunction_RationalLinear(Weights, G, ValueTarget_SI); // RationalLinear polynomial fit
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Green calibration points.", ex); }
                try
                {
                    FromB = new DifferentiableScalarFunction_RationalLinear(Weights, B, ValueTarget_SI); // RationalLinear polynomial fit
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Blue calibration points.", ex); }
                // A failed fit leaves From null, and the type test then gives a null inverse
                // instead of throwing.
                ToR = (FromR is DifferentiableScalarFunction_RationalLinear) ? (FromR as DifferentiableScalarFunction_RationalLinear).Inverse : null;
                ToG = (FromG is DifferentiableScalarFunction_RationalLinear) ? (FromG as DifferentiableScalarFunction_RationalLinear).Inverse : null;
                ToB = (FromB is DifferentiableScalarFunction_RationalLinear) ? (FromB as DifferentiableScalarFunction_RationalLinear).Inverse : null;
                // Order here is To then From, the reverse of the other overload.
                calibrationfunction = CalibrationFunction_Create(ToR, ToG, ToB, FromR, FromG, FromB, CalibrationPoints);
            } else //  20191226
                if (ValueTarget_SI.LengthSafe() > 0) ExceptionRequest("Insufficient number of calibration points, number of points = " +
                    CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");
            this.CalibrationFunction = calibrationfunction;
        }

        /// <summary>Create calibration function from color calibration functions and from calibration points.</summary>
        /// <param name="dsfToR">Function (argument = color value X) that converts X-values to R-values (R, G, B-dose).</param>
        /// <param name="dsfToG">Function (argument = color value X) that converts X-values to G-values (R, G, B-dose).</param>
        /// <param name="dsfToB">Function (argument = color value X) that converts X-values to B-values (R, G, B-dose).</param>
        /// <param name="dsfFromR">Function (argument = R-dose) that converts R-dose-values to X-values (R, G, B).</param>
        /// <param name="dsfFromG">Function (argument = G-dose) that converts G-dose-values to X-values (R, G, B).</param>
        /// <param name="dsfFromB">Function (argument = B-dose) that converts B-dose-values to X-values (R, G, B).</param>
        /// <param name="CalibrationPoints">Fromm these points the arguments (valid ranges) of functions are determined.</param>
        /// <returns>The calibration function that uses the desired color calibration functions. (Dosimetry function uses <see cref="ColorDoseDosimetryFunction.Reverse"/>.)</returns>
        /// <exception cref="Exception">All exceptions are handled inside the <see cref="ExceptionRequest"/>.</exception>
        private CalibrationFunction CalibrationFunction_Create(
            IDifferentiableScalarFunction dsfToR, IDifferentiableScalarFunction dsfToG, IDifferentiableScalarFunction dsfToB, 
            IDifferentiableScalarFunction dsfFromR, IDifferentiableScalarFunction dsfFromG, IDifferentiableScalarFunction dsfFromB, 
            ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            // Any failure, including a function that is not
            // DifferentiableScalarFunction_RationalLinear, for which the cast gives null, drops
            // the whole result for an empty CalibrationFunction.
            try { // 20190110
                // Statistics of the original calibration points; their ranges set each function's
                // argument domain.
                ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> statistics = CalibrationPoints.Statistics();
                // // 20131130 // 20190305 // 20190416
                if (dsfFromR != null) (dsfFromR as DifferentiableScalarFunction_RationalLinear).Range = statistics[CalibrationPointIndices.Red].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);
                if (dsfFromG != null) (dsfFromG as DifferentiableScalarFunction_RationalLinear).Range = statistics[CalibrationPointIndices.Green].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);
                if (dsfFromB != null) (dsfFromB as DifferentiableScalarFunction_RationalLinear).Range = statistics[CalibrationPointIndices.Blue].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);
                // Dose range widened by 5 % and clipped to non-negative values; 0–16 Gy becomes
                // about 0–16.8 Gy.
                IRangeScalar range = statistics[CalibrationPointIndices.Target].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2PosInf);
                if (dsfToR != null) (dsfToR as DifferentiableScalarFunction_RationalLinear).Range = range;
                if (dsfToG != null) (dsfToG as DifferentiableScalarFunction_RationalLinear).Range = range;
                if (dsfToB != null) (dsfToB as DifferentiableScalarFunction_RationalLinear).Range = range;
                CalibrationFunction ret = new CalibrationFunction();
                // Assign receives From before To per channel, the reverse of the cubic equation's
                // call.
                ret.Assign(dsfFromR, dsfToR, dsfFromG, dsfToG, dsfFromB, dsfToB);
                return ret;
            }
            catch (Exception ex) { ExceptionRequest(GetType().Name + ".CalibrationFunction_Create: Exception correlating Blue calibration points.", ex); }
            // Reached only after an exception.
            return new CalibrationFunction();// 20190110
        }
        #endregion Calibration

    }
}
