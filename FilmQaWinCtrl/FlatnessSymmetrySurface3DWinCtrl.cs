/*
 * Shows a bitmap selected from the inherited bitmap array as a 3D surface in an embedded
 * BitmapSurface3DWinCtrl, prepared from the assigned FlatnessSymmetryData, and builds a text table
 * of flatness, symmetry and penumbra values for each profile. Data, unit and axis-mode changes,
 * and picks from the button's menu, call InvalidateData, which only marks the EventSynchronizer.
 * After its validation period the synchronizer runs UpdateData, which finds the profile path for
 * the selected bitmap by image id, applies that path's rotate/flip, crops to its reference frame
 * and passes the result to the surface control. UpdateDataNow cancels a pending invalidation and
 * updates at once. Pause disables the synchronizer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;
using Numerics;
using BasicsWinCtrl;
using BitmapManaged = BasicsWinCtrl.BitmapManaged;
using PointControlWinCtrl = BasicsWinCtrl.PointControlWinCtrl;
using BitmapPointSelector = BasicsWinCtrl.BitmapPointSelector;
using BitmapPointSelectorExtensions = BasicsWinCtrl.BitmapPointSelectorExtensions;
using BaseControlBitmapManagedArrayRef = BasicsWinCtrl.BaseControlBitmapManagedArrayRef;
using IBitmapManagedArrayRef = BasicsWinCtrl.IBitmapManagedArrayRef;
using IGraphicsContent = BasicsWinCtrl.IGraphicsContent;
using IGraphicsContentControl = BasicsWinCtrl.IGraphicsContentControl;
using IPausable = BasicsWinCtrl.IPausable;
using BaseControl = BasicsWinCtrl.BaseControl;
using ButtonWinCtrl = BasicsWinCtrl.ButtonWinCtrl;
using AxisUnitModes = BasicsWinCtrl.AxisUnitModes;
using DrawingFormsExtensions = BasicsWinCtrl.DrawingFormsExtensions;
using ClassExtensions = BasicsWinCtrl.ClassExtensions;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl
{   public class FlatnessSymmetrySurface3DWinCtrl :
        BasicsWinCtrl.BaseControlBitmapManagedArrayRef,
        IFlatnessSymmetryDataRef,
        BasicsWinCtrl.IBitmapManagedArrayRef,
        Basics.IRecurSerializable, // GetObjectData, SetObjectData
        BasicsWinCtrl.IPausable, // Pause
        BasicsWinCtrl.IGraphicsContentControl, // DrawContentToBitmap
        BasicsWinCtrl.IGraphicsContent,
        BasicsWinCtrl.IAxisUnitMode // AxisUnitMode
    {   private const int ClassVersion = 1;

        /// <summary>
        /// Default surface label, restored by UpdateData when no bitmap is selected.
        /// </summary>
        private const string txt_Surface3D = "flatness symmetry 3D surface";

        private BasicsWinCtrl.BitmapSurface3DWinCtrl bs3d_Profile;

        private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManaged;

        public FlatnessSymmetrySurface3DWinCtrl()
        {
        // User Buttons

            bt_BitmapManaged = new BasicsWinCtrl.ButtonWinCtrl(Resources.Icons.PreDef.DocFilm);
            bt_BitmapManaged.ImagePadding = BasicsWinCtrl.BaseControl.ButtonImagePadding;

        // This Control Target

            bs3d_Profile = new BasicsWinCtrl.BitmapSurface3DWinCtrl();
            {   var txt = bs3d_Profile.Label.Text = txt_Surface3D;
                // The color channel is set from FlatnessSymmetryData.Color in UpdateData, so the
                // user is not allowed to change it.
                bs3d_Profile.ColorChannelUserChangeable = false;
            }
            this.Controls_Add(bs3d_Profile);

            // The menu's items are rebuilt from the bitmap array each time it opens.
            bt_BitmapManaged.ContextMenuStrip = BasicsWinCtrl.BaseControl.ContextMenuStripNew(bt_BitmapManaged_ContextMenuStrip_Opening);

        // Set Event Handlers

            this.Load                         += this_Load;
            this.SizeChanged                  += UpdateControl;
            this.Disposed                     += this_Disposed;

            // These handlers reach es_Update through InvalidateData, so the synchronizer must
            // exist before the initial values below raise any of these events.
            this.UnitsWatchedChanged          += InvalidateData;
            this.UnitsWatchedStandardChanged  += InvalidateData;

            this.BitmapManagedArrayChange            += this_BitmapManagedArrayChange;
            this.BitmapManagedSelectedIndexChanged   += this_BitmapManagedSelectedIndexChanged;

            this.bs3d_Profile.AxisUnitModeChanged    += bs3d_Profile_AxisUnitModeChanged;

            // A left click opens the same context menu at the mouse position plus the standard
            // offset.
            bt_BitmapManaged.Click += (sender, e) => bt_BitmapManaged.ContextMenuStrip.Show(Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));

        // Synchronization

            es_Update = new Basics.EventSynchronizer();
            es_Update.Enabled                    = this.Enabled;
            es_Update.EnableOnInvalidation       = false;
            // Instance field initializers run before the constructor body, so
            // Update_ValidationPeriod_ms already holds 233 here.
            es_Update.ValidationPeriod_ms        = Update_ValidationPeriod_ms;
            es_Update.ValidationEvent           += es_Update_ValidationEvent;
            es_Update.Owner                      = this;
            this.ExceptionInvoker_Add(es_Update);

        // Initialize Values

            this.BitmapManagedSelectedIndex = 0;
            this.UpdateUnitsWatched();
            // Flips auto-assign from its initial false to true; through the setter this runs
            // AssignButtonBitmapManaged and raises ButtonBitmapManagedShownAutoAssignChanged.
            this.ButtonBitmapManagedShownAutoAssign = !ButtonBitmapManagedShownAutoAssign;
        }

        private Basics.EventSynchronizer es_Update;

    // Operation

        private int Update_ValidationPeriod_ms = 233;

    // Serialization

        public virtual void GetObjectData(
            /*    String */        string prefix,
            /*  ISerial */        Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            // Keys become prefix + "_0" for the surface control's own data and prefix + "_10" for
            // the class version; SetObjectData reads the same keys.
            prefix += "_";

            bs3d_Profile.GetObjectData(prefix + 0.ToString(), info, context);

        // ClassVersion 1

            info.AddValue(prefix + 10.ToString(), ClassVersion);
        }

        /// <summary>
        /// Re-entry guard, so a nested SetObjectData call during restore returns at once.
        /// </summary>
        private bool SetObjectDataActive = false;

        public virtual void SetObjectData(
            /*    String */        string prefix,
            /*  ISerial */        Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {   if (SetObjectDataActive) return;
            SetObjectDataActive = true;  try
            {
                prefix += "_";

                bs3d_Profile.SetObjectData(prefix + 0.ToString(), info, context);

                // ClassVersion 1

                int ClassVersion = info.GetInt32(prefix + 10.ToString());
            }
            finally
            {
                SetObjectDataActive = false;
            }

            // After a restore, a refresh is queued only once the control has loaded.
            if (this.Loaded)
            {
                InvalidateData();
            }
        }

    // Bitmap Image

        public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
        {
            bs3d_Profile.DrawContentToBitmap(Bitmap, BitmapTargetBound);
        }

        public Size ContentSize { get { return bs3d_Profile.ContentSize; } }

        public Size SizeFromContentSize(Size ContentSize)
        {
            return bs3d_Profile.SizeFromContentSize(ContentSize);
        }

    // FlatnessSymmetry

        private FlatnessSymmetryData FlatnessSymmetryData_;

        public FlatnessSymmetryData FlatnessSymmetryData
        {
            get { return FlatnessSymmetryData_; }
            set
            {
                // Assigning the same reference does nothing; otherwise a refresh is queued and
                // FlatnessSymmetryDataChanged is raised.
                if (FlatnessSymmetryData_ == value)
                {
                    return;
                }

                FlatnessSymmetryData_ = value;

                this.InvalidateData();

                if (FlatnessSymmetryDataChanged != null)
                {
                    FlatnessSymmetryDataChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler FlatnessSymmetryDataChanged;

    // Pause

        public bool Pause
        {
            // Paused means the update synchronizer is disabled; PauseChanged forwards the
            // synchronizer's EnabledChanged event.
            get { return !this.es_Update.Enabled; }
            set
            {
                var enable = !value;
                this.es_Update.Enabled = enable;
            }
        }

        public event EventHandler PauseChanged
        {
            add { this.es_Update.EnabledChanged += value; }
            remove { this.es_Update.EnabledChanged -= value; }
        }

    // AxisUnitModeChanged

        public AxisUnitModes AxisUnitMode
        {
            get { return this.bs3d_Profile.AxisUnitMode; }
            set { this.bs3d_Profile.AxisUnitMode = value; }
        }

        public event EventHandler AxisUnitModeChanged
        {
            add { this.bs3d_Profile.AxisUnitModeChanged += value; }
            remove { this.bs3d_Profile.AxisUnitModeChanged -= value; }
        }

    // TableData

        public string[] TableDataToolTip
        {
            get
            {
                var FlatnessSymmetryData = this.FlatnessSymmetryData;

                // The ten entries follow the order of the value rows in TableData, from field
                // width to penumbra distance ratio, after the header row.
                return new string[]
                {   "Full field width at half maximum (FWHM).",
                    "Offset between profile center and isocenter.",

                    (FlatnessSymmetryData.ProtocolTypeFlatness != null ? FlatnessSymmetryData.ProtocolTypeFlatness.DisplayName() + ": " + FlatnessSymmetryData.ProtocolTypeFlatness.Description() : "N/A"),
                    "Width of flattened area used to calcuate field flatness.",
                    "Ratio of maximum dose value and CAX dose.",

                    (FlatnessSymmetryData.ProtocolTypeSymmetry != null ? FlatnessSymmetryData.ProtocolTypeSymmetry.DisplayName() + ": " + FlatnessSymmetryData.ProtocolTypeSymmetry.Description() : "N/A"),
                    "Width of flattened area used to calcuate field symmetry.",

                    "Width of left penumbra region",
                    "Width of right penumbra region",
                    "Ratio of distances between inner (higher dose) and outer (lower dose) penumbra limits.  Ratio must be < 1." + (FlatnessSymmetryData.ProtocolTypePenumbra != null ? " " + FlatnessSymmetryData.ProtocolTypePenumbra.DisplayName() + ": " + FlatnessSymmetryData.ProtocolTypePenumbra.Description() : "")
                };
            }
        }

        /// <summary>
        /// Returns a header row ("Property", one column per profile named by its path type, then
        /// "Average") and ten value rows; the result is empty when there is no data or no profile.
        /// </summary>
        public string[][] TableData(bool UnitWithNumber)
        {
            bool IncludeAverageRow = true;

            var FlatnessSymmetryData = this.FlatnessSymmetryData;

            var result = new List<string[]>();

            // With null data the null-conditional gives a null int?, and the comparison is then
            // false, so the table stays empty.
            if (FlatnessSymmetryData?.Profiles.LengthSafe() >= 1)
            {
                var uc_Length         = this.UnitSystem[UnitId.Length        ].Standard;
                var uc_RelativeValue  = this.UnitSystem[UnitId.RelativeValue ].Standard;

                var uc_Length_ShortName          = " " + uc_Length.ShortName;
                var uc_RelativeValue_ShortName   = " " + uc_RelativeValue.ShortName;

                // Converts a pixel count using each profile's own resolution; the result is passed
                // to FromSI, so it is treated as an SI length.
                Func<double, float, double> PixelToLength =
                    (ValPix, ResolutionDpi) => AxisUnitModes.MillimeterPixel.ToAxisUnitValue(ValPix, ResolutionDpi, RangeScalar.Zero2One);

                Func<double, string> LengthToString =
                    ValLength => uc_Length.FromSI(ValLength).ToString(uc_Length.Format) + (UnitWithNumber ? uc_Length_ShortName : string.Empty);

                Func<double, string> RelativeValueToString =
                    ValRelative => uc_RelativeValue.FromSI(ValRelative).ToString(uc_RelativeValue.Format) + (UnitWithNumber ? uc_RelativeValue_ShortName : string.Empty);

                result.Add(FlatnessSymmetryData.Profiles.Convert(fspx => fspx.PathType.DisplayName().CapitalizeFirst())
                    .Insert(0, "Property")
                    .Append(IncludeAverageRow ? new string[] { "Average" } : new string[] { }));

            // Flatness Area Width

                var ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.RangeX_HalfValue != null ? PixelToLength(fspx.RangeX_HalfValue.Width, fspx.ResolutionDpi) : double.NaN);

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Field width")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // CAX Offset

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => PixelToLength(fspx.OffsetCenterToIsoCenterMachine, fspx.ResolutionDpi));

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Offset to isocenter")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // Flatness

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.Flatness);

                result.Add(ValuesDouble.Convert(dx => RelativeValueToString(dx))
                    .Insert(0, "Flatness")
                    .Append(IncludeAverageRow ? new string[] { RelativeValueToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // FlatnessRangeX - Flattened Area Width

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.FlatnessRangeX != null ? PixelToLength(fspx.FlatnessRangeX.Width, fspx.ResolutionDpi) : double.NaN);

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Flattenet area")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // FlatnessMaxCaxRatio

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.FlatnessMaxCaxRatio);

                result.Add(ValuesDouble.Convert(dx => RelativeValueToString(dx))
                    .Insert(0, "Flatness max CAX ratio")
                    .Append(IncludeAverageRow ? new string[] { RelativeValueToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // Symmetry

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.Symmetry);

                result.Add(ValuesDouble.Convert(dx => RelativeValueToString(dx))
                    .Insert(0, "Symmetry")
                    .Append(IncludeAverageRow ? new string[] { RelativeValueToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // SymmetryRangeX - Symmetry Area Width

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.SymmetryRangeX != null ? PixelToLength(fspx.SymmetryRangeX.Width, fspx.ResolutionDpi) : double.NaN);

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Symmetry area")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // PenumbraRangeLeftX - Width of left penumbra region

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.PenumbraRangeLeftX != null ? PixelToLength(fspx.PenumbraRangeLeftX.Width, fspx.ResolutionDpi) : double.NaN);

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Penumbra left")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // PenumbraRangeRightX - Width of right penumbra region

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.PenumbraRangeRightX != null ? PixelToLength(fspx.PenumbraRangeRightX.Width, fspx.ResolutionDpi) : double.NaN);

                result.Add(ValuesDouble.Convert(dx => LengthToString(dx))
                    .Insert(0, "Penumbra right")
                    .Append(IncludeAverageRow ? new string[] { LengthToString(ValuesDouble.Statistics().Ave) } : new string[] { }));

            // PenumbraLengthRatio - Ratio of distances between inner (higher dose) and outer (lower dose) penumbra limits.  Ratio must be < 1.

                ValuesDouble = FlatnessSymmetryData.Profiles.Convert(fspx => fspx.PenumbraLengthRatio);

                result.Add(ValuesDouble.Convert(dx => RelativeValueToString(dx))
                    .Insert(0, "Penumbra distance ratio")
                    .Append(IncludeAverageRow ? new string[] { RelativeValueToString(ValuesDouble.Statistics().Ave) } : new string[] { }));
            }

            return result.ToArray();
        }

        private void UpdateUnitsWatched()
        {
            // Includes the unit of the current axis mode, so the list is rebuilt whenever the
            // surface control's axis mode changes.
            this.UnitsWatched = new IUnitId[]
            {
                this.AxisUnitMode.ToUnitId(),
                UnitId.ColorChannel,
                UnitId.Length,
                UnitId.RelativeValue
            };
        }

    // Controls

        public BasicsWinCtrl.BitmapSurface3DWinCtrl BitmapSurface3DWinCtrl { get { return bs3d_Profile; } }

        // 'User' Buttons
        public BasicsWinCtrl.ButtonWinCtrl ButtonBitmapManaged { get { return bt_BitmapManaged; } }

        public bool ButtonBitmapManagedShown
        {
            get
            {
                // The button counts as shown when it is among the button bar's client controls.
                var buttons = bs3d_Profile.ButtonBarWinCtrl.ClientControls;
                return buttons.IndexOf(bt_BitmapManaged) >= 0;
            }
            set
            {
                var IsShown = this.ButtonBitmapManagedShown;

                if (value == IsShown)
                {
                    return;
                }

                if (IsShown)
                {
                    bs3d_Profile.ButtonBarWinCtrl.ClientControls = bs3d_Profile.ButtonBarWinCtrl.ClientControls.Remove(bt_BitmapManaged);
                }
                else
                {
                    // The button is removed before it is appended, so the bar never holds it twice
                    // and it always ends up last.
                    bs3d_Profile.ButtonBarWinCtrl.ClientControls = bs3d_Profile.ButtonBarWinCtrl.ClientControls.Remove(bt_BitmapManaged).Append(bt_BitmapManaged);
                }
            }
        }

    // ButtonBitmapManagedShownAutoAssign

        private bool ButtonBitmapManagedShownAutoAssign_ = false;

        public bool ButtonBitmapManagedShownAutoAssign
        {
            get { return ButtonBitmapManagedShownAutoAssign_; }
            set
            {
                if (value == ButtonBitmapManagedShownAutoAssign)
                {
                    return;
                }

                ButtonBitmapManagedShownAutoAssign_ = value;

                if (ButtonBitmapManagedShownAutoAssign)
                {
                    AssignButtonBitmapManaged();
                }

                if (ButtonBitmapManagedShownAutoAssignChanged != null)
                {
                    ButtonBitmapManagedShownAutoAssignChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ButtonBitmapManagedShownAutoAssignChanged;

        public void AssignButtonBitmapManaged()
        {
            // The button that lists the bitmaps appears only when the array holds more than one
            // bitmap.
            this.ButtonBitmapManagedShown = BitmapManagedArray.LengthSafe() > 1;
        }

    // UpdateControl

        private void UpdateControl()
        {
            // The surface control always fills the whole client area.
            bs3d_Profile.Size = this.ClientSize;
        }

        private void UpdateControl(object s, EventArgs e)
        {
            UpdateControl();
        }

    // InvalidateData

        private void InvalidateData(object ss, EventArgs ee)
        {
            InvalidateData();
        }

        private void InvalidateData()
        {
            es_Update.Invalidate();
        }

    // UpdateData

        private bool UpdateDataNowActive = false;

        private void UpdateData()
        {
            var FlatnessSymmetryData = this.FlatnessSymmetryData;

            if (FlatnessSymmetryData == null)
            {
                UpdateData_ClearAll();
            }
            else
            {
                try
                {
                    this.bs3d_Profile.ColorChannel = FlatnessSymmetryData.Color;

                    // The selected bitmap is copied to a local before it is replaced by its
                    // rotated/flipped version, leaving the array entry unchanged.
                    var BitmapManaged = this.BitmapManagedSelected;

                    if (BitmapManaged.IsNullOrEmpty())
                    {
                        ExceptionRequest(GetType().Name + ".UpdateData:  Bitmap not assigned.");

                        this.bs3d_Profile.BitmapManaged = null;
                        bs3d_Profile.Label.Text = txt_Surface3D;
                    }
                    else
                    {   Guid BitmapManagedGuid = BitmapManaged.ImageContext.ImageInfo.Id;

                        // The profile path is matched by the bitmap's image id; with no match
                        // (-1), the bitmap is shown without rotation or cropping.
                        var ix = FlatnessSymmetryData.ProfilePath.IndexOfFirst(ppix => ppix.BitmapManagedGuid == BitmapManagedGuid);
                        if (ix >= 0 && FlatnessSymmetryData.ProfilePath[ix].BitmapManaged_RotateFlipType != RotateFlipType.RotateNoneFlipNone)
                        {
                            BitmapManaged = BitmapManaged.BitmapManagedRotateFlip(FlatnessSymmetryData.ProfilePath[ix].BitmapManaged_RotateFlipType);
                        }
                        
                        // The crop rectangle is applied to the already rotated/flipped bitmap, and
                        // only when the frame is regular with a positive area.
                        this.bs3d_Profile.BitmapManaged = (ix >= 0 && FlatnessSymmetryData.ProfilePath[ix].BitmapReferenceFrame.IsRegular() && FlatnessSymmetryData.ProfilePath[ix].BitmapReferenceFrame.Area() > 0)
                            ? BitmapManaged.Crop(FlatnessSymmetryData.ProfilePath[ix].BitmapReferenceFrame.ToRectangle())
                            : BitmapManaged;

                        bs3d_Profile.Label.Text = "flatness symmetry 3D surface '" + BitmapManaged.Name + "'";
                    }
                }
                catch (Exception e)
                {
                    // Errors are reported through ExceptionRequest instead of being thrown, so a
                    // bad bitmap or path leaves the previous surface in place.
                    ExceptionRequest(GetType().Name + ".UpdateData: Exception assigning chart data.", e);
                }
            }
        }

        private void UpdateData_ClearAll()
        {
            this.InvokeSmart((s, e) =>
            {
                this.bs3d_Profile.BitmapManaged = null;
            });
        }

        public void UpdateDataNow()
        {
            // Re-entry guard for a synchronous update triggered while one is already running.
            if (UpdateDataNowActive)
            {
                return;
            }

            UpdateDataNowActive = true;  try
            {
                // Cancels the pending timed update so the synchronizer does not repeat this update
                // after its period.
                es_Update.CancelInvalidation();
                UpdateData();
            }
            finally
            {
                UpdateDataNowActive = false;
            }
        }

    // Widgets

        private void bt_BitmapManaged_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var Items = (sender as ContextMenuStrip).Items;
            {
                Items.Clear();

                var BitmapManagedArray = ~this.BitmapManagedArray;
                var selix = (this.BitmapManagedSelectedIndex.Max(0)).Min(BitmapManagedArray.LengthSafe() - 1);

                // One item per bitmap, with a thumbnail, its name, a check mark on the current
                // selection and a tooltip giving source and name. Clicking an item selects that
                // index and queues a refresh.
                BitmapManagedArray
                    .Convert((bmx, ix) => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(bmx.BitmapUserSize(BaseControl.ToolStripMenuItemIconSize.ToSize()), bmx.Name,
                        (ss, ee) =>
                        {
                            // Each lambda captures its own ix from Convert, so every item selects
                            // its own bitmap.
                            this.BitmapManagedSelectedIndex = ix;
                            InvalidateData();
                        }, this.BitmapManagedSelectedIndex == ix, true,
                        "Source: " + bmx.Uri + "\n" + "Name: " + bmx.Name))
                    .AddTo(Items);

                Items.SeparatorRemoveAllOdds();
            }
        }

        private void this_Load(object sender, EventArgs e)
        {
            UpdateControl();
        }

        private void this_Disposed(object sender, EventArgs e)
        {
            // The synchronizer is disposed at most once and then dropped, so later calls find it
            // null.
            if (es_Update != null)
            {
                if (!es_Update.Disposed)
                {
                    es_Update.Dispose();
                }
                es_Update = null;
            }
        }

        /// <summary>
        /// Button visibility is re-evaluated whenever the array or the selection changes, but only
        /// while auto-assign is on.
        /// </summary>
        private void this_BitmapManagedArrayChange(object sender, EventArgs e)
        {
            if (ButtonBitmapManagedShownAutoAssign)
            {
                AssignButtonBitmapManaged();
            }
        }

        private void this_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
        {
            if (ButtonBitmapManagedShownAutoAssign)
            {
                AssignButtonBitmapManaged();
            }
        }

        private void BitmapManaged_BitmapChanged(object sender, EventArgs args)
        {
            InvalidateData();
        }

        private void es_Update_ValidationEvent(object sender, EventArgs e)
        {
            try
            {
                // Waits 10 ms before updating; any exception escaping UpdateData is discarded
                // here.
                System.Threading.Thread.Sleep(10);

                UpdateData();
            }
            catch
            {
            }
        }

        private void bs3d_Profile_AxisUnitModeChanged(object sender, EventArgs e)
        {
            // The watched units depend on the axis mode, so they are rebuilt before the refresh is
            // queued.
            UpdateUnitsWatched();

            InvalidateData();
        }
    } // class FlatnessSymmetrySurface3DWinCtrl
    }
