/*
 * Defines three film calibration treatment objects: a mosaic calibration that only passes a flag
 * to its base, a table calibration holding dose versus colour channel point arrays plus an
 * optional calibration equation type, and a read-only calibration built from a validated
 * calibration function and one film background dependence. The table and read-only classes save
 * state through GetObjectData and SetObjectData. Keys are the given prefix plus "_" plus a number,
 * and base data is stored one level deeper under a version suffix. Clone always goes through a
 * copy constructor, so a copy keeps the most derived type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Mosaic calibration whose own code only forwards constructor arguments to the multiple-bitmap
    /// base class.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film calibration defined by multiple film scans with or without multiple regions of known exposure merged to a calibration mosaic.")]
    [DisplayName("Film calibration (mosaic)")]
    public class TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground : TreatmentObject_FilmCalibrationFromMultipleBitmap
    {
        public new static Icon Icon { get { return Resources.Icons.PreDef.FilmCalibration;; } }

        /// <summary>
        /// Passes true to the base constructor that takes a bool; the behaviour it selects lives in
        /// the base class.
        /// </summary>
        public TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground()
            : base(true)
        { }
        public TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground(TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground From)
            : base(From)
        {}
        public TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground(BitmapManaged[] Bitmaps, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints,
            bool[] CalibrationPointEnable, CalibrationFunction CalibrationFunction)
            : base(Bitmaps, CalibrationPoints, CalibrationPointEnable, CalibrationFunction)
        {}

        /// <summary>
        /// Uses the copy constructor so the clone is this derived type rather than the base type.
        /// </summary>
        public override object Clone()
        {
            return new TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground(this);
        }
    }

    /// <summary>
    /// Calibration whose points are entered as a table and not measured from bitmaps; the equation
    /// type chosen for fitting is kept alongside the points.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film calibration defined by table of dose vs color channel value pairs.")]
    [DisplayName("Film calibration (table)")]
    public class TreatmentObject_FilmCalibrationFromTable : TreatmentObject_FilmCalibration, ITreatmentObject_FilmCalibration,
         ITreatmentObject, IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
    {
        /// <summary>
        /// Appended to the prefix to give the key under which base class data is saved and read;
        /// both methods must use the same value.
        /// </summary>
        private const int ClassVersion = 1;

        public static new Icon Icon { get { return Resources.Icons.PreDef.CalibrationEquationTable; } }

        /// <summary>
        /// Holds one double array per index: Target for doses and Red, Green and Blue for channel
        /// values.
        /// </summary>
        private ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints_;
        /// <summary>
        /// Enable flag per calibration point; stays null when loaded data has no enable-flag
        /// version marker.
        /// </summary>
        private bool[] CalibrationPointEnable_;
        private Type CalibrationEquationType_;
        private IInstantiationArgument CalibrationEquationTypeInstantiationArgumentData_;

        public TreatmentObject_FilmCalibrationFromTable()
        {
            CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
        }
        /// <summary>
        /// Only the point array is copied here, through its Clone; the enable flags, equation type
        /// and argument fields of this class keep their default values in the new object.
        /// </summary>
        public TreatmentObject_FilmCalibrationFromTable(TreatmentObject_FilmCalibrationFromTable From)
            : base (From)
        {
            CalibrationPoints_ = From.CalibrationPoints_.Clone() as ArrayOfAnyType<CalibrationPointIndices, double[]>;
        }

        /// <summary>
        /// Example with prefix "Cal": base data goes under "Cal_1", the four point arrays under
        /// "Cal_10" to "Cal_13", a marker under "Cal_14", the instantiation argument under
        /// "Cal_15", the equation type under "Cal_16" and the enable flags under "Cal_17".
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + ClassVersion.ToString(), info, context);
            info.AddValue(prefix + (10).ToString(), CalibrationPoints_[CalibrationPointIndices.Target]);
            info.AddValue(prefix + (11).ToString(), CalibrationPoints_[CalibrationPointIndices.Red]);
            info.AddValue(prefix + (12).ToString(), CalibrationPoints_[CalibrationPointIndices.Green]);
            info.AddValue(prefix + (13).ToString(), CalibrationPoints_[CalibrationPointIndices.Blue]);
            // The int array marker at key 14 tells SetObjectData that keys 15 to 17 are present;
            // its first element is the enable-flag version.
            info.AddValue(prefix + (14).ToString(), new int[] { 1 });
            info.AddValue(prefix + (15).ToString(), CalibrationEquationTypeInstantiationArgumentData_);
            info.AddValue(prefix + (16).ToString(), CalibrationEquationType);
            info.AddValue(prefix + (17).ToString(), CalibrationPointEnable_);
        }
        /// <summary>
        /// Must read keys in the same layout GetObjectData writes; the point arrays are stored into
        /// the existing array through the CalibrationPoints getter, not into a new array.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            int PointEnableVersion = -1;
            prefix += "_";
            base.SetObjectData(prefix + ClassVersion.ToString(), info, context);
            CalibrationPoints[CalibrationPointIndices.Target] = info.GetValue(prefix + (10).ToString(), typeof(double[])) as double[];
            CalibrationPoints[CalibrationPointIndices.Red] = info.GetValue(prefix + (11).ToString(), typeof(double[])) as double[];
            CalibrationPoints[CalibrationPointIndices.Green] = info.GetValue(prefix + (12).ToString(), typeof(double[])) as double[];
            CalibrationPoints[CalibrationPointIndices.Blue] = info.GetValue(prefix + (13).ToString(), typeof(double[])) as double[];
            Object Data = info.GetValue(prefix + (14).ToString(), typeof(Object));
            // An int array at key 14 is the marker written by GetObjectData; any other value is
            // taken to be the equation type itself, and no argument is stored in that case.
            if (Data is int[])
            {
                PointEnableVersion = (Data as int[])[0];

                CalibrationEquationTypeInstantiationArgumentData_ = info.GetValue(prefix + (15).ToString(), typeof(IInstantiationArgument)) as IInstantiationArgument;
                // Goes through the property setter, so a type not derived from CalibrationEquation
                // becomes null and change events are raised when the value differs.
                CalibrationEquationType = info.GetValue(prefix + (16).ToString(), typeof(Type)) as Type;
            }
            else
            {
                CalibrationEquationTypeInstantiationArgumentData_ = null;
                CalibrationEquationType = Data as Type;
            }
            // Example: marker {1} gives version 1 and the flags are read from key 17; when key 14
            // holds a Type the version stays -1 and the flags are set to null.
            CalibrationPointEnable_ = PointEnableVersion >= 1 ? info.GetValue<bool[]>(prefix + (17).ToString()) : null;
        }

        public override event EventHandler ContentChanged;
        /// <summary>
        /// Builds one Export entry whose submenu gathers the items from the three export helpers of
        /// the base class, in that order.
        /// </summary>
        public virtual ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            List<ToolStripItem> ToolStripItemList = new List<ToolStripItem>();         
            ToolStripMenuItem ExportMenu = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocExport.ToBitmap(ToolStripMenuItemIconSize), "Export");
            ToolStripItemList.Add(ExportMenu);
            ExportMenu.DropDownItems.AddRange(ToolStripMenuItem_SaveFixedCalibration());
            ExportMenu.DropDownItems.AddRange(ToolStripMenuItem_AddAsUniversalCalibration());
            ExportMenu.DropDownItems.AddRange(ToolStripMenuItem_AddCalibrationAsColorMap());
            return ToolStripItemList.ToArray();
        }

        /// <summary>
        /// Keeps the caller's array object itself rather than a copy, so later changes the caller
        /// makes to it show up here; the enable flags are stored the same way.
        /// </summary>
        public override void CalibrationPointsAssign(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable)
        {
            CalibrationPointEnable_ = CalibrationPointEnable;
            if (CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            // Sets the Null member of the array that is about to be stored, which also changes the
            // caller's object.
            CalibrationPoints.Null = new double[0];
            CalibrationPoints_ = CalibrationPoints;
            // Clears DataChanged, then raises CalibrationPointsChanged before ContentChanged so
            // handlers of the first event already see the new points.
            DataChanged = false;
            if (CalibrationPointsChanged != null) CalibrationPointsChanged(this, EventArgs.Empty);
            if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
        }

        public override bool[] CalibrationPointEnable 
        { 
            get 
            {
                return CalibrationPointEnable_;                
            }         
        }
        public override ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints 
        { 
            get 
            {
                return CalibrationPoints_;
            }         
        }
        public override event EventHandler CalibrationPointsChanged;

        public IInstantiationArgument CalibrationEquationTypeInstantiationArgumentData 
        { 
            get 
            { 
                return CalibrationEquationTypeInstantiationArgumentData_; 
            } 
            private set 
            { 
                CalibrationEquationTypeInstantiationArgumentData_ = value; 
            } 
        }
        /// <summary>
        /// Only the private setter changes the type; outside code goes through
        /// CalibrationEquationTypeSet or deserialization.
        /// </summary>
        public Type CalibrationEquationType 
        { 
            get 
            { 
                return CalibrationEquationType_; 
            } 
            private set 
            { 
                // Any type not assignable to CalibrationEquation, null included, is stored as
                // null.
                if (!(typeof(CalibrationEquation).IsAssignableFrom(value))) value = null; 
                // Setting the same type again returns early, so DataChanged is left alone and no
                // event is raised.
                if (CalibrationEquationType_ == value) return;
                CalibrationEquationType_ = value;
                DataChanged = false;
                if (CalibrationEquationTypeChanged != null) CalibrationEquationTypeChanged(this, EventArgs.Empty); 
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        public virtual event EventHandler CalibrationEquationTypeChanged;
        /// <summary>
        /// Sets the argument first so handlers of CalibrationEquationTypeChanged see the matching
        /// argument; when only the argument differs, no event is raised.
        /// </summary>
        public void CalibrationEquationTypeSet(Type CalibrationEquationType, IInstantiationArgument CalibrationEquationTypeInstantiationArgumentData)
        {
            this.CalibrationEquationTypeInstantiationArgumentData = CalibrationEquationTypeInstantiationArgumentData;
            this.CalibrationEquationType = CalibrationEquationType;
        }

        public override object Clone()
        {
            return new TreatmentObject_FilmCalibrationFromTable(this);
        }
    }

    /// <summary>
    /// Calibration built from a finished calibration function; it reports ReadOnly as true and its
    /// background dependence cannot be edited.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film calibration defined by single film scan with regions of known exposure.")]
    [DisplayName("Film calibration (fixed)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_Calibrator))]
    [TreatmentToolExclude(typeof(TreatmentToolWinCtrl_ImageEditor))]
    [TreatmentObjectExclude]
    public class TreatmentObject_FilmCalibrationReadOnly : TreatmentObject_FilmCalibration, ITreatmentObject_FilmCalibration,
         ITreatmentObject, IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
    {
        public static new Icon Icon { get { return Resources.Icons.PreDef.DocFilmLocked; } }

        private ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices,double[]>();
        private string Description_;

        /// <summary>
        /// Guards SetObjectData against a nested call on the same instance while a load is in
        /// progress.
        /// </summary>
        private bool SetObjectDataActive = false;

        /// <summary>
        /// Sets no calibration function and no dependence; only marks the dependence list
        /// read-only.
        /// </summary>
        protected TreatmentObject_FilmCalibrationReadOnly()
        {
            DependenceReadOnly = true;
        }
        /// <summary>
        /// Checks run in this order: function null, function not valid, scanner header null or not
        /// valid; each throws a plain Exception naming the function. The background object is not
        /// checked for null.
        /// </summary>
        public TreatmentObject_FilmCalibrationReadOnly(CalibrationFunction CalibrationFunction,
            ITreatmentObject_FilmBackground TObjFilmBackground,
            ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, string Description)
        {
            if (CalibrationFunction == null) throw new Exception("TreatmentObject_FilmCalibrationReadOnly.ctor: CalibrationFunction cannot be null.");
            if (!CalibrationFunction.IsValid) throw new Exception("TreatmentObject_FilmCalibrationReadOnly.ctor: CalibrationFunction '" + CalibrationFunction.Name + "' is not valid.");
            if (CalibrationFunction.ScannerHeader.IsNullOrNotValid())
                throw new Exception("TreatmentObject_FilmCalibrationReadOnly.ctor: ScannerHeader of CalibrationFunction '" + CalibrationFunction.Name + "' is null or not valid.");
            this.CalibrationFunction = CalibrationFunction;
            // Builds a single read-only dependence slot typed as film background and holding the
            // given object.
            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmBackground), TObjFilmBackground) { ReadOnly = true } });
            DependenceReadOnly = true;
            Description_ = Description; 
            if (CalibrationPoints != null) 
            { 
                // Stores a new array built from the index and value arrays of the argument rather
                // than keeping the caller's array object.
                CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray()); 
            }
        }
        public TreatmentObject_FilmCalibrationReadOnly(TreatmentObject_FilmCalibrationReadOnly From)
            : base(From)
        {
            Description_ = From.Description_;
            CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>(From.CalibrationPoints.ToIndexArray(), From.CalibrationPoints.ToObjectArray());
        }        

        /// <summary>
        /// Base data always goes under prefix plus "_1", the points under keys 10 to 13 and the
        /// description under 14; a description built earlier by the Description getter is saved as
        /// well.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + (1).ToString(), info, context);
            info.AddValue(prefix + (10).ToString(), CalibrationPoints_[CalibrationPointIndices.Target]);
            info.AddValue(prefix + (11).ToString(), CalibrationPoints_[CalibrationPointIndices.Red]);
            info.AddValue(prefix + (12).ToString(), CalibrationPoints_[CalibrationPointIndices.Green]);
            info.AddValue(prefix + (13).ToString(), CalibrationPoints_[CalibrationPointIndices.Blue]);
            info.AddValue(prefix + (14).ToString(), Description_);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // A nested call returns without reading anything; the finally block clears the flag
            // even when reading throws, so later loads still run.
            if (SetObjectDataActive) return;
            SetObjectDataActive = true;

            try
            {
                prefix += "_";
                base.SetObjectData(prefix + (1).ToString(), info, context);
                CalibrationPoints[CalibrationPointIndices.Target] = info.GetValue(prefix + (10).ToString(), typeof(double[])) as double[];
                CalibrationPoints[CalibrationPointIndices.Red] = info.GetValue(prefix + (11).ToString(), typeof(double[])) as double[];
                CalibrationPoints[CalibrationPointIndices.Green] = info.GetValue(prefix + (12).ToString(), typeof(double[])) as double[];
                CalibrationPoints[CalibrationPointIndices.Blue] = info.GetValue(prefix + (13).ToString(), typeof(double[])) as double[];
                Description_ = info.GetString(prefix + (14).ToString());
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }

        /// <summary>
        /// Only the calibration function decides validity; the points and the background dependence
        /// are not checked.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (CalibrationFunction == null || !CalibrationFunction.IsValid) return false;
                return true;
            }
        }
        public override string Description  
        { 
            get 
            {
                // When the description is null or only whitespace, it is built from the base
                // description, with the background description appended only if exactly one film
                // background dependence is found. Example: no background or two backgrounds give
                // just the base text.
                if (Description_.IsNullOrTrimmedEmpty())
                {
                    // The built text is cached in Description_, so later changes to the background
                    // are not reflected and GetObjectData saves the cached text.
                    Description_ = base.Description;
                    TreatmentDependence[] TObjFilmBackground = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, Dependence);
                    if (TObjFilmBackground.Length == 1) Description_ = Description_ + "\n\nBackground: " + TObjFilmBackground[0].Obj.Description;                    
                }
                return Description_;
            }
        }
        public override ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints 
        { 
            get 
            {
                return CalibrationPoints_;
            }         
        }
        /// <summary>
        /// Always true, whatever the state of the object.
        /// </summary>
        public override bool ReadOnly
        {
            get
            {
                return true;
            }
        }
        public override object Clone()
        {
            return new TreatmentObject_FilmCalibrationReadOnly(this);
        }
    }
}
