/*
 * Builds a per-channel calibration on top of an existing outer calibration function and fits only
 * a dose offset inside it, reading each colour value as x(A + D), so one target point is enough.
 * Construction, copying and serialization follow the same pattern as
 * CalibrationEquation_CompositeLinearInner: the constructor clones the outer function and unwraps
 * channels rescaled by a DifferentiableScalarFunction_CompositeLinearInner. Correlate fits one
 * DifferentiableScalarFunction_CompositeOffsetInner per channel and uses its inverse for the
 * reverse direction. It then sets both ranges from the point statistics and the outer ranges and
 * stores the result in CalibrationFunction.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Text;

using Basics;
using Numerics;
using BasicsWinCtrl;

#endregion

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Excluded by CalibrationFunctionExclude; the display formula names a single coefficient A
    /// added to dose D before the outer function x.
    /// </summary>
    [DisplayName("Dose offset corrected calibration -  X( D ) = x( A + D )")]
    [Description("Offset adjustment of absorbed dose D.\n" +
                 "X( D ) = x( A + D )\n" +
                 "X = red, green, blue, 0 ≤ X ≤ 1\n" +
                 "D in Gy.\n" +
                 "Target: High dose single reference point recalibration.")]
    [CalibrationFunctionExclude]
    public class CalibrationEquation_CompositeOffsetInner : 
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
                    CalibrationEquationScaledCompositeInnerOffset;
            }
        }

        #endregion

        #region Auxilliary members

        /// <summary>
        /// Base calibration whose To functions each offset fit wraps; only the constructors and
        /// SetObjectData change it.
        /// </summary>
        public CalibrationFunction CalibrationFunction_Outer
        {
            get;
            private set;
        }

        /// <summary>
        /// FilmQaWin call only upon load request.
        /// </summary>
        protected CalibrationEquation_CompositeOffsetInner()
        {
        }

        /// <summary>
        /// The parameter has the same name as the property, so unqualified uses below refer to the
        /// parameter until the final assignment through this.
        /// </summary>
        public CalibrationEquation_CompositeOffsetInner(
            CalibrationFunction CalibrationFunction_Outer)
        {
            // Every new instance gets a fresh Guid; the copy constructor overwrites it afterwards.
            InstantiationArgumentGuid = Guid.NewGuid();

            // Reassigns the parameter to the CloneSmart result, so Assign below works on that
            // result rather than on the reference the caller passed in.
            CalibrationFunction_Outer = CalibrationFunction_Outer.CloneSmart();

            var FromRed = CalibrationFunction_Outer.FromRed;
            var ToRed = CalibrationFunction_Outer.ToRed;
            var FromGreen = CalibrationFunction_Outer.FromGreen;
            var ToGreen = CalibrationFunction_Outer.ToGreen;
            var FromBlue = CalibrationFunction_Outer.FromBlue;
            var ToBlue = CalibrationFunction_Outer.ToBlue;

            // The outer function becomes the base for the fit. The inverse of the outer function
            // becomes the reverse direction.
            if (ToRed is DifferentiableScalarFunction_CompositeLinearInner)
            {
                // Only wrappers that test as DifferentiableScalarFunction_CompositeLinearInner are
                // removed, one layer deep; FctOuter must be invertible for the next line.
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

            // Pairs are passed in the order From, To for red, green and blue, the same order
            // Correlate uses.
            CalibrationFunction_Outer.Assign(
                FromRed, ToRed,
                FromGreen, ToGreen,
                FromBlue, ToBlue);

            this.CalibrationFunction_Outer = CalibrationFunction_Outer;
        }

        /// <summary>
        /// Copy constructor: the chained constructor clones the source's outer function again, then
        /// the fitted CalibrationFunction, the Guid and the Name are copied over.
        /// </summary>
        public CalibrationEquation_CompositeOffsetInner(CalibrationEquation_CompositeOffsetInner From)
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
        /// Writes base data under prefix + "_0", the outer function under "_1" and the Guid as text
        /// under "_2"; for prefix "Eq" the keys are "Eq_0", "Eq_1" and "Eq_2". SetObjectData must
        /// read the same keys.
        /// </summary>
        public override void GetObjectData(
            string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(
                prefix + 0.ToString(), info, context);

            info.AddValue(prefix + 1.ToString(), CalibrationFunction_Outer);

            info.AddValue(prefix + 2.ToString(), InstantiationArgumentGuid.ToString());
        }
        /// <summary>
        /// Restores an instance made by the protected constructor, reading the base part first
        /// under "_0", as it was written.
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
        /// A single target point is enough, matching the single offset A in the display formula.
        /// </summary>
        public override int CalibrationMinNumOfPoints
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Fits all three channels from the Target entry (dose) and the Red, Green and Blue entries
        /// of CalibrationPoints, then replaces CalibrationFunction with the result.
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

            // A null argument counts as no points, so Calfct stays empty.
            if (CalibrationPoints == null)
                CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

            // The fit runs inside this branch; below the minimum Calfct stays empty, and it is
            // stored at the end in both cases.
            if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints)
            {
                var Stats = CalibrationPoints.Statistics();
                var Range = default(IRangeScalar);

                try
                {
                    // There is no invertibility check here: a non-invertible outer function
                    // arrives as null through the as cast. Any exception the fit throws is caught
                    // below and reported.
                    ToRed_TidyOffset = new DifferentiableScalarFunction_CompositeOffsetInner(
                        CalibrationFunction_Outer.ToRed as IInvertibleScalarFunction,                    
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Red]);

                    // The inverse is read through IInvertibleScalarFunction; the Range assignments
                    // below cast it to DifferentiableScalarFunction_Composite.
                    FromRed_TidyOffset = (ToRed_TidyOffset as IInvertibleScalarFunction).Inverse;
                }
                catch (Exception exc)
                {
                    // The exception is passed on as the inner exception; if ExceptionRequest
                    // returns, green and blue are still tried.
                    ExceptionRequest(
                        "CalibrationEquation_CompositeOffsetInner.Correlate: Exception correlating Red calibration points.", 
                        exc);
                }

                try
                {
                    ToGreen_TidyOffset = new DifferentiableScalarFunction_CompositeOffsetInner(
                        CalibrationFunction_Outer.ToGreen as IInvertibleScalarFunction,
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Green]);

                    FromGreen_TidyOffset = (ToGreen_TidyOffset as IInvertibleScalarFunction).Inverse;
                }
                catch (Exception exc)
                {
                    ExceptionRequest(
                        "CalibrationEquation_CompositeOffsetInner.Correlate: Exception correlating Green calibration points.", 
                        exc);
                }

                try
                {
                    ToBlue_TidyOffset = new DifferentiableScalarFunction_CompositeOffsetInner(
                        CalibrationFunction_Outer.ToBlue as IInvertibleScalarFunction,
                        CalibrationPoints[CalibrationPointIndices.Target],
                        CalibrationPoints[CalibrationPointIndices.Blue]);

                    FromBlue_TidyOffset = (ToBlue_TidyOffset as IInvertibleScalarFunction).Inverse;
                }
                catch (Exception exc)
                {
                    ExceptionRequest(
                        "CalibrationEquation_CompositeOffsetInner.Correlate: Exception correlating Blue calibration points.", 
                        exc);
                }

                // Range of the red From function: the observed red range, widened by
                // WidenRelative(0.25), restricted by RangeScalar.Zero2One because channel values
                // lie in 0..1, then combined through Envelope with the outer FromRed range.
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
                
                // One dose range serves all three To functions: the target range widened by 0.25
                // and restricted to Zero2PosInf, since dose is not negative.
                Range = Stats[CalibrationPointIndices.Target].Range.
                    WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);

                // Each channel envelopes the shared dose range with its own outer To range.
                if (ToRed_TidyOffset != null)
                    (ToRed_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                        Range.Envelope(CalibrationFunction_Outer.ToRed.Range);

                if (ToGreen_TidyOffset != null)
                    (ToGreen_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                        Range.Envelope(CalibrationFunction_Outer.ToGreen.Range);

                if (ToBlue_TidyOffset != null)
                    (ToBlue_TidyOffset as DifferentiableScalarFunction_Composite).Range =
                        Range.Envelope(CalibrationFunction_Outer.ToBlue.Range);

                
                // A channel whose fit failed passes null here.
                Calfct.Assign(
                    FromRed_TidyOffset, ToRed_TidyOffset,
                    FromGreen_TidyOffset, ToGreen_TidyOffset,
                    FromBlue_TidyOffset, ToBlue_TidyOffset
                    );
            }
            else
            {
                if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
                    ExceptionRequest(
                        "Insufficient number of calibration points, number of points = " + 
                        CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + 
                        ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "."
                        );
            }

            // Stored on every path, empty when nothing was fitted.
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
                return typeof(CalibrationEquation_CompositeOffsetInner);
            }
        }
        /// <summary>
        /// Set new by the main constructor, copied by the copy constructor and restored by
        /// SetObjectData; after the protected constructor it stays Guid.Empty until then.
        /// </summary>
        public virtual Guid InstantiationArgumentGuid
        {
            get;
            set;
        }

        #endregion
    }
}
