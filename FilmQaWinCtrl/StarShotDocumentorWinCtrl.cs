/*
 * Builds report pages from a managed bitmap and star shot data with a selectable
 * StarShotDocumentor, shows them in a horizontal image bar with an optional parameter panel below,
 * and prints or saves them. Changes to the bitmap, the data, the documentor selection or
 * documentor parameters call InvalidateData, which goes to es_UpdateData. Its validation event
 * asks emt_UpdateData to run, and that calls UpdateData only while the control is loaded and not
 * paused. UpdateData renders into the on-screen DocumentWriterBmp and pushes its pages to the
 * image bar through InvokeSmart; saving renders again into a fresh writer whose type is chosen
 * from the file extension. The control starts paused, because es_UpdateData is created disabled
 * and emt_UpdateData exists only after Pause is set to false.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Text;
using System.Windows.Forms;

using NamedTypeWithObj = BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj;

namespace FilmQaWinCtrl
{   /// <summary>
    ///   Represents control for organizing StarShot Analysis result document output.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class StarShotDocumentorWinCtrl : BaseControl, IRecurSerializable, IPausable, IStarShotWinCtrlObjects
    {
#region constructor

        public StarShotDocumentorWinCtrl()
        {
            // The license key granted for this type must equal the string form of the class GUID;
            // any other key ends construction with an exception.
            if (LicenseManager.Validate(typeof(StarShotDocumentorWinCtrl), this).LicenseKey.CompareTo(typeof(StarShotDocumentorWinCtrl).GUID.ToString()) != 0)
            {
                throw new Exception(@"License for '" + GetType().FullName + "' was not granted.");
            }

            // The "copy all settings" button, whose click snapshots every linked control through
            // UpdateStarShotDocumentorMem(null); it becomes the last entry of the button row built
            // below.
            bt_BitmapManagedComparerAllWinCtrl = new ButtonWinCtrl(Resources.Icons.PreDef.Settings2.ToBitmap(ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(ComboBoxItemIconSize)));
            bt_BitmapManagedComparerAllWinCtrl.PushButtonMode = true;
            bt_BitmapManagedComparerAllWinCtrl.Padding = ButtonImagePadding;

            bt_BitmapManagedComparerAllWinCtrl.ToolTip_Caption = "Copy current settings from all image generating controls,\n" + "including Isolines, Isomaps, Profile and Histogram.";

            // One bitmap and one caption are shared by the analysis and profile buttons. These two
            // buttons are not placed in this control's row; the StarShotAnalysisWinCtrl and
            // StarShotProfileWinCtrl setters append them to the linked controls' button bars.
            var image = Resources.Icons.PreDef.Settings2.ToBitmap(ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(ComboBoxItemIconSize));
            var toolTip_Caption = "Use current chart settings to generate reports.";

            bt_StarShotAnalysisWinCtrl = new ButtonWinCtrl(image);
            bt_StarShotAnalysisWinCtrl.PushButtonMode = true;
            bt_StarShotAnalysisWinCtrl.Padding = ButtonImagePadding;
            bt_StarShotAnalysisWinCtrl.ToolTip_Caption = toolTip_Caption;

            bt_StarShotProfileWinCtrl = new ButtonWinCtrl(image);
            bt_StarShotProfileWinCtrl.PushButtonMode = true;
            bt_StarShotProfileWinCtrl.Padding = ButtonImagePadding;
            bt_StarShotProfileWinCtrl.ToolTip_Caption = toolTip_Caption;

            bt_Print = new ButtonWinCtrl(Icons.PreDef.Printer1);
            bt_Print.ToolTip_Caption = "Print document";
            bt_Print.Padding = ButtonImagePadding;

            bt_Save = new ButtonWinCtrl(Icons.PreDef.DiskSave);
            bt_Save.ToolTip_Caption = "Save document to disk";
            bt_Save.Padding = ButtonImagePadding;

            bt_ImageBarOptions = new ButtonWinCtrl();
            bt_ImageBarOptions.Image = Resources.Icons.PreDef.DocNew.ToBitmap(ComboBoxItemIconSize)
                                                                     .Overlay(Resources.Icons.PreDef.OverlaySettings.ToBitmap(ComboBoxItemIconSize));
            bt_ImageBarOptions.PushButtonMode = true;
            bt_ImageBarOptions.Padding = ButtonImagePadding;

            bt_StretchFactor = new ButtonWinCtrl();
            bt_StretchFactor.ImagePadding = ButtonImagePadding;
            bt_StretchFactor.PushButtonMode = true;
            // A left click opens the same context menu a right click would, at the mouse position
            // plus ContextMenuStripOffset; the menu content is rebuilt on each opening by
            // bt_StretchFactor_ContextMenuStrip_Opening.
            bt_StretchFactor.Click += (ss, ee) => bt_StretchFactor.ContextMenuStrip.Show(Control.MousePosition + ContextMenuStripOffset);
            bt_StretchFactor.ContextMenuStrip = ContextMenuStripNew(bt_StretchFactor_ContextMenuStrip_Opening);

            bt_Update = new ButtonWinCtrl();
            bt_Update.PushButtonMode = true;
            bt_Update.Padding = ButtonImagePadding;

            // The order here is the left-to-right order of the buttons. UpdateControl sizes this
            // row as one padded icon width per entry, so six entries give six widths.
            ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_Update, bt_StretchFactor, bt_ImageBarOptions, bt_Print, bt_Save, bt_BitmapManagedComparerAllWinCtrl });

            // SizeAutoAdapt is off because UpdateControl sets the bar's size itself; pages keep a
            // permanent 3 pixel marker frame, and clicks do not toggle marking.
            ia_ImageBar = new ImageArrayWinCtrl(Orientation.Horizontal);
            ia_ImageBar.SizeAutoAdapt = false;
            ia_ImageBar.MarkerWinCtrl.MarkerFramePermanent = true;
            ia_ImageBar.MarkerWinCtrl.MarkerFrameWidth = 3;
            ia_ImageBar.MarkerWinCtrl.IsMarked = false;
            ia_ImageBar.MarkUnmarkOnClick = false;

            // Wraps the image bar with a caption that UpdateLabels later rewrites to the prefix
            // plus the current stretch factor, and hosts the button row in the label counter area.
            bcl_ImageBar = new BaseControlLabelled(ia_ImageBar, txt_ImageBar_Prefix);
            bcl_ImageBar.LabelCounterWinCtrl_dY = 1;
            bcl_ImageBar.LabelCounterWinCtrl_AssignLabelHeight = false;
            bcl_ImageBar.LabelCounterControl = ca_Buttons;
            bcl_ImageBar.SizeAutoAdapt = true;

            Controls_Add(bcl_ImageBar);

            // BackColorChanged recolours the page marker. Both stretch factor events are forwarded
            // from the image bar, so these handlers also fire on changes made inside the bar.
            Load += this_Load;
            SizeChanged += UpdateControl;
            BackColorChanged += UpdateColor;
            Disposed += this_Disposed;
            StretchFactorAutoFitModeChanged += this_StretchFactorAutoFitModeChanged;
            StretchFactorChanged += this_StretchFactorChanged;
            bt_ImageBarOptions.Click += (ss, ee) => bt_ImageBarOptions.ContextMenuStrip.Show(Control.MousePosition + ContextMenuStripOffset);
            // The Update button only marks the data stale; the report is generated later through
            // es_UpdateData and emt_UpdateData.
            bt_Update.Click += (ss, ee) => InvalidateData();
            bt_Save.Click += bt_Save_Click;
            bt_Print.Click += bt_Print_Click;

            bt_BitmapManagedComparerAllWinCtrl.Click += bt_BitmapManagedComparerAllWinCtrl_Click;
            bt_StarShotAnalysisWinCtrl.Click += bt_StarShotAnalysisWinCtrl_Click;
            bt_StarShotProfileWinCtrl.Click += bt_StarShotProfileWinCtrl_Click;

            // Created disabled, which is why the control starts paused: nothing is generated until
            // Pause is set to false, which also creates emt_UpdateData.
            es_UpdateData = new EventSynchronizer();
            es_UpdateData.Enabled = false;
            es_UpdateData.EnableOnInvalidation = false;
            es_UpdateData.ValidationPeriod_ms = UpdateData_ValidationPeriod_ms;
            es_UpdateData.ValidationEvent += es_UpdateData_ValidationEvent;
            ExceptionInvoker_Add(es_UpdateData);

            ia_ImageBar.ContextMenuStrip_Image_Opening += ia_ImageBar_ContextMenuStrip_Image_Opening;

            bt_ImageBarOptions.ContextMenuStrip = ContextMenuStripNew(bt_ImageBarOptions_ContextMenuStrip_Opening);
            bt_Update.ContextMenuStrip = ContextMenuStripNew(bt_Update_ContextMenuStrip_Opening);
            bt_BitmapManagedComparerAllWinCtrl.ContextMenuStrip = ContextMenuStripNew(bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening);

            // The preview always renders through a bitmap writer; file output uses
            // DocumentWriterOutput, a separate writer whose type starts as the first entry of
            // DocumentWriterTypesDefault, the PDF writer.
            DocumentWriterDisplay = new DocumentWriterBmp();

            // The order matters: the type list must exist before StarShotDocumentorNew selects its
            // first entry, which hooks the documentor, attaches its parameter panel and
            // invalidates data.
            StarShotDocumentorTypes = StarShotDocumentorTypesDefault;
            DocumentWriterOutputType = DocumentWriterTypesDefault[0];

            UpdateEnable();
            UpdateButtons();
            StarShotDocumentorNew(StarShotDocumentorTypes[0]);
            // PageViewMode_ starts at an undefined value, so this assignment always takes effect
            // and applies the visible page count and the floating page sizes.
            PageViewMode = PageViewModes.Float;
        }

        /// <summary>
        /// Keys are the prefix, an underscore and a number: 1 for the image bar's own state and 10
        /// to 17 for this control's settings. SetObjectData must read the same keys with the same
        /// types.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            ia_ImageBar.GetObjectData((prefix + 1), info, context);

            info.AddValue((prefix + 10), (int)PageViewMode_);
            info.AddValue((prefix + 11), ShowParameter_);
            info.AddValue((prefix + 12), UpdateDataOnParameterModified_);
            RecurSerializableDrawing.AddPointF(info, (prefix + 13), StretchFactor_);
            info.AddValue((prefix + 14), (int)StretchFactorAutoFitMode);
            // The ~ operator turns the read-only array into a plain Type[] for storage.
            info.AddValue((prefix + 15), ~StarShotDocumentorTypes);
            info.AddValue((prefix + 16), StarShotDocumentorTypeSelectedIndex);
            info.AddValue((prefix + 17), StarShotDocumentor);
        }

        /// <summary>
        /// The restore order matters: the documentor type list is set before the selected index,
        /// because the index is clamped against the list, and the documentor instance comes last,
        /// because assigning it inserts its type if missing and reselects it.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            ia_ImageBar.SetObjectData((prefix + 1), info, context);

            PageViewMode = (PageViewModes)info.GetInt32(prefix + 10);
            ShowParameter = info.GetBoolean(prefix + 11);
            UpdateDataOnParameterModified = info.GetBoolean(prefix + 12);
            StretchFactor = RecurSerializableDrawing.GetPointF(info, prefix + 13);
            StretchFactorAutoFitMode = (BitmapManagedTool_AutoFitModes)info.GetInt32(prefix + 14);
            StarShotDocumentorTypes = info.GetValue(prefix + 15, typeof(Type[])) as Type[];
            StarShotDocumentorTypeSelectedIndex = info.GetInt32(prefix + 16);
            StarShotDocumentor = info.GetValue(prefix + 17, typeof(StarShotDocumentor)) as StarShotDocumentor;
        }

#endregion constructor

#region context menu

        /// <summary>
        /// Adds documentor type choices, template open and save, the parameter toggle and a page
        /// count submenu to the end of tsic, and returns how many items were added.
        /// </summary>
        public int AddMenuItem_Documentor(System.Windows.Forms.ToolStripItemCollection tsic, int pos)
        {
            int Count = tsic.Count;

            pos = Math.Max(0, Math.Min(Count, pos));

            var StarShotDocumentorTypeItem = ~StarShotDocumentorTypes;
            // Documentor type choices appear only when more than one type is registered; each item
            // switches through StarShotDocumentorNew and is checked when its type equals the
            // current documentor's type.
            if (StarShotDocumentorTypeItem.LengthSafe() > 1)
            {
                var StarShotDocumentorType = StarShotDocumentor != null ? StarShotDocumentor.GetType() : null;
                StarShotDocumentorTypeItem.Convert(tx =>
                    ToolStripMenuItemNew(tx.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize), tx.DisplayName(),
                                         (ss, ee) => StarShotDocumentorNew(tx), StarShotDocumentorType == tx, true, tx.Description()))
                                                                    .AddTo(tsic);
                tsic.SeparatorAdd();
            }

            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), @"Open document template",
                                                                                                                            (ss, ee) =>
            {
                OpenFileDialog ofd = FileDialogs.DocumentorSsdFileSelectionDialog;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // A file that deserializes to anything other than a StarShotDocumentor is
                        // ignored without a message; a valid one becomes the current documentor,
                        // with its type inserted at the front of the list if it was not there.
                        var Documentor = RecurSerializable.DeserializeFromFile(ofd.FileName) as StarShotDocumentor;
                        if (Documentor != null)
                        {
                            StarShotDocumentor = Documentor;
                            ProgressStatusRequest(@"Document template '" + Documentor.GetType().DisplayName() + @"' loaded from '" + ofd.FileName + @"'.");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(@"Exception writting document template '" + StarShotDocumentor.GetType().DisplayName() + @"' to '" + ofd.FileName + @"'.", ex);
                    }
                }
            }));

            // The item is enabled only when a documentor is selected, so the current
            // StarShotDocumentor is serialized as the template.
            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), @"Save settings as document template",
                                                                        (ss, ee) =>
                                                                        {
                SaveFileDialog sfd = FileDialogs.DocumentorSsdFileSaveDialog;
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        RecurSerializable.SerializeToFile(sfd.FileName, StarShotDocumentor);
                        ProgressStatusRequest(@"Document template '" + StarShotDocumentor.GetType().DisplayName() + @"' written to '" + sfd.FileName + @"'.");
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(@"Exception writting document template '" + StarShotDocumentor.GetType().DisplayName() + @"' to '" + sfd.FileName + @"'.", ex);
                    }
                }
            }, false, StarShotDocumentor != null));

            tsic.SeparatorAdd();

            // The icon shows the current state; clicking flips ShowParameter, which lays out the
            // control again at once.
            tsic.Add(ToolStripMenuItemNew((ShowParameter ? Resources.Icons.PreDef.PanelAlignmentDirectionBottom : Resources.Icons.PreDef.PanelBlank).ToBitmap(
                                     ToolStripMenuItemIconSize), @"Show report parameters", (ss, ee) => ShowParameter = !ShowParameter, false, StarShotDocumentor != null,
                                     "Shows or hides the parameters of the report."));

            // The submenu lists every PageViewModes value and checks the current one.
            tsic.Add(ToolStripMenuItemNew(PageViewMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize), @"Number of viewed pages (" + PageViewMode.DisplayName().ToLower() + @")",
                                     ((PageViewModes[])Enum.GetValues(typeof(PageViewModes))).Convert(pvmx =>
                                         ToolStripMenuItemNew(pvmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), pvmx.DisplayName(),
                                                              (ss, ee) => PageViewMode = pvmx, PageViewMode == pvmx, true, pvmx.Description()))));

            return tsic.Count - Count;
        }

        /// <summary>
        /// Builds the magnifier menu: an Auto fit submenu that sets the lasting fit mode, one-shot
        /// fit commands, then the predefined stretch factors; returns the number of items added.
        /// </summary>
        public int AddMenuItem_StretchFactor(System.Windows.Forms.ToolStripItemCollection tsic, int pos)
        {
            int Count = tsic.Count;

            pos = Math.Max(0, Math.Min(Count, pos));

            var StretchFactorAutoFitModePossible = (BitmapManagedTool_AutoFitModes[])Enum.GetValues(typeof(BitmapManagedTool_AutoFitModes));
            // Auto fit shows a check icon whenever the mode is not the zero value.
            var miAutoFit = ToolStripMenuItemNew((StretchFactorAutoFitMode != 0 ? ToolStripMenuItemCheckable.IconChecked : Resources.Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize), "Auto fit");
            StretchFactorAutoFitModePossible.Convert(afmx => ToolStripMenuItemNew(afmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), afmx.DisplayName(), (ss, ee) => StretchFactorAutoFitMode = afmx, StretchFactorAutoFitMode == afmx))
                          .AddTo(miAutoFit);
            tsic.Insert(pos++, miAutoFit);

            tsic.SeparatorAdd(pos++);

            // The default (zero) mode is dropped from the one-shot commands; these call
            // UpdateStretchFactorAutoFitImage once and leave StretchFactorAutoFitMode unchanged.
            StretchFactorAutoFitModePossible = StretchFactorAutoFitModePossible.Remove(new BitmapManagedTool_AutoFitModes[] { default(BitmapManagedTool_AutoFitModes) });

            tsic.InsertRange(pos, StretchFactorAutoFitModePossible.Convert(afmx => ToolStripMenuItemNew(afmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), afmx.DisplayName(), (ss, ee) => UpdateStretchFactorAutoFitImage(afmx))));
            pos += StretchFactorAutoFitModePossible.Length;

            tsic.SeparatorAdd(pos++);

            // Picks the icon for a factor: original size at 1, a minus magnifier below 1, a plus
            // magnifier above 1; Empty is reached only when all comparisons fail, as with NaN.
            Func<float, Icon> StretchFactorToIcon = sfx =>
                                        {
                if (sfx == 1)
                {
                    return Icons.PreDef.ImageOriginal;
                }
                else if (sfx < 1)
                {
                    return Icons.PreDef.MagnifierRightMinusRed;
                }
                else if (sfx > 1)
                {
                    return Icons.PreDef.MagnifierRightPlusGreen;
                }

                return Icons.PreDef.Empty;
            };

            float StretchFactorPreDefMin = ImageWinCtrl.StretchFactorPreDef.Min();
            float StretchFactorPreDefMax = ImageWinCtrl.StretchFactorPreDef.Max();

            // Icon saturation grows with distance from 1, scaled to the predefined range. With a
            // minimum of 0.25, factor 0.5 gives (1 - 0.5) / (1 - 0.25) ≈ 0.67 and 0.25 gives 1;
            // with a maximum of 4, factor 2 gives (2 - 1) / (4 - 1) ≈ 0.33. An item is checked
            // when the current factor is near (sfx, sfx).
            tsic.InsertRange(pos, ImageWinCtrl.StretchFactorPreDef.Convert(sfx => ToolStripMenuItemNew(
                StretchFactorToIcon(sfx).ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(
                    sfx == 1 ? 1 :
                    sfx < 1 ? (1 - sfx) / (1 - StretchFactorPreDefMin) : 
                    (sfx - 1) / (StretchFactorPreDefMax - 1)),
                ImageToolBase.ToStringConverter_StretchFactor(sfx),
                (ss, ee) => StretchFactor = new PointF(sfx, sfx),
                StretchFactor.Subtract(new PointF(sfx, sfx)).IsNearEmpty())));

            pos += ImageWinCtrl.StretchFactorPreDef.Length;

            return tsic.Count - Count;
        }

        /// <summary>
        /// Adds one toggle item; its label names the mode a click switches to, and its icon is blue
        /// while auto update is on and red while it is off, the reverse of the hues UpdateButtons
        /// gives bt_Update.
        /// </summary>
        public int AddMenuItem_Update(System.Windows.Forms.ToolStripItemCollection tsic, int pos)
        {
            int Count = tsic.Count;

            pos = Math.Max(0, Math.Min(Count, pos));

            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize).TransformHue(Color.Blue,
                                     UpdateDataOnParameterModified ? Color.Blue : Color.Red), UpdateDataOnParameterModified ? @"Manually update document" : @"Auto update document",
                                     (ss, ee) => UpdateDataOnParameterModified = !UpdateDataOnParameterModified, false, true,
                                     "When enabled report document is automatically updated on any parameter change."));

            return tsic.Count - Count;
        }

#endregion context menu

#region paused

        /// <summary>
        /// Paused means es_UpdateData is disabled. While paused, invalidations never reach
        /// UpdateData and saving is refused, because emt_UpdateData is null.
        /// </summary>
        public bool Pause
        {
            get { return !es_UpdateData.Enabled; }

            set
            {
                if (Pause == value) return;

                // Pause still holds the old state here, so this runs only when resuming, creating
                // the worker before the synchronizer is enabled and can raise validation events.
                if (Pause) emt_UpdateData_Install();

                es_UpdateData.Enabled = !value;

                // Pause now reflects the new value: pausing disposes the worker after the
                // synchronizer was disabled.
                if (Pause) emt_UpdateData_Remove();
                else
                {
                    // On resume the layout is refreshed on the UI thread, but only once the
                    // control is loaded and has a window handle.
                    if (Loaded && IsHandleCreated) InvokeSmart(UpdateControl);
                }
            }
        }

        public event EventHandler PauseChanged
        {
            // Subscribers are attached directly to the synchronizer's EnabledChanged, so they are
            // notified exactly when its Enabled flag changes.
            add    { es_UpdateData.EnabledChanged += value; }
            remove { es_UpdateData.EnabledChanged -= value; }
        }

#endregion paused

#region BitmapStarShotRegistrationWinCtrl

        /// <summary>
        /// Only stored here; it is read when UpdateStarShotDocumentorMem snapshots the settings of
        /// linked controls.
        /// </summary>
        public BitmapStarShotRegistrationWinCtrl BitmapStarShotRegistrationWinCtrl
        {
            get { return BitmapStarShotRegistrationWinCtrl_; }

            set
            {
                if (BitmapStarShotRegistrationWinCtrl_ == value) return;

                BitmapStarShotRegistrationWinCtrl_ = value;
            }
        }

#endregion BitmapStarShotRegistrationWinCtrl

#region StarShotAnalysisWinCtrl

        /// <summary>
        /// Moves bt_StarShotAnalysisWinCtrl from the previous control's button bar to the new
        /// control's bar; assigning null only removes it.
        /// </summary>
        public StarShotAnalysisWinCtrl StarShotAnalysisWinCtrl
        {
            get { return StarShotAnalysisWinCtrl_; }

            set
            {
                if (StarShotAnalysisWinCtrl_ == value) return;

                if (StarShotAnalysisWinCtrl_ != null)
                {
                    StarShotAnalysisWinCtrl_.ButtonBarWinCtrl.ClientControls = StarShotAnalysisWinCtrl_.ButtonBarWinCtrl.ClientControls.Remove(new Control[] { bt_StarShotAnalysisWinCtrl });
                }

                StarShotAnalysisWinCtrl_ = value;

                if (StarShotAnalysisWinCtrl_ != null)
                {
                    StarShotAnalysisWinCtrl_.ButtonBarWinCtrl.ClientControls = StarShotAnalysisWinCtrl_.ButtonBarWinCtrl.ClientControls.Append(new Control[] { bt_StarShotAnalysisWinCtrl });
                }
            }
        }

#endregion StarShotAnalysisWinCtrl

#region StarShotProfileWinCtrl

        /// <summary>
        /// Moves bt_StarShotProfileWinCtrl between the button bars of the linked controls'
        /// UnitNumberChartWinCtrl; assigning null only removes it.
        /// </summary>
        public StarShotProfileWinCtrl StarShotProfileWinCtrl
        {
            get { return StarShotProfileWinCtrl_; }

            set
            {
                if (StarShotProfileWinCtrl_ == value) return;

                if (StarShotProfileWinCtrl_ != null)
                {
                    StarShotProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls = StarShotProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls.Remove(new Control[] { bt_StarShotProfileWinCtrl });
                }

                StarShotProfileWinCtrl_ = value;

                if (StarShotProfileWinCtrl_ != null)
                {
                    StarShotProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls = StarShotProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls.Append(new Control[] { bt_StarShotProfileWinCtrl });
                }
            }
        }

#endregion StarShotProfileWinCtrl

#region BitmapAutomated

        const string txt_ImageBar_Prefix = @"report pages";

        BitmapManaged BitmapManaged_;

        /// <summary>
        /// The source image for reports. Only a new reference schedules regeneration and raises
        /// BitmapManagedChanged; changes inside the same instance do not.
        /// </summary>
        public BitmapManaged BitmapManaged
        {
            get { return BitmapManaged_; }

            set
            {
                if (BitmapManaged_ == value) return;

                BitmapManaged_ = value;

                InvalidateData();

                if (BitmapManagedChanged != null) BitmapManagedChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler BitmapManagedChanged;

#endregion BitmapAutomated

#region StarShotData

        StarShotData StarShotData_;

        /// <summary>
        /// The analysis result passed to the documentor. As with BitmapManaged, only a new
        /// reference invalidates data and raises StarShotDataChanged.
        /// </summary>
        public StarShotData StarShotData
        {
            get { return StarShotData_; }

            set
            {
                if (StarShotData_ == value) return;

                StarShotData_ = value;

                InvalidateData();

                if (StarShotDataChanged != null) StarShotDataChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler StarShotDataChanged;

#endregion StarShotData

#region DocumentWriterOutput

        /// <summary>
        /// A new array is built on each read, PDF first. This order decides which writer
        /// bt_Save_Click picks when two types share an extension, and entry 0 is the constructor's
        /// default.
        /// </summary>
        public static ArrayReadOnlyScalar<Type> DocumentWriterTypesDefault
        {
            get { return new Type[] { typeof(DocumentWriterPdf), typeof(DocumentWriterBmp) }; }
        }

        Type[] DocumentWriterTypes = ~DocumentWriterTypesDefault;

        DocumentWriterBmp DocumentWriterDisplay;
        DocumentWriter DocumentWriterOutput_;

        /// <summary>
        /// Type of the current output writer, or null. Setting a type creates a new instance of it;
        /// a type not derived from DocumentWriter is reported and leaves the writer unchanged; null
        /// clears the writer.
        /// </summary>
        public Type DocumentWriterOutputType
        {
            get { return DocumentWriterOutput_ != null ? DocumentWriterOutput_.GetType() : null; }

            set
            {
                if (value == DocumentWriterOutputType) return;

                if (value != null && !typeof(DocumentWriter).IsAssignableFrom(value))
                {
                    ExceptionRequest(GetType().Name + @".DocumentWriterOutputType.set: Type '" + value.FullName + @"' is not assignable to '" + typeof(DocumentWriter).FullName + @"'.");
                }
                else DocumentWriterOutput = value != null ? value.New() as DocumentWriter : null;
            }
        }

        public DocumentWriter DocumentWriterOutput
        {
            get { return DocumentWriterOutput_; }

            // Private, so only DocumentWriterOutputType replaces the instance;
            // DocumentWriterOutputChanged fires on each new reference.
            private set
            {
                if (DocumentWriterOutput_ == value) return;

                DocumentWriterOutput_ = value;

                if (DocumentWriterOutputChanged != null) DocumentWriterOutputChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler DocumentWriterOutputChanged;

#endregion DocumentWriterOutput

#region UpdateDataOnParameterModified

        bool UpdateDataOnParameterModified_ = true;

        /// <summary>
        /// When true, documentor DataModified events and the single-control copy commands also
        /// invalidate data; bitmap, data and selection changes invalidate in either state. Changing
        /// it recolours bt_Update through UpdateButtons.
        /// </summary>
        public bool UpdateDataOnParameterModified
        {
            get { return UpdateDataOnParameterModified_; }

            set
            {
                if (UpdateDataOnParameterModified_ == value) return;

                UpdateDataOnParameterModified_ = value;

                UpdateButtons();

                if (UpdateDataOnParameterModifiedChanged != null) UpdateDataOnParameterModifiedChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler UpdateDataOnParameterModifiedChanged;

#endregion UpdateDataOnParameterModified

#region StarShotDocumentorTypes

        public static ArrayReadOnlyScalar<Type> StarShotDocumentorTypesDefault
        {
            // A new single-entry array on each read; it seeds StarShotDocumentorTypes_ and
            // restores defaults.
            get { return new Type[] { typeof(StarShotDocumentor) }; }
        }

        public static Type[] StarShotDocumentorTypesKnown
        {
            get
            {
                // Projects the types of the static StarShotDocumentorDataKnown list, which starts
                // empty.
                return StarShotDocumentorDataKnown.ToArray().Convert(ntwox => ntwox.Type);
            }
        }

        static List<NamedTypeWithObj> StarShotDocumentorDataKnown = new List<NamedTypeWithObj>();

        /// <summary>
        /// Pairs each documentor type with its instance. The StarShotDocumentorTypes getter fills
        /// it from the defaults on first read, so reading that property leaves it non-null.
        /// </summary>
        NamedTypeWithObj[] StarShotDocumentorTypes_;

        public ArrayReadOnlyScalar<Type> StarShotDocumentorTypes
        {
            get
            {
                if (StarShotDocumentorTypes_ == null) StarShotDocumentorTypes_ = (~StarShotDocumentorTypesDefault).Convert(tx => new NamedTypeWithObj(tx));

                return (ArrayReadOnlyScalar<Type>)StarShotDocumentorTypes_.Convert(ntwox => ntwox.Type);
            }

            set
            {
                // Null is treated as an empty list, and types not derived from StarShotDocumentor
                // are dropped before comparing; an unchanged list returns without events.
                if (value == null) value = new ArrayReadOnlyScalar<Type>(Array.Empty<Type>());

                // Worked example: entries [A, B] with B selected and value [B, C]. A is removed
                // and its created instance unhooked, C is appended, giving [B, C], and the index
                // moves to 0 so B stays selected.
                value = (ArrayReadOnlyScalar<Type>)(~value).Filter(tx => typeof(StarShotDocumentor).IsAssignableFrom(tx));

                if ((~StarShotDocumentorTypes).SameAs(~value)) return;

                var StarShotDocumentorTypeItem = StarShotDocumentorTypeSelected;
                // Collects the types in value that have no entry yet; First returns null when no
                // entry matches.
                var StarShotDocumentorTypesNew = (~value).Filter(tx => StarShotDocumentorTypes_.First(ntwox => ntwox.Type == tx) == null);

                StarShotDocumentorTypes_ = StarShotDocumentorTypes_.Remove(ntwox =>
                {
                    // An entry is removed when its type is absent from value; an instance that was
                    // created loses its DataModified hook before it is dropped.
                    var IsRemoved = (~value).First(tx => tx == ntwox.Type) == null;

                    if (IsRemoved && ntwox.ObjectCreated) StarShotDocumentorDisconnect(ntwox.Object as StarShotDocumentor);

                    return IsRemoved;
                }).Append(StarShotDocumentorTypesNew.Convert(tx => new NamedTypeWithObj(tx)));

                // Reselects the previously selected type at its new position; when that type is
                // gone, the index setter clamps the result.
                StarShotDocumentorTypeSelectedIndex = StarShotDocumentorTypes_.IndexOfFirst(ntwox => ntwox.Type == StarShotDocumentorTypeItem);

                if (StarShotDocumentorTypesChanged != null) StarShotDocumentorTypesChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler StarShotDocumentorTypesChanged;

#endregion StarShotDocumentorTypes

#region StarShotDocumentor property

        private int StarShotDocumentorTypeSelectedIndex_ = -1;
        /// <summary>
        /// Guard that turns a nested assignment, made by a handler during a switch, into a no-op.
        /// </summary>
        bool StarShotDocumentorTypeSelectedIndexActive = false;

        public int StarShotDocumentorTypeSelectedIndex
        {
            get { return StarShotDocumentorTypeSelectedIndex_; }

            set
            {
                if (StarShotDocumentorTypeSelectedIndexActive) return;
                StarShotDocumentorTypeSelectedIndexActive = true;

                try
                {
                    // Clamped to 0 .. count - 1: with three types, 5 becomes 2 and -4 becomes 0;
                    // with no types the result is -1. An equal value returns early, and the
                    // finally block still clears the guard.
                    value = Math.Min(Math.Max(value, 0), StarShotDocumentorTypes.LengthSafe() - 1);
                    if (value == StarShotDocumentorTypeSelectedIndex_) return;

                    var StarShotDocumentor = this.StarShotDocumentor;
                    // The old documentor is unhooked before the index changes, because the
                    // StarShotDocumentor getter reads through the index.
                    StarShotDocumentorDisconnect(StarShotDocumentor);

                    StarShotDocumentorTypeSelectedIndex_ = value;

                    StarShotDocumentor = this.StarShotDocumentor;
                    if (StarShotDocumentor != null) StarShotDocumentorConnect(StarShotDocumentor);
                    // After the switch the new documentor's parameter panel replaces the old one,
                    // button tooltips are refreshed and regeneration is scheduled.
                    bc_Parameters_Assign();
                    UpdateButtons();
                    InvalidateData();

                    if (StarShotDocumentorTypeSelectedIndexChanged != null) StarShotDocumentorTypeSelectedIndexChanged(this, EventArgs.Empty);
                }
                finally
                {
                    StarShotDocumentorTypeSelectedIndexActive = false;
                }
            }
        }

        public event EventHandler StarShotDocumentorTypeSelectedIndexChanged;

        public Type StarShotDocumentorTypeSelected
        {
            get
            {
                // Null whenever the index lies outside the entry list, including the -1 used when
                // no type is registered.
                if ((StarShotDocumentorTypeSelectedIndex < 0) || (StarShotDocumentorTypeSelectedIndex >= StarShotDocumentorTypes_.LengthSafe())) return null;
                else return StarShotDocumentorTypes_[StarShotDocumentorTypeSelectedIndex].Type;
            }
        }

        public StarShotDocumentor StarShotDocumentor
        {
            get
            {
                // Returns the instance held by the selected entry, or null when the index is out
                // of range.
                if ((StarShotDocumentorTypeSelectedIndex < 0) || (StarShotDocumentorTypeSelectedIndex >= StarShotDocumentorTypes.LengthSafe())) return null;
                else return StarShotDocumentorTypes_[StarShotDocumentorTypeSelectedIndex].Object as StarShotDocumentor;
            }

            set
            {
                // Null is ignored. An instance of an unregistered type has its type inserted at
                // the front of the list.
                if (value == null) return;

                var StarShotDocumentorIndex = StarShotDocumentorTypes.IndexOf(value.GetType());

                if (StarShotDocumentorIndex < 0)
                {
                    StarShotDocumentorTypes = (~StarShotDocumentorTypes).Insert(0, value.GetType());
                    StarShotDocumentorIndex = 0;
                }
                StarShotDocumentorTypes_[StarShotDocumentorIndex].Object = value;

                // Resetting the backing index to -1 makes the next assignment differ from the
                // stored value, so the full switch runs even when the same index is selected
                // again, hooking the new instance and attaching its parameter panel.
                StarShotDocumentorTypeSelectedIndex_ = -1;
                StarShotDocumentorTypeSelectedIndex = StarShotDocumentorIndex;
            }
        }

        public void StarShotDocumentorNew(Type StarShotDocumentorType)
        {
            // Selects the entry for the type, inserting the type at the front if it is absent. If
            // that type is already selected, the index setter returns early and nothing changes.
            var StarShotDocumentorIndex = StarShotDocumentorTypes.IndexOf(StarShotDocumentorType);

            if (StarShotDocumentorIndex < 0)
            {
                StarShotDocumentorTypes = (~StarShotDocumentorTypes).Insert(0, StarShotDocumentorType);
                StarShotDocumentorIndex = 0;
            }

            StarShotDocumentorTypeSelectedIndex = StarShotDocumentorIndex;
        }

        void StarShotDocumentorConnect(StarShotDocumentor StarShotDocumentor)
        {
            // Hooking and unhooking must stay paired per instance; a second connect without a
            // disconnect would make each DataModified invalidate twice.
            if (StarShotDocumentor != null) StarShotDocumentor.DataModified += StarShotDocumentor_DataModified;
        }

        void StarShotDocumentorDisconnect(StarShotDocumentor StarShotDocumentor)
        {
            if (StarShotDocumentor != null) StarShotDocumentor.DataModified -= StarShotDocumentor_DataModified;
        }

#endregion StarShotDocumentor property

#region parameter

        /// <summary>
        /// Defaults to true, so the selected documentor's parameter panel is shown below the pages.
        /// </summary>
        bool ShowParameter_ = true;

        public bool ShowParameter
        {
            get { return ShowParameter_; }

            set
            {
                if (ShowParameter_ == value) return;

                ShowParameter_ = value;

                UpdateControl();

                if (ShowParameterChanged != null) ShowParameterChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ShowParameterChanged;

        /// <summary>
        /// Documentor's Parameter Panel.
        /// </summary>
        private BaseControl bc_Parameters;

        /// <summary>
        /// Attaches the selected documentor's ParameterPanel, or removes the hosted panel when no
        /// documentor is selected.
        /// </summary>
        private void bc_Parameters_Assign()
        {
            var StarShotDocumentor = this.StarShotDocumentor;

            bc_Parameters_Assign(StarShotDocumentor != null ? StarShotDocumentor.ParameterPanel : null);
        }

        private void bc_Parameters_Assign(BaseControl Control)
        {
            // Same panel again: nothing to do.
            if (bc_Parameters == Control) return;

            if (bc_Parameters != null)
            {
                Controls_Remove(bc_Parameters);
            }

            bc_Parameters = Control;

            if (bc_Parameters != null)
            {
                // The new panel is widened through Inflate(1, 0) and set to adapt its size before
                // it is added; it is removed from Controls when replaced.
                bc_Parameters.Size = bc_Parameters.Size.Inflate(1, 0);
                bc_Parameters.SizeAutoAdapt = true;
                Controls_Add(bc_Parameters);
            }

            // The layout is refreshed only when parameters are shown, the control is loaded and
            // updates are not paused.
            if (ShowParameter && Loaded && !Pause) InvokeSmart(UpdateControl);
        }

#endregion parameter

#region StretchFactor

        public static PointF StretchFactorNeutral
        {
            // (1, 1) means pages at original size; it is the initial value of StretchFactor_.
            get { return new PointF(1, 1); }
        }

        PointF StretchFactor_ = StretchFactorNeutral;

        public BitmapManagedTool_AutoFitModes StretchFactorAutoFitMode
        {
            // Fit mode and stretch factor live in the image bar; these properties and events only
            // pass through to it.
            get { return ia_ImageBar.BitmapAutoFitMode; }
            set { ia_ImageBar.BitmapAutoFitMode = value; }
        }

        public event EventHandler StretchFactorAutoFitModeChanged
        {
            add    { ia_ImageBar.BitmapAutoFitModeChanged += value; }
            remove { ia_ImageBar.BitmapAutoFitModeChanged -= value; }
        }

        public PointF StretchFactor
        {
            get { return ia_ImageBar.BitmapStretchFactor; }
            set { ia_ImageBar.BitmapStretchFactor = value; }
        }

        public event EventHandler StretchFactorChanged
        {
            add    { ia_ImageBar.BitmapStretchFactorChanged += value; }
            remove { ia_ImageBar.BitmapStretchFactorChanged -= value; }
        }

#endregion StretchFactor

#region PageViewMode

        public enum PageViewModes
        {
            /// <summary>
            /// Float (-1) lets pages keep individual sizes, All (0) shows every page, and Pg1 to
            /// Pg4 show 1 to 4 pages.
            /// </summary>
            Float = -1,
            All = 0, Pg1 = 1, Pg2, Pg3, Pg4
        }

        /// <summary>
        /// -2 is not a defined member, so the first assignment always differs from this value and
        /// is applied.
        /// </summary>
        private PageViewModes PageViewMode_ = (PageViewModes)(-2);

        public PageViewModes PageViewMode
        {
            get { return PageViewMode_; }

            set
            {
                // Undefined values fall back to Pg2; for example (PageViewModes)7 shows two pages.
                if (!Enum.IsDefined(typeof(PageViewModes), value)) value = PageViewModes.Pg2;

                if (PageViewMode_ == value) return;

                PageViewMode_ = value;

                // Keeps the first visible page and sets the visible count from
                // ToNumberOfViewedPages, with int.MaxValue passed as its argument; pages are sized
                // evenly in every mode except Float.
                ia_ImageBar.BitmapsVisible(ia_ImageBar.BitmapFirstVisible, PageViewMode_.ToNumberOfViewedPages(int.MaxValue));
                ia_ImageBar.BitmapEvenlySized = PageViewMode_ != PageViewModes.Float;

                if (PageViewModeChanged != null) PageViewModeChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler PageViewModeChanged;

#endregion PageViewMode

#region local data

        /// <summary>
        /// Validation period in milliseconds handed to es_UpdateData.
        /// </summary>
        int UpdateData_ValidationPeriod_ms = 111;

        EventSynchronizer es_UpdateData;
        EventMonoThread emt_UpdateData;

        /// <summary>
        /// Guard against re-entry while resizing children raises events that call UpdateControl
        /// again.
        /// </summary>
        bool UpdateControlActive = false;

        /// <summary>
        /// Lays out the button row, then the parameter panel along the bottom half when shown, then
        /// the image bar over the remaining height above it; layout is suspended during the changes
        /// and exceptions are reported instead of thrown.
        /// </summary>
        void UpdateControl()
        {
            if (UpdateControlActive) return;
            UpdateControlActive = true;

            SuspendLayout();
            try
            {
                Size SizeButtons = ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);
                // Width is one padded icon per button in the row.
                ca_Buttons.Size = new Size(SizeButtons.Width * ca_Buttons.ClientControls.Length, SizeButtons.Height);

                int Bottom = ClientRectangle.Bottom; ;

                if (bc_Parameters != null && ShowParameter)
                {
                    // The panel takes half the client height, but one pixel less when it already
                    // has exactly that height: with a client height of 400, a panel 200 tall
                    // becomes 199, while a panel of any other height becomes 200.
                    bc_Parameters.Size = new Size(ClientRectangle.Width, ClientRectangle.Height / 2 + (bc_Parameters.Height == (ClientRectangle.Height / 2) ? -1 : 0));
                    bc_Parameters.Location = new Point(ClientRectangle.Left, Bottom - bc_Parameters.Height);
                    // The image bar ends dY pixels above the panel.
                    Bottom = bc_Parameters.Top - dY;
                }

                bcl_ImageBar.Size = new Size(ClientRectangle.Width, Bottom - ClientRectangle.Top);
                bcl_ImageBar.Location = ClientRectangle.TopLeft();
            }
            catch (Exception ex)
            {
                ExceptionRequest(@"BitmapManagedComparerBaseWinCtrl.UpdateControl: Exception assigning controls size and locations.", ex);
            }
            finally
            {
                UpdateControlActive = false;
                ResumeLayout();
            }
        }

        void UpdateControl(object sender, EventArgs args)
        {
            UpdateControl();
        }

        void UpdateEnable()
        {
            // Print and Save are enabled only when the preview writer exists, has a non-empty page
            // size and holds at least one page.
            bool DocumentAvailable = (DocumentWriterDisplay != null) && DocumentWriterDisplay.PageSize != Size.Empty && DocumentWriterDisplay.PageNumber > 0;

            bt_Print.Enabled = DocumentAvailable;
            bt_Save.Enabled = DocumentAvailable;
        }

        void UpdateEnable(object sender, EventArgs args)
        {
            UpdateEnable();
        }

        void UpdateButtons()
        {
            // Names are taken before InvokeSmart so the delegate only updates button images and
            // tooltips.
            string StarShotDocumentorName = StarShotDocumentor != null ? StarShotDocumentor.GetType().DisplayName() : "none";
            string DocumentWriterOutputName = DocumentWriterOutput != null ? DocumentWriterOutput.GetType().DisplayName() : "N/A";

            InvokeSmart((ss, ee) =>
            {
                bt_StretchFactor.Image = Icons.PreDef.MagnifierRight.ToBitmap(ComboBoxItemIconSize);
                bt_StretchFactor.ToolTip_Caption = "Magnifier\n" + "Scales view of report pages\n\nSelected: " +
                    "\n  View: " + ImageToolBase.ToStringConverter_StretchFactor(StretchFactor) +
                    "\n  Pages: " + PageViewMode.DisplayName().CapitalizeFirst();

                // bt_Update is red while auto update is on and blue while it is off.
                bt_Update.Image = Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize).TransformHue(Color.Blue, 
                                                    !UpdateDataOnParameterModified ? Color.Blue : Color.Red);
                bt_Update.ToolTip_Caption = "Update report"; 

                bt_Save.ToolTip_Caption = "Save report as file\n\nSelected: " + DocumentWriterOutputName;
                bt_Print.ToolTip_Caption = "Print report\n" + "Click to open printer panel";
                bt_ImageBarOptions.ToolTip_Caption = "Report options\n\nSelected: " + StarShotDocumentorName;
            });
        }

        void InvalidateData()
        {
            // Only marks the data stale; generation runs later on emt_UpdateData, and only when
            // not paused.
            es_UpdateData.Invalidate();
        }

        bool UpdateDataActive = false;

        /// <summary>
        /// Recalculate Data.
        /// </summary>
        void UpdateData()
        {
            // Guard against overlapping runs; a call made during a run returns at once.
            if (UpdateDataActive) return;
            UpdateDataActive = true;

            try
            {
                // Pending invalidation is dropped because the report is about to be regenerated.
                es_UpdateData.CancelInvalidation();

                StarShotDocumentor StarShotDocumentor = this.StarShotDocumentor;
                var DocumentWriterDisplay = this.DocumentWriterDisplay;
                // With no documentor, generation is skipped but the current preview pages are
                // still pushed to the image bar.
                if (StarShotDocumentor != null && DocumentWriterDisplay != null)
                {
                    var bmh = BitmapManaged;
                    // Without a non-empty bitmap or star shot data the method returns here,
                    // leaving the preview as it was.
                    if (bmh.IsNotNullOrEmpty() && StarShotData != null)
                    {
                        StarShotDocumentor.BitmapManaged = bmh;
                        StarShotDocumentor.StarShotData = StarShotData;

                        ProgressStatusRequest(@"Generating report (" + StarShotDocumentor.GetType().DisplayName() + @").");

                        DocumentWriterDisplay.Clear();
                        try
                        {
                            // A generation error is reported as a progress status after a 300 ms
                            // pause rather than as an exception, and whatever pages were written
                            // are still displayed.
                            StarShotDocumentor.Create(DocumentWriterDisplay, null);
                            ProgressStatusRequest(@"Report (" + StarShotDocumentor.GetType().DisplayName() + @") generated.");
                        }
                        catch (Exception ex)
                        {
                            Thread.Sleep(300);
                            ProgressStatusRequest(ex.ToStringValue());
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // The image bar is changed on the UI thread; ~Pages turns the writer's page list
                // into a plain bitmap array.
                InvokeSmart((ss, ee) =>
                {
                    try
                    {
                        ia_ImageBar.BitmapArray = ~DocumentWriterDisplay.Pages;
                        UpdateEnable();
                        UpdateLabels();
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(@"StarShotDocumentorWinCtrl.UpdateData.Invoke: Exception displaying report data.", ex);
                    }
                });
            }
            catch (ThreadAbortException)
            {
                // An aborted worker thread ends the update without a report.
                return;
            }
            catch (Exception ex)
            {
                ExceptionRequest(@"StarShotDocumentorWinCtrl.UpdateData: Exception updating report data.", ex);
            }
            finally
            {
                UpdateDataActive = false;
            }
        }

        void UpdateData(object sender, EventArgs args)
        {
            UpdateData();
        }

        /// <summary>
        /// With WinCtrl null all three linked controls are snapshotted; otherwise only the one
        /// equal to WinCtrl. Each snapshot is the control serialized to memory and stored on the
        /// documentor; unlinked controls are skipped, leaving any earlier snapshot in place.
        /// </summary>
        private void UpdateStarShotDocumentorMem(Control WinCtrl)
        {
            var StarShotDocumentor = this.StarShotDocumentor;
            if (StarShotDocumentor != null)
            {
                IStarShotDocumentorMem StarShotDocumentorMem = StarShotDocumentor;

                if (BitmapStarShotRegistrationWinCtrl != null && (WinCtrl == null || BitmapStarShotRegistrationWinCtrl == WinCtrl)) StarShotDocumentorMem.BitmapStarShotRegistrationWinCtrlMem = RecurSerializable.SerializeToMem(BitmapStarShotRegistrationWinCtrl);
                if (StarShotAnalysisWinCtrl != null && (WinCtrl == null || StarShotAnalysisWinCtrl == WinCtrl)) StarShotDocumentorMem.StarShotAnalysisWinCtrlMem = RecurSerializable.SerializeToMem(StarShotAnalysisWinCtrl);
                if (StarShotProfileWinCtrl != null && (WinCtrl == null || StarShotProfileWinCtrl == WinCtrl)) StarShotDocumentorMem.StarShotProfileWinCtrlMem = RecurSerializable.SerializeToMem(StarShotProfileWinCtrl);
            }
        }

        /// <summary>
        /// Runs on Load and on BackColorChanged; the marker colour ends as BackColor blended toward
        /// ForeColor by 0.75.
        /// </summary>
        void UpdateColor()
        {
            var MarkerColor = ForeColor.GetBrightness() > BackColor.GetBrightness() ? BackColor.Lighten(32) : BackColor.Darken(32);
            MarkerColor = BackColor.Blend(ForeColor, 0.75f);
            ia_ImageBar.MarkerWinCtrl.MarkerColor = MarkerColor;
        }

        void UpdateColor(object sender, EventArgs args)
        {
            UpdateColor();
        }

        void UpdateStretchFactor()
        {
            // Applies the current fit mode again.
            UpdateStretchFactorAutoFitImage(StretchFactorAutoFitMode);
        }

        /// <summary>
        /// Runs one fit in the given mode without changing StretchFactorAutoFitMode, then refreshes
        /// the caption.
        /// </summary>
        public void UpdateStretchFactorAutoFitImage(BitmapManagedTool_AutoFitModes AutoFitMode)
        {
            ia_ImageBar.UpdateBitmapAutoFitImage(AutoFitMode);
            UpdateLabels();
        }

        void UpdateLabels()
        {
            // The caption shows the stretch factor of the first visible page, for example "report
            // pages - " plus its converted text, or only the prefix when that factor is not
            // regular and positive.
            var Pt = ia_ImageBar.BitmapStretchFactorAt(ia_ImageBar.BitmapFirstVisible);
            bcl_ImageBar.Label.Text = txt_ImageBar_Prefix + (Pt.IsRegularAndPositive() ? " - " + ImageToolBase.ToStringConverter_StretchFactor(Pt) : String.Empty);
        }

        void emt_UpdateData_Install()
        {
            // The worker is owned by this control and its EventAction runs
            // emt_UpdateData_ValidationEvent; the Pause setter creates it on resume, before
            // enabling the synchronizer.
            emt_UpdateData = new EventMonoThread();
            emt_UpdateData.Owner = this;
            emt_UpdateData.EventAction += emt_UpdateData_ValidationEvent;
            ExceptionInvoker_Add(emt_UpdateData);
        }

        void emt_UpdateData_Remove()
        {
            // Afterwards emt_UpdateData is null, so validation events are not forwarded and saving
            // is refused.
            if (emt_UpdateData != null)
            {
                ExceptionInvoker_Add(emt_UpdateData);
                emt_UpdateData.Dispose();
                emt_UpdateData = null;
            }
        }

#endregion local data

        #region buttons

        private ImageArrayWinCtrl ia_ImageBar;
        private BaseControlLabelled bcl_ImageBar;

        private ButtonWinCtrl bt_ImageBarOptions;
        private ButtonWinCtrl bt_Print;
        private ButtonWinCtrl bt_Save;
        private ButtonWinCtrl bt_Update;
        private ButtonWinCtrl bt_StretchFactor;

        private ControlArrayWinCtrl ca_Buttons;

        private ButtonWinCtrl bt_StarShotAnalysisWinCtrl;
        private ButtonWinCtrl bt_StarShotProfileWinCtrl;

        public event System.ComponentModel.CancelEventHandler ContextMenuStrip_Image_Opening;

        private StarShotAnalysisWinCtrl StarShotAnalysisWinCtrl_;
        private BitmapStarShotRegistrationWinCtrl BitmapStarShotRegistrationWinCtrl_;
        private StarShotProfileWinCtrl StarShotProfileWinCtrl_;
        private ButtonWinCtrl bt_BitmapManagedComparerAllWinCtrl;

        // ImageArray button
        void ia_ImageBar_ContextMenuStrip_Image_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var tsic = (sender as System.Windows.Forms.ContextMenuStrip).Items;

            int pos = 0;

            // Index of the page under the mouse, or -1 over empty space; the copy and save items
            // are then disabled, and page numbers are shown counting from 1. Both lambdas use the
            // index taken when the menu opened.
            int ImageIndex = ia_ImageBar.HitTestImageIndex(ia_ImageBar.PointToClient(Control.MousePosition));

            tsic.Insert(pos++, ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ToolStripBarIconSize), @"Copy report page" + (ImageIndex >= 0 ? " " + (ImageIndex + 1) : String.Empty), (ss, ee) => Clipboard.SetImage(ia_ImageBar.BitmapArray[ImageIndex]), false, ImageIndex >= 0));
            tsic.Insert(pos++, ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripBarIconSize), @"Save page" + (ImageIndex >= 0 ? " " + (ImageIndex + 1) : String.Empty) + @" to file", (ss, ee) =>
            {
                SaveFileDialog sfd = FileDialogs.BitmapFileSaveDialog;
                if (sfd.ShowDialog() == DialogResult.OK) ia_ImageBar.BitmapArray[ImageIndex].Save(sfd.FileName);
            }, false, ImageIndex >= 0));

            tsic.SeparatorAdd(pos++);

            // Raised after the two page items are inserted, so subscribers can add further items
            // to the same menu.
            if (ContextMenuStrip_Image_Opening != null) ContextMenuStrip_Image_Opening(sender, e);
        }

        void bt_ImageBarOptions_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var CollectionMenuStrip = (sender as ContextMenuStrip).Items;

            // Each opening clears and rebuilds the menu so checks and enabled states match the
            // current settings; an empty menu is cancelled.
            CollectionMenuStrip.Clear();

            AddMenuItem_Documentor(CollectionMenuStrip, 0);

            e.Cancel = CollectionMenuStrip.Count == 0;
        }

        void bt_Update_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var CollectionMenuStrip = (sender as ContextMenuStrip).Items;

            CollectionMenuStrip.Clear();

            AddMenuItem_Update(CollectionMenuStrip, 0);

            e.Cancel = CollectionMenuStrip.Count == 0;
        }

        void bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var CollectionMenuStrip = (sender as ContextMenuStrip).Items;

            CollectionMenuStrip.Clear();

            // The copy-all item runs the same handler as the button; the single-control items
            // invalidate data themselves, and only while auto update is on.
            CollectionMenuStrip.Add(ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), @"Copy all chart settings", (ss, ee) => bt_BitmapManagedComparerAllWinCtrl_Click(null, EventArgs.Empty)));
            CollectionMenuStrip.SeparatorAdd();
            CollectionMenuStrip.Add(ToolStripMenuItemNew(@"Copy analysis path profile bchart settings", (ss, ee) =>
            {
                bt_StarShotProfileWinCtrl_Click(null, EventArgs.Empty);
                if (UpdateDataOnParameterModified) InvalidateData();
            }));
            CollectionMenuStrip.Add(ToolStripMenuItemNew(@"Copy analysis drawing settings", (ss, ee) =>
            {
                bt_StarShotAnalysisWinCtrl_Click(null, EventArgs.Empty);
                if (UpdateDataOnParameterModified) InvalidateData();
            }));

            e.Cancel = CollectionMenuStrip.Count == 0;
        }

        void bt_StretchFactor_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var CollectionMenuStrip = (sender as ContextMenuStrip).Items;

            CollectionMenuStrip.Clear();

            AddMenuItem_StretchFactor(CollectionMenuStrip, 0);

            e.Cancel = CollectionMenuStrip.Count == 0;
        }

        #endregion buttons

        #region events

        void this_Load(object sender, EventArgs e)
        {
            // The marker colour needs the final BackColor and ForeColor, so it is set once the
            // control loads.
            UpdateColor();
        }

        void this_Disposed(object sender, EventArgs e)
        {
            // Disposes the synchronizer and worker; any exception during disposal is swallowed.
            try
            {
                if (es_UpdateData != null) es_UpdateData.Dispose();
                es_UpdateData = null;

                if (emt_UpdateData != null) emt_UpdateData.Dispose();
                emt_UpdateData = null;
            }
            catch { }
        }

        void this_StretchFactorAutoFitModeChanged(object sender, EventArgs e)
        {
            // A new fit mode is applied at once and the magnifier tooltip refreshed.
            UpdateStretchFactorAutoFitImage(StretchFactorAutoFitMode);
            UpdateButtons();
        }

        void this_StretchFactorChanged(object sender, EventArgs e)
        {
            UpdateButtons();
            UpdateLabels();
        }

        void bt_StarShotProfileWinCtrl_Click(object sender, EventArgs e)
        {
            // Copies only the profile control's settings; this handler does not invalidate data,
            // the context menu item does so when auto update is on.
            UpdateStarShotDocumentorMem(StarShotProfileWinCtrl);
            ProgressStatusRequest(@"Settings of profile chart copied.");
        }

        void bt_StarShotAnalysisWinCtrl_Click(object sender, EventArgs e)
        {
            // Copies only the analysis control's settings; like the profile copy, invalidation is
            // left to the context menu item.
            UpdateStarShotDocumentorMem(StarShotAnalysisWinCtrl);
            ProgressStatusRequest(@"Settings of analysis drawing and table grid copied.");
        }

        void bt_BitmapManagedComparerAllWinCtrl_Click(object sender, EventArgs e)
        {
            // Copies all linked controls' settings and regenerates when auto update is on.
            UpdateStarShotDocumentorMem(null);
            ProgressStatusRequest(@"Settings of all image generating controls copied.");
            if (UpdateDataOnParameterModified) InvalidateData();
        }

        void bt_Save_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = FileDialogs.DocumentFileSaveDialog;

            DialogResult dr = sfd.ShowDialog();
            if (dr == DialogResult.OK)
            {
                string FileName = sfd.FileName;
                // The extension is lowercased and stripped of dots, for example "Report.PDF" gives
                // "pdf".
                string FileExt = Path.GetExtension(FileName).ToLower().Replace(".", "");

                var DocumentWriterTypes = this.DocumentWriterTypes;

                // Picks the first writer type whose FileExtensionAttribute lists that extension;
                // when none matches the output type becomes null and the else branch below reports
                // it.
                DocumentWriterOutputType = DocumentWriterTypes.First(tx => FileExtensionAttribute.GetExtensions(tx).First(sx => sx.ToLower() == FileExt) != null);

                var StarShotDocumentor = this.StarShotDocumentor;

                if (BitmapManaged.IsNullOrEmpty())
                {
                    ExceptionRequest(@"Unable to write document '" + Path.GetFileNameWithoutExtension(FileName) + @"' bitmap not available.");
                }
                else
                {
                    // The documentor gets the current bitmap and keeps the StarShotData it already
                    // holds.
                    StarShotDocumentor.BitmapManaged = BitmapManaged;

                    var DocumentWriter = DocumentWriterOutputType;
                    if (DocumentWriter != null)
                    {
                        // The worker exists only while not paused, so saving is refused during
                        // pause.
                        if (emt_UpdateData == null)
                        {
                            ExceptionRequest(@"Unable to write document '" + Path.GetFileNameWithoutExtension(FileName) + @"' while updates are paused.");
                            return;
                        }

                        // Saving is disabled until the finally block re-evaluates the buttons
                        // through UpdateEnable.
                        bt_Save.Enabled = false;

                        emt_UpdateData.InvokeOnce((ss, ee) =>
                        {
                            try
                            {
                                ProgressStatusRequest(@"Generating document '" + Path.GetFileNameWithoutExtension(FileName) + @"' ...");

                                // A fresh instance of the chosen writer type receives the render,
                                // so the file output is independent of the preview writer.
                                var DocumentWriterOutput = this.DocumentWriterOutput.GetType().New() as DocumentWriter;
                                StarShotDocumentor.Create(DocumentWriterOutput, null);
                                ProgressStatusRequest(@"Writting document to '" + FileName + @"' ...");

                                // An existing file is deleted first because FileMode.CreateNew
                                // fails when the file exists.
                                if (File.Exists(FileName)) File.Delete(FileName);
                                Stream fl = new FileStream(FileName, FileMode.CreateNew);
                                DocumentWriterOutput.Write(fl);
                                fl.Close();
                                fl.Dispose();

                                ProgressStatusRequest(@"Document written to '" + FileName + @"'.");
                            }
                            catch (Exception ex)
                            {
                                ExceptionRequest(@"Document '" + Path.GetFileNameWithoutExtension(FileName) + @"' exception", ex);
                            }
                            finally
                            {
                                InvokeSmart(UpdateEnable);
                            }
                        });
                    }
                    else ExceptionRequest(@"Unable to detect document writer for file type '" + Path.GetFileNameWithoutExtension(FileName) + @"'.");
                }
            }
        }

        void bt_Print_Click(object sender, EventArgs e)
        {
            PrintDialog pdlg = new PrintDialog();
            pdlg.AllowPrintToFile = true;
            pdlg.AllowSelection = false;
            pdlg.AllowSomePages = true;

            // The print document uses copies of the preview pages taken when the button is
            // clicked, drawn over the whole page bounds with margins ignored.
            pdlg.Document = BitmapArrayPrintDocument(true, (~DocumentWriterDisplay.Pages).CloneSmart());

            DialogResult dr = pdlg.ShowDialog();
            if (dr == DialogResult.OK)
            {
                pdlg.Document.BeginPrint += (ss, ee) => ProgressStatusRequest(@"Printing document ...");
                pdlg.Document.EndPrint += (ss, ee) => ProgressStatusRequest(@"Document sent to '" + pdlg.Document.PrinterSettings.PrinterName + @"'.");

                pdlg.Document.Print();
            }
        }

        void emt_UpdateData_ValidationEvent(object sender, EventArgs e)
        {
            // Runs on the worker; a pending event is skipped when the control is not loaded or has
            // been paused meanwhile.
            if (Loaded && !Pause)
            {
                UpdateData();
            }
        }

        void es_UpdateData_ValidationEvent(object sender, EventArgs e)
        {
            // Forwards the synchronizer's validation to the worker; nothing happens when no worker
            // exists.
            if (emt_UpdateData != null) emt_UpdateData.Invoke();
        }

        void StarShotDocumentor_DataModified(object sender, EventArgs e)
        {
            // Parameter edits in the documentor regenerate the report only while auto update is
            // on.
            if (UpdateDataOnParameterModified)
            {
                InvalidateData();
            }
        }

#endregion events

#region StarShotDocumentor events

        /// <summary>
        /// Prints one bitmap per page, scaled into the page bounds or, when margins are kept, the
        /// margin bounds. The page counter lives in the closure: with 3 bitmaps the calls draw
        /// pages 0, 1 and 2 and set HasMorePages to true, true and false.
        /// </summary>
        public static PrintDocument BitmapArrayPrintDocument(bool IgnorePageMargins, params Bitmap[] Bitmap)
        {
            var pd = new PrintDocument();
            int PageNumber = 0;

            pd.PrintPage += (ss, ee) =>
            {
                if (PageNumber >= 0 && PageNumber < Bitmap.Length)
                {
                    ee.Graphics.DrawImage(Bitmap[PageNumber], IgnorePageMargins ? ee.PageBounds : ee.MarginBounds);
                    PageNumber++;
                    ee.HasMorePages = PageNumber < Bitmap.Length;
                }
                else ee.HasMorePages = false;
                return;
            };
            return pd;
        }

#endregion StarShotDocumentor events
    }
}
