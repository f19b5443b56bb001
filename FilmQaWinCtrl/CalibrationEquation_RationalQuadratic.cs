/*
 * Fits film calibration curves that relate absorbed dose to red, green and blue channel values,
 * using either a rational quadratic or a reciprocal linear model. Each Correlate first checks the
 * number of dose points against CalibrationMinNumOfPoints. It then fits one function per channel
 * from the dose, weight and channel data and takes each fit's inverse. Dose-side functions are
 * bounded by the observed dose range and channel-side functions by the observed channel range
 * clipped to [0, 1]. The six functions go into a new CalibrationFunction that replaces the stored
 * one at the end of the call, even when nothing was fitted.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    #region CalibrationEquation_RationalQuadratic

    /// <summary>
    /// Four-parameter model taken from its description: the channel value is the quadratic A + B D
    /// + C D^2 divided by D + E, with channel values between 0 and 1 and dose in Gy.
    /// </summary>
    [DisplayName("Color rational (quadratic) vs dose - X( D ) = P2( D ) / (D + E)")]
    [Description("Color channel value X is a rational (quadratic) function of absorbed dose D" + "\n" +
    "X( D ) = (A + B D + C D^2) / (D + E)" + "\n" + "X = red, green, blue, 0 ≤ X ≤ 1" + "\n" + "D in Gy.")]
    [CalibrationEquationWeightSupported]
    public class CalibrationEquation_RationalQuadratic : CalibrationEquation
    {
        #region Properties

        /// <summary>
        /// Hides the base class's static Icon, so which icon a caller gets depends on the type it
        /// names: CalibrationEquation.Icon is not this one.
        /// </summary>
        public static new Icon Icon { get { return Resources.Icons.PreDef.CalibrationEquationRationalQuadratic; } }

        #region CalibrationMinNumOfPoints

        /// <summary>
        /// The four unknowns A, B, C and E need at least four dose points. With three points
        /// Correlate fits nothing and reports "number of points = 3, minimum number = 4."
        /// </summary>
        public override int CalibrationMinNumOfPoints { get { return 4; } }

        #endregion

        #endregion

        #region Correlate

        /// <summary>
        /// Fits all three channels from the Target (dose), Weight and colour columns, bounding each
        /// function's Range here before Assign.
        /// </summary>
        public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            CalibrationFunction CalibrationFunction = new CalibrationFunction();
            // Forward fits whose Range is the dose range; any that stay null because their channel
            // failed are still passed to Assign as null.
            DifferentiableScalarFunction_RationalFirstOrderQuadratic funcR = null;
            DifferentiableScalarFunction_RationalFirstOrderQuadratic funcG = null;
            DifferentiableScalarFunction_RationalFirstOrderQuadratic funcB = null;
            IDifferentiableScalarFunction invR = null;
            IDifferentiableScalarFunction invG = null;
            IDifferentiableScalarFunction invB = null;

            // A null argument becomes an empty container so that indexing Target works. The call
            // then takes neither branch below, so there is no fit and no message, and an empty
            // function is stored.
            CalibrationPoints ??= new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints)
            {
                // Per-column statistics supply the observed minimum-to-maximum ranges that bound
                // every function below.
                ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> CalibrationPointStatistics = CalibrationPoints.Statistics();
                // Observed dose range widened by the relative factor 0.05 and clipped to [0,
                // +inf), since dose cannot be negative. All three forward fits share it.
                IRangeScalar rangeAbsorbedDose = CalibrationPointStatistics[CalibrationPointIndices.Target].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf);
                double[] w = CalibrationPoints[CalibrationPointIndices.Weight];

                #region Red

                // Each channel is fitted in its own try block. If the constructor, the inverse or
                // a Range setter throws, the exception is handed to ExceptionRequest, and funcR
                // may already be set while invR is still null.
                try
                {
                    // The cast on the next line makes Range bind to the member as seen through
                    // DifferentiableScalarFunction_RationalFirstOrder.
                    funcR = new DifferentiableScalarFunction_RationalFirstOrderQuadratic(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red]);
                    ((DifferentiableScalarFunction_RationalFirstOrder)funcR).Range = rangeAbsorbedDose;
                    // The inverse maps channel value back to dose, so its Range is the observed
                    // red range, widened by 0.05 and clipped to [0, 1].
                    invR = funcR.Inverse;
                    invR.Range = CalibrationPointStatistics[CalibrationPointIndices.Red].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2One);
                }
                catch (Exception ex)
                {
                    ExceptionRequest("CalibrationEquation_RationalQuadratic.Correlate: Exception correlating Red calibration points.", ex);
                }

                #endregion

                #region Green

                // Same steps as Red, using the Green column and the Green range.
                try
                {
                    funcG = new DifferentiableScalarFunction_RationalFirstOrderQuadratic(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
                    ((DifferentiableScalarFunction_RationalFirstOrder)funcG).Range = rangeAbsorbedDose;
                    invG = funcG.Inverse;
                    invG.Range = CalibrationPointStatistics[CalibrationPointIndices.Green].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2One);
                }
                catch (Exception ex)
                {
                    ExceptionRequest("CalibrationEquation_RationalQuadratic.Correlate: Exception correlating Green calibration points.", ex);
                }

                #endregion

                #region Blue

                try
                {
                    funcB = new DifferentiableScalarFunction_RationalFirstOrderQuadratic(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue]);
                    ((DifferentiableScalarFunction_RationalFirstOrder)funcB).Range = rangeAbsorbedDose;
                    invB = funcB.Inverse;
                    invB.Range = CalibrationPointStatistics[CalibrationPointIndices.Blue].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2One);
                }
                catch (Exception ex)
                {
                    ExceptionRequest("CalibrationEquation_RationalQuadratic.Correlate: Exception correlating Blue calibration points.", ex);
                }

                #endregion

                // Assign takes each channel's inverse and then its forward function, in red,
                // green, blue order. CalibrationFunction_Create keeps the same order through its
                // From and To slots.
                CalibrationFunction.Assign(invR, funcR, invG, funcG, invB, funcB);
            }
            else if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
                ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() + ", minimum number = " + CalibrationMinNumOfPoints + ".");

            // Stored whether or not a fit happened, so an earlier calibration is discarded even
            // when too few points are given.
            this.CalibrationFunction = CalibrationFunction;
        }

        #endregion
    }

    #endregion

    #region CalibrationEquation_ReciprocalLinear

    /// <summary>
    /// Three-parameter model A + B / (D - C). Its base adds an overload that takes the sample
    /// arrays of each calibration point instead of one value per point.
    /// </summary>
    [DisplayName("Color reciprocal linear vs dose - X( D ) = A + B / (D - C)")]
    [Description("Reciprocal linear relation between color channel value X and absorbed dose D" + "\n" +
    "X( D ) = A + B / (D - C)" + "\n" + "X = red, green, blue, 0 ≤ X ≤ 1" + "\n" + "D in Gy.")]
    [CalibrationEquationWeightSupported]
    public class CalibrationEquation_ReciprocalLinear : CalibrationEquationWeightedBitmap
    {
        /// <summary>
        /// Relative widening applied to every observed range in CalibrationFunction_Create before
        /// clipping.
        /// </summary>
        const double RangeWiden = 0.05;

        #region Properties

        public static new Icon Icon { get { return Resources.Icons.PreDef.CalibrationEquationReciprocalLinearMarked; } }

        #region CalibrationMinNumOfPoints

        /// <summary>
        /// A, B and C need three points. With two points Correlate reports "number of points = 2,
        /// minimum number = 3."
        /// </summary>
        public override int CalibrationMinNumOfPoints { get { return 3; } }

        #endregion

        #endregion

        #region Correlate

        /// <summary>
        /// Fits from one channel value per point. Unlike the rational quadratic class, Range bounds
        /// are applied afterwards in CalibrationFunction_Create.
        /// </summary>
        public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            CalibrationFunction cf = new CalibrationFunction();

            CalibrationPoints ??= new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints)
            {
                double[] w = CalibrationPoints[CalibrationPointIndices.Weight];
                IDifferentiableScalarFunction funcR = null, funcG = null, funcB = null;

                #region Red

                try
                {
                    funcR = new DifferentiableScalarFunction_ReciprocalLinear(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red]);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Red calibration points.", ex); }

                #endregion

                #region Green

                try
                {
                    funcG = new DifferentiableScalarFunction_ReciprocalLinear(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Green calibration points.", ex); }

                #endregion

                #region Blue

                try
                {
                    funcB = new DifferentiableScalarFunction_ReciprocalLinear(w, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue]);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Blue calibration points.", ex); }

                #endregion

                // The type test is false for null, so a channel whose fit threw gets a null
                // inverse instead of a dereference of null.
                IDifferentiableScalarFunction invR = (funcR is DifferentiableScalarFunction_ReciprocalLinear) ? (funcR as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;
                IDifferentiableScalarFunction invG = (funcG is DifferentiableScalarFunction_ReciprocalLinear) ? (funcG as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;
                IDifferentiableScalarFunction invB = (funcB is DifferentiableScalarFunction_ReciprocalLinear) ? (funcB as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;

                // Forward fits fill the To slots and inverses fill the From slots, so Create
                // bounds the fits by dose and the inverses by channel range.
                cf = CalibrationFunction_Create(funcR, funcG, funcB, invR, invG, invB, CalibrationPoints);
            }
            else if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
                ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() + ", minimum number = " + CalibrationMinNumOfPoints + ".");

            this.CalibrationFunction = cf;
        }

        /// <summary>
        /// Takes, for each calibration point, an array of samples per colour. The fits use the raw
        /// sample arrays, while the per-point averages only feed the range statistics.
        /// </summary>
        public override void Correlate(double[] Weights, double[][] R, double[][] G, double[][] B, double[] ValueTarget_SI)
        {
            CalibrationFunction cf = new CalibrationFunction();
            ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            // Each point's samples are averaged. For example, samples 0.40, 0.42 and 0.44 give
            // 0.42 as that point's red value.
            CalibrationPoints[CalibrationPointIndices.Red] = R.Convert(dax => dax.Average());
            CalibrationPoints[CalibrationPointIndices.Green] = G.Convert(dax => dax.Average());
            CalibrationPoints[CalibrationPointIndices.Blue] = B.Convert(dax => dax.Average());
            CalibrationPoints[CalibrationPointIndices.Target] = ValueTarget_SI;
            CalibrationPoints[CalibrationPointIndices.Weight] = Weights;

            // The length of the dose array decides between fitting, reporting too few points, or
            // doing neither when it is empty.
            if (ValueTarget_SI.LengthSafe() >= CalibrationMinNumOfPoints)
            {
                IDifferentiableScalarFunction funcR = null, funcG = null, funcB = null;
                #region Red

                try
                {
                    // Here the sample arrays come before the doses in the constructor call, the
                    // reverse of the order in the first overload.
                    funcR = new DifferentiableScalarFunction_ReciprocalLinear(Weights, R, ValueTarget_SI);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Red calibration points.", ex); }

                #endregion

                #region Green

                try
                {
                    funcG = new DifferentiableScalarFunction_ReciprocalLinear(Weights, G, ValueTarget_SI);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Green calibration points.", ex); }

                #endregion

                #region Blue

                try
                {
                    funcB = new DifferentiableScalarFunction_ReciprocalLinear(Weights, B, ValueTarget_SI);
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".Correlate: Exception correlating Blue calibration points.", ex); }

                #endregion

                IDifferentiableScalarFunction invR = (funcR is DifferentiableScalarFunction_ReciprocalLinear) ? (funcR as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;
                IDifferentiableScalarFunction invG = (funcG is DifferentiableScalarFunction_ReciprocalLinear) ? (funcG as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;
                IDifferentiableScalarFunction invB = (funcB is DifferentiableScalarFunction_ReciprocalLinear) ? (funcB as DifferentiableScalarFunction_ReciprocalLinear).Inverse : null;

                // The fits now fill the From slots and their inverses the To slots, following the
                // swapped constructor order. The fits therefore get the channel range and the
                // inverses the dose range.
                cf = CalibrationFunction_Create(invR, invG, invB, funcR, funcG, funcB, CalibrationPoints);
            }
            else if (ValueTarget_SI.LengthSafe() > 0)
                ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() + ", minimum number = " + CalibrationMinNumOfPoints + ".");

            this.CalibrationFunction = cf;
        }

        /// <summary>
        /// Sets the Range of each non-null function, then pairs From with To per channel for
        /// Assign. Null slots are skipped when setting ranges and reach Assign as null.
        /// </summary>
        CalibrationFunction CalibrationFunction_Create(IDifferentiableScalarFunction ToR, IDifferentiableScalarFunction ToG, IDifferentiableScalarFunction ToB, IDifferentiableScalarFunction FromR,
            IDifferentiableScalarFunction FromG, IDifferentiableScalarFunction FromB, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            // Any exception while setting ranges or assigning goes to ExceptionRequest. If that
            // returns, an empty CalibrationFunction is returned rather than a partly built one.
            try
            {
                ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> CalibrationPointStatistics = CalibrationPoints.Statistics();
                // Each From function is bounded by its channel's observed range, widened by
                // RangeWiden and clipped to [0, 1].
                if (FromR != null) (FromR as DifferentiableScalarFunction_ReciprocalLinear).Range = CalibrationPointStatistics[CalibrationPointIndices.Red].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);
                if (FromG != null) (FromG as DifferentiableScalarFunction_ReciprocalLinear).Range = CalibrationPointStatistics[CalibrationPointIndices.Green].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);
                if (FromB != null) (FromB as DifferentiableScalarFunction_ReciprocalLinear).Range = CalibrationPointStatistics[CalibrationPointIndices.Blue].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2One);

                // One dose range, clipped to [0, +inf), is shared by the three To functions.
                IRangeScalar rangeData = CalibrationPointStatistics[CalibrationPointIndices.Target].Range.WidenRelative(RangeWiden).Restrict(RangeScalar.Zero2PosInf);
                if (ToR != null) (ToR as DifferentiableScalarFunction_ReciprocalLinear).Range = rangeData;
                if (ToG != null) (ToG as DifferentiableScalarFunction_ReciprocalLinear).Range = rangeData;
                if (ToB != null) (ToB as DifferentiableScalarFunction_ReciprocalLinear).Range = rangeData;

                CalibrationFunction cf = new CalibrationFunction();
                cf.Assign(FromR, ToR, FromG, ToG, FromB, ToB);

                return cf;
            }
            catch (Exception ex) { ExceptionRequest(GetType().Name + ".CalibrationFunction_Create: Exception correlating Blue calibration points.", ex); }

            return new CalibrationFunction();
        }
        #endregion
    }

    #endregion
}
