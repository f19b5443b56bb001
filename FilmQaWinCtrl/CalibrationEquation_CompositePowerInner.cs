/*
 * Fits, for each of red, green and blue, a three-coefficient power-scaled function built on a
 * given outer calibration function, using least squares on calibration points. The constructor
 * only clones the outer function. Correlate fits each channel, takes the inverse of the fit, sets
 * ranges from the point statistics and the outer ranges, and writes the result to the inherited
 * CalibrationFunction. GetObjectData and SetObjectData keep the base data, the outer function and
 * the instantiation GUID under matching numbered keys.
 */
using Basics;
using Numerics;

namespace FilmQaWinCtrl {
    /// <summary>Calibration function.</summary>
	[CalibrationFunctionExclude]
    [System.ComponentModel.DisplayName("Exponentially scaled dose calibration -  X( D ) = x( A + B D^C )")]
    [System.ComponentModel.Description("Exponentially rescaled range of absorbed dose D\nX( D ) = x( A + B D^C )\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy.")]
    public class CalibrationEquation_CompositePowerInner : CalibrationEquation,
	IInstantiationArgument, IName {
		public static System.Drawing.Icon Icon {
			get { return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerPower; }
		}

		/// <summary>Outer calibration function.</summary>
		public CalibrationFunction CalibrationFunction_Outer { get; private set; }

		/// <summary>Constructor.</summary>
		protected CalibrationEquation_CompositePowerInner() : base() { }

		/// <summary>Constructor.</summary>
		/// <param name="CalibrationFunction_Outer">Outer calibration function.</param>
		public CalibrationEquation_CompositePowerInner(CalibrationFunction CalibrationFunction_Outer) : base() {
			InstantiationArgumentGuid = System.Guid.NewGuid();
			// Storing a clone keeps later changes to the caller's function from reaching this
			// equation.
			this.CalibrationFunction_Outer = CalibrationFunction_Outer.CloneSmart();
		}

		/// <summary>Constructor.</summary>
		/// <param name="From">Instance from which copy is made.</param>
		public CalibrationEquation_CompositePowerInner(CalibrationEquation_CompositePowerInner From) : this(From.CalibrationFunction_Outer) {
			// The chained constructor has already cloned From's outer function and drawn a new
			// GUID. The outer function is cloned a second time here, and the GUID is overwritten
			// so the copy keeps From's identity.
			CalibrationFunction = From.CalibrationFunction.CloneSmart();
			CalibrationFunction_Outer = From.CalibrationFunction_Outer.CloneSmart();
			InstantiationArgumentGuid = From.InstantiationArgumentGuid;
			Name = From.Name;
		}

		/// <summary>Writes the object data to serialization info.</summary>
		/// <param name="prefix">Prefix naming the object.</param>
		/// <param name="info">The serialization info into which to serialize the dataset.</param>
		/// <param name="context">The streaming context for the dataset.</param>
		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			// Keys are the prefix, an underscore and an index: prefix "Eq" passes "Eq_0" to the
			// base and stores "Eq_1" for the outer function and "Eq_2" for the GUID text. The read
			// side must use the same keys.
			prefix += "_";
			base.GetObjectData(prefix + 0.ToString(), info, context);
			info.AddValue(prefix + 1.ToString(), CalibrationFunction_Outer);
			info.AddValue(prefix + 2.ToString(), InstantiationArgumentGuid.ToString());
		}

		/// <summary>For CalibrationEquation_CompositePowerInner object deserialization.</summary>
		/// <param name="prefix">Prefix naming the object.</param>
		/// <param name="info">The serialization info object to use to retrieve the data.</param>
		/// <param name="context">The context for the deserialization.</param>
		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			prefix += "_";
			base.SetObjectData(prefix + 0.ToString(), info, context);
			// A stored value that is not a CalibrationFunction becomes null through the as cast.
			CalibrationFunction_Outer = info.GetValue(prefix + 1.ToString(), typeof(CalibrationFunction)) as CalibrationFunction;
			// new Guid throws a FormatException when the stored text is not in a GUID format.
			InstantiationArgumentGuid = new System.Guid(info.GetString(prefix + 2.ToString()));
		}

		#region Correlation methods
		/// <summary>Minimum number of required calibration points.</summary>
		public override int CalibrationMinNumOfPoints { get { return 3; } }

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
			// A null argument becomes an empty array; with no target points the result is the
			// empty function and no error is requested.
			if (CalibrationPoints == null)
				CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
			// At least three target doses are needed, one per coefficient passed below. With one
			// or two points the insufficient-points request is raised instead.
			if (CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints) {
				ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> stats = CalibrationPoints.Statistics();
				// red
				try {
					// The red function starts with coefficients 0, 0, 0. Its bounds array leaves
					// the first two unbounded and sets the third to 0.78 to 1.9 before the
					// least-squares fit of red values against target doses. The casts assume the
					// object is a DifferentiableScalarFunction_CompositePolynomial. An exception
					// in any step is reported and leaves only red incomplete.
					fctRedFromRed = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToRed as IInvertibleScalarFunction, 0, 0, 0);
					(fctRedFromRed as DifferentiableScalarFunction_CompositePowerInner).DoubleRange = new IRangeScalar[] { RangeScalar.NegInf2PosInf, RangeScalar.NegInf2PosInf, new RangeScalar(0.78, 1.9) };
					(fctRedFromRed as DifferentiableScalarFunction_CompositePolynomial).AssignLeastSquareCoeff(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red]);
					fctRedToRed = (fctRedFromRed as DifferentiableScalarFunction_CompositePolynomial).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositePowerInner.Correlate: Exception correlating Red calibration points.", ex);
				}
				// green
				try {
					// Green is fitted the same way, with the same starting coefficients and
					// bounds.
					fctGreenFromGreen = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToGreen as IInvertibleScalarFunction, 0, 0, 0);
					(fctGreenFromGreen as DifferentiableScalarFunction_CompositePowerInner).DoubleRange = new IRangeScalar[] { RangeScalar.NegInf2PosInf, RangeScalar.NegInf2PosInf, new RangeScalar(0.78, 1.9) };
					(fctGreenFromGreen as DifferentiableScalarFunction_CompositePolynomial).AssignLeastSquareCoeff(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
					fctGreenToGreen = (fctGreenFromGreen as DifferentiableScalarFunction_CompositePolynomial).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositePowerInner.Correlate: Exception correlating Green calibration points.", ex);
				}
				// blue
				try {
					// Blue is fitted the same way, with the same starting coefficients and bounds.
					fctBlueFromBlue = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToBlue as IInvertibleScalarFunction, 0, 0, 0);
					(fctBlueFromBlue as DifferentiableScalarFunction_CompositePowerInner).DoubleRange = new IRangeScalar[] { RangeScalar.NegInf2PosInf, RangeScalar.NegInf2PosInf, new RangeScalar(0.78, 1.9) };
					(fctBlueFromBlue as DifferentiableScalarFunction_CompositePolynomial).AssignLeastSquareCoeff(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue]);
					fctBlueToBlue = (fctBlueFromBlue as DifferentiableScalarFunction_CompositePolynomial).Inverse;
				}
				catch (System.Exception ex) {
					ExceptionRequest("CalibrationEquation_CompositePowerInner.Correlate: Exception correlating Blue calibration points.", ex);
				}
				// Each inverse gets the observed value range of its channel, widened by a relative
				// 0.25, clipped to 0 to 1 and enveloped with the outer From range of that channel.
				if (fctRedToRed != null)
					(fctRedToRed as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Red].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Outer.FromRed.Range);
				if (fctGreenToGreen != null)
					(fctGreenToGreen as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Green].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Outer.FromGreen.Range);
				if (fctBlueToBlue != null)
					(fctBlueToBlue as DifferentiableScalarFunction_Composite).Range =
						(stats[CalibrationPointIndices.Blue].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One)).Envelope(
						CalibrationFunction_Outer.FromBlue.Range);
				// One dose range serves all three fitted functions: the target range widened by a
				// relative 0.25 and clipped to zero and above, then enveloped with each channel's
				// outer To range.
				IRangeScalar rng = stats[CalibrationPointIndices.Target].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);
				if (fctRedFromRed != null)
					(fctRedFromRed as DifferentiableScalarFunction_CompositePowerInner).Range = rng.Envelope(CalibrationFunction_Outer.ToRed.Range);
				if (fctGreenFromGreen != null)
					(fctGreenFromGreen as DifferentiableScalarFunction_CompositePowerInner).Range = rng.Envelope(CalibrationFunction_Outer.ToGreen.Range);
				if (fctBlueFromBlue != null)
					(fctBlueFromBlue as DifferentiableScalarFunction_CompositePowerInner).Range = rng.Envelope(CalibrationFunction_Outer.ToBlue.Range);
				// Channels that failed pass null. In each pair the inverse comes first and the
				// fitted function second.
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
		public virtual System.Type InstantiationArgumentType { get { return typeof(CalibrationEquation_CompositePowerInner); } }
		/// <summary>Instanciation argument GUID.</summary>
		public virtual System.Guid InstantiationArgumentGuid { get; set; }
	}
}
