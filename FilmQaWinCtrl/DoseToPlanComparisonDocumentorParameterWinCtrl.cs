/*
 * Edits a dose-to-plan comparison report's parameter object in a WinForms panel: footer text,
 * customer logo, page margin, single-page mode, image origination factor, color channels,
 * comparison map and chart list. Most values pass through a private property that writes to the
 * bound parameter unless UpdateDataFromParameter is running, and then mirrors the value into its
 * control. When the parameter raises DataModified, UpdateDataFromParameter pulls the values back
 * into the controls with those writes held back. Boolean guard flags stop the two directions and
 * the layout pass from re-entering one another. The selected comparison mapping can supply its own
 * parameter panel, which is swapped in after Load and laid out in the right-hand column; the
 * context menus are refilled each time they open, so their items show current values.
 */
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    public class DoseToPlanComparisonDocumentorParameterWinCtrl : BaseControl
    {
        /// <summary>
        /// Registers an icon file handler as a bitmap handler; the overload below does the work.
        /// </summary>
        private static void BitmapFileHandler_Add () => BitmapFileHandler_Add (new BitmapFileHandlerIcon ());
        /// <summary>
        /// Adds the handler to the known bitmap readers and writers, then lists its first declared
        /// extension in the bitmap file dialogs unless that extension is already there, so
        /// registering twice adds no duplicate dialog entry. Indexing [0] needs the handler type to
        /// declare at least one extension.
        /// </summary>
        private static void BitmapFileHandler_Add (IFileHandler<Bitmap> BitmapFileHandler)
        {
            FileHandlerColl.AddToKnown
                <Bitmap>
                (BitmapFileHandler);

            var type = BitmapFileHandler.GetType ();
            var extension = FileExtensionAttribute.GetExtensions (type) [0];

            if (FileDialogs.PathManagerBitmap.ExtAlternative.IndexOf (extension) < 0)
                FileDialogs.PathManagerBitmap.ExtAlternativeAdd (extension, type.DisplayName ());

        }

        /// <summary>
        /// Runs once per application domain, before the first instance is built, so the logo open
        /// and save dialogs used below already offer the icon format.
        /// </summary>
        static DoseToPlanComparisonDocumentorParameterWinCtrl ()
        {
            BitmapFileHandler_Add ();
        }

        /// <summary>
        /// Factors offered in the image origination menu. They must stay in ascending order,
        /// because DocumentImageOriginFactorIcon picks the first threshold the factor does not
        /// exceed.
        /// </summary>
        private static float[] DocumentImageOriginFactorPreDef = new float[] { 1, 1.2f, 1.5f, 2, 3, 4, 5, 6 };
        /// <summary>
        /// Maps a factor to one of eight scaling icons by upper bounds. For example, 1.3 fails
        /// &lt;= 1 and &lt;= 1.2 but passes &lt;= 1.5, so it gets Scaling2. A factor below 1 gets
        /// Scaling0, and anything above 5, including the offered 6, gets Scaling7.
        /// </summary>
        private static Icon DocumentImageOriginFactorIcon (float Factor)
        {
            if (Factor <= DocumentImageOriginFactorPreDef [0]) return Icons.PreDef.Scaling0;
            if (Factor <= DocumentImageOriginFactorPreDef [1]) return Icons.PreDef.Scaling1;
            if (Factor <= DocumentImageOriginFactorPreDef [2]) return Icons.PreDef.Scaling2;
            if (Factor <= DocumentImageOriginFactorPreDef [3]) return Icons.PreDef.Scaling3;
            if (Factor <= DocumentImageOriginFactorPreDef [4]) return Icons.PreDef.Scaling4;
            if (Factor <= DocumentImageOriginFactorPreDef [5]) return Icons.PreDef.Scaling5;
            if (Factor <= DocumentImageOriginFactorPreDef [6]) return Icons.PreDef.Scaling6;
            else return Icons.PreDef.Scaling7;
        }


        /// <summary>
        /// Builds the child controls, wires their events and only then binds the parameter. The
        /// order matters: the Parameter setter runs UpdateDataFromParameter, which writes into
        /// these controls, so they must exist first.
        /// </summary>
        public DoseToPlanComparisonDocumentorParameterWinCtrl (IDoseToPlanComparisonDocumentorParameter Parameter)
        {

            cbi_BitmapComparerMappings = new ComboBoxImageWinCtrl ();
            bcl_BitmapComparerMappings = new BaseControlLabelled (cbi_BitmapComparerMappings, "comparison map used for images")
            {
                SizeAutoAdapt = true
            };
            bt_CustomerLogo = new ButtonWinCtrl (Icons.PreDef.FolderOpen)
            {
                ImagePadding = ButtonImagePadding,
                PushButtonMode = false
            };
            bt_PageForceSingle = new ButtonWinCtrl ()
            {
                ImagePadding = ButtonImagePadding,
                PushButtonMode = false
            };
            bt_DocumentImageOptions = new ButtonWinCtrl ()
            {
                ImagePadding = ButtonImagePadding,
                PushButtonMode = false
            };
            // The channel selector offers R, G and B. It allows up to three channels and at least
            // one, so an empty selection cannot arise here.
            ccs_ColorChannel = new ColorChannelSelectorWinCtrl ()
            {
                ColorChannelsAvailable = ColorsRGB.RGB.ToColorChannels (),
                ColorChannelMax = 3,
                ColorChannelsEmptyAllowed = false
            };
            // The logo, single-page and origination buttons sit in one horizontal row with the
            // channel selector. That row is not added as a child directly; it is hosted as the
            // label counter control of the chart list below.
            ca_DocumentImages = new ControlArrayWinCtrl (Orientation.Horizontal, bt_CustomerLogo, bt_PageForceSingle, bt_DocumentImageOptions, ccs_ColorChannel);
            tb_TextUserDef = new TextBox () { Multiline = true, ScrollBars = ScrollBars.Vertical };
            bcl_TextUserDef = new BaseControlLabelled (tb_TextUserDef, "footer text")
            {
                SizeAutoAdapt = true,
                ToolTip_Caption = "report footer text"
            };
            cbl_DocumentImages = new CheckBoxListWinCtrl (false)
            {
                OfferFlagSingleSelectionMode = true,
                SizeAutoAdapt = false
            };
            cbl_DocumentImages.BaseControlLabelled.Text = "comparison charts";
            cbl_DocumentImages.BaseControlLabelled.LabelCounterWinCtrl_AssignLabelHeight = false;
            cbl_DocumentImages.BaseControlLabelled.LabelCounterWinCtrl_dY = 1;
            // Places the button row on the chart list's label line, with a vertical offset of 1
            // and without taking the label height.
            cbl_DocumentImages.BaseControlLabelled.LabelCounterControl = ca_DocumentImages;
            // The labels pair each chart enum value with its display name; DocumentImagesAtControl
            // relies on each label's object being that enum value.
            cbl_DocumentImages.Labels = DoseToPlanComparisonDocumentorParameterWinCtrl.GetLabels ();
            pd_Margin = new PaddingWinCtrl ()
            {
                LabelPrefix = "margin",
                SizeAutoAdapt = true
            };

            // Only these three controls are added to this panel directly; the button row appears
            // through the chart list's label and the mapping panel is added later.
            Controls_Add (bcl_TextUserDef);
            Controls_Add (bcl_BitmapComparerMappings);
            Controls_Add (cbl_DocumentImages);


            // Each button gets a menu whose Opening handler refills the items every time, so
            // entries such as checked states and the logo copy or paste availability match the
            // current state.
            bt_PageForceSingle.ContextMenuStrip = ContextMenuStripNew (Bt_PageForceSingle_ContextMenuStrip_Opening);
            bt_CustomerLogo.ContextMenuStrip = ContextMenuStripNew (Bt_CustomerLogo_ContextMenuStrip_Opening); ;
            bt_DocumentImageOptions.ContextMenuStrip = ContextMenuStripNew (Bt_DocumentImageOptions_ContextMenuStrip_Opening); ;
            // The channel selector owns its menu; this handler only appends extra items to it.
            ccs_ColorChannel.ContextMenuStrip_Opening += Ccs_ColorChannel_ContextMenuStrip_Opening;

            Load += This_Load;
            SizeChanged += UpdateControl;
            // Subscribes to the constructor argument directly. The Parameter setter removes and
            // re-adds the same handler, so one subscription remains afterwards.
            Parameter.DataModified += Parameter_DataModified;

            bt_CustomerLogo.Click += Bt_CustomerLogo_Click;
            pd_Margin.ValueChanged += Pd_Margin_ValueChanged;
            bt_DocumentImageOptions.StateChanged += Bt_DocumentImageOptions_StateChanged;
            bt_PageForceSingle.Click += Bt_PageForceSingle_Click;
            ccs_ColorChannel.ColorChannelsChanged += Ccs_ColorChannel_ColorChannelsChanged;
            cbi_BitmapComparerMappings.SelectedIndexChanged += Cbi_BitmapComparerMappings_SelectedIndexChanged; ;
            cbl_DocumentImages.FlagCheck += Cbl_DocumentImages_FlagCheck;
            tb_TextUserDef.TextChanged += Tb_TextUserDef_TextChanged;
            tb_TextUserDef.KeyPress += Tb_TextUserDef_KeyPress;

            // Runs the setter of BitmapComparerMappingsAvailableAtControl before any parameter is
            // bound: with null it clears the combo box and sets the selected index to -1.
            BitmapComparerMappingsAvailableAtControl = null;
            // Triggers UpdateDataFromParameter, the tool tips and ParameterChanged through the
            // setter.
            this.Parameter = Parameter;
            // If the parameter has no logo, the setter swaps in the default icon bitmap. Because
            // UpdateDataFromParameterActive is false again at this point, it also stores that
            // bitmap's CloneSmart result on the parameter.
            if (CustomerLogo == null)
                CustomerLogo = null;
            // Reads Parameter directly, so it needs the parameter bound just above.
            UpdateButtons ();
        }

        /// <summary>
        /// Set when the footer box text changes. The TextUserDef getter then copies the box text
        /// into the parameter on its next outer read.
        /// </summary>
        private bool TextUserDefInvalidated = false;
        /// <summary>
        /// Re-entry guard for the Parameter setter.
        /// </summary>
        bool ParameterActive = false;
        /// <summary>
        /// Re-entry guard for the BitmapComparerMappingIndexSelected setter. Setting the combo box
        /// SelectedIndex raises SelectedIndexChanged, whose handler calls that setter again.
        /// </summary>
        bool BitmapComparerMappingIndexSelectedActive = false;
        /// <summary>
        /// Marks a TextUserDef getter call in progress, so a nested read triggered by its own write
        /// to the parameter does not flush again.
        /// </summary>
        private bool TextUserDefActiv = false;
        /// <summary>
        /// Re-entry guard for UpdateControl. Resizing this control inside layout raises
        /// SizeChanged, which calls UpdateControl again.
        /// </summary>
        bool UpdateControlActive = false;
        /// <summary>
        /// While true, the property setters only update controls and not the parameter, and the
        /// control event handlers return early.
        /// </summary>
        bool UpdateDataFromParameterActive = false;
        /// <summary>
        /// Stops a DataModified raised during a refresh from starting another nested refresh.
        /// </summary>
        bool Parameter_DataModified_Active = false;

        /// <summary>
        /// Builds one label per chart enum value, each holding the display name and the value. In
        /// StartingEasy startup mode the plan dose map overlay value is removed first, so it is not
        /// offered.
        /// </summary>
        private static StringWithObject [] GetLabels ()
        {
            var values = Enum.GetValues (typeof (DoseToPlanComparisonDocumentImages)) as DoseToPlanComparisonDocumentImages [];
            if (BaseControl.StartupMode == StartupMode.StartingEasy)
            {
                // no DoseMapOverlayImage offered
                values = values.Remove (s => s == DoseToPlanComparisonDocumentImages.PlanDoseMapOverlayImage);
            }
            var o = values.Convert (cdix => new StringWithObject (cdix.DisplayName (), cdix));
            return o;
        }

        #region Externals

        /// <summary>
        /// data association
        /// </summary>
        public IDoseToPlanComparisonDocumentorParameter Parameter
        {
            get => Parameter_;
            set
            {
                // Ignores nested assignments and reassigning the same instance, which would
                // otherwise refresh all controls for nothing.
                if (ParameterActive || value == Parameter_)
                    return;
                ParameterActive = true;
                try
                {
                    // Moves the DataModified subscription from the old parameter to the new one.
                    // Removing before adding leaves a single subscription even when the handler
                    // was already attached, as in the constructor.
                    if (Parameter_ != null)
                        Parameter_.DataModified -= Parameter_DataModified;
                    Parameter_ = value;
                    if (Parameter_ != null)
                    {
                        Parameter_.DataModified -= Parameter_DataModified;
                        Parameter_.DataModified += Parameter_DataModified;
                    }
                    // Any exception from the refresh is reported through ExceptionRequest instead
                    // of being thrown, and the guard is cleared in finally.
                    UpdateDataFromParameter ();
                    UpdateToolTips ();
                    ParameterChanged?.Invoke (this, EventArgs.Empty);
                }
                catch (Exception exc) { ExceptionRequest ($"{nameof (DoseToPlanComparisonDocumentorParameterWinCtrl)}.{nameof (Parameter)}.set: Exception assigning parameter = {value}.", exc); }
                finally { ParameterActive = false; }
            }
        }
        IDoseToPlanComparisonDocumentorParameter Parameter_ = null;

        public event EventHandler ParameterChanged;


        /// <summary>
        /// ask for data storage, if user sugests a change
        /// </summary>
        public event EventHandler ParameterModified;

        #region Parameter access

        /// <summary>
        /// Reads the logo from the parameter. The setter replaces null with the default icon
        /// bitmap, stores value.CloneSmart() on the parameter unless a refresh is running, and
        /// shows the uncloned value on the button.
        /// </summary>
        Bitmap CustomerLogo
        {
            get => Parameter?.CustomerLogo;
            set
            {
                if (value == null)
                    value = IconDefault.ToBitmap (IconSize.Size057);
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.CustomerLogo = value.CloneSmart ();
                bt_CustomerLogo.Image = value;
            }
        }

        /// <summary>
        /// Has no control of its own; the setter only forwards the value to the parameter.
        /// </summary>
        Size PageSize
        {
            get => Parameter != null ? Parameter.PageSize : Size.Empty;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.PageSize = value;
            }
        }
        /// <summary>
        /// Without a parameter, the getter falls back to the margin control's value.
        /// </summary>
        Padding PageMargin
        {
            get => Parameter != null ? Parameter.PageMargin : pd_Margin.Value;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.PageMargin = value;
                pd_Margin.Value = value;
            }
        }
        /// <summary>
        /// Without a parameter, the getter reads the button state. The setter also refreshes the
        /// tool tips, since the button caption states the current mode.
        /// </summary>
        bool PageForceSingle
        {
            get => Parameter != null ? Parameter.PageForceSingle : bt_PageForceSingle.State;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.PageForceSingle = value;
                bt_PageForceSingle.State = value;
                UpdateToolTips ();
            }
        }

        /// <summary>
        /// Stored only on the parameter. The tool tips are refreshed because the single-page
        /// caption shows this block size.
        /// </summary>
        Size DocumentImageBlockSizePreferred
        {
            get => Parameter != null ? Parameter.DocumentImageBlockSizePreferred : Size.Empty;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.DocumentImageBlockSizePreferred = value;
                UpdateToolTips ();
            }
        }
        /// <summary>
        /// Without a parameter, the getter derives colors from the selector with the same ~
        /// conversion that Ccs_ColorChannel_ColorChannelsChanged uses.
        /// </summary>
        ColorsRGB Colors
        {
            get => Parameter != null ? Parameter.Colors : (~ccs_ColorChannel.ColorChannels).ToColorsRGB ();
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.Colors = value;
                ccs_ColorChannel.ColorChannels = value.ToColorChannels ();
                UpdateToolTips ();
            }
        }
        /// <summary>
        /// When writing to the parameter, reads the array back from it, so the combo box lists what
        /// the parameter holds after the assignment. Otherwise it uses CloneArray of the value. In
        /// both cases the combo box is rebuilt through BitmapComparerMappingsAvailableAtControl.
        /// </summary>
        IBitmapComparerMapping [] BitmapComparerMappingsAvailable
        {
            get => Parameter != null ? Parameter.BitmapComparerMappingsAvailable : BitmapComparerMappingsAvailableAtControl;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                {
                    Parameter.BitmapComparerMappingsAvailable = value;
                    value = Parameter.BitmapComparerMappingsAvailable;
                }
                else
                    value = value.CloneArray ();
                BitmapComparerMappingsAvailableAtControl = value;
            }
        }
        /// <summary>
        /// Without a parameter, the getter falls back to the combo box index.
        /// </summary>
        int BitmapComparerMappingIndexSelected
        {
            get => Parameter != null ? Parameter.BitmapComparerMappingIndexSelected : cbi_BitmapComparerMappings.SelectedIndex;
            set
            {
                // Because && binds tighter than ||, this returns when the value already matches
                // both the stored index and the combo box, or when a call is already in progress.
                if (value == BitmapComparerMappingIndexSelected && value == cbi_BitmapComparerMappings.SelectedIndex || BitmapComparerMappingIndexSelectedActive)
                    return;
                BitmapComparerMappingIndexSelectedActive = true;
                try
                {
                    if (!UpdateDataFromParameterActive && Parameter != null)
                        Parameter.BitmapComparerMappingIndexSelected = value;
                    // Raises SelectedIndexChanged, which calls back into this setter and is
                    // stopped by BitmapComparerMappingIndexSelectedActive. After that the mapping
                    // panel is swapped to match.
                    cbi_BitmapComparerMappings.SelectedIndex = value;
                    Update_BitmapComparerMappings_ParameterPanel ();
                }
                finally { BitmapComparerMappingIndexSelectedActive = false; }
            }
        }
        IBitmapComparerMapping BitmapComparerMappingSelected
        {
            get
            {
                var index = BitmapComparerMappingIndexSelected;
                // Returns null for an index outside the array, for example -1 when no mapping is
                // selected.
                return index >= 0 && index < BitmapComparerMappingsAvailable.LengthSafe () ? BitmapComparerMappingsAvailable [index] : null;
            }
        }
        EnumSet<DoseToPlanComparisonDocumentImages> DocumentImages
        {
            // Without a parameter, the getter reads the checked items from the list.
            get => Parameter != null ? Parameter.DocumentImages : DocumentImagesAtControl;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.DocumentImages = value;
                DocumentImagesAtControl = value;
            }
        }
        string [] TextUserDef
        {
            get
            {
                // Notes whether an outer getter call is already running, so only the outermost
                // call flushes the box text into the parameter.
                var textUserDefWasActiv = TextUserDefActiv;
                TextUserDefActiv = true;
                try
                {
                    if (Parameter != null)
                    {
                        // Copies the box text into the parameter once per edit, split at '\n'. A
                        // nested read caused by that write returns the stored lines without
                        // writing again.
                        if (TextUserDefInvalidated && !textUserDefWasActiv)
                        {
                            Parameter.TextUserDef = tb_TextUserDef.Text.Split ('\n');
                            TextUserDefInvalidated = false;
                        }
                        return Parameter.TextUserDef;
                    }

                    // Without a parameter, the getter returns the box text split the same way.
                    return tb_TextUserDef.Text.Split ('\n');
                }
                finally { TextUserDefActiv = false; }
            }
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.TextUserDef = value;
                // Setting Lines raises TextChanged, which marks the text as invalidated again.
                tb_TextUserDef.Lines = value;
            }
        }

        /// <summary>
        /// Has no control; it is false when no parameter is bound.
        /// </summary>
        bool DocumentImageKeepAspectRatio
        {
            get => Parameter != null ? Parameter.DocumentImageKeepAspectRatio : false;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.DocumentImageKeepAspectRatio = value;
                UpdateToolTips ();
            }
        }

        float DocumentImageOriginFactor
        {
            // Has no control; it is 1.0, shown as 100 %, when no parameter is bound.
            get => Parameter != null ? Parameter.DocumentImageOriginFactor : 1.0f;
            set
            {
                if (!UpdateDataFromParameterActive && Parameter != null)
                    Parameter.DocumentImageOriginFactor = value;
                UpdateToolTips ();
            }
        }
        #endregion
        #region Control access
        EnumSet<DoseToPlanComparisonDocumentImages> DocumentImagesAtControl
        {
            get
            {
                // Keeps the labels whose flag is checked and casts each label's object back to the
                // enum. For example, flags [true, false, true] select labels 0 and 2.
                var filtered = cbl_DocumentImages.Labels.Filter (cbl_DocumentImages.Flags.FilterToIndices (bx => bx)).Convert (ox => (DoseToPlanComparisonDocumentImages) (ox as StringWithObject<object>).Object);

                return new EnumSet<DoseToPlanComparisonDocumentImages> (filtered);
            }
            set
            {
                // Matches labels by display name: each label is checked exactly when its text
                // equals the display name of a value in the set.
                var DocumentImageNames = value.ToArray ().Convert (cdix => cdix.DisplayName ());
                cbl_DocumentImages.Flags = cbl_DocumentImages.Labels.Convert (ox => DocumentImageNames.IndexOf (ox.ToString ()) >= 0);
            }
        }


        #endregion
        #region Controls created

        ComboBoxImageWinCtrl cbi_BitmapComparerMappings;
        BaseControlLabelled bcl_BitmapComparerMappings;
        /// <summary>
        /// The panel supplied by the selected mapping, or null. Its Tag holds the mapping it
        /// belongs to, so the panel is not rebuilt while that mapping stays selected.
        /// </summary>
        BaseControl bc_BitmapComparerMappings_ParameterPanel;

        IBitmapComparerMapping [] BitmapComparerMappingsAvailableAtControl
        {
            get
            {
                // Rebuilds the mapping list from the combo box items' Tags and drops items whose
                // Tag is not a mapping.
                return
                    cbi_BitmapComparerMappings.Items.ToArray<ComboBoxImageItem> ().Convert (cbiix => cbiix.Tag as IBitmapComparerMapping).Filter (bcmx => bcmx != null);
            }
            set
            {
                // Remembers the currently selected mapping object, so it can be selected again
                // after the items are replaced.
                IBitmapComparerMapping BitmapComparerMappingSelected = null;
                if (cbi_BitmapComparerMappings.SelectedIndex >= 0)
                    BitmapComparerMappingSelected = (cbi_BitmapComparerMappings.Items [cbi_BitmapComparerMappings.SelectedIndex] as ComboBoxImageItem).Tag as IBitmapComparerMapping;

                cbi_BitmapComparerMappings.Items?.Clear ();

                // Makes each row as tall as the item icon.
                cbi_BitmapComparerMappings.ItemHeight = ComboBoxItemIconSize.ToInt ();

                if (!value.IsNullOrEmpty ())
                {
                    // Adds one item per mapping from BitmapComparerMappingsAvailable. Each item
                    // shows the mapping type's display icon and its capitalized display name, and
                    // keeps the mapping itself as its Tag.
                    cbi_BitmapComparerMappings.Items.AddRange 
                        (
                        BitmapComparerMappingsAvailable.Convert
                            (bcmx => new ComboBoxImageItem
                            {
                                Image = bcmx.GetType ().DisplayIcon ().ToBitmap (ComboBoxItemIconSize),
                                Text = bcmx.GetType ().DisplayName ().CapitalizeFirst (),
                                Tag = bcmx
                            }
                            ));
                    cbi_BitmapComparerMappings.DropDownWidthSetAllVisible ();
                    // Reselects the earlier mapping by identity. If it was B and the new list is
                    // [A, B, C], the index is 1; if B is gone, IndexOf gives -1, Max(0) turns it
                    // into 0, and the first item is selected.
                    cbi_BitmapComparerMappings.SelectedIndex = BitmapComparerMappingSelected != null ? BitmapComparerMappingsAvailable.IndexOf (BitmapComparerMappingSelected).Max (0) : 0;
                    // Pushes the index through the property, which also writes it to the parameter
                    // when allowed and swaps the panel.
                    BitmapComparerMappingIndexSelected = cbi_BitmapComparerMappings.SelectedIndex;
                }
                else
                    BitmapComparerMappingIndexSelected = -1;

                Update_BitmapComparerMappings_ParameterPanel ();
            }
        }


        BaseControlLabelled bcl_TextUserDef;
        TextBox tb_TextUserDef;

        public CheckBoxListWinCtrl cbl_DocumentImages;


        ButtonWinCtrl bt_CustomerLogo;
        ButtonWinCtrl bt_PageForceSingle;
        ButtonWinCtrl bt_DocumentImageOptions;
        ColorChannelSelectorWinCtrl ccs_ColorChannel;

        ControlArrayWinCtrl ca_DocumentImages;


        PaddingWinCtrl pd_Margin;

        #endregion
        #endregion
        #region Control Updaters

        /// <summary>
        /// Lays out two columns of equal width. The chart list fills the left column; the right
        /// column holds the mapping combo box at the top, then the mapping panel if there is one,
        /// then the footer text.
        /// </summary>
        void UpdateControl ()
        {
            if (UpdateControlActive)
                return;
            UpdateControlActive = true;
            SuspendLayout ();
            try
            {
                // Minimum client size. For example, dX = dY = 4 gives 2 * 4 + 1 = 9, so the layout
                // works on at least a 9 x 9 area; the floor of 5 applies for very small gaps.
                var ss = Math.Max (2 * Math.Max (dX, dY) + 1, 5);
                // overall available rectangle
                var rc = DrawingFormsExtensions.ToRectangle (
                    base.ClientRectangle.TopLeft (),
                    base.ClientRectangle.Size.Max (new Size (ss, ss)));

                {
                    // Each cell in the button row is the item icon size plus the button padding;
                    // the row is as wide as that cell times the number of row controls.
                    var sz = ComboBoxItemIconSize.ToSize ().Inflate (ButtonImagePadding);
                    ca_DocumentImages.ControlsPreferredSize = sz;
                    ca_DocumentImages.Size = new Size (sz.Width * ca_DocumentImages.ClientControls.Length, sz.Height);
                }

                // Column width after one gap. For example, a width of 401 with dX 4 gives (401 - 4
                // - 1) / 2 = 198.
                var dxLabel = (rc.Width - dX - 1) / 2;

                bcl_BitmapComparerMappings.Size = new Size (dxLabel, rc.Height);
                bcl_BitmapComparerMappings.Location = new Point (rc.Right - dxLabel, rc.Top);
                // Tracks the next free y position in the right column as each control is placed.
                var yBottom1 = bcl_BitmapComparerMappings.Bottom + dY;
                if (bc_BitmapComparerMappings_ParameterPanel != null)
                {
                    bc_BitmapComparerMappings_ParameterPanel.Size = new Size (dxLabel, rc.Height);
                    bc_BitmapComparerMappings_ParameterPanel.Location = new Point (bcl_BitmapComparerMappings.Left, yBottom1);
                    yBottom1 = bc_BitmapComparerMappings_ParameterPanel.Bottom + dY;
                }

                // The footer box height is its label height plus about 3.6 text lines measured
                // with the box font, capped by the space left below the right column's upper
                // controls.
                bcl_TextUserDef.Size = new Size (dxLabel, 
                    (rc.Bottom - yBottom1).Min (bcl_TextUserDef.LabelHeight () + (3.6f * Graphics.MeasureString ("123", tb_TextUserDef.Font).Height).ToIntMax ()));

                bcl_TextUserDef.Location = new Point (bcl_BitmapComparerMappings.Left, yBottom1);

                var yBottom25 = bcl_TextUserDef.Bottom + dY;
                // Takes the lower of the footer bottom plus the gap and the mapping panel bottom,
                // so the left column can match the right column's height.
                yBottom1 = bc_BitmapComparerMappings_ParameterPanel == null ? yBottom25 :
                    yBottom25.Max (bc_BitmapComparerMappings_ParameterPanel.Bottom);

                var xl = rc.Left;
                var yBottom2 = yBottom1;


                // With SizeAutoAdapt, the chart list ends where the right column ends; otherwise
                // it takes the full height.
                cbl_DocumentImages.Size = new Size (dxLabel, SizeAutoAdapt ? yBottom2 : rc.Height);
                cbl_DocumentImages.Location = new Point (xl, rc.Top);

                xl = cbl_DocumentImages.Right + dX;

                var yBottom = cbl_DocumentImages.Bottom;
                // Fits the whole control to its content. The SizeChanged this raises re-enters
                // UpdateControl and is stopped by UpdateControlActive.
                if (SizeAutoAdapt)
                    Size = SizeFromClientSize (new Size (rc.Width, yBottom - rc.Top));


            }
            catch (Exception exc) { ExceptionRequest ($"{nameof (BitmapComparerParameterAbsoluteWinCtrl)}.{nameof (UpdateControl)}: Exception assigning controls size and locations.", exc); }
            finally { UpdateControlActive = false; ResumeLayout (); }
        }
        /// <summary>
        /// Adapter so SizeChanged can call the layout.
        /// </summary>
        void UpdateControl (object sender, EventArgs args) => UpdateControl ();


        /// <summary>
        /// Copies every parameter value into the controls through the same properties, with
        /// UpdateDataFromParameterActive set so the setters do not write back and the control
        /// handlers ignore the events this raises.
        /// </summary>
        void UpdateDataFromParameter ()
        {
            if (UpdateDataFromParameterActive)
                return;
            UpdateDataFromParameterActive = true;
            try
            {
                var p = Parameter;
                CustomerLogo = p.CustomerLogo;
                PageSize = p.PageSize;
                PageMargin = p.PageMargin;
                PageForceSingle = p.PageForceSingle;
                Colors = p.Colors;

                // Sets the mapping list before the selected index, so the index refers to the new
                // combo box items.
                BitmapComparerMappingsAvailable = p.BitmapComparerMappingsAvailable;
                BitmapComparerMappingIndexSelected = p.BitmapComparerMappingIndexSelected;

                DocumentImages = p.DocumentImages;
                DocumentImageKeepAspectRatio = p.DocumentImageKeepAspectRatio;
                // Sets the footer box directly instead of going through TextUserDef.
                tb_TextUserDef.Lines = p.TextUserDef;
                UpdateButtons ();
            }
            finally { UpdateDataFromParameterActive = false; }
        }

        /// <summary>
        /// Rebuilds every caption from the current values. Factors use the "0 %" format, which
        /// multiplies by 100, so 1.5 appears as "150 %".
        /// </summary>
        void UpdateToolTips()
        {
            // Reads the block size and row and column limits straight from Parameter, so it needs
            // a bound parameter.
            bt_PageForceSingle.ToolTip_Caption =
                $"Force single page output" +
                $"\nClick to switch to {(!PageForceSingle ? "Single page only" : "Any page number")}" +
                $"\nRight click to select maximum number of imnage rows and columns." +
                $"\n" +
                $"\nSelected: {(PageForceSingle ? "Single page only" : "Any page number")}" +
                $"\n  Image block size {Parameter.DocumentImageBlockSizePreferred.Width.ToString ()} x {Parameter.DocumentImageBlockSizePreferred.Height.ToString ()} (H x V)" +
                $"\n  Maximum block size {Parameter.DocumentImagesPerRowMax.ToString ()} x {Parameter.DocumentImagesPerColumnMax.ToString ()} (H x V)";

            bt_DocumentImageOptions.ToolTip_Caption =
                $"Image origination size" +
                $"\nThe bigger the size of the original image the more details are included." +
                $"\nToo fine details might not be shown by the output device (printer)." +
                $"\n" +
                $"\nSelected: {DocumentImageOriginFactor.ToString ("0 %")}";

            bt_CustomerLogo.ToolTip_Caption = "Left top logo" +
             "\nClick to load logo image from file." +
             "\nRight click for additional options.";

            bcl_BitmapComparerMappings.ToolTip_Caption = "Select comparsion maps included in the documentation.";

            cbl_DocumentImages.BaseControlLabelled.ToolTip_Caption = "Select the chart types included in the documentation.";

            // Lists the selected channels, derived with ~ as elsewhere, as lower-case display
            // names joined by ", " with the first letter capitalized.
            ccs_ColorChannel.ToolTip_Caption =
                $"Color channels" +
                $"\nComparison maps for the selected colors to be added to the document." +
                $"\n" +
                $"\nSelected: {(~ccs_ColorChannel.ColorChannels).Convert(ccx=>ccx.DisplayName().ToLower()).Concat(", ").CapitalizeFirst()}";
        }

        /// <summary>
        /// Picks the origination icon by factor threshold and the page icon by mode: DocNew for
        /// single page, DocTriple otherwise. The bitmaps are built first and only assigned to the
        /// buttons inside the InvokeSmart delegate.
        /// </summary>
        void UpdateButtons ()
        {
            var img_DocumentImageOptions = DocumentImageOriginFactorIcon (Parameter.DocumentImageOriginFactor).ToBitmap (ComboBoxItemIconSize);
            var img_PageForceSingle = (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocNew : Resources.Icons.PreDef.DocTriple).ToBitmap (ComboBoxItemIconSize);

            InvokeSmart (delegate 
            {
                bt_PageForceSingle.Image = img_PageForceSingle;
                bt_DocumentImageOptions.Image = img_DocumentImageOptions;
            });
        }

        void Update_BitmapComparerMappings_ParameterPanel ()
        {
            // Does nothing before the control has loaded; This_Load calls it again once loading is
            // done.
            if (!Loaded)
                return;

            var bcm = BitmapComparerMappingSelected;
            // Keeps the current panel when it already belongs to the selected mapping, comparing
            // by reference.
            if (bc_BitmapComparerMappings_ParameterPanel != null && bc_BitmapComparerMappings_ParameterPanel.Tag == bcm) return;
            if (bc_BitmapComparerMappings_ParameterPanel != null)
            {
                // Removes the old panel and detaches its change handler, so edits in a panel no
                // longer shown cannot mark the parameter as changed.
                Controls_Remove (bc_BitmapComparerMappings_ParameterPanel);
                if (bc_BitmapComparerMappings_ParameterPanel is BitmapComparerParameterBaseWinCtrl)
                    (bc_BitmapComparerMappings_ParameterPanel as BitmapComparerParameterBaseWinCtrl).ParameterChanged -= Bc_BitmapComparerMappings_ParameterPanel_ParameterChanged;
            }
            
            if (bcm != null)
            {
                // Takes the panel the mapping provides, tags it with the mapping, lets it size
                // itself, adds it, and forwards its ParameterChanged when it is a
                // BitmapComparerParameterBaseWinCtrl.
                bc_BitmapComparerMappings_ParameterPanel = bcm.ParameterPanel;
                if (bc_BitmapComparerMappings_ParameterPanel != null)
                {
                    bc_BitmapComparerMappings_ParameterPanel.Tag = bcm;
                    bc_BitmapComparerMappings_ParameterPanel.SizeAutoAdapt = true;
                    Controls_Add (bc_BitmapComparerMappings_ParameterPanel);
                    if (bc_BitmapComparerMappings_ParameterPanel is BitmapComparerParameterBaseWinCtrl)
                        (bc_BitmapComparerMappings_ParameterPanel as BitmapComparerParameterBaseWinCtrl).ParameterChanged += Bc_BitmapComparerMappings_ParameterPanel_ParameterChanged;
                }
                
            }

            // Lays everything out again, since the right column's contents have changed.
            UpdateControl ();
        }


        #endregion
        #region EventProcessing
        #region context menu items
        /// <summary>
        /// Builds a new array on each access: one item per predefined factor, showing its icon and
        /// percent text. A click sets Parameter.DocumentImageOriginFactor directly rather than
        /// through the private property. The last two arguments compare the factor with the current
        /// one and test that a parameter is bound.
        /// </summary>
        ToolStripMenuItem [] MenuItems_ImageOrigination =>
            DocumentImageOriginFactorPreDef.Convert (fx =>
                ToolStripMenuItemNew (DocumentImageOriginFactorIcon (fx).ToBitmap (ToolStripMenuItemIconSize),
                    fx.ToString ("0 %"), (ss, ee) => Parameter.DocumentImageOriginFactor = fx,
                    Parameter.DocumentImageOriginFactor == fx, Parameter != null));

        // adds the image origination menu
        public int AddMenuItem_ImageOrigination (ToolStripItemCollection tsic, int pos)
        {
            // Counts the items before adding, so the return value is how many items this call
            // appended.
            var cnt = tsic.Count;
            pos = Math.Max (0, Math.Min (cnt, pos));
            var Parameter = this.Parameter;

            // Appends a single item whose caption shows the current factor and whose sub-items are
            // the predefined factors.
            tsic.Add (ToolStripMenuItemNew (DocumentImageOriginFactorIcon (Parameter.DocumentImageOriginFactor).ToBitmap (ToolStripMenuItemIconSize),
                    $"Oversize factor image origination ({Parameter.DocumentImageOriginFactor.ToString ("0 %")})", MenuItems_ImageOrigination));

            return tsic.Count - cnt;
        }

        // adds the block size menu
        public int AddMenuItem_ImageBlock (ToolStripItemCollection tsic, int pos)
        {
            // Counts the items before adding, so the return value is how many items this call
            // appended.
            var cnt = tsic.Count;
            pos = Math.Max (0, Math.Min (cnt, pos));
            var Parameter = this.Parameter;

            // A toggle between single-page and any page count; its icon and text describe the mode
            // a click switches to.
            tsic.Add (ToolStripMenuItemNew (
                (Parameter.PageForceSingle ?  Resources.Icons.PreDef.DocTriple : Resources.Icons.PreDef.DocNew).ToBitmap (ToolStripMenuItemIconSize),
                Parameter.PageForceSingle ? "Allow any page size" : "Force single page",
                (ss,ee)=>PageForceSingle = !PageForceSingle));

            tsic.SeparatorAdd ();
            // A matrix size picker that starts at the preferred block size and is bounded by the
            // row and column maxima. Choosing a size stores it and also switches single-page mode
            // off.
            tsic.Add (MatrixSizeWinCtrl.ToolStrip ("Images",
                    new Size (Parameter.DocumentImagesPerRowMax, Parameter.DocumentImagesPerColumnMax),
                    Parameter.DocumentImageBlockSizePreferred,
                    (ss, ee) =>
                    {
                        var msdwc = ss as MatrixSizeWinCtrl;
                        DocumentImageBlockSizePreferred = msdwc.MatrixSize;
                        PageForceSingle = false;
                    }));

            return tsic.Count - cnt;
        }



        /// <summary>
        /// Refills the logo menu each time it opens with open, save, copy, paste and reset items.
        /// </summary>
        void Bt_CustomerLogo_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
        {
            var tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear ();
            tsic.Add (ToolStripMenuItemNew (
                Icons.PreDef.FolderOpen.ToBitmap (ToolStripMenuItemIconSize), "Open logo from file",
                (ss, ee) => Bt_CustomerLogo_Click (this, EventArgs.Empty)));

            tsic.Add (ToolStripMenuItemNew (
                Icons.PreDef.DiskSave.ToBitmap (ToolStripMenuItemIconSize), "Save logo as …",
                (ss, ee) =>
                {
                    var sfd = FileDialogs.BitmapFileSaveDialog;
                    if (sfd.ShowDialog () == DialogResult.OK)
                    {
                        try
                        {
                            // Saves with the first known writer for the chosen extension and falls
                            // back to Bitmap.Save; failures are reported, not thrown.
                            var ext = Path.GetExtension (sfd.FileName);
                            var readers = FileHandlerColl.GetKnownWriter<Bitmap> (ext);
                            if (!readers.IsNullOrEmpty ())
                                readers [0].Writer (CustomerLogo, sfd.FileName);
                            else
                                CustomerLogo.Save (sfd.FileName);
                            ProgressStatusRequest ($"Customer logo saved to '{sfd.FileName}'.");
                        }
                        catch (Exception exc)
                        { ExceptionRequest ($"{nameof (DoseToPlanComparisonDocumentorParameterWinCtrl)}: Exception saving customer logo image to '{sfd.FileName}'.", exc); }
                    }
                }));
            tsic.SeparatorAdd ();

            // Copy is enabled only while a logo exists, and paste only while the clipboard holds a
            // bitmap.
            tsic.Add (ToolStripMenuItemNew (
                Icons.PreDef.DocDouble.ToBitmap (ToolStripMenuItemIconSize), "Copy logo",
                (ss, ee) => Clipboard.SetImage (CustomerLogo), false, CustomerLogo != null));
            tsic.Add (ToolStripMenuItemNew (
                Icons.PreDef.Paste.ToBitmap (ToolStripMenuItemIconSize), "Paste logo",
                (ss, ee) =>
                {
                    if (Clipboard.ContainsData (DataFormats.Bitmap))
                        CustomerLogo = Clipboard.GetData (DataFormats.Bitmap) as Bitmap;
                    else
                        ExceptionRequest ("Clipboard data are not convertible into an image.");
                }, false, Clipboard.ContainsData (DataFormats.Bitmap)));

            tsic.SeparatorAdd ();
            // Reset shows and stores the default icon bitmap, the same one the CustomerLogo setter
            // substitutes for null.
            tsic.Add (ToolStripMenuItemNew (IconDefault.ToBitmap (ToolStripMenuItemIconSize, false), "Reset",
                (ss, ee) => CustomerLogo = IconDefault.ToBitmap (IconSize.Size057)));

            // Cancels opening when no items were added, so an empty menu never shows.
            e.Cancel = tsic.Count == 0;
        }
        void Bt_DocumentImageOptions_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
        {
            var tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear ();
            // Uses the predefined factor items themselves as the menu content.
            MenuItems_ImageOrigination.AddTo (tsic);
            e.Cancel = tsic.Count == 0;
        }
        void Bt_PageForceSingle_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
        {
            var tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear ();
            // Passes the current count as the position, so the block items are appended at the
            // end.
            AddMenuItem_ImageBlock (tsic, tsic.Count);
            e.Cancel = tsic.Count == 0;
        }
        void Ccs_ColorChannel_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
        {
            // Does not clear the list, so the separator and the two RGB items are appended after
            // whatever the selector's menu already holds.
            var tsic = (sender as ContextMenuStrip).Items;
            tsic.SeparatorAdd ();
            ccs_ColorChannel.AddMenuItem_InvertSelectRGB (tsic, tsic.Count);
            ccs_ColorChannel.AddMenuItem_SingleColorChannelOnly (tsic, tsic.Count);
        }
        #endregion
        #region MouseDown


        /// <summary>
        /// Loads one file with the first known reader for its extension and falls back to the
        /// Bitmap constructor. It then raises ParameterModified so the host can store the change;
        /// failures are reported instead of thrown.
        /// </summary>
        void Bt_CustomerLogo_Click (object sender, EventArgs e)
        {
            var ofd = FileDialogs.BitmapFileSelectionDialog;
            ofd.Multiselect = false;
            if (ofd.ShowDialog () == DialogResult.OK)
            {
                try
                {
                    var ext = Path.GetExtension (ofd.FileName);
                    var readers = FileHandlerColl.GetKnownReader<Bitmap> (ext);
                    if (!readers.IsNullOrEmpty ())
                        CustomerLogo = readers [0].Reader (ofd.FileName);
                    else
                    CustomerLogo = new Bitmap (ofd.FileName);
                    ParameterModified?.Invoke (this, EventArgs.Empty);
                }
                catch (Exception exc)
                { ExceptionRequest ($"{nameof (DoseToPlanComparisonDocumentorParameterWinCtrl)}: Exception loading customer logo image from '{ofd.FileName}'.", exc); }
            }
        }

        /// <summary>
        /// Any change of the button state opens its factor menu near the mouse pointer, moved by
        /// ContextMenuStripOffset.
        /// </summary>
        void Bt_DocumentImageOptions_StateChanged (object sender, EventArgs e)
        {
            bt_DocumentImageOptions.ContextMenuStrip.Show (Control.MousePosition.Add (ContextMenuStripOffset));
        }
        /// <summary>
        /// A left click opens the same menu as a right click.
        /// </summary>
        void Bt_PageForceSingle_Click (object sender, EventArgs e)
        {
            bt_PageForceSingle.ContextMenuStrip.Show (Control.MousePosition.Add (ContextMenuStripOffset));
        }
        #endregion

        void Ccs_ColorChannel_ColorChannelsChanged (object sender, EventArgs e)
        {
            // Ignores changes raised while the Colors setter fills the selector during a refresh.
            if (UpdateDataFromParameterActive) return;
            Colors = (~ccs_ColorChannel.ColorChannels).ToColorsRGB ();
        }


        /// <summary>
        /// Clearing the box clears the parameter's footer to null at once. Any other edit only
        /// marks the text as invalidated, to be copied on the next outer TextUserDef read.
        /// </summary>
        void Tb_TextUserDef_TextChanged (object sender, EventArgs e)
        {
            if (Parameter != null)
            {
                var s = tb_TextUserDef.Text;
                if (s.IsNullOrEmpty ())
                {
                    Parameter.TextUserDef = null;
                    return;
                }
            }
            TextUserDefInvalidated = true;
        }
        /// <summary>
        /// Handles Ctrl+A (0x01), Escape (0x1B) and Enter (0x0D) and marks them handled; every
        /// other key returns early and keeps the box's normal handling.
        /// </summary>
        void Tb_TextUserDef_KeyPress (object sender, KeyPressEventArgs e)
        {
            // correct ctrl-A select all by using select command
            switch (e.KeyChar)
            {
                // Selects the whole text and scrolls to the caret; empty text is left alone.
                case (char) 0x01:
                    if (!tb_TextUserDef.Text.IsNullOrEmpty ())
                    {
                        tb_TextUserDef.SelectionStart = 0;
                        tb_TextUserDef.SelectionLength = tb_TextUserDef.Text.Length;
                        tb_TextUserDef.ScrollToCaret ();
                    }
                    break;

                // Escape reverts the box to the footer lines stored on the parameter.
                case (char) 0x1B:
                    if (Parameter != null)
                        tb_TextUserDef.Lines = Parameter.TextUserDef;
                    break;

                // Enter splits the text at the caret into lines, stores them and reloads the box.
                // For example, "abcd" with the caret at 2 gives ["ab", "cd"], and the box then
                // shows "ab\r\ncd".
                case (char) 0x0D:
                    if (Parameter != null)
                    {
                        TextUserDefInvalidated = false;
                        var start = tb_TextUserDef.SelectionStart;
                        var text = tb_TextUserDef.Text;

                        var se1 = text.Substring (0, start);
                        var se2 = text.Substring (start, text.Length - start); ;
                        if (se2.Length == 0)
                            se2 = "";
                        var lines = se1.Split (new string [] { "\r\n" }, StringSplitOptions.None).Append (se2.Split (new string [] { "\r\n" }, StringSplitOptions.None));
                        Parameter.TextUserDef = lines;
                        tb_TextUserDef.Lines = lines;
                        // Moves the caret past the two characters of the inserted "\r\n", to 4 in
                        // the example above.
                        tb_TextUserDef.SelectionStart = start + 2;
                        tb_TextUserDef.SelectionLength = 0;
                        tb_TextUserDef.ScrollToCaret ();
                    }
                    break;

                default:
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Ignores margin changes raised while a refresh fills the control.
        /// </summary>
        void Pd_Margin_ValueChanged (object sender, EventArgs e)
        {
            if (UpdateDataFromParameterActive) return;
            PageMargin = pd_Margin.Value;
        }
        /// <summary>
        /// Ignores index changes raised while the mapping list is rebuilt during a refresh.
        /// </summary>
        void Cbi_BitmapComparerMappings_SelectedIndexChanged (object sender, EventArgs e)
        {
            if (UpdateDataFromParameterActive) return;
            BitmapComparerMappingIndexSelected = cbi_BitmapComparerMappings.SelectedIndex;
        }

        /// <summary>
        /// Writes the whole checked set to the parameter after each check change, except during a
        /// refresh.
        /// </summary>
        void Cbl_DocumentImages_FlagCheck (object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args)
        {
            if (UpdateDataFromParameterActive) return;
            DocumentImages = DocumentImagesAtControl;
        }

        /// <summary>
        /// Public way to push the checked chart set into the parameter again, for example after the
        /// labels have changed.
        /// </summary>
        public void HealingRefresh ()
        {
            if (UpdateDataFromParameterActive) return;
            DocumentImages = DocumentImagesAtControl;
        }

        /// <summary>
        /// Runs a full refresh of the controls when the parameter reports a change, guarded against
        /// nested DataModified events.
        /// </summary>
        void Parameter_DataModified (object sender, EventArgs e)
        {
            if (Parameter_DataModified_Active) return;
            Parameter_DataModified_Active = true;
            try
            {
                UpdateDataFromParameter ();
            }
            finally { Parameter_DataModified_Active = false; }
        }

        /// <summary>
        /// The first point at which the mapping panel can be added, since
        /// Update_BitmapComparerMappings_ParameterPanel returns early before Load.
        /// </summary>
        void This_Load (object sender, EventArgs e)
        {
            Update_BitmapComparerMappings_ParameterPanel ();
        }
        /// <summary>
        /// Edits in the mapping's own panel only mark the bound parameter as changed.
        /// </summary>
        void Bc_BitmapComparerMappings_ParameterPanel_ParameterChanged (object sender, EventArgs e)
        {
            Parameter.DataChanged = true;
        }
        #endregion
    }
}
