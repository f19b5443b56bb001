/*
 * Defines three ready-made scaled-composite calibrations, for EBT3, XRQA and XRRV film on the same
 * scanner. They differ only in the reference inner calibration they fall back to and in their
 * icon. Each class keeps a static inner default, filled from its reference calibration when the
 * type is initialized; it can be replaced later, and assigning null restores the reference. A new
 * instance passes that default's calibration function to the base constructor, which stores an
 * unwrapped copy in CalibrationFunction_Inner. The constructor body then wraps each channel of
 * that inner function in a power composite and pairs it with its inverse, so a new preset has a
 * CalibrationFunction before any Correlate call.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Preset for EBT3 film. Its inner calibration is CalibrationEquationInnerDefault, the built-in
    /// reference rational-linear calibration unless another one is set.
    /// </summary>
    [DisplayName( "Double factor universal calibration EBT3 @ Epson 10000XL - X( D ) = A + B x( C D )" )]
    public class CalibrationEquation_CompositeFactorInnerLinearOuter_EBT3Epson10000XL : CalibrationEquation_CompositeFactorInnerLinearOuter
    {
        /// <summary>
        /// Hides the base class's static Icon with the EBT3 preset icon; being static, it is read
        /// through the type, not through an instance.
        /// </summary>
        public static new System.Drawing.Icon Icon => Resources.Icons.PreDef.CalibrationEquationEBT;

        /// <summary>
        /// Reference calibration that replaces a null assigned to CalibrationEquationInnerDefault.
        /// Static field initializers run in text order before the static constructor body, so this
        /// is set by the time the static constructor assigns null.
        /// </summary>
        private static CalibrationEquation CalibrationEquationInnerDefaultDefault = CalibrationEquation_RationalLinear.CalibrationEquationCalibrationPointsEBT3Epson10000XL;
        private static CalibrationEquation CalibrationEquationInnerDefault_;

        /// <summary>
        /// Inner calibration that each new instance is built from. After static construction the
        /// getter does not return null, since the setter swaps null for the reference. A change
        /// affects only instances created afterwards, because the constructor reads it only at
        /// construction time.
        /// </summary>
        public static CalibrationEquation CalibrationEquationInnerDefault
        {
            get => CalibrationEquationInnerDefault_;
            set
            {
                if( value == null )
                    value = CalibrationEquationInnerDefaultDefault;
                CalibrationEquationInnerDefault_ = value;
                // The sender is the type object, because a static setter has no instance; the
                // event fires even when the same value is assigned again.
                CalibrationEquationInnerDefaultChanged?.Invoke( typeof( CalibrationEquation_CompositeFactorInnerLinearOuter_EBT3Epson10000XL ), EventArgs.Empty );
            }
        }

        private static event EventHandler CalibrationEquationInnerDefaultChanged;

        //----- Constructors...

        static CalibrationEquation_CompositeFactorInnerLinearOuter_EBT3Epson10000XL()
        {
            // Going through the setter substitutes the reference calibration and raises the change
            // event once during type initialization.
            CalibrationEquationInnerDefault = null;
        }

        /// <summary>
        /// The base constructor runs first and fills CalibrationFunction_Inner from the default's
        /// function, so the body reads the unwrapped result, not the default itself. Because
        /// InstantiationArgumentGuid is virtual and overridden below with a setter that discards
        /// values, the base constructor's Guid.NewGuid assignment has no effect on this preset.
        /// </summary>
        public CalibrationEquation_CompositeFactorInnerLinearOuter_EBT3Epson10000XL() : base( CalibrationEquationInnerDefault.CalibrationFunction )
        {
            // Create the inner power functions and their inverses...

            IDifferentiableScalarFunction InnerRed = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction, 0, 1, 1 );
            // Green and blue are built like red, each from the matching channel of
            // CalibrationFunction_Inner with the same fixed arguments 0, 1 and 1.
            IDifferentiableScalarFunction InnerGreen = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction, 0, 1, 1 );
            IDifferentiableScalarFunction InnerBlue = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction, 0, 1, 1 );

            // Each From function is taken from the Inverse property of the matching wrapper just
            // created, not from the inner calibration's own From function.
            IDifferentiableScalarFunction InverseRed = ( InnerRed as IInvertibleScalarFunction ).Inverse;
            IDifferentiableScalarFunction InverseGreen = ( InnerGreen as IInvertibleScalarFunction ).Inverse;
            IDifferentiableScalarFunction InverseBlue = ( InnerBlue as IInvertibleScalarFunction ).Inverse;

            CalibrationFunction CalibrationFunction_ = new CalibrationFunction();
            // Arguments go as inverse, then forward, for red, green and blue in turn, the same
            // order the base class's Correlate uses.
            CalibrationFunction_.Assign( InverseRed, InnerRed, InverseGreen, InnerGreen, InverseBlue, InnerBlue );

            // Replaces whatever the base constructor left in CalibrationFunction; a later
            // Correlate call replaces it again.
            this.CalibrationFunction = CalibrationFunction_;
        }

        //----- Injections...

        public override object InstantiationArgument => null;
        /// <summary>
        /// Unlike the base class, which reports itself and its own type, the preset reports neither
        /// an instantiation argument nor an argument type.
        /// </summary>
        public override Type InstantiationArgumentType => null;
        /// <summary>
        /// Assignments from the base constructor, the copy constructor and SetObjectData all land
        /// in this empty setter.
        /// </summary>
        public override Guid InstantiationArgumentGuid { get => Guid.Empty; set { } }
    }

    /// <summary>
    /// Built like the EBT3 preset, with the XRQA reference calibration and an icon that depends on
    /// IsDefault.
    /// </summary>
    [DisplayName( "Double factor universal calibration XRQA @ Epson 10000XL - X( D ) = A + B x( C D )" )]
    public class CalibrationEquation_CompositeFactorInnerLinearOuter_XRQAEpson10000XL : CalibrationEquation_CompositeFactorInnerLinearOuter
    {
        /// <summary>
        /// Shows the marked icon variant while IsDefault is true.
        /// </summary>
        public static new Icon Icon => IsDefault ? Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQAMarked : Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQA;

        /// <summary>
        /// Public mutable flag read here only by Icon; nothing in this class sets it.
        /// </summary>
        public static bool IsDefault = false;

        /// <summary>
        /// Reference for XRQA film, restored whenever null is assigned to the default below.
        /// </summary>
        private static CalibrationEquation CalibrationEquationInnerDefaultDefault = CalibrationEquation_RationalLinear.CalibrationEquationCalibrationPointsXRQAEpson10000XL;
        private static CalibrationEquation CalibrationEquationInnerDefault_;

        public static CalibrationEquation CalibrationEquationInnerDefault
        {
            get => CalibrationEquationInnerDefault_;
            set
            {
                if( value == null )
                    value = CalibrationEquationInnerDefaultDefault;
                CalibrationEquationInnerDefault_ = value;
                // The sender is this preset's type object.
                CalibrationEquationInnerDefaultChanged?.Invoke( typeof( CalibrationEquation_CompositeFactorInnerLinearOuter_XRQAEpson10000XL ), EventArgs.Empty );
            }
        }

        private static event EventHandler CalibrationEquationInnerDefaultChanged;

        //----- Constructors...

        static CalibrationEquation_CompositeFactorInnerLinearOuter_XRQAEpson10000XL()
        {
            // Puts the XRQA reference in place and raises the change event during type
            // initialization.
            CalibrationEquationInnerDefault = null;
        }

        /// <summary>
        /// The constructor is built from CalibrationEquationInnerDefault, the reference calibration
        /// unless another one is set.
        /// </summary>
        public CalibrationEquation_CompositeFactorInnerLinearOuter_XRQAEpson10000XL() : base( CalibrationEquationInnerDefault.CalibrationFunction )
        {
            // Create the inner power functions and their inverses...

            IDifferentiableScalarFunction InnerRed = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction, 0, 1, 1 );
            // Green and blue follow red, each from the matching channel of the unwrapped inner
            // function.
            IDifferentiableScalarFunction InnerGreen = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction, 0, 1, 1 );
            IDifferentiableScalarFunction InnerBlue = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction, 0, 1, 1 );

            // The From direction of each channel is the new wrapper's Inverse.
            IDifferentiableScalarFunction InverseRed = ( InnerRed as IInvertibleScalarFunction ).Inverse;
            IDifferentiableScalarFunction InverseGreen = ( InnerGreen as IInvertibleScalarFunction ).Inverse;
            IDifferentiableScalarFunction InverseBlue = ( InnerBlue as IInvertibleScalarFunction ).Inverse;

            CalibrationFunction CalibrationFunction_ = new CalibrationFunction();
            // Same inverse-then-forward order per channel as the base class's Correlate.
            CalibrationFunction_.Assign( InverseRed, InnerRed, InverseGreen, InnerGreen, InverseBlue, InnerBlue );

            // Replaces the base constructor's CalibrationFunction; Correlate can replace it later.
            this.CalibrationFunction = CalibrationFunction_;
        }

        //----- Injections...

        public override object InstantiationArgument => null;
        /// <summary>
        /// No argument type is reported, matching the null argument above.
        /// </summary>
        public override Type InstantiationArgumentType => null;
        /// <summary>
        /// The setter discards values, so the base constructor's new Guid is ignored here as well.
        /// </summary>
        public override Guid InstantiationArgumentGuid { get => Guid.Empty; set { } }
    }

    /// <summary>
    /// Built like the EBT3 preset, with the XRRV reference calibration and an icon that depends on
    /// IsDefault.
    /// </summary>
    [DisplayName( "Double factor universal calibration XRRV @ Epson 10000XL - X( D ) = A + B x( C D )" )]
    public class CalibrationEquation_CompositeFactorInnerLinearOuter_XRRVEpson10000XL : CalibrationEquation_CompositeFactorInnerLinearOuter
    {
        /// <summary>
        /// Shows the marked icon variant while IsDefault is true.
        /// </summary>
        public static new Icon Icon => IsDefault ? Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRVMarked : Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRV;

        /// <summary>
        /// Read here only by Icon; nothing in this class sets it.
        /// </summary>
        public static bool IsDefault = false;

        /// <summary>
        /// Reference for XRRV film, restored whenever null is assigned to the default below.
        /// </summary>
        private static CalibrationEquation CalibrationEquationInnerDefaultDefault = CalibrationEquation_RationalLinear.CalibrationEquationCalibrationPointsXRRVEpson10000XL;
        private static CalibrationEquation CalibrationEquationInnerDefault_;

        public static CalibrationEquation CalibrationEquationInnerDefault
        {
            get => CalibrationEquationInnerDefault_;
            set
            {
                if( value == null )
                    value = CalibrationEquationInnerDefaultDefault;
                CalibrationEquationInnerDefault_ = value;
                // The sender is this preset's type object.
                CalibrationEquationInnerDefaultChanged?.Invoke( typeof( CalibrationEquation_CompositeFactorInnerLinearOuter_XRRVEpson10000XL ), EventArgs.Empty );
            }
        }

        private static event EventHandler CalibrationEquationInnerDefaultChanged;

        //----- Constructors...

        static CalibrationEquation_CompositeFactorInnerLinearOuter_XRRVEpson10000XL()
        {
            // Puts the XRRV reference in place during type initialization.
            CalibrationEquationInnerDefault = null;
        }

        /// <summary>
        /// The constructor is built from CalibrationEquationInnerDefault, the reference calibration
        /// unless another one is set.
        /// </summary>
        public CalibrationEquation_CompositeFactorInnerLinearOuter_XRRVEpson10000XL() : base( CalibrationEquationInnerDefault.CalibrationFunction )
        {
            // Create the inner power functions and their inverses...

            IDifferentiableScalarFunction InnerRed = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction, 0, 1, 1 );
            // Green and blue follow red with the same fixed arguments.
            IDifferentiableScalarFunction InnerGreen = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction, 0, 1, 1 );
            IDifferentiableScalarFunction InnerBlue = new DifferentiableScalarFunction_CompositePowerInner( CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction, 0, 1, 1 );

            IDifferentiableScalarFunction InverseRed = ( InnerRed as IInvertibleScalarFunction ).Inverse;
            IDifferentiableScalarFunction InverseGreen = ( InnerGreen as IInvertibleScalarFunction ).Inverse;
            // Inverses come from the new wrappers, not from the inner calibration's From
            // functions.
            IDifferentiableScalarFunction InverseBlue = ( InnerBlue as IInvertibleScalarFunction ).Inverse;

            CalibrationFunction CalibrationFunction_ = new CalibrationFunction();
            // Inverse, then forward, per channel, as in Correlate.
            CalibrationFunction_.Assign( InverseRed, InnerRed, InverseGreen, InnerGreen, InverseBlue, InnerBlue );

            this.CalibrationFunction = CalibrationFunction_;
        }

        //----- Injections...

        public override object InstantiationArgument => null;
        public override Type InstantiationArgumentType => null;
        /// <summary>
        /// Ignores assignments, so every copy or restore of this preset keeps Guid.Empty.
        /// </summary>
        public override Guid InstantiationArgumentGuid { get => Guid.Empty; set { } }
    }
}
