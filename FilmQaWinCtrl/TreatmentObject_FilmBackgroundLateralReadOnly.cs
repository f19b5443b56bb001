using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Film color backgrounds read-only with lateral scan corrections only.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film scans to correct for lateral scanner non-linearities.")]
    [DisplayName("Background (lateral linearization, fixed)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_ScannerLinearization))]
    [TreatmentToolExclude(typeof(TreatmentToolWinCtrl_ImageEditor))]
    [TreatmentObjectExclude]
    public class TreatmentObject_FilmBackgroundLateralReadOnly : TreatmentObject, ITreatmentObject_FilmBackgroundColorCalibration, ITreatmentObject_FilmBackground
    {
        public static new Icon Icon
        {
            get { return Resources.Icons.PreDef.DocFilmLocked; }
        }

        object DataLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public TreatmentObject_FilmBackgroundLateralReadOnly()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TreatmentObject_FilmBackgroundLateralReadOnly(ScannerColorCalibration ScannerCalibration, string Description)
            : base()
        {
            // A calibration that is already read-only is shared as is; an editable one is cloned
            // first so locking it here never freezes the caller's instance.
            if (ScannerCalibration.ReadOnly)
                ScannerCalibration_ = ScannerCalibration;
            else
            {
                ScannerCalibration_ = ScannerCalibration.CloneSmart<ScannerColorCalibration>();
                ScannerCalibration_.ReadOnly = true;
            }

            Description_ = Description;
        }

        /// <summary>
        /// Constructor to clone another object.
        /// </summary>
        public TreatmentObject_FilmBackgroundLateralReadOnly(TreatmentObject_FilmBackgroundLateralReadOnly From)
            : base(From)
        {
            // The clone gets its own copy of the calibration rather than sharing the source's
            // reference.
            ScannerCalibration_ = From.ScannerCalibration_.CloneSmart<ScannerColorCalibration>();
            Description_ = From.Description_;
        }

        /// <summary>
        /// Retrieve the object content data for serialization.
        /// </summary>
        /// <param name="prefix">The prefix of this data element.</param>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Each level appends "_" and a numeric key, so the base writes under "prefix_1" and
            // this class under "prefix_10" and "prefix_11"; the keys must match SetObjectData
            // exactly.
            prefix += "_";

            base.GetObjectData(prefix + 1.ToString(DataIO.SerializationFormat.Actual), info, context);

            info.AddValue(prefix + 10.ToString(DataIO.SerializationFormat.Actual), Description_);
            info.AddValue(prefix + 11.ToString(DataIO.SerializationFormat.Actual), ScannerCalibration_);
        }

        bool SetObjectDataActive = false;

        /// <summary>
        /// Restore the object content data from serialization.
        /// </summary>
        /// <param name="prefix">The prefix of this data element.</param>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Guards against re-entry while restoring, since assigning ScannerCalibration raises
            // change events whose handlers may call back into this method.
            if (SetObjectDataActive)
                return;

            SetObjectDataActive = true;
            try
            {
                prefix += "_";

                base.SetObjectData(prefix + 1.ToString(DataIO.SerializationFormat.Actual), info, context);

                Description_ = info.GetString(prefix + 10.ToString(DataIO.SerializationFormat.Actual));
                // Goes through the property so the restored calibration is forced read-only and
                // change listeners are notified; a value of another type becomes null.
                ScannerCalibration = info.GetValue(prefix + 11.ToString(DataIO.SerializationFormat.Actual), typeof(ScannerColorCalibration)) as ScannerColorCalibration;
            }
            finally { SetObjectDataActive = false; }
        }

        /// <summary>
        /// True if valid background has been loaded or set in the object.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Indicates a content change in the implementer.
        /// </summary>
        public override event EventHandler ContentChanged;

        string Description_;

        /// <summary>
        /// The description as associated with this object.
        /// </summary>
        public override string Description
        {
            get
            {
                // The text is built once, on first read, and cached in Description_; an empty or
                // whitespace-only description passed to the constructor is replaced by this
                // generated one.
                if (Description_.IsNullOrTrimmedEmpty())
                {
                    string NL = "\n  ";

                    // The grid length is shown whenever a calibration exists, but the point count
                    // only when it is also initialized.
                    bool Avail = ScannerCalibration_ != null && ScannerCalibration_.IsInitialized;
                    Description_ = GetType().DisplayName() + "\n"
                        + "\n" + "Calibrators: " + (ScannerCalibration_ != null ? ScannerCalibration_.GridLengthX.ToString() : "not initialized") + "  (horizontal)"
                        + "\n" + "Calibration points: " + (Avail ? ScannerCalibration_.GridDataPointCount.ToLongString() : "not initialized");

                    Description_ += "\nParameters: ";
                    if (ScannerCalibration_ != null)
                    {
                        Description_ +=
                            NL + "Calibrator function: " + (ScannerCalibration_.ColorCalibratorType != null ? ScannerCalibration_.ColorCalibratorType.DisplayName() : string.Empty) +
                            NL + "Lateral smoothing: " + (ScannerCalibration_.GridXSmootherType != null ? ScannerCalibration_.GridXSmootherType.DisplayName() : "none") +
                            NL + "Scanner: " + (ScannerCalibration_.ScannerHeader != null ? ScannerCalibration_.ScannerHeader.ProductName : "N/A") +
                            NL + "Resolution: " + TreatmentObject_FilmBackgroundLateralCorrection.ToStringConverter_Resolution(ScannerCalibration_.ScannerResolution, UnitSystem.Default) +
                            NL + "Light path: " + ScannerCalibration_.ScannerLightPathMode.DisplayName();
                    }
                }
                return Description_;
            }
        }

        /// <summary>
        /// True if the object is in read-only state or otherwise read-only.
        /// </summary>
        public override bool ReadOnly { get { return true; } }

        /// <summary>
        /// Region in a scan that can be compensated for background differences.
        /// </summary>
        public System.Drawing.Rectangle BitmapRegionCompensatable
        {
            get
            {
                if (ScannerCalibration_ == null)
                    return Rectangle.Empty;

                return ScannerCalibration_.ImageColorCalibration.BitmapRegionCompensatable;
            }
        }

        ScannerColorCalibration ScannerCalibration_;

        /// <summary>
        /// Apply the color background correction to a film scan.
        /// </summary>
        public void CorrectBackground(BitmapManaged BitmapManaged)
        {
            lock (DataLock)
            {
                try
                {
                    // Reads the property once into a local so the checks and the apply below work
                    // on the same instance even if the calibration is replaced meanwhile.
                    ScannerColorCalibration ScannerColorCalibration = ScannerCalibration;

                    // On any failure the bitmap is cleared rather than left uncorrected, so
                    // callers never receive a scan that looks corrected but is not.
                    if (ScannerCalibration == null || !ScannerColorCalibration.IsInitialized)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": No scanner calibration available to correct bitmap '" + BitmapManaged.Name + "'.");
                        BitmapManaged.BitmapClear();
                        return;
                    }

                    // An initialized calibration can still hold zero grid points; applying it
                    // would yield no usable correction.
                    if (ScannerColorCalibration.GridDataPointCount == 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": Scanner calibration does not have any valid data points.");
                        BitmapManaged.BitmapClear();
                        return;
                    }

                    ScannerColorCalibration.ImageColorCalibration.Apply(BitmapManaged, this);
                    ProgressStatusRequest(GetType().DisplayName() + " applied to '" + BitmapManaged.Name + "'.");
                }
                catch (Exception Exc)
                {
                    BitmapManaged.BitmapClear();
                    ExceptionRequest("TreatmentObject_FilmBackgroundLateralReadOnly.CorrectBackground: Exception applying background correction.", Exc);
                }
            }
        }

        /// <summary>
        /// Determine if the background correction makes sense for a given scanner.
        /// </summary>
        public bool ApplicableToSource(SourceInfo SourceInfo)
        {
            if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized)
                return false;

            // Without a valid scanner header there is nothing to compare against, so the
            // correction is treated as not applicable.
            if (ScannerCalibration.ScannerHeader.IsNullOrNotValid())
                return false;

            // Applicable only when the scanner recorded at calibration time equals the given
            // source exactly.
            return ScannerCalibration.ScannerHeader.ToSourceInfo().Equals(SourceInfo);
        }

        /// <summary>
        /// Event that fires when the scanner calibration object changes.
        /// </summary>
        public event EventHandler ScannerCalibrationChanged;

        /// <summary>
        /// The scanner calibration associated with this object.
        /// </summary>
        public ScannerColorCalibration ScannerCalibration
        {
            get { return ScannerCalibration_; }
            // Private: outside this class the calibration can only be set through a constructor or
            // deserialization.
            private set
            {
                ScannerCalibration_ = value;
                // Every calibration held here is marked read-only, whichever path set it.
                if (ScannerCalibration_ != null)
                    ScannerCalibration_.ReadOnly = true;

                if (ScannerCalibrationChanged != null)
                    ScannerCalibrationChanged(this, EventArgs.Empty);

                if (ContentChanged != null)
                    ContentChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Add more reference data from another source (typically another scan).  The scanner model does not need to be identical.
        /// </summary>
        public void ScannerColorCalibrationAddReferenceData(ScannerColorCalibration ScannerColorCalibration, Action<float> ProgressEventHandler)
        {
            // Always reports an error; this type never accepts more reference data.
            ExceptionRequest("TreatmentObject_FilmBackgroundLateralReadOnly.ScannerColorCalibrationAddReferenceData: Object is read-only, unable to add data.");
        }

        /// <summary>
        /// Returns context menu strip items pertinent to the content associated with the interface implementer.
        /// These items are integrated externally into the menu strip of an editor for example.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        { return new ToolStripItem[0]; }

        /// <summary>
        /// Returns a new object of the same type that is a copy of this one.
        /// </summary>
        public override object Clone()
        {
            return new TreatmentObject_FilmBackgroundLateralReadOnly(this);
        }
    }
}
