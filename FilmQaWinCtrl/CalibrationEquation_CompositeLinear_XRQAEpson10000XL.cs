/*
 * Presets a linear universal calibration for XRQA @ Epson 10000XL on top of
 * CalibrationEquation_CompositeLinear, using a fixed RationalLinear preset as the inner
 * calibration. The static constructor stores that preset as the fallback and then sets the current
 * default through its setter. Each instance wraps the To functions of the base class's inner
 * calibration in DifferentiableScalarFunction_CompositeLinear and pairs each wrapper with its
 * inverse. The instantiation members report nothing, so an instance keeps no argument or Guid of
 * its own.
 */
#region Using directives

using System;
using System.ComponentModel;

using Numerics;
using FilmQaWinCtrl;


#endregion

namespace FilmQaWinCtrl
{
    [DisplayName("Linear universal calibration XRQA @ Epson 10000XL - X( D ) = A + B x( D )")]
    public class CalibrationEquation_CompositeLinear_XRQAEpson10000XL :
        CalibrationEquation_CompositeLinear
    {
        #region Static members

        /// <summary>
        /// Fallback the setter substitutes whenever CalibrationEquationInnerDefault is set to null.
        /// </summary>
        private static CalibrationEquation CalibrationEquationInnerDefaultDefault;

        static CalibrationEquation_CompositeLinear_XRQAEpson10000XL()
        {
            // Must run before the next line: the setter turns null into this field, so this order
            // makes the default start as the preset instead of null.
            CalibrationEquationInnerDefaultDefault = CalibrationEquation_RationalLinear.CalibrationEquationCalibrationPointsXRQAEpson10000XL;
            CalibrationEquationInnerDefault = null;
        }

        public static System.Drawing.Icon Icon
        {
            get
            {
                return Resources.Icons.PreDef.
                    CalibrationEquationXRQA;
            }
        }

        private static CalibrationEquation CalibrationEquationInnerDefault_;
        /// <summary>
        /// The setter only stores the value and raises the event; it rebuilds no existing instance,
        /// and the instance constructor reads the value when it runs.
        /// </summary>
        public static CalibrationEquation CalibrationEquationInnerDefault
        {
            get
            {
                return CalibrationEquationInnerDefault_;
            }
            set
            {
                if (value == null)
                    value = CalibrationEquationInnerDefaultDefault;

                CalibrationEquationInnerDefault_ = value;

                // The sender is the class type, since a static setter has no instance.
                if (CalibrationEquationInnerDefaultChanged != null)
                    CalibrationEquationInnerDefaultChanged(
                        typeof(CalibrationEquation_CompositeLinear_XRQAEpson10000XL), EventArgs.Empty);
            }
        }
        private static event EventHandler CalibrationEquationInnerDefaultChanged;

        #endregion

        #region Auxilliary members

        /// <summary>
        /// FilmQaWin call only upon load request.
        /// </summary>
        public CalibrationEquation_CompositeLinear_XRQAEpson10000XL()
            :
            base(CalibrationEquationInnerDefault.CalibrationFunction)
        {
            CalibrationFunction Calfct = new CalibrationFunction();

            // CalibrationFunction_Inner is inherited; the base constructor receives the current
            // default's CalibrationFunction.
            IDifferentiableScalarFunction FromRed = new DifferentiableScalarFunction_CompositeLinear(CalibrationFunction_Inner.ToRed);
            IDifferentiableScalarFunction FromGreen = new DifferentiableScalarFunction_CompositeLinear(CalibrationFunction_Inner.ToGreen);
            IDifferentiableScalarFunction FromBlue = new DifferentiableScalarFunction_CompositeLinear(CalibrationFunction_Inner.ToBlue);

            IDifferentiableScalarFunction ToRed = (FromRed as IInvertibleScalarFunction).Inverse;
            IDifferentiableScalarFunction ToGreen = (FromGreen as IInvertibleScalarFunction).Inverse;
            IDifferentiableScalarFunction ToBlue = (FromBlue as IInvertibleScalarFunction).Inverse;

            // Each wrapper goes into the second slot of its channel pair, where
            // CalibrationEquation_CompositeLinearInner passes To functions, and its inverse goes
            // into the first slot.
            Calfct.Assign(
                ToRed, FromRed,
                ToGreen, FromGreen,
                ToBlue, FromBlue
                );

            this.CalibrationFunction = Calfct;
        }

        #endregion

        #region IInstantiationArgument members

        /// <summary>
        /// Null argument, null type and Guid.Empty, with a setter that discards values: instances
        /// are made with the parameterless constructor and nothing extra is stored or restored.
        /// </summary>
        public override object InstantiationArgument
        {
            get
            {
                return null;
            }
        }
        public override Type InstantiationArgumentType
        {
            get
            {
                return null;
            }
        }
        public override Guid InstantiationArgumentGuid
        {
            get
            {
                return Guid.Empty;
            }
            set
            {
            }
        }

        #endregion
    }
}
