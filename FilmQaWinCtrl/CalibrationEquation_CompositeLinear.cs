/*
 * Builds a calibration that fits each color channel to dose by linearly rescaling a given inner
 * calibration, keeping the inner curve's shape, as in the formula of its display name. The
 * constructor stores an unwrapped copy of the inner function in CalibrationFunction_Inner and
 * supplies inverses where the unwrapped function has none. Correlate fits one linear composite per
 * channel around that inner function, takes its inverse, bounds both ranges from the point
 * statistics and the inner ranges, and replaces CalibrationFunction with the result. GetObjectData
 * and SetObjectData write and read the inner function and the identifier under numbered keys that
 * must match.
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
    /// The displayed formula has no factor inside x, leaving only the constants A and B.
    /// </summary>
    [DisplayName( "Linearly scaled calibration -  X( D ) = A + B x( D )" )]
    [Description( "Rescaled relation (shape preserving) between color channel value X and absorbed dose D\nX( D ) = A + B  x( D )\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
    [CalibrationFunctionExclude]
    public class CalibrationEquation_CompositeLinear : CalibrationEquation, IInstantiationArgument, IName
    {
        public static new Icon Icon => Resources.Icons.PreDef.CalibrationEquationScaledComposite;

        /// <summary>
        /// Private setter: only the constructors and SetObjectData replace the inner calibration
        /// that Correlate wraps.
        /// </summary>
        public CalibrationFunction CalibrationFunction_Inner { get; private set; }

        //----- Constructors...

        protected CalibrationEquation_CompositeLinear()
        { }

        /// <summary>
        /// The parameter shadows the property, so unqualified assignments below change the
        /// parameter; the property is set only at the end, through this. Each call issues a new
        /// identifier.
        /// </summary>
        public CalibrationEquation_CompositeLinear( CalibrationFunction CalibrationFunction_Inner )
        {
            // uniqueness of the inner calibration :
            // if inner functions like f:y->f(y) from toy are invertible, use both!

            InstantiationArgumentGuid = Guid.NewGuid();

            // Rebinds the parameter name to the CloneSmart result, which all later reads and
            // Assign use.
            CalibrationFunction_Inner = CalibrationFunction_Inner.CloneSmart();

            // Unwrapped channels keep both directions as given by the inner function.
            IDifferentiableScalarFunction FromRed = CalibrationFunction_Inner.FromRed, ToRed = CalibrationFunction_Inner.ToRed;
            IDifferentiableScalarFunction FromGreen = CalibrationFunction_Inner.FromGreen, ToGreen = CalibrationFunction_Inner.ToGreen;
            IDifferentiableScalarFunction FromBlue = CalibrationFunction_Inner.FromBlue, ToBlue = CalibrationFunction_Inner.ToBlue;

            // Only CompositeLinear wrappers are unwrapped here. Other composite types are kept as
            // the inner function. An unwrapped function without an inverse of its own, such as a
            // polynomial, is inverted through an unscaled composite.
            if( ToRed is DifferentiableScalarFunction_CompositeLinear ) // Red channel  
            {
                ToRed = ( CalibrationFunction_Inner.ToRed as DifferentiableScalarFunction_CompositeLinear ).FctInner as IDifferentiableScalarFunction;
                // The fallback also applies when the cast succeeds but Inverse is null. It wraps
                // the function with the single-argument constructor and uses that wrapper's
                // Inverse.
                FromRed = ( ToRed as IInvertibleScalarFunction )?.Inverse ?? new DifferentiableScalarFunction_CompositeLinear( ToRed ).Inverse;
            }

            if( ToGreen is DifferentiableScalarFunction_CompositeLinear ) // Green channel  
            {
                ToGreen = ( CalibrationFunction_Inner.ToGreen as DifferentiableScalarFunction_CompositeLinear ).FctInner as IDifferentiableScalarFunction;
                // Green uses the same inverse fallback as red.
                FromGreen = ( ToGreen as IInvertibleScalarFunction )?.Inverse ?? new DifferentiableScalarFunction_CompositeLinear( ToGreen ).Inverse;
            }

            if( ToBlue is DifferentiableScalarFunction_CompositeLinear ) // Blue channel  
            {
                ToBlue = ( CalibrationFunction_Inner.ToBlue as DifferentiableScalarFunction_CompositeLinear ).FctInner as IDifferentiableScalarFunction;
                // Blue uses the same inverse fallback as red.
                FromBlue = ( ToBlue as IInvertibleScalarFunction )?.Inverse ?? new DifferentiableScalarFunction_CompositeLinear( ToBlue ).Inverse;
            }

            // Pairs are written back in inverse-then-forward order per channel.
            CalibrationFunction_Inner.Assign( FromRed, ToRed, FromGreen, ToGreen, FromBlue, ToBlue );

            // Only now does the property receive the prepared function.
            this.CalibrationFunction_Inner = CalibrationFunction_Inner;
        }
        /// <summary>
        /// The chained constructor runs first and issues a new identifier; the body then restores
        /// the source's identifier and name and clones its fitted function instead of refitting.
        /// </summary>
        public CalibrationEquation_CompositeLinear( CalibrationEquation_CompositeLinear From ) : this( From.CalibrationFunction_Inner )
        {
            CalibrationFunction = From.CalibrationFunction.CloneSmart();

            InstantiationArgumentGuid = From.InstantiationArgumentGuid;
            Name = From.Name;
        }

        //----- Methods...

        public override void GetObjectData( string prefix, ISerializationInfo info, IStreamingContext context )
        {
            // Keys are prefix_0, prefix_1 and prefix_2; for "Cal" they are Cal_0, Cal_1 and Cal_2.
            prefix += "_";
            base.GetObjectData( prefix + 0, info, context );
            info.AddValue( prefix + 1, CalibrationFunction_Inner );
            // Written as text; SetObjectData parses it with the Guid string constructor, which
            // throws on malformed text.
            info.AddValue( prefix + 2, InstantiationArgumentGuid.ToString() );
        }
        public override void SetObjectData( string prefix, ISerializationInfo info, IStreamingContext context )
        {
            prefix += "_";
            // Must mirror GetObjectData's keys and order.
            base.SetObjectData( prefix + 0, info, context );
            CalibrationFunction_Inner = info.GetValue( prefix + 1, typeof( CalibrationFunction ) ) as CalibrationFunction;
            InstantiationArgumentGuid = new Guid( info.GetString( prefix + 2 ) );
        }

        /// <summary>
        /// Two points, one for each of A and B.
        /// </summary>
        public override int CalibrationMinNumOfPoints => 2;

        /// <summary>
        /// Always ends by replacing CalibrationFunction with a fresh one. Each channel is fitted in
        /// its own try block, so one channel's failure is reported and leaves that pair null
        /// without stopping the others.
        /// </summary>
        public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
        {
            CalibrationFunction CF = new CalibrationFunction();

            // 1. Create functions doseOfChannelValues and channelValuesOfDose...

            IDifferentiableScalarFunction FctRed = default( IDifferentiableScalarFunction );
            IDifferentiableScalarFunction FctGreen = default( IDifferentiableScalarFunction );
            IDifferentiableScalarFunction FctBlue = default( IDifferentiableScalarFunction );

            // DoseRed
            IDifferentiableScalarFunction ToRed = null;
            // DoseGreen
            IDifferentiableScalarFunction ToGreen = null;
            // DoseBlue
            IDifferentiableScalarFunction ToBlue = null;

            // A null argument counts as no points: no fit, no message, and CalibrationFunction
            // becomes a new, unassigned CalibrationFunction.
            if( CalibrationPoints == null )
                CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

            // With exactly 1 Target value the else branch reports "number of points = 1, minimum
            // number = 2."; with none it stays silent.
            if( ( CalibrationPoints[CalibrationPointIndices.Target] ).LengthSafe() >= CalibrationMinNumOfPoints )
            {
                // One statistics pass supplies the channel and dose ranges used below.
                var Stat = CalibrationPoints.Statistics();

                #region Red channel   

                // Obtain the inverse dose functions too...

                try
                {
                    // The inner forward function is passed here without a cast to
                    // IInvertibleScalarFunction.
                    ToRed = new DifferentiableScalarFunction_CompositeLinear( CalibrationFunction_Inner.ToRed, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] );
                    // The inverse gives dose from the red channel value and is stored as the From
                    // function.
                    FctRed = ( ToRed as DifferentiableScalarFunction_CompositeLinear ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeLinear.Correlate: Exception correlating Red calibration points.", ex ); }
                #endregion

                #region Green channel
                try
                {
                    ToGreen = new DifferentiableScalarFunction_CompositeLinear( CalibrationFunction_Inner.ToGreen, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] );
                    FctGreen = ( ToGreen as DifferentiableScalarFunction_CompositeLinear ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeLinear.Correlate: Exception correlating Green calibration points.", ex ); }
                #endregion

                #region Blue channel
                try
                {
                    ToBlue = new DifferentiableScalarFunction_CompositeLinear( CalibrationFunction_Inner.ToBlue, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] );
                    FctBlue = ( ToBlue as DifferentiableScalarFunction_CompositeLinear ).Inverse;
                }
                catch( Exception ex ) { ExceptionRequest( "CalibrationEquation_CompositeLinear.Correlate: Exception correlating Blue calibration points.", ex ); }
                #endregion

                // Normalize the argument c g x + d of the newly created functions...: ...in DoseOfChannelValuesRed
                if( FctRed != null )
                    ( FctRed as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Red].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromRed.Range );

                // ...in DoseOfChannelValuesGreen
                if( FctGreen != null )
                    ( FctGreen as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Green].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromGreen.Range );

                // ...in DoseOfChannelValuesBlue
                if( FctBlue != null )
                    ( FctBlue as DifferentiableScalarFunction_Composite ).Range = Stat[CalibrationPointIndices.Blue].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2One ).Envelope( CalibrationFunction_Inner.FromBlue.Range );

                // Normalize the outer argument dose of the newly created functions...: ...in DoseRed
                IRangeScalar Argument = Stat[CalibrationPointIndices.Target].Range.WidenRelative( 0.25 ).Restrict( RangeScalar.Zero2PosInf ); // cut zero away to avoid 0 in denominator of rational fct!!!

                // Forward functions take the widened dose range, limited to non-negative values,
                // combined via Envelope with the inner range. Inverses above used the widened
                // channel range limited to 0 to 1. Null, failed channels are skipped.
                if( ToRed != null )
                    ( ToRed as DifferentiableScalarFunction_CompositeLinear ).Range = Argument.Envelope( CalibrationFunction_Inner.ToRed.Range );

                // ...in DoseGreen
                if( ToGreen != null )
                    ( ToGreen as DifferentiableScalarFunction_CompositeLinear ).Range = Argument.Envelope( CalibrationFunction_Inner.ToGreen.Range );

                // ...in DoseBlue
                if( ToBlue != null )
                    ( ToBlue as DifferentiableScalarFunction_CompositeLinear ).Range = Argument.Envelope( CalibrationFunction_Inner.ToBlue.Range );

                // Failed channels pass null pairs.
                CF.Assign( FctRed, ToRed, FctGreen, ToGreen, FctBlue, ToBlue );
            }
            else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
                ExceptionRequest( "Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

            // Replaces the previous fit on every path.
            CalibrationFunction = CF;
        }

        //----- Injections...

        public virtual object InstantiationArgument => this;

        /// <summary>
        /// Reports this base type even for subclasses that do not override it.
        /// </summary>
        public virtual Type InstantiationArgumentType => typeof( CalibrationEquation_CompositeLinear );

        /// <summary>
        /// New per instance from the public constructor, kept by copies and restored by
        /// SetObjectData.
        /// </summary>
        public virtual Guid InstantiationArgumentGuid { get; set; }
    }
}
