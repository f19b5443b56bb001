/*
 * Binds an IFlatnessSymmetryDocumentorParameter to a Windows Forms panel: a single-select list of
 * report items with a strip of three buttons (logo, page mode, image origination factor) on the
 * left, and a multiline footer text box on the right. Edits flow through private wrapper
 * properties, which write to the parameter unless UpdateDataFromParameterActive is set and always
 * update the matching control. The parameter's DataModified event runs UpdateDataFromParameter,
 * which pushes values back through the same wrappers with that flag raised. Re-entrancy flags
 * guard the Parameter setter, layout, reload and event handling. Context menus are rebuilt each
 * time they open, and a static constructor registers an icon bitmap file handler once for the
 * type.
 */
using Basics;
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    public class FlatnessSymmetryDocumentorParameterWinCtrl : BaseControl
    {
        //  Construction

        static FlatnessSymmetryDocumentorParameterWinCtrl() { BitmapFileHandler_Add(); }

        /// <summary>
        /// Builds the child controls, then wires events, and assigns Parameter last, because the
        /// setter calls UpdateDataFromParameter, which writes into those controls. The argument
        /// must be non-null, since its DataModified event is subscribed before the setter runs.
        /// </summary>
        public FlatnessSymmetryDocumentorParameterWinCtrl(IFlatnessSymmetryDocumentorParameter Parameter)  //  Constructor.
        {
            bt_CustomerLogo = new ButtonWinCtrl(Resources.Icons.PreDef.FolderOpen) { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = false };

            bt_PageForceSingle = new ButtonWinCtrl() { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = false };
            bt_DocumentImageOptions = new ButtonWinCtrl() { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = false };
            // The three buttons form a horizontal strip that is attached as the check list label's
            // LabelCounterControl below, rather than added to Controls here.
            ca_DocumentImages = new ControlArrayWinCtrl(Orientation.Horizontal, bt_CustomerLogo, bt_PageForceSingle, bt_DocumentImageOptions);

            tb_TextUserDef = new TextBox() { Multiline = true, ScrollBars = ScrollBars.Vertical };
            bcl_TextUserDef = new BaseControlLabelled(tb_TextUserDef, "footer text") { SizeAutoAdapt = true, ToolTip_Caption = "report footer text" };

            // Each label pairs an enum value's display name with the value itself, so
            // DocumentImagesAtControl can cast the checked items back to the enum. The tooltip
            // texts come from the same enum array in the same order, so tooltip i belongs to label
            // i.
            cbl_DocumentImages = new CheckBoxListWinCtrl(multiCheck: false)
            {
                OfferFlagSingleSelectionMode = true, SizeAutoAdapt = false,
                BaseControlLabelled = { Text = "report items", LabelCounterWinCtrl_AssignLabelHeight = false, LabelCounterWinCtrl_dY = 1, LabelCounterControl = ca_DocumentImages },
                Labels = Basics.ClassExtensions.Convert(typeof(FlatnessSymmetryDocumentImages).GetEnumValues() as FlatnessSymmetryDocumentImages[],
                    cdix => new StringWithObject(cdix.DisplayName(), cdix)),
                ToolTipText = Basics.ClassExtensions.Convert(typeof(FlatnessSymmetryDocumentImages).GetEnumValues() as FlatnessSymmetryDocumentImages[], dix => dix.Description()),
                ToolTip_Active = true
            };
            // Holds the page margin: the PageMargin setter mirrors values into it, and the
            // PageMargin getter falls back to it when no parameter is set.
            pd_Margin = new PaddingWinCtrl() { LabelPrefix = "margin", SizeAutoAdapt = true };
            Controls_Add(cbl_DocumentImages);
            Controls_Add(bcl_TextUserDef);
            // Each menu is rebuilt by its Opening handler, so checked states, captions and enabled
            // flags reflect the values current at that moment.
            bt_PageForceSingle.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_PageForceSingle_ContextMenuStrip_Opening);
            bt_CustomerLogo.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_CustomerLogo_ContextMenuStrip_Opening);
            bt_DocumentImageOptions.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_DocumentImageOptions_ContextMenuStrip_Opening);

            // Both events relayout; the UpdateControlActive flag stops the nested SizeChanged that
            // UpdateControl raises when it resizes the control itself.
            Load += UpdateControl;
            SizeChanged += UpdateControl;
            // The Parameter setter below removes and re-adds this handler on the same instance, so
            // the net result is a single subscription.
            Parameter.DataModified += Parameter_DataModified;
            bt_CustomerLogo.Click += bt_CustomerLogo_Click;
            pd_Margin.ValueChanged += pd_Margin_ValueChanged;
            bt_DocumentImageOptions.StateChanged += bt_DocumentImageOptions_StateChanged;
            bt_PageForceSingle.Click += bt_PageForceSingle_Click;
            cbl_DocumentImages.FlagCheck += cbl_DocumentImages_FlagCheck;
            tb_TextUserDef.TextChanged += tb_TextUserDef_TextChanged;
            tb_TextUserDef.KeyPress += tb_TextUserDef_KeyPress;

            // When the parameter has no logo, assigning null makes the setter substitute the
            // 256-pixel default icon, write it into the parameter (the reload flag is no longer
            // raised) and show it on the button. UpdateButtons then sets the other two button
            // icons.
            this.Parameter = Parameter; if (CustomerLogo == null) CustomerLogo = null; UpdateButtons();
        }

        /// <summary>
        /// Set when the box text has changed but has not yet been pushed to the parameter; cleared
        /// when the TextUserDef getter pushes it and at the start of Enter handling.
        /// </summary>
        private bool TextUserDefInvalidated = false;
        /// <summary>
        /// Makes a nested assignment, for example from a ParameterChanged handler, return without
        /// effect while the first assignment is still running.
        /// </summary>
        private bool ParameterActive = false;
        /// <summary>
        /// Assigning the same instance does nothing. A different instance moves the DataModified
        /// subscription, reloads every control, refreshes tooltips and raises ParameterChanged.
        /// Exceptions go to ExceptionRequest instead of propagating, and the finally block always
        /// clears the guard.
        /// </summary>
        public IFlatnessSymmetryDocumentorParameter Parameter
        {
            get { return Parameter_; }
            set
            {
                if (ParameterActive || value == Parameter_) return;
                ParameterActive = true;
                try
                {
                    if (Parameter_ != null) Parameter_.DataModified -= Parameter_DataModified;
                    Parameter_ = value;
                    // Removing before adding keeps exactly one subscription even when the handler
                    // is already attached, as it is after the constructor.
                    if (value != null) { value.DataModified -= Parameter_DataModified; value.DataModified += Parameter_DataModified; }
                    // UpdateDataFromParameter reads this.Parameter, so Parameter_ has to be
                    // assigned first.
                    UpdateDataFromParameter();
                    UpdateToolTips();
                    if (ParameterChanged != null) ParameterChanged(this, EventArgs.Empty);
                }
                catch (Exception Exc)
                {
                    ExceptionRequest($"FlatnessSymmetryDocumentorParameterWinCtrl.Parameter.set: Exception assigning parameter = {value}.", Exc);
                }
                finally { ParameterActive = false; }
            }
        }
        /// <summary>
        /// Raised after a new parameter instance has been assigned and loaded.
        /// </summary>
        public event EventHandler ParameterChanged;
        /// <summary>
        /// Raised only after a logo has been loaded successfully from file.
        /// </summary>
        public event EventHandler ParameterModified;
        IFlatnessSymmetryDocumentorParameter Parameter_;

        /// <summary>
        /// A null value becomes the default icon at 256 pixels. The parameter receives
        /// value.CloneSmart(), while the button shows value itself.
        /// </summary>
        Bitmap CustomerLogo { get => Parameter != null ? Parameter.CustomerLogo : null; set { if (value == null) value = BaseControl.IconDefault.ToBitmap(IconSize.S256, false); if (!UpdateDataFromParameterActive && Parameter != null) Parameter.CustomerLogo = value.CloneSmart(); bt_CustomerLogo.Image = value; } }
        /// <summary>
        /// Like every wrapper here, it skips the parameter write while UpdateDataFromParameter
        /// runs, so a reload does not write the same values back. Getters fall back to control
        /// state or a default when Parameter is null.
        /// </summary>
        Size PageSize { get => Parameter != null ? Parameter.PageSize : Size.Empty; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.PageSize = value; } }
        Padding PageMargin { get => Parameter != null ? Parameter.PageMargin : pd_Margin.Value; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.PageMargin = value; pd_Margin.Value = value; } }
        /// <summary>
        /// Also refreshes tooltips, because the page button caption names the selected mode.
        /// </summary>
        bool PageForceSingle { get => Parameter != null ? Parameter.PageForceSingle : bt_PageForceSingle.State; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.PageForceSingle = value; bt_PageForceSingle.State = value; UpdateToolTips();  } }
        bool DocumentImageKeepAspectRatio { get => Parameter != null ? Parameter.DocumentImageKeepAspectRatio : false; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.DocumentImageKeepAspectRatio = value; UpdateToolTips(); } }
        Size DocumentImageBlockSizePreferred { get => Parameter != null ? Parameter.DocumentImageBlockSizePreferred : Size.Empty; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.DocumentImageBlockSizePreferred = value; UpdateToolTips(); } }
        /// <summary>
        /// The fallback 1 equals the first predefined factor, shown as "100 %".
        /// </summary>
        float DocumentImageOriginFactor { get => Parameter != null ? Parameter.DocumentImageOriginFactor : 1; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.DocumentImageOriginFactor = value; UpdateToolTips(); } }
        EnumSet<FlatnessSymmetryDocumentImages> DocumentImages { get => Parameter != null ? Parameter.DocumentImages : DocumentImagesAtControl; set { if (!UpdateDataFromParameterActive && Parameter != null) Parameter.DocumentImages = value; DocumentImagesAtControl = value; } }
        /// <summary>
        /// The getter first flushes pending box edits into the parameter. It splits on '\n' only,
        /// so "a\r\nb" becomes {"a\r", "b"}. Without a parameter it returns the split box text
        /// directly.
        /// </summary>
        string[] TextUserDef
        {
            get
            {
                // Keeps the outer state and restores it in finally, so only the outermost getter
                // call flushes edits.
                bool TextUserDefWasActiv = TextUserDefActiv;
                TextUserDefActiv = true;
                try
                {
                    if (Parameter != null)
                    {
                        // This branch runs only when the text was edited and the getter is not
                        // already running, so pending edits are pushed to the parameter once.
                        if (TextUserDefInvalidated && !TextUserDefWasActiv) { Parameter.TextUserDef = tb_TextUserDef.Text.Split('\n'); TextUserDefInvalidated = false; }
                        return Parameter.TextUserDef;
                    }
                    else { return tb_TextUserDef.Text.Split('\n'); }
                }
                finally { TextUserDefActiv = TextUserDefWasActiv; }
            }
            set
            {
                // Setting Lines raises TextChanged, which marks the text as pending unless it is
                // empty.
                if (!UpdateDataFromParameterActive && Parameter != null) Parameter.TextUserDef = value; tb_TextUserDef.Lines = value;
            }
        }

        /// <summary>
        /// True while the TextUserDef getter runs.
        /// </summary>
        bool TextUserDefActiv = false;

        /// <summary>
        /// The getter keeps the labels whose flag is true and casts each label's Object back to the
        /// enum. The setter checks a label when its ToString() is among the display names of the
        /// given values. For example, a set holding one value checks only the label with that
        /// value's display name.
        /// </summary>
        EnumSet<FlatnessSymmetryDocumentImages> DocumentImagesAtControl
        {
            get => new EnumSet<FlatnessSymmetryDocumentImages>(cbl_DocumentImages.Labels.Filter(cbl_DocumentImages.Flags.FilterToIndices(bx => bx)).Convert(ox => (FlatnessSymmetryDocumentImages)(ox as StringWithObject<object>).Object));
            set { string[] DocumentImageNames = value.ToArray().Convert(cdix => cdix.DisplayName()); cbl_DocumentImages.Flags = cbl_DocumentImages.Labels.Convert(ox => DocumentImageNames.IndexOf(ox.ToString()) >= 0); }
        }

        /// <summary>
        /// Predefined oversize factors offered in the menus. They also serve as the thresholds in
        /// DocumentImageOriginFactorIcon, where eight entries map to Scaling0 through Scaling7.
        /// </summary>
        static float[] DocumentImageOriginFactorPreDef = new float[] { 1, 1.2f, 1.5f, 2, 3, 4, 5, 6 };
        private bool UpdateControlActive = false;
        /// <summary>
        /// Places the check list on the left half and the footer box on the right half, with the
        /// same top and height. The button strip gets one icon-plus-padding cell per button. With
        /// SizeAutoAdapt, the list shrinks to show all items and the control's height follows it.
        /// </summary>
        private void UpdateControl()
        {
            if (UpdateControlActive) return;
            UpdateControlActive = true;
            SuspendLayout();
            try
            {
                // Example: dX = 4 and dY = 2 give max(2·4+1, 5) = 9, so the client size is clamped
                // to at least 9 × 9 and the widths below stay non-negative.
                int MinWidth = Math.Max(2 * Math.Max(dX, dY) + 1, 5);
                Rectangle RectangleIn = base.ClientRectangle.TopLeft().ToRectangle(base.ClientRectangle.Size.Max(new Size(MinWidth, MinWidth)));  //  Avoids negative sizes.
                Size ca_Size = ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);
                ca_DocumentImages.ControlsPreferredSize = ca_Size;
                // Width is the cell width times the number of buttons, three here.
                ca_DocumentImages.Size = new Size(ca_Size.Width * ca_DocumentImages.ClientControls.Length, ca_Size.Height);
                // Example: client width 401 and dX 5 give (401 − 5 − 1) / 2 = 197, so 197 + 5 +
                // 197 = 399 fits within 401.
                int LeftWidth = (RectangleIn.Width - dX - 1) / 2;
                int Bottom = RectangleIn.Bottom;
                int Left = RectangleIn.Left;
                // With SizeAutoAdapt, the height is the smaller of the all-items height and the
                // available height; otherwise the list fills the full height.
                int Height = SizeAutoAdapt ? cbl_DocumentImages.Height_AllItemsVisible.Min(RectangleIn.Height) : RectangleIn.Height;  //  Smaller height sets Height_AllItemsVisible to the wright value!!
                cbl_DocumentImages.Size = new Size(LeftWidth, Height);  //  Smaller height sets Height_AllItemsVisible to the wright value!!
                cbl_DocumentImages.Location = new Point(Left, RectangleIn.Top);
                Left = cbl_DocumentImages.Right + dX;
                Bottom = cbl_DocumentImages.Bottom;
                bcl_TextUserDef.Size = new Size(LeftWidth, cbl_DocumentImages.Height);
                // Right-aligned to the client edge, so any leftover pixels from the halving end up
                // in the gap.
                bcl_TextUserDef.Location = new Point(RectangleIn.Right - bcl_TextUserDef.Width, cbl_DocumentImages.Top);
                // SizeFromClientSize adds border and non-client size. The SizeChanged this raises
                // returns early because UpdateControlActive is still set.
                if (SizeAutoAdapt) Size = SizeFromClientSize(new Size(RectangleIn.Width, Bottom - RectangleIn.Top));
            }
            catch (Exception Exception) { ExceptionRequest("BitmapComparerParameterAbsoluteWinCtrl.UpdateControl: Exception assigning controls size and locations.", Exception); }
            finally { UpdateControlActive = false; ResumeLayout(); }
        }

        /// <summary>
        /// EventHandler-shaped overload for the Load and SizeChanged subscriptions.
        /// </summary>
        void UpdateControl(object sender, EventArgs args) { UpdateControl(); }

        private bool UpdateDataFromParameterActive = false;
        /// <summary>
        /// Copies each parameter value through its wrapper with the flag raised, so only the
        /// control side changes. Requires a non-null Parameter. The block size and origination
        /// factor are not copied here; they appear through UpdateButtons and the tooltips.
        /// </summary>
        private void UpdateDataFromParameter()
        {
            // Ignores calls while a reload is in progress, for example one triggered by a
            // DataModified event raised during the reload.
            if (UpdateDataFromParameterActive) return;
            UpdateDataFromParameterActive = true;
            try
            {
                IFlatnessSymmetryDocumentorParameter Parameter = this.Parameter;
                CustomerLogo = Parameter.CustomerLogo;
                PageSize = Parameter.PageSize;
                PageMargin = Parameter.PageMargin;
                PageForceSingle = Parameter.PageForceSingle;
                DocumentImages = Parameter.DocumentImages;
                DocumentImageKeepAspectRatio = Parameter.DocumentImageKeepAspectRatio;
                tb_TextUserDef.Lines = Parameter.TextUserDef;
                UpdateButtons();
            }
            finally { UpdateDataFromParameterActive = false; }
        }

        /// <summary>
        /// Builds the captions from current values. The page caption shows the mode, the preferred
        /// block size and the row and column maxima. The factor is formatted as "0 %", so 1.5 shows
        /// as "150 %". Parameter is read directly and must be non-null.
        /// </summary>
        private void UpdateToolTips()
        {
            bt_PageForceSingle.ToolTip_Caption = "Force single page output\nClick to switch to " + (!PageForceSingle ? "Single page only" : "Any page number") +
                "\nRight click to select maximum number of imnage rows and columns.\n\nSelected: " + (PageForceSingle ? "Single page only" : "Any page number") +
                "\n  Image block size " + Parameter.DocumentImageBlockSizePreferred.Width.ToString() + " x " + Parameter.DocumentImageBlockSizePreferred.Height.ToString() +
                " (H x V)\n  Maximum block size " + Parameter.DocumentImagesPerRowMax.ToString() + " x " + Parameter.DocumentImagesPerColumnMax.ToString() + " (H x V)";
            bt_DocumentImageOptions.ToolTip_Caption = "Image origination size\nThe bigger the size of the original image the more details are included.\n" +
                "Too fine details might not be shown by the output device (printer).\n\nSelected: " + DocumentImageOriginFactor.ToString("0 %");
            bt_CustomerLogo.ToolTip_Caption = "Left top logo\nClick to load logo image from file.\nRight click for additional options.";
            cbl_DocumentImages.BaseControlLabelled.ToolTip_Caption = "Select the chart types included in the documentation.";
        }

        /// <summary>
        /// Returns the icon of the first threshold not below the factor. Example: 1.3 is above 1
        /// and 1.2 but at most 1.5, so it gets Scaling2. Anything at or below 1 gets Scaling0, and
        /// anything above 6 gets Scaling7.
        /// </summary>
        static private Icon DocumentImageOriginFactorIcon(float Factor)
        {
            if (Factor <= DocumentImageOriginFactorPreDef[0]) return Resources.Icons.PreDef.Scaling0;
            else if (Factor <= DocumentImageOriginFactorPreDef[1]) return Resources.Icons.PreDef.Scaling1;
            else if (Factor <= DocumentImageOriginFactorPreDef[2]) return Resources.Icons.PreDef.Scaling2;
            else if (Factor <= DocumentImageOriginFactorPreDef[3]) return Resources.Icons.PreDef.Scaling3;
            else if (Factor <= DocumentImageOriginFactorPreDef[4]) return Resources.Icons.PreDef.Scaling4;
            else if (Factor <= DocumentImageOriginFactorPreDef[5]) return Resources.Icons.PreDef.Scaling5;
            else if (Factor <= DocumentImageOriginFactorPreDef[6]) return Resources.Icons.PreDef.Scaling6;
            else return Resources.Icons.PreDef.Scaling7;
        }

        /// <summary>
        /// Renders both icons first and then hands only the image assignments to InvokeSmart.
        /// Single-page mode shows DocNew; any-page mode shows DocTriple.
        /// </summary>
        private void UpdateButtons()
        {
            Image img_DocumentImageOptions = DocumentImageOriginFactorIcon(Parameter.DocumentImageOriginFactor).ToBitmap(BaseControl.ComboBoxItemIconSize);
            Image img_PageForceSingle = (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocNew : Resources.Icons.PreDef.DocTriple).ToBitmap(BaseControl.ComboBoxItemIconSize);
            InvokeSmart((ss, ee) => { bt_PageForceSingle.Image = img_PageForceSingle; bt_DocumentImageOptions.Image = img_DocumentImageOptions; } );
        }

        /// <summary>
        /// Builds a new item for each predefined factor on every read. An item is checked when it
        /// exactly equals the current factor (1.2f matches "120 %"), is enabled only when a
        /// parameter is set, and on click writes its factor straight to the parameter.
        /// </summary>
        private ToolStripMenuItem[] MenuItems_ImageOrigination => DocumentImageOriginFactorPreDef.Convert(fx => BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(DocumentImageOriginFactorIcon(fx),
            BaseControl.ToolStripMenuItemIconSize), fx.ToString("0 %"), (ss, ee) => Parameter.DocumentImageOriginFactor = fx, Parameter.DocumentImageOriginFactor == fx, Parameter != null));

        /// <summary>
        /// Appends one submenu item whose caption shows the current factor, with the predefined
        /// factor items as its children. It returns how many items the collection grew by.
        /// </summary>
        public int AddMenuItem_ImageOrigination(ToolStripItemCollection tsic, int pos)
        {
            int count = tsic.Count;
            pos = Math.Max(0, Math.Min(count, pos));
            IFlatnessSymmetryDocumentorParameter Parameter = this.Parameter;
            ToolStripItemCollection tsic1 = tsic;
            Bitmap image = DocumentImageOriginFactorIcon(Parameter.DocumentImageOriginFactor).ToBitmap(BaseControl.ToolStripMenuItemIconSize);
            string msg = "Oversize factor image origination (" + Parameter.DocumentImageOriginFactor.ToString("0 %") + ")";
            ToolStripItem[] tsia = MenuItems_ImageOrigination;
            tsic1.Add(BaseControl.ToolStripMenuItemNew(image, msg, tsia));
            return tsic.Count - count;
        }

        /// <summary>
        /// Appends a mode toggle, a separator and a matrix-size picker, and returns how many items
        /// were added. The toggle's icon and caption describe the mode it switches to, not the
        /// current one.
        /// </summary>
        public int AddMenuItem_ImageBlock(ToolStripItemCollection tsic, int pos)
        {
            int count = tsic.Count;
            pos = Math.Max(0, Math.Min(count, pos));
            IFlatnessSymmetryDocumentorParameter Parameter = this.Parameter;
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(Parameter.PageForceSingle ? Resources.Icons.PreDef.DocTriple : Resources.Icons.PreDef.DocNew,
                BaseControl.ToolStripMenuItemIconSize), Parameter.PageForceSingle ? "Allow any page size" : "Force single page", (ss, ee) => PageForceSingle = !PageForceSingle));
            tsic.SeparatorAdd();

            tsic.Add(MatrixSizeWinCtrl.ToolStrip("Images", new Size(Parameter.DocumentImagesPerRowMax, Parameter.DocumentImagesPerColumnMax),
                    Parameter.DocumentImageBlockSizePreferred, (ss, ee) =>
                    {
                        MatrixSizeWinCtrl mswc = ss as MatrixSizeWinCtrl;
                        // Choosing a block size also switches to any-page mode; the
                        // PageForceSingle setter then updates the button state and tooltips.
                        DocumentImageBlockSizePreferred = mswc.MatrixSize; PageForceSingle = false;
                    }));
            return tsic.Count - count;
        }

        private TextBox tb_TextUserDef;
        private BaseControlLabelled bcl_TextUserDef;

        PaddingWinCtrl pd_Margin;

        private ButtonWinCtrl bt_PageForceSingle;
        private ButtonWinCtrl bt_DocumentImageOptions;
        private ButtonWinCtrl bt_CustomerLogo;
        CheckBoxListWinCtrl cbl_DocumentImages;
        ControlArrayWinCtrl ca_DocumentImages;

        #region Menu handling

        /// <summary>
        /// Rebuilds the logo menu: open, save, copy, paste and reset. Copy is enabled only when a
        /// logo exists, and paste only when the clipboard holds bitmap data.
        /// </summary>
        private void bt_CustomerLogo_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.FolderOpen, BaseControl.ToolStripMenuItemIconSize),
                "Open logo from file", (ss, ee) => bt_CustomerLogo_Click(this, EventArgs.Empty)));
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.DiskSave, BaseControl.ToolStripMenuItemIconSize), "Save logo as …", (ss, ee) =>
            {
                SaveFileDialog sfd = FileDialogs.BitmapFileSaveDialog;
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string ext = Path.GetExtension(sfd.FileName);
                        IFileHandler<Bitmap>[] knwowns = FileHandlerColl.GetKnownWriter<Bitmap>(ext);
                        // Uses the first registered writer for the file's extension and falls back
                        // to Bitmap.Save when none is known.
                        if (!knwowns.IsNullOrEmpty()) knwowns[0].Writer(CustomerLogo, sfd.FileName); else CustomerLogo.Save(sfd.FileName);
                        ProgressStatusRequest("Customer logo saved to '" + sfd.FileName + "'.");
                    }
                    catch (Exception Exc) { ExceptionRequest("FlatnessSymmetryDocumentorParameterWinCtrl: Exception saving customer logo image to '" + sfd.FileName + "'.", Exc); }
                }
            }));

            tsic.SeparatorAdd();
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.DocDouble, BaseControl.ToolStripMenuItemIconSize),
                "Copy logo", (ss, ee) => Clipboard.SetImage(CustomerLogo), false, CustomerLogo != null));
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.Paste, BaseControl.ToolStripMenuItemIconSize), "Paste logo", (ss, ee) =>
            {
                // Goes through the CustomerLogo setter, so a null cast result turns into the
                // default icon.
                if (Clipboard.ContainsData(DataFormats.Bitmap)) CustomerLogo = Clipboard.GetData(DataFormats.Bitmap) as Bitmap;
                else ExceptionRequest("Clipboard data are not convertible into an image.");
            }, false, Clipboard.ContainsData(DataFormats.Bitmap)));

            tsic.SeparatorAdd();
            // Assigns the same 256-pixel default icon that the setter uses in place of null.
            tsic.Add(BaseControl.ToolStripMenuItemNew(DrawingFormsExtensions.ToBitmap(BaseControl.IconDefault, BaseControl.ToolStripMenuItemIconSize, false),
                "Reset", (ss, ee) => CustomerLogo = BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(BaseControl.IconDefault, IconSize.S256, false)));

            // Cancelling when the menu is empty stops an empty menu from showing.
            e.Cancel = tsic.Count == 0;
        }

        private void bt_DocumentImageOptions_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            // Lists the factors directly, not inside a submenu as AddMenuItem_ImageOrigination
            // does.
            tsic.AddTo(MenuItems_ImageOrigination);

            e.Cancel = tsic.Count == 0;
        }

        private void bt_PageForceSingle_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            // Passes the current count as the position; the items are appended.
            AddMenuItem_ImageBlock(tsic, tsic.Count);

            e.Cancel = tsic.Count == 0;
        }

        #endregion

        #region Events handling

        /// <summary>
        /// Reads the file with the first registered reader for its extension, or with the Bitmap
        /// constructor if none is known. Assignment goes through CustomerLogo, so the parameter
        /// receives it. ParameterModified fires only on success; failures go to ExceptionRequest.
        /// </summary>
        private void bt_CustomerLogo_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = FileDialogs.BitmapFileSelectionDialog; ofd.Multiselect = false;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string ext = Path.GetExtension(ofd.FileName);
                    IFileHandler<Bitmap>[] knwowns = FileHandlerColl.GetKnownReader<Bitmap>(ext);
                    if (!knwowns.IsNullOrEmpty()) CustomerLogo = knwowns[0].Reader(ofd.FileName); else CustomerLogo = new Bitmap(ofd.FileName);
                    if (ParameterModified != null) ParameterModified(this, EventArgs.Empty);
                }
                catch (Exception Exc) { ExceptionRequest("FlatnessSymmetryDocumentorParameterWinCtrl: Exception loading customer logo image from '" + ofd.FileName + "'.", Exc); }
            }
        }

        private void bt_DocumentImageOptions_StateChanged(object sender, EventArgs e)
        {
            // A left-click state change opens the factor menu at the mouse position, shifted by
            // ContextMenuStripOffset. The page button does the same with its own menu.
            bt_DocumentImageOptions.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(ContextMenuStripOffset));
        }

        private void bt_PageForceSingle_Click(object sender, EventArgs e)
        {
            bt_PageForceSingle.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(ContextMenuStripOffset));
        }

        /// <summary>
        /// With a parameter set, emptying the box sets TextUserDef to null at once. Any other
        /// change only marks the text as pending, for the getter to flush later.
        /// </summary>
        private void tb_TextUserDef_TextChanged(object sender, EventArgs e)
        {
            if (Parameter != null)
            {
                string Text_ = tb_TextUserDef.Text;
                if (Text_.IsNullOrEmpty()) { Parameter.TextUserDef = null; return; }
            }
            TextUserDefInvalidated = true;
        }

        /// <summary>
        /// Handles Ctrl+A, Escape and Enter itself. Any other key returns before e.Handled is set,
        /// so the text box processes it normally.
        /// </summary>
        private void tb_TextUserDef_KeyPress(object sender, KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            bool Control = ModifierKeys == Keys.Control;
            switch (e.KeyChar)
            {
                // Ctrl+A arrives as character 1; it selects the whole text and scrolls to the
                // caret.
                case '\u0001':  // Control-A;		//  1
                    if (!tb_TextUserDef.Text.IsNullOrEmpty())
                    {
                        tb_TextUserDef.SelectionStart = 0;
                        tb_TextUserDef.SelectionLength = tb_TextUserDef.Text.Length;
                        tb_TextUserDef.ScrollToCaret();
                    }
                    break;
                // Discards uncommitted edits by reloading the parameter's lines.
                case (char)(int)Keys.Escape:       // Escape;		//	27
                    if (Parameter != null) tb_TextUserDef.Lines = Parameter.TextUserDef;
                    break;
                // Commits at once by splitting at the caret. Example: "abcd" with the caret at 2
                // gives "ab" and "cd", so the lines become {"ab", "cd"}, and the caret moves to 2
                // + 2 = 4, just past the inserted "\r\n" at the start of "cd".
                case (char)(int)Keys.Enter:  // Enter;	//  13
                    if (Parameter != null)
                    {
                        TextUserDefInvalidated = false;
                        int SplitIndex = tb_TextUserDef.SelectionStart; string FullText = tb_TextUserDef.Text;
                        string Text1_ = FullText.Substring(0, SplitIndex);
                        string Text2_ = FullText.Substring(SplitIndex, FullText.Length - SplitIndex); if (Text2_.Length == 0) Text2_ = "";    //  Validity fix.
                        string[] Text_ = Text1_.Split(new string[] { "\r\n" }, StringSplitOptions.None).Append(Text2_.Split(new string[] { "\r\n" }, StringSplitOptions.None));
                        Parameter.TextUserDef = Text_;
                        tb_TextUserDef.Lines = Text_;
                        tb_TextUserDef.SelectionStart = SplitIndex + 2;
                        tb_TextUserDef.SelectionLength = 0;         // Because of a potential text selection
                        tb_TextUserDef.ScrollToCaret();
                    }
                    break;
                default: return;
            }
            // Marks the key as handled, so Enter does not also insert the box's own line break.
            e.Handled = true;
        }

        /// <summary>
        /// Skipped during a reload, so loading the margin does not write it back.
        /// </summary>
        private void pd_Margin_ValueChanged(object sender, EventArgs e)
        {
            if (UpdateDataFromParameterActive) return;
            PageMargin = pd_Margin.Value;
        }

        /// <summary>
        /// Skipped during a reload. Otherwise it reads the checked items and stores them through
        /// DocumentImages.
        /// </summary>
        private void cbl_DocumentImages_FlagCheck(object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args)
        {
            if (UpdateDataFromParameterActive) return;
            DocumentImages = DocumentImagesAtControl;
        }

        private bool Parameter_DataModified_Active = false;
        /// <summary>
        /// Reloads the controls when the parameter reports a change; the flag drops nested
        /// notifications raised during that reload.
        /// </summary>
        private void Parameter_DataModified(object sender, EventArgs e)
        {
            if (Parameter_DataModified_Active) return;
            Parameter_DataModified_Active = true;
            try { UpdateDataFromParameter(); }
            finally { Parameter_DataModified_Active = false; }
        }

        private void bc_BitmapComparerMappings_ParameterPanel_ParameterChanged(object sender, EventArgs e) { Parameter.DataChanged = true; }

        #endregion

        #region File handling

        static private void BitmapFileHandler_Add() { BitmapFileHandler_Add(new BitmapFileHandlerIcon()); }

        /// <summary>
        /// Adds the handler to FileHandlerColl, takes the first extension from its type's
        /// FileExtensionAttribute, and, if that extension is not already listed, adds it to the
        /// bitmap path manager's alternatives with the type's display name, so the file dialogs
        /// offer it.
        /// </summary>
        static private void BitmapFileHandler_Add(IFileHandler<Bitmap> BitmapFileHandler)
        {
            FileHandlerColl.AddToKnown(BitmapFileHandler);
            Type tx = BitmapFileHandler.GetType();
            string Ext = FileExtensionAttribute.GetExtensions(tx)[0];
            if (FileDialogs.PathManagerBitmap.ExtAlternative.IndexOf(Ext) < 0) FileDialogs.PathManagerBitmap.ExtAlternativeAdd(Ext, tx.DisplayName());
        }

        #endregion

    }
}
