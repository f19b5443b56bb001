/*
 * Wraps a given inner calibration function and, when correlated, fits an offset function for each
 * of red, green and blue on top of that inner function. The constructor clones the inner function
 * and may strip a linear-inner layer from each channel before storing it. Correlate builds each
 * channel's fitted function on the stored inner ToRed, ToGreen and ToBlue functions, bounds it
 * with ranges from the point statistics and the inner ranges, and writes the result to the
 * inherited CalibrationFunction. GetObjectData and SetObjectData keep the base data, the inner
 * function and the instantiation GUID under matching numbered keys.
 */
using Basics;
using Numerics;

namespace FilmQaWinCtrl {
    /// <summary>Calibration function.</summary>
	[CalibrationFunctionExclude]
    [System.ComponentModel.DisplayName("Color offset corrected calibration -  X( D ) = A + x( D )")]
    [System.ComponentModel.Description("Color offset adjustment.\nX( D ) = A + x( D )\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy.\nTarget: Zero dose color recalibration.")]
    public class CalibrationEquation_CompositeOffsetOuter : CalibrationEquation,
	IInstantiationArgument, IName {
		/// <summary>
		/// Hides the base class Icon with this type's own icon, so CalibrationEquation.Icon still
		/// returns the base member.
		/// </summary>
		new public static System.Drawing.Icon Icon {
			get { return Resources.Icons.PreDef.CalibrationEquationScaledCompositeOuterOffset; }
		}

		/// <summary>Inner calibration function.</summary>
		public CalibrationFunction CalibrationFunction_Inner { get; private set; }

		/// <summary>Constructor.</summary>
		protected CalibrationEquation_CompositeOffsetOuter() : base() { }

		/// <summary>Constructor.</summary>
		/// <param name="CalibrationFunction_Inner">Inner calibration function.</param>
        public CalibrationEquation_CompositeOffsetOuter(CalibrationFunction CalibrationFunction_Inner) : base() {
            // In this constructor the parameter shadows the property, so CalibrationFunction_Inner
            // means the argument until the last line assigns the property through this.
            InstantiationArgumentGuid = System.Guid.NewGuid();
			// Rebinding the parameter to a clone means the Assign call below changes the copy, not
			// the caller's function object.
			CalibrationFunction_Inner = CalibrationFunction_Inner.CloneSmart();
            IDifferentiableScalarFunction RedFromRed = CalibrationFunction_Inner.FromRed;
            IDifferentiableScalarFunction RedToRed = CalibrationFunction_Inner.ToRed;
            IDifferentiableScalarFunction GreenFromGreen = CalibrationFunction_Inner.FromGreen;
            IDifferentiableScalarFunction GreenToGreen = CalibrationFunction_Inner.ToGreen;
            IDifferentiableScalarFunction BlueFromBlue = CalibrationFunction_Inner.FromBlue;
            IDifferentiableScalarFunction BlueToBlue = CalibrationFunction_Inner.ToBlue;
            // When the forward red function is a linear-inner composite, only its outer function
            // is kept and that function's inverse becomes the backward one, which drops the linear
            // inner part; otherwise both red functions stay as they were. The outer function must
            // implement IInvertibleScalarFunction, or the as cast yields null and reading Inverse
            // throws.
            if (RedToRed is DifferentiableScalarFunction_CompositeLinearInner) {
                RedToRed = (CalibrationFunction_Inner.ToRed as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                RedFromRed = (RedToRed as IInvertibleScalarFunction).Inverse;
            }
            // Green and blue follow the same rule as red, each on its own.
            if (GreenToGreen is DifferentiableScalarFunction_CompositeLinearInner) {
                GreenToGreen = (CalibrationFunction_Inner.ToGreen as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                GreenFromGreen = (GreenToGreen as IInvertibleScalarFunction).Inverse;
            }
            if (BlueToBlue is DifferentiableScalarFunction_CompositeLinearInner) {
                BlueToBlue = (CalibrationFunction_Inner.ToBlue as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
                BlueFromBlue = (BlueToBlue as IInvertibleScalarFunction).Inverse;
            }
            // Assign takes each channel's pair with the From function first and the To function
            // second, in red, green, blue order.
            CalibrationFunction_Inner.Assign(RedFromRed, RedToRed, GreenFromGreen, GreenToGreen, BlueFromBlue, BlueToBlue);
			this.CalibrationFunction_Inner = CalibrationFunction_Inner;
		}

		/// <summary>Constructor.</summary>
		/// <param name="From">Instance from which copy is made.</param>
		public CalibrationEquation_CompositeOffsetOuter(CalibrationEquation_CompositeOffsetOuter From) : this(From.CalibrationFunction_Inner) {
            // The chained constructor has already cloned and stripped From's inner function and
            // drawn a fresh GUID; the fitted function is cloned here and the GUID is overwritten,
            // so the copy keeps From's identity.
            CalibrationFunction = From.CalibrationFunction.CloneSmart();
			InstantiationArgumentGuid = From.InstantiationArgumentGuid;
			Name = From.Name;
		}

		/// <summary>Writes the object data to serialization info.</summary>
		/// <param name="prefix">Prefix naming the object.</param>
		/// <param name="info">The serialization info into which to serialize the dataset.</param>
		/// <param name="context">The streaming context for the dataset.</param>
		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			// Keys are the prefix, an underscore and an index: prefix "Eq" passes "Eq_0" to the
			// base and stores "Eq_1" for the inner function and "Eq_2" for the GUID text.
			// SetObjectData must read the same keys.
			prefix += "_";
			base.GetObjectData(prefix + 0.ToString(), info, context);
			info.AddValue(prefix + 1.ToString(), CalibrationFunction_Inner);
			info.AddValue(prefix + 2.ToString(), InstantiationArgumentGuid.ToString());
		}

		/// <summary>For CalibrationEquation_CompositeOffsetOuter object deserialization.</summary>
		/// <param name="prefix">Prefix naming the object.</param>
		/// <param name="info">The serialization info object to use to retrieve the data.</param>
		/// <param name="context">The context for the deserialization.</param>
		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			prefix += "_";
			base.SetObjectData(prefix + 0.ToString(), info, context);
			// The inner function is restored as it was stored, without the constructor's stripping
			// step; a stored value that is not a CalibrationFunction becomes null through the as
			// cast.
			CalibrationFunction_Inner = info.GetValue(prefix + 1.ToString(), typeof(CalibrationFunction)) as CalibrationFunction;
			// The GUID is kept as text, and new Guid throws a FormatException when that text is
			// not in a GUID format.
			InstantiationArgumentGuid = new System.Guid(info.GetString(prefix + 2.ToString()));
		}

		#region Correlation methods
		/// <summary>Minimum number of required calibration points.</summary>
		public override int CalibrationMinNumOfPoints { get { return 1; } }

		/// <summary>Correlates the calibration function with calibration points.</summary>
		/// <param name="CalibrationPoints">The calibration points values.</param>
		public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints) {
			// A new, empty function is always assigned at the end, so a call with too few points
			// replaces any earlier fit.
			CalibrationFunction CalibrationFunction = new CalibrationFunction();
			IDifferentiableScalarFunction fctRedToRed = null;
			IDifferentiableScalarFunction fctRedFromRed = null;
			IDifferentiableScalarFunction fctGreenToGreen = null;
			IDifferentiableScalarFunction fctGreenFromGreen = null;
			IDifferentiableScalarFunction fctBlueToBlue = null;
			IDifferentiableScalarFunction fctBlueFromBlue = null;
			// A null argument is replaced by an empty array so the indexing below still works;
			// with no target points the result is the empty function and no error is requested.
			if (CalibrationPoints == null)
				CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
			// A single target dose is enough, since CalibrationMinNumOfPoints is 1 here; below
			// that, only a count above zero raises the insufficient-points request.
			if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints) {
				ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> stats = CalibrationPoints.Statistics();
				// red
				try {
					// The red function is fitted from the target doses and the red values on the
					// inner forward red function, and its inverse fills the other red slot. An
					// exception in either step is passed to ExceptionRequest and leaves the slot
					// it was filling null, while green and blue are still fitted.
					fctRedFromRed = new DifferentiableScalarFunction_CompositeOffsetOuter(CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction,
						CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red]);
					fctRedToRed = (fctRedFromRed as IInvertibleScalarFunction).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositeOffsetOuter.Correlate: Exception correlating Red calibration points.", ex);
				}
				// green
				try {
					// Green is fitted the same way, independent of how red went.
					fctGreenFromGreen = new DifferentiableScalarFunction_CompositeOffsetOuter(CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction,
						CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
					fctGreenToGreen = (fctGreenFromGreen as IInvertibleScalarFunction).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositeOffsetOuter.Correlate: Exception correlating Green calibration points.", ex);
				}
				// blue
				try {
					// Blue is fitted the same way, independent of the other channels.
					fctBlueFromBlue = new DifferentiableScalarFunction_CompositeOffsetOuter(CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction,
						CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue]);
					fctBlueToBlue = (fctBlueFromBlue as IInvertibleScalarFunction).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositeOffsetOuter.Correlate: Exception correlating Blue calibration points.", ex);
				}
				// Each inverse gets the observed value range of its channel, widened by a relative
				// 0.25, clipped to 0 to 1 and enveloped with the inner From range. The cast
				// assumes the inverse is a DifferentiableScalarFunction_Composite.
				if (fctRedToRed != null)
					(fctRedToRed as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Red].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Inner.FromRed.Range);
				if (fctGreenToGreen != null)
					(fctGreenToGreen as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Green].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Inner.FromGreen.Range);
				if (fctBlueToBlue != null)
					(fctBlueToBlue as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Blue].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Inner.FromBlue.Range);
				// One dose range serves all three fitted functions: the target range widened by a
				// relative 0.25 and clipped to zero and above, then enveloped with each channel's
				// inner To range.
				IRangeScalar rng = stats[CalibrationPointIndices.Target].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);
				if (fctRedFromRed != null)
					(fctRedFromRed as DifferentiableScalarFunction_CompositeOffsetOuter).Range = rng.Envelope(CalibrationFunction_Inner.ToRed.Range);
				if (fctGreenFromGreen != null)
					(fctGreenFromGreen as DifferentiableScalarFunction_CompositeOffsetOuter).Range = rng.Envelope(CalibrationFunction_Inner.ToGreen.Range);
				if (fctBlueFromBlue != null)
					(fctBlueFromBlue as DifferentiableScalarFunction_CompositeOffsetOuter).Range = rng.Envelope(CalibrationFunction_Inner.ToBlue.Range);
				// Slots left null by failed channels are passed as they are; in each pair the
				// inverse comes first and the fitted function second.
				CalibrationFunction.Assign(fctRedToRed, fctRedFromRed, fctGreenToGreen, fctGreenFromGreen, fctBlueToBlue, fctBlueFromBlue);
			}
			else if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
				ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() +
					", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");
			// The result replaces the previous function even when it is empty.
			this.CalibrationFunction = CalibrationFunction;
		}
		#endregion

		/// <summary>Instantiation argument.</summary>
		public virtual object InstantiationArgument { get { return this; } }
		/// <summary>Instantiation argument type.</summary>
		public virtual System.Type InstantiationArgumentType { get { return typeof(CalibrationEquation_CompositeOffsetOuter); } }
		/// <summary>Instanciation argument GUID.</summary>
		public virtual System.Guid InstantiationArgumentGuid { get; set; }
	}
}
