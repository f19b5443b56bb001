/*
 * Builds fixed per-channel functions at construction from a static default equation, with no
 * correlation of calibration points. A static fallback and a settable default hold the equation
 * whose CalibrationFunction the base constructor receives as its outer function. The type
 * initializer sets the default to null, which the setter turns into the fallback, so the default
 * is set before the first instance is built. The instantiation members are overridden to yield
 * null, null and an empty GUID.
 */
using Basics;
using Numerics;

namespace FilmQaWinCtrl {
    /// <summary>Universal calibration function.</summary>
    [System.ComponentModel.DisplayName("Exponential universal calibration EBT3 @ Epson 10000XL - X( D ) = A + B x( D^C )")]
    public class CalibrationEquation_CompositePowerInner_EBT3Epson10000XL : CalibrationEquation_CompositePowerInner {

		public new static System.Drawing.Icon Icon {
			get { return Resources.Icons.PreDef.CalibrationEquationPowerInnerEBT; }
		}

		/// <summary>
		/// Field initializers run before the static constructor body, so this fallback is already
		/// set when that body calls the setter.
		/// </summary>
		private static CalibrationEquation CalibrationEquationInnerDefaultDefault = CalibrationEquation_RationalLinear.CalibrationEquationCalibrationPointsEBT3Epson10000XL;
		private static CalibrationEquation CalibrationEquationInnerDefault_ = null;
		private static event System.EventHandler CalibrationEquationInnerDefaultChanged;
		/// <summary>
		/// Setting null restores the fallback. After every set, the private event's handlers, if
		/// any, are called with this type as sender.
		/// </summary>
		new public static CalibrationEquation CalibrationEquationInnerDefault {
			get { return CalibrationEquationInnerDefault_; }
			set {
				if (value == null) value = CalibrationEquationInnerDefaultDefault;
				CalibrationEquationInnerDefault_ = value;
				if (CalibrationEquationInnerDefaultChanged != null)
					CalibrationEquationInnerDefaultChanged(typeof(CalibrationEquation_CompositePowerInner_EBT3Epson10000XL), System.EventArgs.Empty);
			}
		}

		static CalibrationEquation_CompositePowerInner_EBT3Epson10000XL() {
			CalibrationEquationInnerDefault = null;
		}

		/// <summary>Constructor.</summary>
		public CalibrationEquation_CompositePowerInner_EBT3Epson10000XL() : base(
			CalibrationEquation_CompositePowerInner_EBT3Epson10000XL.CalibrationEquationInnerDefault.CalibrationFunction) {
			CalibrationFunction CalibrationFunction = new CalibrationFunction();
			// Coefficients 0, 1, 1 are fixed here, not fitted. Each function is built on the
			// cloned outer forward function of its channel, and in the Assign pair its inverse
			// comes first.
			IDifferentiableScalarFunction fctRedToRed = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToRed as IInvertibleScalarFunction, 0, 1, 1);
			IDifferentiableScalarFunction fctGreenToGreen = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToGreen as IInvertibleScalarFunction, 0, 1, 1);
			IDifferentiableScalarFunction fctBlueToBlue = new DifferentiableScalarFunction_CompositePowerInner(CalibrationFunction_Outer.ToBlue as IInvertibleScalarFunction, 0, 1, 1);
			IDifferentiableScalarFunction fctRedFromRed = (fctRedToRed as IInvertibleScalarFunction).Inverse;
			IDifferentiableScalarFunction fctGreenFromGreen = (fctGreenToGreen as IInvertibleScalarFunction).Inverse;
			IDifferentiableScalarFunction fctBlueFromBlue = (fctBlueToBlue as IInvertibleScalarFunction).Inverse;
			CalibrationFunction.Assign(fctRedFromRed, fctRedToRed, fctGreenFromGreen, fctGreenToGreen, fctBlueFromBlue, fctBlueToBlue);
			this.CalibrationFunction = CalibrationFunction;
		}

		/// <summary>Instantiation argument.</summary>
		public override object InstantiationArgument { get { return null; } }
		/// <summary>Instantiation argument type.</summary>
		public override System.Type InstantiationArgumentType { get { return null; } }
		/// <summary>Instanciation argument GUID.</summary>
		public override System.Guid InstantiationArgumentGuid { get { return System.Guid.Empty; } set {; } }
	}
}
