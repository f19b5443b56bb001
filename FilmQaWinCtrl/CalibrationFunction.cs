/*
 * Stores a calibration as six differentiable scalar functions, a From and a To function for each
 * of red, green and blue, together with a unit and a scanner header. The functions are read-only
 * from outside and are replaced only through Assign, CopyFrom or deserialization. Each of those
 * paths, and the UnitId and ScannerHeader setters, raises ContentChanged, but the range setters do
 * not. Persistence writes numbered keys in a fixed order, and SetObjectData must read them back in
 * that same order. The copy constructor and Clone give deep copies through CloneSmart.
 */
using System;
using Basics;
using BasicsWinCtrl;
using Numerics;
using FilmQaWinCtrl;
using ResourcesIcons = Resources.Icons;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Calibration funtion which transforms measured pixel value into calibration value (dose etc.)  
    /// and vice versa.
    /// </summary>
    /// <remarks>
    /// Separate functions for R, G, B are possible.
    /// </remarks>
    public class CalibrationFunction : UserInterfaceItem, IRecurSerializable, ICloneable
    {
        #region Private Auto-Properties

        /// <summary>
        /// Unit of the calibration values; it is set through the property or by deserialization and
        /// is never cloned.
        /// </summary>
        private IUnitId UnitId_;
        private ScannerHeader ScannerHeader_;
        /// <summary>
        /// Backing fields for the six channel functions; they stay null until assigned, and IsValid
        /// reports whether any is missing.
        /// </summary>
        private IDifferentiableScalarFunction FromRed_;
        private IDifferentiableScalarFunction ToRed_;
        private IDifferentiableScalarFunction FromGreen_;
        private IDifferentiableScalarFunction ToGreen_;
        private IDifferentiableScalarFunction FromBlue_;
        private IDifferentiableScalarFunction ToBlue_;
        #endregion

        #region Auto-Properties

        /// <summary>
        /// Evaluated on every read, so each default name carries the current local time, formatted
        /// as year-month-day hour:minute.
        /// </summary>
        public static string     NameDefaultDefault    { get { return "Calibration " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"); } }
        /// <summary>
        /// A public mutable static field, so a change here is seen by every reader of it.
        /// </summary>
        public static IUnitId UnitIdDefault = Basics.UnitId.RadiationAbsorbedDose;


        #endregion

        #region Construction

        /// <summary>
        /// Default Constructor
        /// </summary>
        public CalibrationFunction()
        {
            // Sets only the UI name, icon and tooltip; all channel functions stay null, so IsValid
            // is false until Assign or CopyFrom runs.
            Type Type_ = GetType();
            Name = NameDefault;
            Icon = Type_.DisplayIcon(ResourcesIcons.PreDef.ColorMapCalibration);
            ToolTipText = Type_.Description();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="From"></param>
        public CalibrationFunction(CalibrationFunction From)
            : base(From)
        {
            // base(From) has already copied the base state, so CopyBase is false to avoid copying
            // it a second time; no handler can be attached yet, so the ContentChanged raised here
            // reaches nobody.
            CopyFrom(From, CopyBase: false);
        }

        /// <summary>
        /// Constructor which deserializes object data from file
        /// </summary>
        /// <param name="FileName"></param>
        public CalibrationFunction(string FileName)
        {
            // Unlike the default constructor, this one does not set Name, Icon or ToolTipText
            // itself; they come from the base constructor and from what SetObjectData restores.
            RecurSerializable.DeserializeFlatFromFile(FileName, SetObjectData);
        }

        #endregion

        #region (De-) Serialization

        /// <summary>
        /// Keys are prefix plus "_" plus a running index: the base gets index 0 as its own prefix,
        /// then unit 1, FromRed 2, FromGreen 3, FromBlue 4, ToRed 5, ToGreen 6, ToBlue 7 and
        /// ScannerHeader 8. With prefix "C" this gives "C_0" to "C_8". Any reordering here must be
        /// mirrored in SetObjectData, or old files will load into the wrong channels.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            int iDx = 0;
            base.GetObjectData(prefix + iDx++, info, context);

            info.AddValue(prefix + iDx++, UnitId);
            info.AddValue(prefix + iDx++, FromRed);
            info.AddValue(prefix + iDx++, FromGreen);
            info.AddValue(prefix + iDx++, FromBlue);
            info.AddValue(prefix + iDx++, ToRed);
            info.AddValue(prefix + iDx++, ToGreen);
            info.AddValue(prefix + iDx++, ToBlue);
            info.AddValue(prefix + iDx++, ScannerHeader);
        }

        /// <summary>
        /// Reads the keys in the same order GetObjectData wrote them, holding the functions in
        /// locals so that all six are installed together by one Assign call.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            IDifferentiableScalarFunction FromRed = null, ToRed = null, FromGreen = null, ToGreen = null, FromBlue = null, ToBlue = null;

            prefix += "_";
            int iDx = 0;
            base.SetObjectData(prefix + iDx++, info, context);
            UnitId_        =             info.GetValue<IUnitId                     >(prefix + iDx++).ToPreDef(NoNameCheck: false);
            FromRed        =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            FromGreen      =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            FromBlue       =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            ToRed          =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            ToGreen        =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            ToBlue         =             info.GetValue<IDifferentiableScalarFunction>(prefix + iDx++);
            ScannerHeader_ =             info.GetValue<ScannerHeader              >(prefix + iDx++);
            // Assign takes From and To interleaved per channel, unlike the From-then-To order of
            // the keys, so the locals are passed by channel name.
            Assign(FromRed, ToRed, FromGreen, ToGreen, FromBlue, ToBlue);
        }

        /// <summary>
        /// Gives every instance a time-stamped default name through the static NameDefaultDefault.
        /// </summary>
        public override string NameDefault { get { return NameDefaultDefault; } }

        public void Serialize(string FileName)
        {
            // Counterpart of the file-name constructor; it writes whatever is present and does not
            // check IsValid first.
            RecurSerializable.SerializeFlatToFile(FileName, GetObjectData);
        }

        #endregion

        #region Assigning
        /// <summary>
        /// Stores the six references as given, without copying them and without null checks. A null
        /// for any channel makes IsValid false, and the caller's function objects become shared
        /// with this instance. ContentChanged fires once after all six are set.
        /// </summary>
        public void Assign(
                       IDifferentiableScalarFunction FromRed,
                       IDifferentiableScalarFunction ToRed,
                       IDifferentiableScalarFunction FromGreen,
                       IDifferentiableScalarFunction ToGreen,
                       IDifferentiableScalarFunction FromBlue,
                       IDifferentiableScalarFunction ToBlue)
        {
            this.FromRed_   = FromRed;
            this.ToRed_     = ToRed;
            this.FromGreen_ = FromGreen;
            this.ToGreen_   = ToGreen;
            this.FromBlue_  = FromBlue;
            this.ToBlue_    = ToBlue;

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Auto Properties
    
        public IDifferentiableScalarFunction FromRed { get { return FromRed_; } }
        public IDifferentiableScalarFunction ToRed { get { return ToRed_; } }
    
        public IDifferentiableScalarFunction FromBlue { get { return FromBlue_; } }
        public IDifferentiableScalarFunction ToBlue { get { return ToBlue_; } }
    
        public IDifferentiableScalarFunction FromGreen { get { return FromGreen_; } }
        public IDifferentiableScalarFunction ToGreen { get { return ToGreen_; } }
    
        /// <summary>
        /// The getter returns null unless all three From functions exist, and builds a new
        /// ColorRange from their current Range objects. The setter dereferences value for each
        /// present channel, so value must not be null, and it skips missing functions. Neither
        /// direction raises ContentChanged.
        /// </summary>
        public ColorRange FromColorRange {
            get {
                return (FromRed == null || FromGreen == null || FromBlue == null) ? null : new ColorRange ( ) { RangeR = FromRed_.Range, RangeG = FromGreen_.Range, RangeB = FromBlue_.Range };
            }
            set {
                if (FromRed_   != null) FromRed_.Range   = value.RangeR;
                if (FromGreen_ != null) FromGreen_.Range = value.RangeG;
                if (FromBlue_  != null) FromBlue_.Range  = value.RangeB;
            }
        }
        /// <summary>
        /// Channels whose To function is missing are left unset in the returned array. The setter
        /// skips both missing functions and null entries, so a partial array changes only the
        /// channels it fills.
        /// </summary>
        public ArrayOfAnyType<ColorChannel, IRangeScalar> ToColorRange {
            get {
                var ToColorRange = new ArrayOfAnyType<ColorChannel, IRangeScalar> ( );

                if (ToRed   != null) ToColorRange[ColorChannel.Red  ] = ToRed  .Range;
                if (ToGreen != null) ToColorRange[ColorChannel.Green] = ToGreen.Range;
                if (ToBlue  != null) ToColorRange[ColorChannel.Blue ] = ToBlue .Range;

                return ToColorRange;
            }
            set {
                if (ToRed_   != null && value[ColorChannel.Red  ] != null) ToRed_  .Range    = value[ColorChannel.Red  ];
                if (ToGreen_ != null && value[ColorChannel.Green] != null) ToGreen_.Range    = value[ColorChannel.Green];
                if (ToBlue_  != null && value[ColorChannel.Blue ] != null) ToBlue_ .Range    = value[ColorChannel.Blue ];
            }
        }
        /// <summary>
        /// Write-only; gives the same range object to every present To function, so those channels
        /// share one instance, and a null value is ignored.
        /// </summary>
        public IRangeScalar ToColorRangeAll {
            set {
                if (ToRed_   != null && value != null) ToRed_.Range   = value;
                if (ToGreen_ != null && value != null) ToGreen_.Range = value;
                if (ToBlue_  != null && value != null) ToBlue_.Range  = value;
            }
        }
        /// <summary>
        /// Uses three sample nodes per channel.
        /// </summary>
        public ColorRange FromColorRangeFromToColorRange ( )
        {
            return FromColorRangeFromToColorRange(NumOfPts: 3);
        }
        public ColorRange FromColorRangeFromToColorRange(int NumOfPts)
        {
                    // Clamps the node count to 2..101; for example 1 becomes 2 and 500 becomes
                    // 101.
                    NumOfPts = Math.Min(Math.Max(NumOfPts, 2), 101);
                    var Result = new ColorRange ( );

                    // For each channel, samples the To function's range at NumOfPts nodes, takes
                    // the range of the function values at those nodes, clips it to
                    // RangeScalar.Zero2One, and uses it as that channel's From range. All three To
                    // functions must be non-null, because each is dereferenced without a check.
                    var Fct = ToRed;    Result.RangeR = Fct.Range.ToNodes(NumOfPts).                               ToRange(Fct.Fct).Restrict(RangeScalar.Zero2One);
                    Fct = ToGreen;      Result.RangeG = Fct.Range.ToNodes(NumOfPts).                               ToRange(Fct.Fct).Restrict(RangeScalar.Zero2One);
                    Fct = ToBlue;       Result.RangeB = Fct.Range.ToNodes(NumOfPts).                               ToRange(Fct.Fct).Restrict(RangeScalar.Zero2One);
                    return Result;
        }
        /// <summary>
        /// The setter raises ContentChanged on every assignment, even when the unit is unchanged.
        /// </summary>
        public IUnitId UnitId { 
            get { return UnitId_; }
            set { 
                UnitId_ = value;

                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public ScannerHeader ScannerHeader {
            get {
                return ScannerHeader_;
            }
            // Stores the header by reference, unlike CopyFrom, which clones it, and raises
            // ContentChanged.
            set {
                ScannerHeader_ = value;

                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Cloning
        /// <summary>
        /// Deepclone of function.
        /// </summary>
        /// <param name="From"></param>
        public void CopyFrom(CalibrationFunction From)
        {
            // The public overload also copies the base UI state before the functions.
            CopyFrom(From, CopyBase: true);
        }
        /// <summary>
        /// Deepclone of function.
        /// </summary>
        /// <param name="From"></param>
        private void CopyFrom(CalibrationFunction From, bool CopyBase)
        {
            // From must be non-null. Each function and the scanner header are deep-cloned through
            // CloneSmart, so later edits to the ranges of From don't affect this instance. The
            // unit is copied by reference. ContentChanged fires once, after every field is
            // replaced.
            if (CopyBase) base.CopyFrom(From);
            this.UnitId_     = From.UnitId;
            this.FromRed_    = From.FromRed   .CloneSmart<IDifferentiableScalarFunction>();
            this.FromGreen_  = From.FromGreen .CloneSmart<IDifferentiableScalarFunction>();
            this.FromBlue_   = From.FromBlue  .CloneSmart<IDifferentiableScalarFunction>();
            this.ToRed_      = From.ToRed     .CloneSmart<IDifferentiableScalarFunction>();
            this.ToGreen_    = From.ToGreen   .CloneSmart<IDifferentiableScalarFunction>();
            this.ToBlue_     = From.ToBlue    .CloneSmart<IDifferentiableScalarFunction>();
            this.ScannerHeader_ = From.ScannerHeader.CloneSmart<ScannerHeader>();

            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region ISerializableContent private Members Members

        /// <summary>
        /// Event is fired when object content is modified
        /// </summary>
        public event EventHandler ContentChanged;

        #endregion

        #region ISerializableContent Members

        /// <summary>
        /// Indicates whether the properties are available and valid (e.g. for serizalisation) 
        /// </summary>
        public bool IsValid {
            // True only when all six functions are present; it says nothing about their ranges.
            get { return ((FromRed   != null) && (ToRed   != null) &&
                          (FromGreen != null) && (ToGreen != null) &&
                          (FromBlue  != null) && (ToBlue  != null)); }
        }
        public bool IsValidWithFiniteRanges {
            get { 
                // Checking IsValid first ensures every Range access below works on a non-null
                // function.
                if (!IsValid)
                    return false;

                return (!FromRed.Range.IsInfinite() && !ToRed.Range.IsInfinite()) &&
                       (!FromGreen.Range.IsInfinite() && !ToGreen.Range.IsInfinite()) &&
                       (!FromBlue.Range.IsInfinite() && !ToBlue.Range.IsInfinite());
            }
        }
        #endregion

        #region Public Methods
        public IDifferentiableScalarFunction FromColor (ColorChannel ColorChannel)
        {
            // Enum values other than the three colours return null, the same as a channel whose
            // function was never assigned.
            switch(ColorChannel)
            {
                case ColorChannel.Red:   return FromRed;
                case ColorChannel.Green: return FromGreen;
                case ColorChannel.Blue:  return FromBlue;
                default:                 return null;
            }
        }

        public IDifferentiableScalarFunction ToColor (ColorChannel ColorChannel)
        {
            // Mirrors FromColor for the To functions, with the same null result for other
            // channels.
            switch(ColorChannel)
            {
                case ColorChannel.Red:   return ToRed;
                case ColorChannel.Green: return ToGreen;
                case ColorChannel.Blue:  return ToBlue;
                default:                 return null;
            }
        }
        #endregion

        #region ICloneable members
        /// <summary>
        /// Goes through the copy constructor, so the result is a deep copy with no ContentChanged
        /// subscribers.
        /// </summary>
        public object Clone() { return new CalibrationFunction(this); }

        #endregion

    }
}
