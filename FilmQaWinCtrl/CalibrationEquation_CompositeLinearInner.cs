/*
 * Builds a per-channel calibration on top of an existing outer calibration function by fitting a
 * linear rescaling of dose inside it, so each colour value X is read as x(A + B D). The
 * constructor clones the outer function and removes one earlier rescaling layer from each channel,
 * so a new fit does not wrap the previous one. Correlate fits one
 * DifferentiableScalarFunction_CompositeLinearInner per channel from the target and channel point
 * arrays and uses its inverse for the reverse direction. It then sets both ranges from the point
 * statistics and the outer ranges and stores the result in CalibrationFunction.
 * CalibrationFunction_Outer must be set, by a constructor or by SetObjectData, before Correlate
 * runs.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

using Basics;
using Numerics;
using BasicsWinCtrl;

#endregion

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Excluded by CalibrationFunctionExclude and always built on another calibration function; the
    /// display formula names the coefficients A and B applied to dose D before the outer function
    /// x.
    /// </summary>
    [DisplayName("Linearly scaled calibration -  X( D ) = x( A + B D )")]
    [Description("Rescaled range of absorbed dose D\n" +
                 "X( D ) = x( A + B D )\n" +
                 "X = red, green, blue, 0 ≤ X ≤ 1\n" +
                 "D in Gy.")]
    [CalibrationFunctionExclude]
    public class CalibrationEquation_CompositeLinearInner : 
        CalibrationEquation, 
        IInstantiationArgument,
        IName
    {
        #region Static members

        public static System.Drawing.Icon Icon
        {
            get
            {
                return Resources.Icons.PreDef.
                    CalibrationEquationScaledCompositeInner;
            }
        }

        #endregion

        #region Auxilliary members

        /// <summary>
        /// Base calibration whose To functions each fit wraps; the private setter means only the
        /// constructors and SetObjectData change it.
        /// </summary>
        public CalibrationFunction CalibrationFunction_Outer
        {
            get;
            private set;
        }

        /// <summary>
        /// FilmQaWin call only upon load request.
        /// </summary>
        protected CalibrationEquation_CompositeLinearInner()
        {
        }

        /// <summary>
        /// The parameter has the same name as the property, so unqualified uses below refer to the
        /// parameter, and the property is written only at the end through this.
        /// </summary>
        public CalibrationEquation_CompositeLinearInner(
            CalibrationFunction CalibrationFunction_Outer)
        {
            // Every new instance gets a fresh Guid; the copy constructor overwrites it afterwards.
            InstantiationArgumentGuid = Guid.NewGuid();

            // Reassigns the parameter to the CloneSmart result, so the Assign call below works on
            // that result rather than on the reference the caller passed in.
            CalibrationFunction_Outer = CalibrationFunction_Outer.CloneSmart();

            // Start from the outer function's own six functions; channels that are not rescaled
            // keep them unchanged.
            var FromRed = CalibrationFunction_Outer.FromRed;
            var ToRed = CalibrationFunction_Outer.ToRed;
            var FromGreen = CalibrationFunction_Outer.FromGreen;
            var ToGreen = CalibrationFunction_Outer.ToGreen;
            var FromBlue = CalibrationFunction_Outer.FromBlue;
            var ToBlue = CalibrationFunction_Outer.ToBlue;

            // For an already rescaled channel, the outer function becomes the base for the new
            // fit. The inverse of that outer function becomes the matching reverse direction, so
            // the pair stays consistent.
            if (ToRed is DifferentiableScalarFunction_CompositeLinearInner)
            {
                // FctOuter is the function the earlier rescaling wrapped. Only one wrapper layer
                // is peeled here, and FctOuter must be invertible for the next line.
                ToRed = (CalibrationFunction_Outer.ToRed as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                FromRed = (ToRed as IInvertibleScalarFunction).Inverse;
            }

            if (ToGreen is DifferentiableScalarFunction_CompositeLinearInner)
            {
                ToGreen = (CalibrationFunction_Outer.ToGreen as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                FromGreen = (ToGreen as IInvertibleScalarFunction).Inverse;
            }

            if (ToBlue is DifferentiableScalarFunction_CompositeLinearInner)
            {
                ToBlue = (CalibrationFunction_Outer.ToBlue as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                FromBlue = (ToBlue as IInvertibleScalarFunction).Inverse;
            }

            // Assign takes the pairs in the order From, To for red, green and blue; Correlate
            // passes its fitted pairs in the same order.
            CalibrationFunction_Outer.Assign(
                FromRed, ToRed,
                FromGreen, ToGreen,
                FromBlue, ToBlue);

            this.CalibrationFunction_Outer = CalibrationFunction_Outer;
        }

        /// <summary>
        /// Copy constructor: chaining through the main constructor clones and unwraps the source's
        /// outer function again, which finds nothing left to unwrap. The fitted
        /// CalibrationFunction, the Guid and the Name are then copied so the copy matches the
        /// source.
        /// </summary>
        public CalibrationEquation_CompositeLinearInner(CalibrationEquation_CompositeLinearInner From)
            :
            this(From.CalibrationFunction_Outer)
        {
            CalibrationFunction = From.CalibrationFunction.CloneSmart();

            // Replaces the Guid the chained constructor generated, so the copy keeps the source's
            // identity.
            InstantiationArgumentGuid = From.InstantiationArgumentGuid;
            Name = From.Name;
        }

        /// <summary>
        /// Writes three entries: base data under prefix + "_0", the outer function under "_1" and
        /// the Guid under "_2". For prefix "Eq" the keys are "Eq_0", "Eq_1" and "Eq_2".
        /// SetObjectData reads the same keys, so the two methods must change together.
        /// </summary>
        public override void GetObjectData(
            string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(
                prefix + 0.ToString(), info, context);

            info.AddValue(prefix + 1.ToString(), CalibrationFunction_Outer);

            // The Guid is stored as text and parsed back with new Guid(string) on load.
            info.AddValue(prefix + 2.ToString(), InstantiationArgumentGuid.ToString());
        }
        /// <summary>
        /// Restores an instance made by the protected constructor; the base part is read first
        /// under the "_0" key, mirroring GetObjectData.
        /// </summary>
        public override void SetObjectData(
            string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(
                prefix + 0.ToString(), info, context);

            // Because of the as cast, a stored value of another type yields null instead of an
            // exception.
            CalibrationFunction_Outer =
                info.GetValue(prefix + 1.ToString(), typeof(CalibrationFunction)) as CalibrationFunction;

            InstantiationArgumentGuid =
                new Guid(info.GetString(prefix + 2.ToString()));
        }

        #endregion

        #region CalibrationEquation members

        /// <summary>
        /// Two target points are the fewest Correlate fits with, matching the two coefficients A
        /// and B in the display formula.
        /// </summary>
        public override int CalibrationMinNumOfPoints
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Fits all three channels from CalibrationPoints, using the Target entry for dose and the
        /// Red, Green and Blue entries for channel values, then replaces CalibrationFunction with
        /// the result.
        /// </summary>
        public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
        {
            CalibrationFunction Calfct = new CalibrationFunction();

            // Each channel's pair stays null unless its fit gets that far; the null checks below
            // skip range setting for such channels.
            IDifferentiableScalarFunction FromRed_TidyOffset = null;
            IDifferentiableScalarFunction ToRed_TidyOffset = null;
            IDifferentiableScalarFunction FromGreen_TidyOffset = null;
            IDifferentiableScalarFunction ToGreen_TidyOffset = null;
            IDifferentiableScalarFunction FromBlue_TidyOffset = null;
            IDifferentiableScalarFunction ToBlue_TidyOffset = null;

            // A null argument counts as no points and leads to the empty-result path below.
            if (CalibrationPoints == null)
                CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

            // With one target point the message reads "number of points = 1, minimum number = 2.";
            // with zero points no message is requested. In both cases an empty CalibrationFunction
            // is stored.
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() < CalibrationMinNumOfPoints)
            {    
                if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
                    ExceptionRequest(
                        "Insufficient number of calibration points, number of points = " +
                        CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() +
                        ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "."
                        );

                this.CalibrationFunction = Calfct;
                return;
            }

            // Per-index statistics; their ranges feed the red, green, blue and target ranges
            // below.
            var Stats = CalibrationPoints.Statistics();
            var Range = default(IRangeScalar);

            try
            {
                // The fit wraps the outer ToRed and the reverse direction comes from its inverse,
                // so a non-invertible outer function is reported and red stays null.
                if (!(CalibrationFunction_Outer.ToRed is IInvertibleScalarFunction))
                {
                    ExceptionRequest(
                        this.GetType().Name + ".Correlate: Red function type '" + CalibrationFunction_Outer.ToRed?.ToString() + "' is not an invertible."
                        );
                }
                else
                {
                    ToRed_TidyOffset = new DifferentiableScalarFunction_CompositeLinearInner(
                        CalibrationFunction_Outer.ToRed,
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Red]);

                    FromRed_TidyOffset =
                        (ToRed_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Inverse;
                }
            }
            catch (Exception exc)
            {
                // Any exception from the fit or its inverse is passed on as the inner exception;
                // if ExceptionRequest returns, the next channel is still tried.
                ExceptionRequest(
                    this.GetType().Name + ".Correlate: Exception correlating Red calibration points.",
                    exc);
            }

            try
            {
                if (!(CalibrationFunction_Outer.ToGreen is IInvertibleScalarFunction))
                {
                    ExceptionRequest(
                        this.GetType().Name + ".Correlate: Green function type '" + CalibrationFunction_Outer.ToGreen?.ToString() + "' is not an invertible."
                        );
                }
                else
                {
                    // Same steps as red; the outer function is passed through an explicit cast to
                    // IDifferentiableScalarFunction.
                    ToGreen_TidyOffset = new DifferentiableScalarFunction_CompositeLinearInner(
                        (IDifferentiableScalarFunction)(CalibrationFunction_Outer.ToGreen as IInvertibleScalarFunction),
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Green]);

                    FromGreen_TidyOffset =
                        (ToGreen_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Inverse;
                }
            }
            catch (Exception exc)
            {
                ExceptionRequest(
                    "CalibrationEquation_CompositeLinearInner.Correlate: Exception correlating Green calibration points.",
                    exc);
            }

            try
            {
                if (!(CalibrationFunction_Outer.ToBlue is IInvertibleScalarFunction))
                {
                    ExceptionRequest(
                        "CalibrationEquation_CompositeLinearInner.Correlate: Blue function type '" + CalibrationFunction_Outer.ToBlue?.ToString() + "' is not an invertible."
                        );
                }
                else
                {
                    ToBlue_TidyOffset = new DifferentiableScalarFunction_CompositeLinearInner(
                        (IDifferentiableScalarFunction)(CalibrationFunction_Outer.ToBlue as IInvertibleScalarFunction),
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Blue]);
                    
                    FromBlue_TidyOffset =
                        (ToBlue_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Inverse;
                }
            }
            catch (Exception exc)
            {
                ExceptionRequest(
                    "CalibrationEquation_CompositeLinearInner.Correlate: Exception correlating Blue calibration points.",
                    exc);
            }


            // Range of the red From function: the observed red range, widened by
            // WidenRelative(0.25), restricted by RangeScalar.Zero2One because channel values lie
            // in 0..1, then combined through Envelope with the outer FromRed range.
            if (FromRed_TidyOffset != null)
                (FromRed_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                    Stats[CalibrationPointIndices.Red].Range.
                    WidenRelative(0.25).Restrict(RangeScalar.Zero2One).
                    Envelope(CalibrationFunction_Outer.FromRed.Range);

            if (FromGreen_TidyOffset != null)
                (FromGreen_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                    Stats[CalibrationPointIndices.Green].Range.
                    WidenRelative(0.25).Restrict(RangeScalar.Zero2One).
                    Envelope(CalibrationFunction_Outer.FromGreen.Range);

            if (FromBlue_TidyOffset != null)
                (FromBlue_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                    Stats[CalibrationPointIndices.Blue].Range.
                    WidenRelative(0.25).Restrict(RangeScalar.Zero2One).
                    Envelope(CalibrationFunction_Outer.FromBlue.Range);

            // One dose range serves all three To functions: the target range widened by 0.25 and
            // restricted to Zero2PosInf, since dose is not negative; each channel then envelopes
            // it with its own outer To range.
            Range = Stats[CalibrationPointIndices.Target].Range.
                WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);

            if (ToRed_TidyOffset != null)
                (ToRed_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Range =
                    (Range.Envelope(CalibrationFunction_Outer.ToRed.Range));

            if (ToGreen_TidyOffset != null)
                (ToGreen_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Range =
                    (Range.Envelope(CalibrationFunction_Outer.ToGreen.Range));

            if (ToBlue_TidyOffset != null)
                (ToBlue_TidyOffset as DifferentiableScalarFunction_CompositeLinearInner).Range =
                    (Range.Envelope(CalibrationFunction_Outer.ToBlue.Range));


            // A channel whose fit failed passes null here.
            Calfct.Assign(
                FromRed_TidyOffset, ToRed_TidyOffset,
                FromGreen_TidyOffset, ToGreen_TidyOffset,
                FromBlue_TidyOffset, ToBlue_TidyOffset
                );

            // Stored even when one or more channels are null.
            this.CalibrationFunction = Calfct;
        }

        #endregion

        #region IInstantiationArgument members

        /// <summary>
        /// The instance itself is its instantiation argument, together with its own type and Guid.
        /// </summary>
        public virtual object InstantiationArgument
        {
            get
            {
                return this;
            }
        }
        public virtual Type InstantiationArgumentType
        {
            get
            {
                return typeof(CalibrationEquation_CompositeLinearInner);
            }
        }
        /// <summary>
        /// Set new by the main constructor, copied by the copy constructor and restored by
        /// SetObjectData; after the protected constructor it stays Guid.Empty until SetObjectData
        /// runs.
        /// </summary>
        public virtual Guid InstantiationArgumentGuid
        {
            get;
            set;
        }

        #endregion
    }
}
