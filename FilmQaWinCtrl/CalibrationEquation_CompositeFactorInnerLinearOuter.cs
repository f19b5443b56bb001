/*
 * Builds a calibration that relates each color channel value to dose by rescaling a given inner
 * calibration, in the form shown in its display name. The constructor stores an unwrapped copy of
 * the inner calibration function in CalibrationFunction_Inner. Correlate fits one factor-inner,
 * linear-outer composite per channel around that inner function, bounds the ranges of the
 * composite and its inverse from the point statistics and the inner ranges, and replaces
 * CalibrationFunction with the result. CalibrationFunction_Inner must therefore be set, by the
 * public constructor or by SetObjectData, before Correlate runs. GetObjectData and SetObjectData
 * write and read the inner function and the instantiation identifier under numbered keys that must
 * stay in step.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Drawing;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// The film presets derive from this class and pass their inner default to the public
    /// constructor.
    /// </summary>
    [DisplayName( "Linearly scaled factor calibration -  X( D ) = A + B x( C D )")]
    [Description( "Rescaled relation between color channel value X and stretched absorbed dose D\nX( D ) = A + B  x( C D )\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
    [CalibrationFunctionExclude]
    public class CalibrationEquation_CompositeFactorInnerLinearOuter : CalibrationEquation, IInstantiationArgument, IName
    {
        public static new Icon Icon => Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuter;

        /// <summary>
        /// Inner calibration that each fitted channel wraps; the private setter means only the
        /// constructors and SetObjectData change it.
        /// </summary>
        public CalibrationFunction CalibrationFunction_Inner { get; private set; }

        //----- Constructors...

        protected CalibrationEquation_CompositeFactorInnerLinearOuter()
        { }

        /// <summary>
        /// The parameter shares the property's name, so the unqualified assignments below change
        /// the parameter; the property is set only at the end, through this. A new identifier is
        /// generated here, which subclasses with a discarding setter ignore.
        /// </summary>
        public CalibrationEquation_CompositeFactorInnerLinearOuter( CalibrationFunction CalibrationFunction_Inner )
        {
            // uniqueness of the inner calibration :
            // if inner functions like f:y->f(y) from toy are invertible, use both!

            InstantiationArgumentGuid = Guid.NewGuid();

            // Rebinds the parameter name to the CloneSmart result; all later reads and the Assign
            // call go through that result.
            CalibrationFunction_Inner = CalibrationFunction_Inner.CloneSmart();

            // Starts from the inner function's own pairs, so channels that are not wrapped keep
            // both directions unchanged.
            IDifferentiableScalarFunction FromRed = CalibrationFunction_Inner.FromRed, ToRed = CalibrationFunction_Inner.ToRed;
            IDifferentiableScalarFunction FromGreen = CalibrationFunction_Inner.FromGreen, ToGreen = CalibrationFunction_Inner.ToGreen;
            IDifferentiableScalarFunction FromBlue = CalibrationFunction_Inner.FromBlue, ToBlue = CalibrationFunction_Inner.ToBlue;

            // When the inner function is itself already a scaled composite, it is unwrapped to its
            // own inner function, so wrappers never stack when a fitted equation is used as the
            // inner one. The inverse is taken from the unwrapped function, not from the full
            // wrapper.
            if( ToRed is DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ) // Red channel  
            {
                ToRed = ( CalibrationFunction_Inner.ToRed as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).FctInner as IDifferentiableScalarFunction;
                FromRed = ( ToRed as IInvertibleScalarFunction ).Inverse;
            }

            if( ToGreen is DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ) // Green channel  
            {
                ToGreen = ( CalibrationFunction_Inner.ToGreen as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).FctInner as IDifferentiableScalarFunction;
                FromGreen = ( ToGreen as IInvertibleScalarFunction ).Inverse;
            }

            if( ToBlue is DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ) // Blue channel  
            {
                ToBlue = ( CalibrationFunction_Inner.ToBlue as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).FctInner as IDifferentiableScalarFunction;
                FromBlue = ( ToBlue as IInvertibleScalarFunction ).Inverse;
            }

            // Writes the pairs back in inverse-then-forward order per channel.
            CalibrationFunction_Inner.Assign( FromRed, ToRed, FromGreen, ToGreen, FromBlue, ToBlue );

            this.CalibrationFunction_Inner = CalibrationFunction_Inner;
        }
        /// <summary>
        /// Chaining to the public constructor first rebuilds the inner function and issues a new
        /// identifier. The body then overwrites identifier and name with the source's and clones
        /// the fitted CalibrationFunction instead of refitting.
        /// </summary>
        public CalibrationEquation_CompositeFactorInnerLinearOuter( CalibrationEquation_CompositeFactorInnerLinearOuter From ) : this( From.CalibrationFunction_Inner )
        {
            CalibrationFunction = From.CalibrationFunction.CloneSmart();

            InstantiationArgumentGuid = From.InstantiationArgumentGuid;
            Name = From.Name;
        }

        //----- Methods...

        public override void GetObjectData( string prefix, ISerializationInfo info, IStreamingContext context )
        {
            // Keys are prefix_0 for the base data, prefix_1 for the inner function and prefix_2
            // for the identifier text; for prefix "Cal" that gives Cal_0, Cal_1 and Cal_2.
            prefix += "_";
            base.GetObjectData( prefix + 0, info, context );
            info.AddValue( prefix + 1, CalibrationFunction_Inner );
            // Stored as text and parsed back with the Guid string constructor, which throws on
            // text that is not in Guid format.
            info.AddValue( prefix + 2, InstantiationArgumentGuid.ToString() );
        }
        public override void SetObjectData( string prefix, ISerializationInfo info, IStreamingContext context )
        {
            prefix += "_";
            // Reads the same keys, in the same order, that GetObjectData wrote.
            base.SetObjectData( prefix + 0, info, context );
            CalibrationFunction_Inner = info.GetValue( prefix + 1, typeof( CalibrationFunction ) ) as CalibrationFunction;
            InstantiationArgumentGuid = new Guid( info.GetString( prefix + 2 ) );
        }

        /// <summary>
        /// Three points, one for each constant A, B and C in the displayed formula.
        /// </summary>
        public override int CalibrationMinNumOfPoints => 3;

        /// <summary>
        /// Builds a fresh CalibrationFunction and assigns it at the end in every case, so an
        /// earlier fit is discarded even when this call fails or has too few points. Each channel
        /// is fitted in its own try block: a failure is reported through ExceptionRequest and
        /// leaves that channel's pair null, while the other channels are still fitted and assigned.
        /// </summary>
        public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
        {
            CalibrationFunction CF = new CalibrationFunction();

            // 1. Create functions channelValues( dose)...

            IDifferentiableScalarFunction FctRed = default( IDifferentiableScalarFunction ); 
            IDifferentiableScalarFunction FctGreen = default( IDifferentiableScalarFunction );
            IDifferentiableScalarFunction FctBlue = default( IDifferentiableScalarFunction );

            // ToRed
            IDifferentiableScalarFunction ToRed = null;
            // ToGreen
            IDifferentiableScalarFunction ToGreen = null;
            // ToBlue
            IDifferentiableScalarFunction ToBlue = null;

            // A null argument is treated as an empty set, so there is no fit and no message, and
            // CalibrationFunction becomes a new, unassigned CalibrationFunction.
            if( CalibrationPoints == null )
                CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

            // Only the number of Target dose values decides whether to fit. With 1 or 2 values the
            // else branch reports, for example, "number of points = 2, minimum number = 3."; with
            // 0 values it stays silent.
            if( ( CalibrationPoints[CalibrationPointIndices.Target] ).LengthSafe() >= CalibrationMinNumOfPoints )
            {
                // Computed once; the channel and dose ranges from it bound the fitted functions
                // below.
                var Stat = CalibrationPoints.Statistics();

                #region Red channel   
                try
                {
                    // Fits red channel values against Target doses around the inner forward
                    // function; its Inverse, taken next, gives dose from channel value.
                    ToRed = new DifferentiableScalarFunction_CompositeFactorInnerLinearOuter( CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] );
                    FctRed = ( ToRed as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeFactorInnerLinearOuter.Correlate: Exception correlating Red calibration points.", ex ); }
                #endregion

                #region Green channel
                try
                {
                    ToGreen = new DifferentiableScalarFunction_CompositeFactorInnerLinearOuter( CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] );
                    FctGreen = ( ToGreen as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeFactorInnerLinearOuter.Correlate: Exception correlating Green calibration points.", ex ); }
                #endregion

                #region Blue channel
                try
                {
                    ToBlue = new DifferentiableScalarFunction_CompositeFactorInnerLinearOuter( CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] );
                    FctBlue = ( ToBlue as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeFactorInnerLinearOuter.Correlate: Exception correlating Blue calibration points.", ex ); }
                #endregion

                // Normalize the argument c g x + d of the newly created functions...: ...in FctRed
                if( FctRed != null )
                    ( FctRed as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Red].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromRed.Range );

                // ...in FctGreen
                if( FctGreen != null )
                    ( FctGreen as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Green].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromGreen.Range );

                // ...in FctBlue
                if( FctBlue != null )
                    ( FctBlue as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Blue].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromBlue.Range );
                
                // Normalize the outer argument dose of the newly created functions...: ...in DoseRed
                IRangeScalar Argument = Stat[CalibrationPointIndices.Target].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2PosInf ); // cut zero away to avoid 0 in denominator of rational fct!!!

                // Forward functions get the widened dose range, limited to non-negative values and
                // combined via Envelope with the inner function's range. The inverse functions
                // above got the widened channel range limited to 0 to 1 in the same way. Channels
                // whose fit failed are null and are skipped.
                if( ToRed != null )
                    ( ToRed as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Range = Argument.Envelope( CalibrationFunction_Inner.ToRed.Range );

                // ...in DoseGreen
                if( ToGreen != null )
                    ( ToGreen as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Range = Argument.Envelope( CalibrationFunction_Inner.ToGreen.Range );

                // ...in DoseBlue
                if( ToBlue != null )
                    ( ToBlue as DifferentiableScalarFunction_CompositeFactorInnerLinearOuter ).Range = Argument.Envelope( CalibrationFunction_Inner.ToBlue.Range );

                // A channel that failed passes a null pair to Assign.
                CF.Assign( FctRed, ToRed, FctGreen, ToGreen, FctBlue, ToBlue );
            }
            else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
                ExceptionRequest( "Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

            // Runs on every path, including too few points and failed channels.
            CalibrationFunction = CF;
        }

        //----- Injections...

        public virtual object InstantiationArgument => this;

        /// <summary>
        /// The presets override these three members; here the argument is the instance itself.
        /// </summary>
        public virtual Type InstantiationArgumentType => typeof( CalibrationEquation_CompositeFactorInnerLinearOuter );

        /// <summary>
        /// Set to a new Guid by the public constructor, copied by the copy constructor and restored
        /// by SetObjectData.
        /// </summary>
        public virtual Guid InstantiationArgumentGuid { get; set; }
    }
}
