/*
 * Persists and exposes the state of a flatness and symmetry registration control, forwarding much
 * of it to the embedded registrant controls and their image area. GetObjectData and SetObjectData
 * write and read a fixed set of numbered keys, while the properties keep the current data object,
 * the combo boxes, the analysis path selectors and the split panels consistent with each other.
 * Setters that change analysis input usually end by calling InvalidateData, and several raise a
 * change event afterwards. Re-entry flags guard the setters that touch UI controls whose handlers
 * may assign the same property again, and each flag is cleared in a finally block.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
    public partial class BitmapFlatnessSymmetryRegistrationWinCtrl : BaseControl, IFlatnessSymmetryDataRef, IRecurSerializable, IPausable, IAxisUnitMode, IGraphicsContentControl, IGraphicsContent
    {
        /// <summary>
        /// Writes each part under the key prefix plus "_" plus a fixed number, so prefix "Ctrl"
        /// gives keys "Ctrl_0" to "Ctrl_9" and "Ctrl_20" to "Ctrl_24". Nested GetObjectData calls
        /// receive their own numbered prefix and add their own "_", so their keys never collide
        /// with these. SetObjectData must read back the same numbers with the same value types.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            // The layout marker is written as the constant 1 so readers can recognise this key
            // layout.
            info.AddValue(prefix + 0.ToString(), (int)1);             //00
            ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).GetObjectData(prefix + 1.ToString(), info, context); //01
            ps_PathEnvelope.GetObjectData(prefix + 2.ToString(), info, context); //02
            un_FlatnessMin.GetObjectData(prefix + 3.ToString(), info, context); //03
            un_FlatnessMax.GetObjectData(prefix + 4.ToString(), info, context); //04
            un_FlatnessAve.GetObjectData(prefix + 5.ToString(), info, context); //05
            ds_PathRange.GetObjectData(prefix + 6.ToString(), info, context); //06
            un_SymmetryMin.GetObjectData(prefix + 7.ToString(), info, context); //07
            un_SymmetryMax.GetObjectData(prefix + 8.ToString(), info, context); //08
            un_SymmetryAve.GetObjectData(prefix + 9.ToString(), info, context); //09
            info.AddValue(prefix + 20.ToString(), (int)ColorChannel); //20
            info.AddValue(prefix + 21.ToString(), ShowBitmapManagedAnalysisPathControl_); //21
            // The last-known fields are stored rather than the effective UseDarkColor values,
            // which may come from the data object.
            info.AddValue(prefix + 22.ToString(), UseDarkColorLastKnown); //22
            info.AddValue(prefix + 23.ToString(), UseDarkColorAutodetectLastKnown); //23
            info.AddValue(prefix + 24.ToString(), PathRangeWidth); //24
        }
        /// <summary>
        /// Restores what GetObjectData wrote, key by key. Several assignments go through property
        /// setters, so they can trigger recalculation, button updates and change events while the
        /// control is being restored.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            int Version = info.GetInt32(prefix + 0.ToString()); //00
            ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).SetObjectData(prefix + 1.ToString(), info, context); //01
            ps_PathEnvelope.SetObjectData(prefix + 2.ToString(), info, context); //02
            un_FlatnessMin.SetObjectData(prefix + 3.ToString(), info, context); //03
            un_FlatnessMax.SetObjectData(prefix + 4.ToString(), info, context); //04
            un_FlatnessAve.SetObjectData(prefix + 5.ToString(), info, context); //05
            ds_PathRange.SetObjectData(prefix + 6.ToString(), info, context); //06
            un_SymmetryMin.SetObjectData(prefix + 7.ToString(), info, context); //07
            un_SymmetryMax.SetObjectData(prefix + 8.ToString(), info, context); //08
            un_SymmetryAve.SetObjectData(prefix + 9.ToString(), info, context); //09
            // A stored integer that is not a defined ColorChannel member is mapped to
            // CalculationMethodA by the ColorChannel setter.
            ColorChannel = (BasicsWinCtrl.ColorChannel)info.GetInt32(prefix + 20.ToString()); //20
            ShowBitmapManagedAnalysisPathControl = info.GetBoolean(prefix + 21.ToString()); //21
            UseDarkColor = info.GetBoolean(prefix + 22.ToString()); //22
            UseDarkColorAutodetect = info.GetBoolean(prefix + 23.ToString()); //23
            // ds_PathRange has already been restored under key 6, so if the clamped stored width
            // equals its value the setter returns early, and the path selectors keep the width
            // they already had.
            PathRangeWidth = info.GetSingle(prefix + 24.ToString()); //24
        }

        #region Pause

        /// <summary>
        /// Pause lives entirely in the registrant; this control has no pause state of its own.
        /// </summary>
        public virtual bool Pause
        {
            get => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).Pause;
            set => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).Pause = value;
        }
        /// <summary>
        /// Handlers are attached directly to the registrant's event, so they are raised whenever
        /// the registrant raises its own PauseChanged.
        /// </summary>
        public event EventHandler PauseChanged
        {
            add => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).PauseChanged += value;
            remove => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).PauseChanged -= value;
        }

        #endregion Pause

        #region FlatnessSymmetryData

        /// <summary>
        /// Assigning a new data object moves the ProfilesChanged subscription to it, restores the
        /// reference selection frames saved in its profile paths, recalculates, redraws and raises
        /// FlatnessSymmetryDataChanged. Any exception is passed to ExceptionRequest instead of
        /// reaching the caller.
        /// </summary>
        public FlatnessSymmetryData FlatnessSymmetryData
        {
            get => FlatnessSymmetryData_;
            set
            {
                try
                {
                    // Reassigning the same instance does nothing, which also avoids subscribing
                    // the handler twice.
                    if (FlatnessSymmetryData_ == value) return;

                    // The old object is unsubscribed before the field is replaced; otherwise it
                    // would keep triggering updates on this control.
                    if (FlatnessSymmetryData_ != null) FlatnessSymmetryData_.ProfilesChanged -= FlatnessSymmetryData_ProfilesChanged;

                    FlatnessSymmetryData_ = value;

                    // The first managed bitmap carries the current data object in its Tags under
                    // BitmapManagedFlatnessSymmetry_TagID, including null when the data is
                    // cleared.
                    if (BitmapManagedFlatnessSymmetry.First() != null) BitmapManagedFlatnessSymmetry.First().Tags[BitmapManagedFlatnessSymmetry_TagID] = value;

                    if (FlatnessSymmetryData_ != null)
                    {
                        FlatnessSymmetryData_.ProfilesChanged += FlatnessSymmetryData_ProfilesChanged;

                        // The control's own SourceMode, not a mode read from the data, decides how
                        // many saved frames are expected.
                        switch (SourceMode)
                        {
                            case FlatnessSymmetryData.SourceModes.DoubleScan90Deg:
                                // Saved frames are reused only when there are exactly two profile
                                // paths, both frames are regular and non-empty, and both
                                // registrants have a selection frame; in any other case
                                // AssignBitmapManagedAnalysisPath builds the path afresh.
                                if (FlatnessSymmetryData_.ProfilePath.LengthSafe() == 2 && FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsEmpty && FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame.IsEmpty && ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null && ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame != null)
                                {
                                    ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame;
                                    ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame;
                                    // The rotation saved with the second path is applied as well,
                                    // which in double-scan mode triggers a recalculation through
                                    // its setter.
                                    BitmapManagedDoubleScan_RotateFlipType = FlatnessSymmetryData_.ProfilePath[1].BitmapManaged_RotateFlipType;
                                }
                                else AssignBitmapManagedAnalysisPath();
                                break;

                            case FlatnessSymmetryData.SourceModes.SingleScan:
                            default:
                                // In single-scan and any unlisted mode, only the first profile
                                // path's frame is used, and only when it is regular and non-empty
                                // and the registrant has a selection frame.
                                if (FlatnessSymmetryData_.ProfilePath.LengthSafe() > 0 && FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsEmpty && ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null)
                                {
                                    ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame;
                                }
                                else AssignBitmapManagedAnalysisPath();
                                break;
                        }
                    }

                    // These run even when the new value is null, so clearing the data also
                    // refreshes the results, the drawing and the buttons.
                    UpdateFlatnessSymmetryData();

                    InvalidateClientControl();

                    bt_XXX_Update();

                    FlatnessSymmetryDataChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    ExceptionRequest(GetType().Name + ".FlatnessSymmetryData.set: Exception assigning Flatness and symmetry data.", ex);
                }
            }
        }
        /// <summary>
        /// Raised by the data object when its profiles change, and passed through InvokeSmart to
        /// UpdateFlatnessSymmetryData rather than calling it directly.
        /// </summary>
        private void FlatnessSymmetryData_ProfilesChanged(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateFlatnessSymmetryData));
        }
        public event EventHandler FlatnessSymmetryDataChanged;

        #endregion FlatnessSymmetryData

        #region ImageAreaWithAxisWinCtrl AxisUnitMode

        /// <summary>
        /// Reads and writes the axis unit mode of the registrant's image area.
        /// </summary>
        public AxisUnitModes AxisUnitMode
        {
            get => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode;
            set
            {
                // AxisUnitModeActive blocks nested assignments made while the update below runs;
                // finally clears it even if the update throws.
                if (AxisUnitModeActive || AxisUnitMode == value) return;
                AxisUnitModeActive = true;
                try
                {
                    ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = value;
                    ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.UpdateControl();
                    // Runs after the image area has the new mode, so watched units are refreshed
                    // from the updated axis.
                    UpdateUnitsWatched();
                }
                finally
                {
                    AxisUnitModeActive = false;
                }
            }
        }
        /// <summary>
        /// Change notification comes from the image area, so handlers also fire when its mode
        /// changes by other means.
        /// </summary>
        public event EventHandler AxisUnitModeChanged
        {
            add => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += value;
            remove => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged -= value;
        }

        #endregion ImageAreaWithAxisWinCtrl AxisUnitMode

        #region IGraphicsContent

        /// <summary>
        /// Invalidates the registrant first, then lets its image area render into the given
        /// rectangle of the target bitmap.
        /// </summary>
        public void DrawContentToBitmap(System.Drawing.Bitmap Bitmap, Rectangle BitmapTargetBound)
        {
            ((Control)bmrc_Registrant).Invalidate();
            ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.DrawContentToBitmap(Bitmap, BitmapTargetBound);
        }
        /// <summary>
        /// Size and size conversion come straight from the registrant's image area.
        /// </summary>
        public Size ContentSize => ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.ContentSize;

        public Size SizeFromContentSize(Size ContentSize) =>  ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.SizeFromContentSize(ContentSize);

        #endregion IGraphicsContent

        #region SourceMode

        /// <summary>
        /// Private setter: the mode can only be changed from inside this class.
        /// </summary>
        public FlatnessSymmetryData.SourceModes SourceMode
        {
            get => SourceModes_;
            private set
            {
                if (SourceMode == value) return;

                SourceModes_ = value;
                // Panel 2, which holds the 90 degree registrant, is shown only in DoubleScan90Deg
                // mode and hidden in every other mode.
                sc_Registrants.HidePanel2 = SourceMode != FlatnessSymmetryData.SourceModes.DoubleScan90Deg;
                // Frames are synchronised after the field is updated, so the synchronisation sees
                // the new mode.
                SynchronizeBitmapManagedReferenceSelectionFrame();

                SourceModeChange?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler SourceModeChange;

        #endregion SourceMode

        #region Orientation

        /// <summary>
        /// Horizontal maps to Panel1_FillRegion and every other value to Panel1_Left; the getter
        /// converts the split container's state back with ToOrientation.
        /// </summary>
        public Orientation Orientation
        {
            get => sc_Registrants.Orientation.ToOrientation();
            set => sc_Registrants.Orientation = value == Orientation.Horizontal ? SplitContainerWinCtrl.PanelOrientation.Panel1_FillRegion : SplitContainerWinCtrl.PanelOrientation.Panel1_Left;
        }
        public event EventHandler OrientationChanged
        {
            add => sc_Registrants.OrientationChanged += value;
            remove => sc_Registrants.OrientationChanged -= value;
        }

        #endregion Orientation

        #region BitmapManagedDoubleScan_RotateFlipType

        /// <summary>
        /// Rotation applied to the second bitmap in double-scan mode.
        /// </summary>
        public System.Drawing.RotateFlipType BitmapManagedDoubleScan_RotateFlipType
        {
            get => BitmapManagedDoubleScan_RotateFlipType_;
            set
            {
                if (BitmapManagedDoubleScan_RotateFlipType_ == value) return;

                BitmapManagedDoubleScan_RotateFlipType_ = value;

                // In single-scan mode the value is only stored, with no recalculation, but the
                // change event below is still raised.
                if (SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg)
                {
                    UpdateBitmapManagedFlatnessSymmetry();
                    InvalidateData();
                }

                BitmapManagedDoubleScan_RotateFlipType_Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapManagedDoubleScan_RotateFlipType_Changed;

        #endregion BitmapManagedDoubleScan_RotateFlipType

        #region ButtonAnalysisPath

        /// <summary>
        /// Exposes the internal button so a host can place or configure it.
        /// </summary>
        public ButtonWinCtrl ButtonAnalysisPath => bt_BitmapManagedAnalysisPath;

        #endregion ButtonAnalysisPath

        #region ButtonOptimizeSymmetry

        public ButtonWinCtrl ButtonOptimizeSymmetry => bt_OptimizeSymmetry;

        #endregion ButtonOptimizeSymmetry

        #region ColorChannel

        /// <summary>
        /// An assignment made while an earlier one is still running returns at once. A value
        /// outside the enum, such as a stored integer of 99, becomes CalculationMethodA; if that is
        /// already the current channel nothing further happens.
        /// </summary>
        public BasicsWinCtrl.ColorChannel ColorChannel
        {
            get => ColorChannel_;
            set
            {
                if (ColorChannelActive) return;
                ColorChannelActive = true;
                try
                {
                    if (!Enum.IsDefined(typeof(BasicsWinCtrl.ColorChannel), value)) value = BasicsWinCtrl.ColorChannel.CalculationMethodA;
                    // This return happens inside try, so finally still clears ColorChannelActive.
                    if (ColorChannel_ == value) return;

                    ColorChannel_ = value;

                    // Tooltip and buttons are refreshed before the data is invalidated, and the
                    // event is raised last so handlers see the finished state.
                    UpdateToolTip();
                    bt_XXX_Update();
                    InvalidateData();

                    // perform last
                    ColorChannelChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // Exceptions from the updates or from event handlers are reported, not
                    // rethrown, and finally still clears the flag.
                    ExceptionRequest("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.ColorChannel.set: Exception updating color channel.", ex);
                }
                finally
                {
                    ColorChannelActive = false;
                }
            }
        }
        public event EventHandler ColorChannelChanged;

        #endregion ColorChannel

        #region UseDarkColor

        /// <summary>
        /// When a data object is assigned it owns the setting; otherwise the last known value
        /// stands in for it. The setter always records the value in UseDarkColorLastKnown so it
        /// survives a later change of data object.
        /// </summary>
        public bool UseDarkColor
        {
            get
            {
                if (FlatnessSymmetryData_ != null) return FlatnessSymmetryData_.UseDarkColor;
                else return UseDarkColorLastKnown;
            }
            set
            {
                // Compares with the effective value, so assigning the value the data object
                // already holds does nothing, even if UseDarkColorLastKnown differs.
                if (UseDarkColor == value) return;

                UseDarkColorLastKnown = value;

                if (FlatnessSymmetryData_ != null) FlatnessSymmetryData_.UseDarkColor = value;

                // trigger calculation here, because DarkColorColor_Changed() will not be called when UseDarkColor tranisitions to true.
                if (BitmapManagedFlatnessSymmetry.IsNotNullOrEmpty() && !UseDarkColorAutodetect) InvalidateData();

                // The button refresh goes through InvokeSmart, as in the ProfilesChanged handler.
                InvokeSmart(new EventHandler(bt_XXX_Update));
            }
        }
        /// <summary>
        /// Follows the same rule as UseDarkColor: the data object's value comes first and the last
        /// known value is the fallback, and the setter updates both.
        /// </summary>
        public bool UseDarkColorAutodetect
        {
            get
            {
                if (FlatnessSymmetryData_ != null) return FlatnessSymmetryData_.UseDarkColorAutodetect;
                else return UseDarkColorAutodetectLastKnown;
            }
            set
            {
                if (UseDarkColorAutodetect == value) return;

                UseDarkColorAutodetectLastKnown = value;

                if (FlatnessSymmetryData_ != null) FlatnessSymmetryData_.UseDarkColorAutodetect = value;

                // Recalculation is requested only when autodetection becomes enabled and bitmaps
                // are present; switching it off does not invalidate the data here.
                if (BitmapManagedFlatnessSymmetry.IsNotNullOrEmpty() && UseDarkColorAutodetect) InvalidateData();

                InvokeSmart(new EventHandler(bt_XXX_Update));
            }
        }

        #endregion UseDarkColor

        #region ProtocolTypes

        /// <summary>
        /// Returns the data object's flatness protocol type when it has one, otherwise the Type
        /// stored as Tag of the selected combo item, and null when no item is selected.
        /// </summary>
        private Type ProtocolTypeFlatness
        {
            get
            {
                if (FlatnessSymmetryData != null && FlatnessSymmetryData.ProtocolTypeFlatness != null) return FlatnessSymmetryData.ProtocolTypeFlatness;
                else
                {
                    int Index = cbi_FlatnessType.SelectedIndex;
                    return Index >= 0 ? (cbi_FlatnessType.Items[Index] as ComboBoxImageItem).Tag as Type : null;
                }
            }
            set
            {
                // Guards against nested assignments made while the combo box selection changes
                // below; finally clears the flag.
                if (ProtocolTypeFlatnessActive) return;

                ProtocolTypeFlatnessActive = true;
                try
                {
                    // Null stands for the default protocol type.
                    if (value == null) value = FlatnessSymmetryData.ProtocolTypeFlatnessDefault;

                    // A type that does not implement the flatness protocol interface throws; this
                    // setter does not catch it, so the caller receives the exception.
                    if (!typeof(IFlatnessSymmetryProfileFlatnessProtocol).IsAssignableFrom(value)) throw new Exception(GetType().Name + ".ProtocolTypeFlatness.set: Type '" + value.Name + "' is not assignable to " + nameof(IFlatnessSymmetryProfileFlatnessProtocol) + ".");
                    // The data object is updated before the combo box, so handlers reacting to the
                    // selection read the new type through the getter.
                    if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypeFlatness = value;

                    // Check for required adding of type to cbx. This may occur when another instance is using additional protocols based a custom DLL.
                    ComboBoxImageItem[] CBII = cbi_FlatnessType.Items.ToArray<ComboBoxImageItem>();
                    // Items are matched by their Tag type; an unknown type is appended and its new
                    // last index is selected.
                    int Index = CBII.IndexOfFirst(cbix => value.Equals(cbix.Tag));
                    if (Index < 0)
                    {
                        cbi_FlatnessType.Items_Add(value.DisplayIcon(Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), value.DisplayName(value.Name), value);
                        Index = cbi_FlatnessType.Items.Count - 1;
                    }

                    // Always force an update.
                    if (cbi_FlatnessType.SelectedIndex != Index) { cbi_FlatnessType.SelectedIndex = -1; cbi_FlatnessType.SelectedIndex = Index; }
                }
                finally
                {
                    ProtocolTypeFlatnessActive = false;
                }
            }
        }
        /// <summary>
        /// Same rule as ProtocolTypeFlatness, applied to the symmetry protocol, its data property
        /// and cbi_SymmetryType.
        /// </summary>
        private Type ProtocolTypeSymmetry
        {
            get
            {
                if (FlatnessSymmetryData != null && FlatnessSymmetryData.ProtocolTypeSymmetry != null) return FlatnessSymmetryData.ProtocolTypeSymmetry;
                else
                {
                    int Index = cbi_SymmetryType.SelectedIndex;
                    return Index >= 0 ? (cbi_SymmetryType.Items[Index] as ComboBoxImageItem).Tag as Type : null;
                }
            }
            set
            {
                if (ProtocolTypeSymmetryActive) return;

                ProtocolTypeSymmetryActive = true;
                try
                {
                    // Null stands for the default symmetry protocol type.
                    if (value == null) value = FlatnessSymmetryData.ProtocolTypeSymmetryDefault;

                    // The interface check throws to the caller; only the re-entry flag is reset in
                    // finally.
                    if (!typeof(IFlatnessSymmetryProfileSymmetryProtocol).IsAssignableFrom(value)) throw new Exception(GetType().Name + ".ProtocolTypeSymmetry.set: Type '" + value.Name + "' is not assignable to " + nameof(IFlatnessSymmetryProfileSymmetryProtocol) + ".");
                    if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypeSymmetry = value;

                    // Check for required adding of type to cbx. This may occur when another instance is using additional protocols based a custom DLL.
                    ComboBoxImageItem[] CBII = cbi_SymmetryType.Items.ToArray<ComboBoxImageItem>();
                    // An unknown type is appended with its display icon and name, then selected by
                    // its new index.
                    int Index = CBII.IndexOfFirst(cbix => value.Equals(cbix.Tag));
                    if (Index < 0)
                    {
                        cbi_SymmetryType.Items_Add(value.DisplayIcon(Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), value.DisplayName(value.Name), value);
                        Index = cbi_SymmetryType.Items.Count - 1;
                    }

                    // Always force an update.
                    if (cbi_SymmetryType.SelectedIndex != Index) { cbi_SymmetryType.SelectedIndex = -1; cbi_SymmetryType.SelectedIndex = Index; }
                }
                finally
                {
                    ProtocolTypeSymmetryActive = false;
                }
            }
        }
        /// <summary>
        /// Same rule as the other two protocol properties, applied to the penumbra protocol and
        /// cbi_PenumbraType.
        /// </summary>
        private Type ProtocolTypePenumbra
        {
            get
            {
                if (FlatnessSymmetryData != null && FlatnessSymmetryData.ProtocolTypePenumbra != null) return FlatnessSymmetryData.ProtocolTypePenumbra;
                else
                {
                    int Index = cbi_PenumbraType.SelectedIndex;
                    return Index >= 0 ? (cbi_PenumbraType.Items[Index] as ComboBoxImageItem).Tag as Type : null;
                }
            }
            set
            {
                if (ProtocolTypePenumbraActive) return;

                ProtocolTypePenumbraActive = true;
                try
                {
                    // Null stands for the default penumbra protocol type.
                    if (value == null) value = FlatnessSymmetryData.ProtocolTypePenumbraDefault;

                    // A type without the penumbra protocol interface throws before the data object
                    // or the combo box is touched.
                    if (!typeof(IFlatnessSymmetryProfilePenumbraProtocol).IsAssignableFrom(value)) throw new Exception(GetType().Name + ".ProtocolTypePenumbra.set: Type '" + value.Name + "' is not assignable to " + nameof(IFlatnessSymmetryProfilePenumbraProtocol) + ".");
                    if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypePenumbra = value;

                    // Check for required adding of type to cbx. This may occur when another instance is using additional protocols based a custom DLL.
                    ComboBoxImageItem[] CBII = cbi_PenumbraType.Items.ToArray<ComboBoxImageItem>();
                    // The lookup and append follow the same steps as for flatness and symmetry.
                    int Index = CBII.IndexOfFirst(cbix => value.Equals(cbix.Tag));
                    if (Index < 0)
                    {
                        cbi_PenumbraType.Items_Add(value.DisplayIcon(Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), value.DisplayName(value.Name), value);
                        Index = cbi_PenumbraType.Items.Count - 1;
                    }

                    // Always force an update.
                    if (cbi_PenumbraType.SelectedIndex != Index) { cbi_PenumbraType.SelectedIndex = -1; cbi_PenumbraType.SelectedIndex = Index; }
                }
                finally
                {
                    ProtocolTypePenumbraActive = false;
                }
            }
        }

        #endregion ProtocolTypes

        #region Flatness and Symmetry profile path
        /// <summary>
        /// Path selectors drawn over the registrant image areas. Null is stored as an empty array
        /// so the helper methods only need to check for empty.
        /// </summary>
        private BitmapPathSelector[] BitmapManagedAnalysisPath
        {
            get => BitmapManagedAnalysisPath_;
            set
            {
                if (value == null) value = new BitmapPathSelector[0];
                // Compared by reference, so assigning a new array with the same selectors still
                // detaches and reattaches them.
                if (BitmapManagedAnalysisPath_ == value) return;

                // The old selectors must be detached while the field still holds them, because the
                // helper only works on the field; the new ones are then attached and configured.
                UpdateBitmapManagedAnalysisPath_ClientControl(false);
                BitmapManagedAnalysisPath_ = value;
                UpdateBitmapManagedAnalysisPath_ClientControl(true);
                UpdateBitmapManagedAnalysisPath();

                InvalidateData();
            }
        }
        /// <summary>
        /// Uses BitmapManagedFlatnessSymmetry as the argument, so overload resolution picks the
        /// overload that matches its type.
        /// </summary>
        public float PathRangeWidthMax() => PathRangeWidthMax(BitmapManagedFlatnessSymmetry);
        /// <summary>
        /// The limit is 0.4 times the shorter side of the bitmap's analysis rectangle; for a 500 by
        /// 300 rectangle that is 0.4 × 300 = 120.
        /// </summary>
        public float PathRangeWidthMax(BitmapManaged BitmapManagedFlatnessSymmetry) => 0.4f * BitmapManagedFlatnessSymmetryRectangle(BitmapManagedFlatnessSymmetry).Size.DimMin();
        /// <summary>
        /// Takes the smallest limit over all bitmaps, so the width fits every one: limits of 120
        /// and 80 give 80. The first element seeds the result, which is why the loop starts at
        /// index 1.
        /// </summary>
        public float PathRangeWidthMax(BitmapManaged[] BitmapManagedFlatnessSymmetry)
        {
            float Max = PathRangeWidthMax(BitmapManagedFlatnessSymmetry.First());
            for (int N = BitmapManagedFlatnessSymmetry.LengthSafe(), index = 1; index < N; index++) Max = Math.Min(Max, PathRangeWidthMax(BitmapManagedFlatnessSymmetry[index]));
            return Max;
        }
        /// <summary>
        /// Stored in ds_PathRange, which is also what the getter and the change event use.
        /// </summary>
        public float PathRangeWidth
        {
            get => ds_PathRange.Value.ToFloat();
            set
            {
                // Clamped to between 0 and PathRangeWidthMax(): with a maximum of 120, 150 becomes
                // 120 and -5 becomes 0. The early return compares the clamped value.
                value = value.Max(0).Min(PathRangeWidthMax());
                if (PathRangeWidth == value) return;

                ds_PathRange.Value = value;

                // Each path selector receives the width read back from ds_PathRange, not the local
                // value.
                BitmapManagedAnalysisPath.Iterate(bpsx => bpsx.PathRangeWidth = PathRangeWidth);
                InvalidateClientControl();
                InvalidateData();
            }
        }
        /// <summary>
        /// Forwarded to ds_PathRange, so handlers fire whenever that control's value changes,
        /// whatever changed it.
        /// </summary>
        public event EventHandler PathRangeWidthChanged
        {
            add => ds_PathRange.ValueChanged += value;
            remove => ds_PathRange.ValueChanged -= value;
        }
        /// <summary>
        /// Assign true attaches the path selectors to the image area client controls and false
        /// detaches them by setting null; the affected controls are then repainted.
        /// </summary>
        private void UpdateBitmapManagedAnalysisPath_ClientControl(bool Assign)
        {
            if (!BitmapManagedAnalysisPath_.IsNullOrEmpty())
            {
                switch (SourceMode)
                {
                    case FlatnessSymmetryData.SourceModes.SingleScan:
                    default:
                        {
                            // In single-scan and any unlisted mode, every selector goes to the one
                            // registrant's client control.
                            Control ClientControlAssign = Assign ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.ClientControl : null;
                            BitmapManagedAnalysisPath_.Iterate(bpsx => bpsx.ClientControl = ClientControlAssign);
                            ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
                        }
                        break;
                    // Double-scan mode requires at least two selectors: index 0 goes to the main
                    // registrant and index 1 to the 90 degree registrant.
                    case FlatnessSymmetryData.SourceModes.DoubleScan90Deg:
                        Control CC = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.ClientControl;
                        Control CC90 = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).ImageAreaWithAxisWinCtrl_Registrant.ClientControl;
                        BitmapManagedAnalysisPath_[0].ClientControl = Assign ? CC : null;
                        BitmapManagedAnalysisPath_[1].ClientControl = Assign ? CC90 : null;
                        CC.Invalidate();
                        CC90.Invalidate();
                        break;
                }
            }
        }
        /// <summary>
        /// Applies fixed settings to every selector: no dragging, an envelope path drawn as a line,
        /// the image area's overlay stretch factor, and the current PathRangeWidth.
        /// </summary>
        private void UpdateBitmapManagedAnalysisPath()
        {
            if (!BitmapManagedAnalysisPath_.IsNullOrEmpty())
            {
                var C = IsoCenter;
                // The width is read once before the loop, so every selector receives the same
                // value.
                float Width = PathRangeWidth;
                for (int index = 0; index < BitmapManagedAnalysisPath_.Length; index++)
                {
                    BitmapManagedAnalysisPath_[index].PathDraggingAllowed = false;
                    BitmapManagedAnalysisPath_[index].PathType = BitmapPathSelector.PathTypes.Envelope;
                    BitmapManagedAnalysisPath_[index].Shape = BitmapPathSelector.Shapes.Line;
                    BitmapManagedAnalysisPath_[index].StretchFactor = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
                    BitmapManagedAnalysisPath_[index].PathRangeWidth = Width;
                }
            }
        }
        #endregion Flatness and Symmetry profile path

        #region LineRegistrationDeleteFiducials

        /// <summary>
        /// A plain flag with a change event; this class stores and reports it and takes no other
        /// action when it changes.
        /// </summary>
        public bool LineRegistrationDeleteFiducials
        {
            get => LineRegistrationDeleteFiducials_;
            set
            {
                if (LineRegistrationDeleteFiducials_ == value) return;

                LineRegistrationDeleteFiducials_ = value;

                LineRegistrationDeleteFiducialsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler LineRegistrationDeleteFiducialsChanged;

        #endregion LineRegistrationDeleteFiducials

        #region AnalysisPathTypeArray

        /// <summary>
        /// Double-scan mode always yields the two fixed paths, vertical first and horizontal
        /// second; single-scan returns a copy of the configured array; any other mode returns null.
        /// </summary>
        public FlatnessSymmetryAnalysisPathTypes[] AnalysisPathTypeArrayEffective
        {
            get
            {
                switch (SourceMode)
                {
                    case FlatnessSymmetryData.SourceModes.DoubleScan90Deg: return new[] { FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter, FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight };
                    case FlatnessSymmetryData.SourceModes.SingleScan: return AnalysisPathTypeArray_.ToArray();
                }
                return null;
            }
        }
        /// <summary>
        /// The getter returns a copy, so callers cannot change the stored list. The setter has no
        /// equality check, so every assignment reconfigures the selectors, invalidates the data and
        /// raises the event.
        /// </summary>
        public FlatnessSymmetryAnalysisPathTypes[] AnalysisPathTypeArray
        {
            get => AnalysisPathTypeArray_.ToArray();
            set
            {
                AnalysisPathTypeArray_.Assign(value);

                // Selectors are reconfigured before InvalidateData, and the change event is raised
                // last.
                UpdateBitmapManagedAnalysisPath();
                InvalidateData();

                AnalysisPathTypeArrayChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion AnalysisPathTypeArray
    }
}
