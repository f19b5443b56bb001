/*
 * Editor panel that binds a picket fence documentor parameter object to a checkbox list of report
 * items, a multiline footer text box and three icon buttons for the logo, the page layout and the
 * image origination factor. The private wrapper properties read from the parameter when one is
 * set. They write back only while UpdateDataFromParameterActive is false, so
 * UpdateDataFromParameter can push parameter values into the controls without echoing them back.
 * Control events flow the other way through the same wrappers, and the parameter's DataModified
 * event re-runs UpdateDataFromParameter under its own reentrancy flag. Footer text edits only mark
 * the text invalidated, and the TextUserDef getter or the Enter key copies the text into the
 * parameter. Context menus are rebuilt on every opening, so their checked and enabled states match
 * the current values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Graphical user interface as <see cref="BaseControl"/> and enclosed <see cref="BasicsWinCtrl.ControlArrayWinCtrl"/> for editing main settings
  /// of a <see cref="IPicketFenceDocumentorParameter"/> instance.
  /// </summary>
  public class PicketFenceDocumentorParameterWinCtrl : BaseControl
  {
    /// <summary>
    /// Runs once per type before first use, so the icon bitmap handler is registered a single time
    /// however many panels are created.
    /// </summary>
    static PicketFenceDocumentorParameterWinCtrl()
    {
      BitmapFileHandler_Add();
    } // Static Constructor (complicated)

    private static void BitmapFileHandler_Add()
    {
      BitmapFileHandler_Add(new BitmapFileHandlerIcon());
    } // private static void BitmapFileHandler_Add()
    /// <summary>
    /// Registers the handler in FileHandlerColl, then offers the first extension from its
    /// FileExtensionAttribute as a bitmap dialog alternative unless that extension is already
    /// listed, so repeated registration adds no duplicate entry; GetExtensions must return at least
    /// one entry for the indexing to succeed.
    /// </summary>
    private static void BitmapFileHandler_Add(IFileHandler<Bitmap> BitmapFileHandler)
    {
      FileHandlerColl.AddToKnown(BitmapFileHandler);
      var TypeIHandler = BitmapFileHandler.GetType();
      var Ext = FileExtensionAttribute.GetExtensions(TypeIHandler)[0];
      if (FileDialogs.PathManagerBitmap.ExtAlternative.IndexOf(Ext) < 0)
        FileDialogs.PathManagerBitmap.ExtAlternativeAdd(Ext, TypeIHandler.DisplayName());
    } // private static void BitmapFileHandler_Add(IFileHandler<Bitmap> BitmapFileHandler)

    private ButtonWinCtrl bt_PageForceSingle;
    private ButtonWinCtrl bt_DocumentImageOptions;
    private ButtonWinCtrl bt_CustomerLogo;
    private CheckBoxListWinCtrl cbl_DocumentImages;
    /// <summary>
    /// Holds the logo, page and origination buttons side by side; it is attached to the checkbox
    /// list as its LabelCounterControl and is not added to Controls directly.
    /// </summary>
    private ControlArrayWinCtrl ca_DocumentImages;
    private TextBox tb_TextUserDef;
    private BaseControlLabelled bcl_TextUserDef;
    /// <summary>
    /// Margin editor that PageMargin keeps in step with the parameter; its edits return through
    /// pd_Margin_ValueChanged.
    /// </summary>
    private PaddingWinCtrl pd_Margin;

    /// <summary>
    /// Builds the child controls and wires their events, then assigns the parameter last. Parameter
    /// must not be null, because DataModified is subscribed on it before the assignment; the
    /// setter's remove-then-add keeps that to a single subscription.
    /// </summary>
    public PicketFenceDocumentorParameterWinCtrl(IPicketFenceDocumentorParameter Parameter)
    {
      this.bt_CustomerLogo  = new ButtonWinCtrl(Icons.PreDef.FolderOpen) { ImagePadding = ButtonImagePadding, PushButtonMode = false};
      this.bt_PageForceSingle = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = false};
      this.bt_DocumentImageOptions = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = false};
      this.ca_DocumentImages = new ControlArrayWinCtrl(Orientation.Horizontal, this.bt_CustomerLogo, this.bt_PageForceSingle, this.bt_DocumentImageOptions);

      this.tb_TextUserDef = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical};
      this.bcl_TextUserDef = new BaseControlLabelled(this.tb_TextUserDef, "footer text") { SizeAutoAdapt = true, ToolTip_Caption = "report foot text"};

      this.cbl_DocumentImages = new CheckBoxListWinCtrl(false) {OfferFlagSingleSelectionMode = true, SizeAutoAdapt = false, BaseControlLabelled = { Text = "report items", LabelCounterWinCtrl_AssignLabelHeight = false, LabelCounterWinCtrl_dY = 1, LabelCounterControl = this.ca_DocumentImages}};
      // Enum.GetValues on an enum type returns an array of that enum type, so the as-cast yields
      // the typed array.
      var DocumentImageEnumValues = System.Enum.GetValues(typeof(PicketFenceDocumentImages)) as PicketFenceDocumentImages[];
      // Each label pairs a display name with its enum value, which DocumentImagesAtControl reads
      // back from the checked labels.
      this.cbl_DocumentImages.Labels = DocumentImageEnumValues.Convert(cdix => new StringWithObject(cdix.DisplayName(), cdix));
      // Tool tip texts line up with the labels by index.
      this.cbl_DocumentImages.ToolTipText = DocumentImageEnumValues.Convert(cdix => cdix.Description());
      this.cbl_DocumentImages.ToolTip_Active = true;

      this.pd_Margin = new PaddingWinCtrl() { LabelPrefix = "margin", SizeAutoAdapt = true };

      this.Controls_Add(this.cbl_DocumentImages);
      this.Controls_Add(this.bcl_TextUserDef);

      this.bt_PageForceSingle.ContextMenuStrip = ContextMenuStripNew(this.bt_PageForceSingle_ContextMenuStrip_Opening);
      this.bt_CustomerLogo.ContextMenuStrip = ContextMenuStripNew(this.bt_CustomerLogo_ContextMenuStrip_Opening);
      this.bt_DocumentImageOptions.ContextMenuStrip = ContextMenuStripNew(this.bt_DocumentImageOptions_ContextMenuStrip_Opening);

      this.Load              += UpdateControl;  // Should be loaded and visible prior to 'UpdateControl'
      // UpdateControl may itself set Size, which raises SizeChanged again; its UpdateControlActive
      // flag stops that from recursing.
      this.SizeChanged       += UpdateControl;

      Parameter.DataModified += Parameter_DataModified;

      this.bt_CustomerLogo.Click         += this.bt_CustomerLogo_Click;
      this.pd_Margin.ValueChanged          += this.pd_Margin_ValueChanged;
      this.bt_DocumentImageOptions.StateChanged += this.bt_DocumentImageOptions_StateChanged;
      this.bt_PageForceSingle.Click += this.bt_PageForceSingle_Click;

      this.cbl_DocumentImages.FlagCheck += this.cbl_DocumentImages_FlagCheck;

      this.tb_TextUserDef.TextChanged += this.tb_TextUserDef_TextChanged;
      this.tb_TextUserDef.KeyPress += this.tb_TextUserDef_KeyPress;

      // Assigned after all controls exist and all handlers are wired, so UpdateDataFromParameter
      // and UpdateToolTips find everything in place.
      this.Parameter = Parameter;
      // Null here always falls back to the default 48-pixel icon. During construction
      // UpdateDataFromParameterActive is false, so a non-null Parameter without a logo gets that
      // icon as its logo.
      if (this.CustomerLogo == null)
        this.CustomerLogo = null;
      this.UpdateButtons();
    } // public PicketFenceDocumentorParameterWinCtrl(IPicketFenceDocumentorParameter Parameter)

    #region Logo image

    /// <summary>
    /// True while footer edits in the text box have not yet been copied into the parameter; the
    /// TextUserDef getter and the Enter key clear it.
    /// </summary>
    private bool TextUserDefInvalidated = false;

    #endregion Logo image

    #region Main properties

    /// <summary>
    /// Actual <see cref="IPicketFenceDocumentorParameter"/> instance serving as data context of the user controls within 'this'.
    /// </summary>
    public IPicketFenceDocumentorParameter Parameter
    {
      get => Parameter_;

      // Unhooks the old instance, hooks the new one, refreshes the controls and tool tips, then
      // raises ParameterChanged; any exception is reported through ExceptionRequest and the guard
      // flag is still reset.
      set
      {
        // Reentrant assignment and assigning the same instance both return without effect, so
        // ParameterChanged fires only for a real switch of instance.
        if (ParameterActive || (value == Parameter_))
          return;

        ParameterActive = true;
        try
        {
          if (Parameter_ != null)
            Parameter_.DataModified -= Parameter_DataModified;
          Parameter_ = value;
          if (value != null)
          {
            // Removing before adding leaves exactly one subscription even when the constructor has
            // already subscribed this instance.
            value.DataModified -= Parameter_DataModified;
            value.DataModified += Parameter_DataModified;
          }
          UpdateDataFromParameter();
          UpdateToolTips();

          ParameterChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception Exc)
        { ExceptionRequest("PicketFenceDocumentorParameterWinCtrl.Parameter.set: Exception assigning parameter = " + value + ".", Exc); }
        finally
        { ParameterActive = false; }

      } // set
    } // public IPicketFenceDocumentorParameter Parameter
    private IPicketFenceDocumentorParameter Parameter_;
    private bool ParameterActive = false;

    /// <summary><see cref="Parameter"/> equals another instance of <see cref="IPicketFenceDocumentorParameter"/>.</summary>
    public event EventHandler ParameterChanged;

    /// <summary>A property has been modified.</summary>
    public event EventHandler ParameterModified;

    #endregion Main properties

    /// <summary>
    /// A null value is replaced by the default icon as a 48-pixel bitmap before it is stored or
    /// shown. The parameter receives the result of CloneSmart, while the button displays the value
    /// itself.
    /// </summary>
    private Bitmap CustomerLogo
    {
      get => Parameter != null ? Parameter.CustomerLogo : null;
      set
      {
        if (value == null)
          value = DrawingFormsExtensions.ToBitmap(BaseControl.IconDefault, IconSize.s48, false);
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.CustomerLogo = value.CloneSmart();
        this.bt_CustomerLogo.Image = value;
      }
    }

    private Size PageSize
    {
      get => Parameter != null ? Parameter.PageSize : Size.Empty;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          ((IDocumentorParameter) Parameter).PageSize = value;
      }
    }

    /// <summary>
    /// Without a parameter, the getter falls back to the margin editor's current value.
    /// </summary>
    private Padding PageMargin
    {
      get => Parameter != null ? Parameter.PageMargin : this.pd_Margin.Value;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.PageMargin = value;
        this.pd_Margin.Value = value;
      }
    }

    /// <summary>
    /// The setter refreshes the tool tips because the button caption states the selected mode; the
    /// getter falls back to the button state when there is no parameter.
    /// </summary>
    private bool PageForceSingle
    {
      get => Parameter != null ? Parameter.PageForceSingle : this.bt_PageForceSingle.State;
      set
      {
        // The write goes through the IDocumentorParameter interface rather than the picket fence
        // parameter type.
        if (!UpdateDataFromParameterActive && (Parameter != null))
          ((IDocumentorParameter) Parameter).PageForceSingle = value;
        this.bt_PageForceSingle.State = value;
        UpdateToolTips();
      }
    }

    private bool DocumentImageKeepAspectRatio
    {
      get => Parameter != null ? Parameter.DocumentImageKeepAspectRatio : false;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          ((IDocumentorParameter) Parameter).DocumentImageKeepAspectRatio = value;
        UpdateToolTips();
      }
    }

    private Size DocumentImageBlockSizePreferred
    {
      get => Parameter != null ? Parameter.DocumentImageBlockSizePreferred : Size.Empty;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.DocumentImageBlockSizePreferred = value;
        UpdateToolTips();
      }
    }

    /// <summary>
    /// Defaults to 1.0 without a parameter, which maps to the first scaling icon.
    /// </summary>
    private float DocumentImageOriginFactor
    {
      get => Parameter != null ? Parameter.DocumentImageOriginFactor : 1.0f;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.DocumentImageOriginFactor = value;
        UpdateToolTips();
      }
    }

    /// <summary>
    /// The getter falls back to the boxes checked in the list; the setter always updates the check
    /// boxes, even while values are being loaded from the parameter.
    /// </summary>
    private Basics.EnumSet<PicketFenceDocumentImages> DocumentImages
    {
      get => Parameter != null ? Parameter.DocumentImages : DocumentImagesAtControl;
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.DocumentImages = value;
        DocumentImagesAtControl = value;
      }
    }

    /// <summary>
    /// Returns the parameter's lines and first flushes pending edits. If the text box was edited
    /// since the last sync, its text is split on line feeds and stored in the parameter before the
    /// parameter value is read back.
    /// </summary>
    private string[] TextUserDef
    {
      get
      {
        // Remembers whether this getter is already running, so a nested call returns the parameter
        // value without flushing a second time.
        var TextUserDefReentered = TextUserDefActiv;
        TextUserDefActiv = true;
        try
        {
          if (Parameter != null)
          {
            if (TextUserDefInvalidated && !TextUserDefReentered)
            {
              Parameter.TextUserDef = this.tb_TextUserDef.Text.Split('\n');
              TextUserDefInvalidated = false;
            }
            return Parameter.TextUserDef;
          }
          // Without a parameter, the lines come straight from the text box.
          return this.tb_TextUserDef.Text.Split('\n');
        }
        finally
        { TextUserDefActiv = false; }
      }
      set
      {
        if (!UpdateDataFromParameterActive && (Parameter != null))
          Parameter.TextUserDef = value;
        this.tb_TextUserDef.Lines = value;
      }
    }

    private Basics.EnumSet<PicketFenceDocumentImages> DocumentImagesAtControl
    {
      // Keeps the labels whose flag is checked and casts each label's attached object back to the
      // enum value.
      get => new Basics.EnumSet<PicketFenceDocumentImages>(
        cbl_DocumentImages.Labels
          .Filter(cbl_DocumentImages.Flags.FilterToIndices(bx => bx))
          .Convert(ox => (PicketFenceDocumentImages) (ox as StringWithObject<object>).Object));
      set
      {
        // Checks a box when its label text matches the display name of a value in the set and
        // clears every other box. For example, a set with a single value checks only the label
        // showing that value's display name.
        string[] DocumentImageNames = value.ToArray().Convert(cdix => cdix.DisplayName());
        cbl_DocumentImages.Flags = cbl_DocumentImages.Labels.Convert(ox => DocumentImageNames.IndexOf(ox.ToString()) >= 0);
      }
    }

    #region UpdateControl

    /// <summary>
    /// Lays out the checkbox list on the left half and the footer text box on the right half at the
    /// same height. With SizeAutoAdapt, it then shrinks or grows the panel to fit.
    /// </summary>
    private void UpdateControl()
    {
      if (UpdateControlActive)
        return;

      UpdateControlActive = true;
      SuspendLayout();
      try
      {
        // Keeps the usable area at least one margin on each side plus one pixel, and never below
        // 5. With dX = dY = 4 this gives max(9, 5) = 9; with dX = dY = 1 it gives max(3, 5) = 5.
        var BoundsMin = Math.Max(2 * Math.Max(dX, dY) + 1, 5);
        var BoundsFmValidated = ClientRectangle.TopLeft().ToRectangle(ClientRectangle.Size.Max(new Size(BoundsMin, BoundsMin)));

        var ImageSize = BaseControl.ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);
        ca_DocumentImages.ControlsPreferredSize = ImageSize;
        // The array is as wide as one padded icon times the number of buttons it holds, and one
        // icon high.
        ca_DocumentImages.Size = new Size(ImageSize.Width * this.ca_DocumentImages.ClientControls.Length, ImageSize.Height);

        // Splits the width into two equal columns with a dX gap. For example, a width of 401 and
        // dX = 4 give (401 - 4 - 1) / 2 = 198 for each column.
        var WidthItem = (BoundsFmValidated.Width - dX - 1) / 2;
        var xmax = BoundsFmValidated.Bottom;
        var xpos = BoundsFmValidated.Left;
        var ypos = BoundsFmValidated.Top;
        {
          // With SizeAutoAdapt, the list is only as tall as needed to show all items, capped at
          // the available height; otherwise it fills the height.
          int Height = SizeAutoAdapt ? cbl_DocumentImages.Height_AllItemsVisible.Min(BoundsFmValidated.Height) : BoundsFmValidated.Height;
          this.cbl_DocumentImages.Size = new Size(WidthItem, Height);
          this.cbl_DocumentImages.Location = new Point(xpos, ypos);
          xpos = this.cbl_DocumentImages.Right + dX;
          xmax = this.cbl_DocumentImages.Bottom;
        }
        {
          this.bcl_TextUserDef.Size = new Size(WidthItem, this.cbl_DocumentImages.Height);
          // Right-aligned so that any odd leftover pixel ends up in the gap, not at the right
          // edge.
          this.bcl_TextUserDef.Location = new Point(BoundsFmValidated.Right - this.bcl_TextUserDef.Width, this.cbl_DocumentImages.Top);
        }

        // xmax holds the bottom of the list, so the new client height equals the list height
        // measured from the top of the area.
        if (SizeAutoAdapt)
          Size = SizeFromClientSize(new Size(BoundsFmValidated.Width, xmax - BoundsFmValidated.Top));
      }
      catch (Exception Exc)
      { ExceptionRequest("BitmapComparerParameterAbsoluteWinCtrl.UpdateControl: Exception assigning controls size and locations.", Exc); }
      finally
      {
        // Cleared before ResumeLayout, so the layout pass that ResumeLayout may trigger can run
        // UpdateControl again.
        UpdateControlActive = false;
        ResumeLayout();
      } 
    } // private void UpdateControl()
    private bool UpdateControlActive = false;

    private void UpdateControl(object sender, EventArgs args) => UpdateControl();

    #endregion UpdateControl

    private bool TextUserDefActiv = false;

    /// <summary>Display actual parameter values.</summary>
    private void UpdateDataFromParameter()
    {
      // The flag makes the wrapper setters update only the controls, so loading values never
      // writes them back into the parameter or loops through DataModified.
      if (UpdateDataFromParameterActive)
        return;

      UpdateDataFromParameterActive = true;
      try
      {
        // The local copy shadows the property; it is dereferenced without a null check, so a
        // parameter must be set.
        var Parameter = this.Parameter;

        CustomerLogo = Parameter.CustomerLogo;
        this.PageSize = Parameter.PageSize;
        this.PageMargin = Parameter.PageMargin;
        this.PageForceSingle = Parameter.PageForceSingle;

        this.DocumentImages = Parameter.DocumentImages;
        this.DocumentImageKeepAspectRatio = Parameter.DocumentImageKeepAspectRatio;

        // Assigned to the text box directly. This raises TextChanged, whose handler marks the text
        // invalidated or, for empty text, clears the parameter's lines.
        tb_TextUserDef.Lines = Parameter.TextUserDef;

        UpdateButtons();
      }
      finally
      { UpdateDataFromParameterActive = false; }
    }// private void UpdateDataFromParameter()
    private bool UpdateDataFromParameterActive = false;

    /// <summary>
    /// Offered origination factors in ascending order; they also serve as the upper bounds for
    /// choosing icons in DocumentImageOriginFactorIcon, which tests the first seven and maps
    /// anything larger to the last icon.
    /// </summary>
    private static float[] DocumentImageOriginFactorPreDef = new float[] { 1.0f, 1.2f, 1.5f, 2.0f, 3.0f, 4.0f, 5.0f, 6.0f };

    #region UpdateToolTips

    /// <summary>
    /// Rebuilds every caption from current values; the page caption reads Parameter directly, so a
    /// parameter must be set. The origination factor is formatted as a percentage, so 1.5 shows as
    /// "150 %".
    /// </summary>
    private void UpdateToolTips()
    {
      this.bt_PageForceSingle.ToolTip_Caption =
        ("Force single page output"
        + $"\nClick to switch to {(!PageForceSingle ? "Single page only" : "Any page number")}"
        + $"\nRight click to select maximum number of imnage rows and columns."
        + $"\n\nSelected: {(PageForceSingle ? "Single page only" : "Any page number")}"
        + $"\n  Image block size {Parameter.DocumentImageBlockSizePreferred.Width} x {Parameter.DocumentImageBlockSizePreferred.Height} (H x V)"
        + $"\n  Maximum block size {Parameter.DocumentImagesPerRowMax} x {Parameter.DocumentImagesPerColumnMax} (H x V)"

        );

      this.bt_DocumentImageOptions.ToolTip_Caption =
        ("Image origination size"
        + "\nThe bigger the size of the original image the more details are included."
        + "\nToo fine details might not be shown by the output device (printer)."
        + $"\n\nSelected: {DocumentImageOriginFactor:0 %}"
        );

      this.bt_CustomerLogo.ToolTip_Caption =
        ("Left top logo"
        + "\nClick to load logo image from file."
        + "\nRight click for additional options."
        );

      this.cbl_DocumentImages.BaseControlLabelled.ToolTip_Caption = "Select the chart types included in the documentation.";
    } // private void UpdateToolTips()

    #endregion UpdateToolTips

    #region UpdateButtons

    /// <summary>
    /// Renders both bitmaps first, then passes only the image assignments to InvokeSmart. The page
    /// button shows DocNew for single page mode and DocTriple otherwise.
    /// </summary>
    private void UpdateButtons()
    {
      var img_DocumentImageOptions = DocumentImageOriginFactorIcon(Parameter.DocumentImageOriginFactor).ToBitmap(BaseControl.ComboBoxItemIconSize);
      var img_PageForceSingle = (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocNew : Resources.Icons.PreDef.DocTriple).ToBitmap(BaseControl.ComboBoxItemIconSize);

      InvokeSmart((ss, ee) =>
       {
         this.bt_PageForceSingle.Image = img_PageForceSingle;
         this.bt_DocumentImageOptions.Image = img_DocumentImageOptions;
       });
    } // private void UpdateButtons()

    /// <summary>
    /// Returns the icon of the first predefined factor that is not smaller than Factor, so each
    /// predefined value gets its own icon. For example, 1.3 exceeds 1.2 but not 1.5 and yields
    /// Scaling2, 0.5 yields Scaling0, and 7.0 yields Scaling7.
    /// </summary>
    private static Icon DocumentImageOriginFactorIcon(float Factor)
    {
      if (Factor <= DocumentImageOriginFactorPreDef[0])
        return Icons.PreDef.Scaling0;
      else if (Factor <= DocumentImageOriginFactorPreDef[1])
        return Icons.PreDef.Scaling1;
      else if (Factor <= DocumentImageOriginFactorPreDef[2])
        return Icons.PreDef.Scaling2;
      else if (Factor <= DocumentImageOriginFactorPreDef[3])
        return Icons.PreDef.Scaling3;
      else if (Factor <= DocumentImageOriginFactorPreDef[4])
        return Icons.PreDef.Scaling4;
      else if (Factor <= DocumentImageOriginFactorPreDef[5])
        return Icons.PreDef.Scaling5;
      else if (Factor <= DocumentImageOriginFactorPreDef[6])
        return Icons.PreDef.Scaling6;
      else
        return Icons.PreDef.Scaling7;
    } // private static Icon DocumentImageOriginFactorIcon(float Factor)

    #endregion UpdateButtons

    #region ToolStripMenuItems (Actual menu entries)

    /// <summary>
    /// One entry per predefined factor, labelled as a percentage such as "120 %". An entry is
    /// checked when it equals the current factor exactly and enabled only with a parameter. A click
    /// writes the parameter directly, so the buttons refresh only if the parameter raises
    /// DataModified, which runs UpdateDataFromParameter.
    /// </summary>
    private ToolStripMenuItem[] MenuItems_ImageOrigination
      => DocumentImageOriginFactorPreDef.Convert(fx =>
            BaseControl.ToolStripMenuItemNew(DocumentImageOriginFactorIcon(fx).ToBitmap(BaseControl.ToolStripMenuItemIconSize),
            fx.ToString("0 %"), (ss, ee) => Parameter.DocumentImageOriginFactor = fx,
            Parameter.DocumentImageOriginFactor == fx, Parameter != null));

    /// <summary>
    /// Appends a single submenu holding the predefined factors and titled with the current factor,
    /// and returns the number of entries added. pos is clamped to 0 to Count, but the entries are
    /// appended with Add.
    /// </summary>
    public int AddMenuItem_ImageOrigination(ToolStripItemCollection tsic, int pos)
    {
      var Count = tsic.Count;
      pos = Math.Max(0, Math.Min(Count, pos));
      var Parameter = this.Parameter;

      tsic.Add(BaseControl.ToolStripMenuItemNew(
          icon : DocumentImageOriginFactorIcon(Parameter.DocumentImageOriginFactor).ToBitmap(BaseControl.ToolStripMenuItemIconSize),
          text : $"Oversize factor image origination ({Parameter.DocumentImageOriginFactor:0 %})",
          items : this.MenuItems_ImageOrigination));
      return tsic.Count - Count;
    } // public int AddMenuItem_ImageOrigination(ToolStripItemCollection tsic, int pos)

    /// <summary>
    /// Appends a page mode toggle, a separator and a matrix selector for the image block size, and
    /// returns how many entries were added. The toggle icon and text describe the state a click
    /// switches to.
    /// </summary>
    public int AddMenuItem_ImageBlock(ToolStripItemCollection tsic, int pos)
    {
      var Count = tsic.Count;
      pos = Math.Max(0, Math.Min(Count, pos));
      var Parameter = this.Parameter;

      // Force single page
      tsic.Add(BaseControl.ToolStripMenuItemNew(
          icon : (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocTriple : Resources.Icons.PreDef.DocNew).ToBitmap(BaseControl.ToolStripMenuItemIconSize),
          text : Parameter.PageForceSingle ? "Allow any page size" : "Force single page",
          onClick : (ss, ee) => PageForceSingle = !PageForceSingle));
      tsic.SeparatorAdd();

      // The matrix selector is bounded by the maximum images per row and per column and starts at
      // the preferred block size. Picking a size stores it and turns single page mode off, because
      // a chosen block layout implies multiple pages.
      tsic.Add(MatrixSizeWinCtrl.ToolStrip("Images", new Size(Parameter.DocumentImagesPerRowMax, Parameter.DocumentImagesPerColumnMax),
        Parameter.DocumentImageBlockSizePreferred, (ss, ee) =>
        {
          var ts_MatrixSize = (ss as MatrixSizeWinCtrl);
          DocumentImageBlockSizePreferred = ts_MatrixSize.MatrixSize;
          PageForceSingle = false;
        }
        ));

      return tsic.Count - Count;
    } // public int AddMenuItem_ImageBlock(ToolStripItemCollection tsic, int pos)

    /// <summary>
    /// The menu is rebuilt on each opening so that the enabled states of Copy and Paste reflect the
    /// current logo and clipboard contents.
    /// </summary>
    private void bt_CustomerLogo_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var MenuItems = (sender as ContextMenuStrip).Items;
      MenuItems.Clear();
      MenuItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.FolderOpen.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Open logo from file", (ss, ee) => bt_CustomerLogo_Click(this, EventArgs.Empty)));
      MenuItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Save logo as …", (ss, ee) =>
      {
        var SaveFileDialog = FileDialogs.BitmapFileSaveDialog;
        if (SaveFileDialog.ShowDialog() == DialogResult.OK)
        {
          try
          {
            var Ext = Path.GetExtension(SaveFileDialog.FileName);
            // A writer registered for the chosen extension takes precedence; otherwise the
            // bitmap's own Save is used. Either way the result is reported through
            // ProgressStatusRequest, and any failure through ExceptionRequest.
            var CustomerGridJpgExtWriter = FileHandlerColl.GetKnownWriter<Bitmap>(Ext);
            if (!CustomerGridJpgExtWriter.IsNullOrEmpty())
              CustomerGridJpgExtWriter[0].Writer(CustomerLogo, SaveFileDialog.FileName);
            else
              CustomerLogo.Save(SaveFileDialog.FileName);
            ProgressStatusRequest("Customer logo saved to '" + SaveFileDialog.FileName + "'.");
          }
          catch (Exception Exc)
          { ExceptionRequest($"PicketFenceDocumentorParameterWinCtrl: Exception saving customer logo image to '" + SaveFileDialog.FileName + "'.", Exc); }
        }
      }));
      MenuItems.SeparatorAdd();
      // Enabled only while a logo exists.
      MenuItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Copy logo", (ss, ee) => Clipboard.SetImage(CustomerLogo), false, CustomerLogo != null));
      MenuItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.Paste.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Paste logo",
      (ss, ee) =>
      {
        if (Clipboard.ContainsData(DataFormats.Bitmap))
        {
          // Goes through the CustomerLogo setter, so a failed conversion to null still ends up as
          // the default icon.
          CustomerLogo = Clipboard.GetData(DataFormats.Bitmap) as Bitmap;
        }
        else
          ExceptionRequest($"Clipboard data are not convertible into an image.");
      }
        , false, Clipboard.ContainsData(DataFormats.Bitmap)));
      MenuItems.SeparatorAdd();
      // Reset stores the default icon as a 48-pixel bitmap, the same fallback the setter applies
      // to null.
      MenuItems.Add(BaseControl.ToolStripMenuItemNew(BaseControl.IconDefault.ToBitmap(BaseControl.ToolStripMenuItemIconSize, false), "Reset", (ss, ee) => CustomerLogo = BaseControl.IconDefault.ToBitmap(IconSize.s48, false)));

      // Cancelling an empty menu keeps an empty strip from being shown.
      e.Cancel = MenuItems.Count == 0;
    } // void bt_CustomerLogo_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)

    private void bt_DocumentImageOptions_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var MenuItems = (sender as ContextMenuStrip).Items;
      MenuItems.Clear();
      // The factor entries are rebuilt on each opening, so the check mark follows the current
      // factor.
      MenuItems_ImageOrigination.AddTo(MenuItems);
      e.Cancel = MenuItems.Count == 0;
    } // void bt_DocumentImageOptions_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)

    private void bt_PageForceSingle_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var MenuItems = (sender as ContextMenuStrip).Items;
      MenuItems.Clear();
      AddMenuItem_ImageBlock(MenuItems, MenuItems.Count);
      e.Cancel = MenuItems.Count == 0;
    } // void bt_PageForceSingle_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)

    #endregion ToolStripMenuItems

    #region Event handlers

    /// <summary>
    /// Reads with a reader registered for the file's extension when one exists, and otherwise loads
    /// through the Bitmap constructor. ParameterModified is raised only after a successful load.
    /// </summary>
    private void bt_CustomerLogo_Click(object sender, EventArgs e)
    {
      var OpenDialog = FileDialogs.BitmapFileSelectionDialog;
      OpenDialog.Multiselect = false;
      if (OpenDialog.ShowDialog() == DialogResult.OK)
      {
        try
        {
          var Ext = Path.GetExtension(OpenDialog.FileName);
          var CustomerGridJpgExtReader = FileHandlerColl.GetKnownReader<Bitmap>(Ext);
          if (!CustomerGridJpgExtReader.IsNullOrEmpty())
            CustomerLogo = CustomerGridJpgExtReader[0].Reader(OpenDialog.FileName);
          else
            CustomerLogo = new Bitmap(OpenDialog.FileName);
          ParameterModified?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception Exc)
        { ExceptionRequest($"PicketFenceDocumentorParameterWinCtrl: Exception loading customer logo image from '" + OpenDialog.FileName + "'.", Exc); }
      }
    } // private void bt_CustomerLogo_Click(object sender, EventArgs e)

    /// <summary>
    /// A state change of the button opens its factor menu at the mouse position, shifted by
    /// ContextMenuStripOffset.
    /// </summary>
    private void bt_DocumentImageOptions_StateChanged(object sender, EventArgs e) => this.bt_DocumentImageOptions.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));

    /// <summary>
    /// A left click opens the same page and block menu that a right click shows.
    /// </summary>
    private void bt_PageForceSingle_Click(object sender, EventArgs e) => this.bt_PageForceSingle.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));

    /// <summary>
    /// Clearing the text clears the parameter's lines at once. Any other edit only marks the text
    /// invalidated, and the TextUserDef getter or the Enter key copies it later.
    /// </summary>
    private void tb_TextUserDef_TextChanged(object sender, EventArgs e)
    {
      if (Parameter != null)
      {
        var Text = this.tb_TextUserDef.Text;
        if (Text.IsNullOrEmpty())
        {
          Parameter.TextUserDef = null;
          return;
        }
      }
      this.TextUserDefInvalidated = true;
    } // private void tb_TextUserDef_TextChanged(object sender, EventArgs e)

    /// <summary>
    /// Handles three control characters itself and marks them handled; every other key falls
    /// through to the default return and keeps normal text box behaviour.
    /// </summary>
    private void tb_TextUserDef_KeyPress(object sender, KeyPressEventArgs e)
    {
      var ch = e.KeyChar;
      var Ctrl = (ModifierKeys == Keys.Control);

      switch (e.KeyChar)
      {
        // Ctrl+A arrives as character 1; it selects all text and scrolls to the caret, and does
        // nothing on empty text.
        case (char) ('A' - 'A' + 1): // Char 1 = "^A"
          if (!this.tb_TextUserDef.Text.IsNullOrEmpty())
          {
            this.tb_TextUserDef.SelectionStart = 0;
            this.tb_TextUserDef.SelectionLength = this.tb_TextUserDef.Text.Length;
            this.tb_TextUserDef.ScrollToCaret();
          }
          break;

        // 'Escape' is character 27 ('[' minus '@'). It discards the edits by reloading the
        // parameter's lines; without a parameter, the key is swallowed.
        case (char) ('['-'@') : // ESC
          if (Parameter != null)
            this.tb_TextUserDef.Lines = Parameter.TextUserDef;
          break;

        // Enter is character 13 ('M' minus '@'). With a parameter, it splits the text at the caret
        // into a new line and stores the lines immediately; without a parameter, the key is
        // swallowed and inserts nothing.
        case (char) ('M' - '@'): // Enter = M
          if (Parameter != null)
          {
            TextUserDefInvalidated = false;
            var StartFm = this.tb_TextUserDef.SelectionStart;
            var Text = this.tb_TextUserDef.Text;

            var Text1 = Text.Substring(0, StartFm);
            var Text2 = Text.Substring(StartFm, Text.Length - StartFm);
            if (Text2.Length == 0)
              Text2 = "";
            // Both halves are split on CRLF and joined, so the caret's line breaks in two. For
            // example, "ab" with the caret at 1 becomes the lines "a" and "b".
            var RootTextUserDefNew = Text1.Split(new[] { "\r\n" }, StringSplitOptions.None).Append(Text2.Split(new[] { "\r\n" }, StringSplitOptions.None));
            Parameter.TextUserDef = RootTextUserDefNew;
            this.tb_TextUserDef.Lines = RootTextUserDefNew;
            // Adding 2 skips the inserted CRLF, so the caret lands at the start of the new line,
            // at 3 in the example.
            this.tb_TextUserDef.SelectionStart = StartFm + 2;
            this.tb_TextUserDef.SelectionLength = 0;
            this.tb_TextUserDef.ScrollToCaret();
          }
          break;

        default:
          return;
      }
      e.Handled = true;
    } // tb_TextUserDef_KeyPress(object sender, KeyPressEventArgs e)

    /// <summary>
    /// Ignored while values are being loaded from the parameter; otherwise the margin goes to the
    /// parameter through PageMargin.
    /// </summary>
    private void pd_Margin_ValueChanged(object sender, EventArgs e)
    {
      if (UpdateDataFromParameterActive)
        return;
      PageMargin = this.pd_Margin.Value;
    }

    /// <summary>
    /// Ignored while values are being loaded; otherwise the full set of checked items is read back
    /// from the list and stored.
    /// </summary>
    private void cbl_DocumentImages_FlagCheck(object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args)
    {
      if (UpdateDataFromParameterActive)
        return;
      DocumentImages = DocumentImagesAtControl;
    } // private void cbl_DocumentImages_FlagCheck(object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args)

    #endregion Event handlers

    #region Mandatory event handlers

    private bool Parameter_DataModified_Active = false;
    /// <summary>
    /// The flag ignores DataModified events raised while the controls are already being refreshed
    /// from this handler.
    /// </summary>
    private void Parameter_DataModified(object sender, EventArgs e)
    {
      if (Parameter_DataModified_Active)
        return;

      Parameter_DataModified_Active = true;
      try
      {
        UpdateDataFromParameter();
      }
      finally
      { Parameter_DataModified_Active = false; }

    } // private void Parameter_DataModified(...)


    /// <summary>
    /// Marks the parameter as changed through its IChangeable interface.
    /// </summary>
    private void bc_BitmapComparerMappings_ParameterPanel_ParameterChanged(object sender, EventArgs e)
    { (Parameter as IChangeable).DataChanged = true; }

    #endregion Mandatory event control handlers

  } // public class PicketFenceDocumentorParameterWinCtrl : BaseControl
} // namespace FilmQaWinCtrl
