/*
 * Shows and edits an IStarShotDocumentorParameter in a WinForms panel. The panel holds a checkbox
 * list of report image kinds, a multiline footer text box, and three buttons for the logo,
 * single-page output and image origination factor; the buttons hang on the list's label. Private
 * wrapper properties write a value into the parameter and mirror it in the matching child control.
 * While UpdateDataFromParameterActive is set, they only update the controls.
 * UpdateDataFromParameter runs when a parameter is assigned or raises DataModified, and pushes
 * every parameter value through these wrappers. UpdateControl lays out the children on Load and on
 * resize, and each button's context menu is rebuilt every time it opens.
 */
namespace FilmQaWinCtrl {

  using Basics;
  using BasicsWinCtrl;
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;

  /// <summary>
  /// The children are built and wired in the constructor, and the Parameter assignment comes last.
  /// Most helpers read Parameter directly, so the panel works only while a parameter is assigned.
  /// </summary>
  public class StarShotDocumentorParameterWinCtrl: BaseControl {

    ButtonWinCtrl                           bt_PageForceSingle;
    ButtonWinCtrl                           bt_DocumentImageOptions;
    ButtonWinCtrl                           bt_CustomerLogo;
    CheckBoxListWinCtrl                     cbl_DocumentImages;
    /// <summary>
    /// Holds the three buttons in a row. The row is attached to the checkbox list's label, so it
    /// sits beside the "report items" caption rather than being a direct child of this control.
    /// </summary>
    ControlArrayWinCtrl                     ca_DocumentImages;
    TextBox                                 tb_TextUserDef;
    BaseControlLabelled                     bcl_TextUserDef;
    /// <summary>
    /// The margin editor. Its value is kept in step with the parameter through PageMargin and
    /// pd_Margin_ValueChanged.
    /// </summary>
    PaddingWinCtrl                          pd_Margin;

    /// <summary>
    /// Registers the icon bitmap handler through the overload below. The static constructor calls
    /// it once per process, before the first instance exists.
    /// </summary>
    static void BitmapFileHandler_Add () {
      BitmapFileHandler_Add (new BasicsWinCtrl.BitmapFileHandlerIcon ());
      } // BitmapFileHandler_Add ()
    /// <summary>
    /// Adds the handler to FileHandlerColl's known Bitmap handlers. It then offers the handler's
    /// first declared file extension as an alternative in the bitmap path manager, so the file
    /// dialogs can list it. The code reads Extensions[0], so the handler type is expected to
    /// declare at least one extension.
    /// </summary>
    static void BitmapFileHandler_Add (IFileHandler<Bitmap> BitmapFileHandler) {

      FileHandlerColl.AddToKnown<Bitmap> (BitmapFileHandler);
      Type  BitmapWriterType = BitmapFileHandler.GetType ();
      var   Extensions = FileExtensionAttribute.GetExtensions (BitmapWriterType);
      // Skips an extension that is already listed, so registering twice does not add the same
      // alternative twice.
      if(FileDialogs.PathManagerBitmap.ExtAlternative.IndexOf (Extensions [0]) < 0)
        FileDialogs.PathManagerBitmap.ExtAlternativeAdd (Extensions [0], BitmapWriterType.DisplayName ());
      } // BitmapFileHandler_Add ()

    /// <summary>
    /// Predefined oversize factors in ascending order. They set the icon thresholds below and also
    /// supply one menu entry each in MenuItems_ImageOrigination.
    /// </summary>
    static readonly float[]   DocumentImageOriginFactorPreDef = new float[] {1f, 1.2f, 1.5f, 2f, 3f, 4f, 5f, 6f};
    /// <summary>
    /// Returns the icon for the first threshold that is not below the factor. For example, 1.3
    /// fails the 1 and 1.2 tests and passes 1.5, giving Scaling2. Any factor up to 1, including
    /// zero or negative values, gives Scaling0, and anything above 6 falls through to Scaling7.
    /// </summary>
    static Icon               DocumentImageOriginFactorIcon (float Factor) {
      if(Factor <= DocumentImageOriginFactorPreDef [0])
        return Resources.Icons.PreDef.Scaling0;
      if(Factor <= DocumentImageOriginFactorPreDef [1])
        return Resources.Icons.PreDef.Scaling1;
      if(Factor <= DocumentImageOriginFactorPreDef [2])
        return Resources.Icons.PreDef.Scaling2;
      if(Factor <= DocumentImageOriginFactorPreDef [3])
        return Resources.Icons.PreDef.Scaling3;
      if(Factor <= DocumentImageOriginFactorPreDef [4])
        return Resources.Icons.PreDef.Scaling4;
      if(Factor <= DocumentImageOriginFactorPreDef [5])
        return Resources.Icons.PreDef.Scaling5;
      if(Factor <= DocumentImageOriginFactorPreDef [6])
        return Resources.Icons.PreDef.Scaling6;
      return Resources.Icons.PreDef.Scaling7;
      } // DocumentImageOriginFactorIcon (Factor)

    /// <summary>
    /// Runs the handler registration once before any instance is created, so the bitmap dialogs
    /// used by the logo menu already know the icon format.
    /// </summary>
    static  StarShotDocumentorParameterWinCtrl () {
      BitmapFileHandler_Add ();
      }

    /// <summary>
    /// Builds the buttons, the button row, the text box and the checkbox list, then wires their
    /// events. Assigning Parameter loads the values and subscribes to DataModified. The
    /// subscription made earlier in this constructor is not doubled, because the setter removes the
    /// handler before adding it again.
    /// </summary>
    public                                    StarShotDocumentorParameterWinCtrl (IStarShotDocumentorParameter Parameter) {
      bt_CustomerLogo                                       = new ButtonWinCtrl (Resources.Icons.PreDef.FolderOpen);
      bt_CustomerLogo.ImagePadding                          = ButtonImagePadding;
      bt_CustomerLogo.PushButtonMode                        = false;
      bt_PageForceSingle                                    = new ButtonWinCtrl ();
      bt_PageForceSingle.ImagePadding                       = ButtonImagePadding;
      bt_PageForceSingle.PushButtonMode                     = false;
      bt_DocumentImageOptions                               = new ButtonWinCtrl ();
      bt_DocumentImageOptions.ImagePadding                  = ButtonImagePadding;
      bt_DocumentImageOptions.PushButtonMode                = false;
      // The buttons are sized later in UpdateControl, where the row gets one icon-sized cell per
      // button.
      ca_DocumentImages                                     = new ControlArrayWinCtrl (Orientation.Horizontal,
        new Control [] {bt_CustomerLogo, bt_PageForceSingle, bt_DocumentImageOptions});
      // The footer text is edited as several lines. The KeyPress handler takes over Enter and
      // Escape for this box.
      tb_TextUserDef        = new TextBox ();
      tb_TextUserDef.Multiline                              = true;
      tb_TextUserDef.ScrollBars                             = ScrollBars.Vertical;
      bcl_TextUserDef       = new BaseControlLabelled (tb_TextUserDef, "footer text");
      bcl_TextUserDef.SizeAutoAdapt                         = true;
      bcl_TextUserDef.ToolTip_Caption                       = "report foot text";
      // Each checkbox can be checked independently. The list height is set by UpdateControl
      // instead of by the list itself.
      cbl_DocumentImages                                    = new CheckBoxListWinCtrl (false);
      cbl_DocumentImages.OfferFlagSingleSelectionMode       = true;
      cbl_DocumentImages.SizeAutoAdapt                      = false;
      cbl_DocumentImages.BaseControlLabelled.Text           = "report items";
      cbl_DocumentImages.BaseControlLabelled.LabelCounterWinCtrl_AssignLabelHeight  = false;
      cbl_DocumentImages.BaseControlLabelled.LabelCounterWinCtrl_dY         = 1;
      cbl_DocumentImages.BaseControlLabelled.LabelCounterControl            = ca_DocumentImages;
      // Each checkbox stands for one StarShotDocumentImages value. Its label carries the enum
      // value as its object next to the display name, and its tooltip shows the value's
      // description.
      StarShotDocumentImages [] DocumentImages                                      = Enum.GetValues (typeof (StarShotDocumentImages)) as StarShotDocumentImages [];
      cbl_DocumentImages.Labels                                                     = DocumentImages.Convert (cdix => new StringWithObject (cdix.DisplayName (), cdix)); 
      cbl_DocumentImages.ToolTipText                                                = DocumentImages.Convert (dix => dix.Description ());
      cbl_DocumentImages.ToolTip_Active                                             = true;
      pd_Margin                                             = new PaddingWinCtrl ();
      pd_Margin.LabelPrefix                                 = "margin";
      pd_Margin.SizeAutoAdapt                               = true;

      // Only the list and the labelled text box become direct children. The button row reaches the
      // form through the list's label, and pd_Margin is not added here.
      Controls_Add (cbl_DocumentImages);
      Controls_Add (bcl_TextUserDef);

      // Each context menu is filled by the given handler when it opens, so its items always
      // reflect the current parameter values.
      bt_PageForceSingle.ContextMenuStrip                   = BaseControl.ContextMenuStripNew (bt_PageForceSingle_ContextMenuStrip_Opening);
      bt_CustomerLogo.ContextMenuStrip                      = BaseControl.ContextMenuStripNew (bt_CustomerLogo_ContextMenuStrip_Opening);
      bt_DocumentImageOptions.ContextMenuStrip              = BaseControl.ContextMenuStripNew (bt_DocumentImageOptions_ContextMenuStrip_Opening);

      // Layout is recomputed when the control loads and after every size change. The guard in
      // UpdateControl stops the resize done by auto-sizing from recursing.
      Load                                                  += UpdateControl;
      SizeChanged                                           += UpdateControl;
      Parameter.DataModified                                += Parameter_DataModified;
      bt_CustomerLogo.Click                                 += bt_CustomerLogo_Click;
      pd_Margin.ValueChanged                                += pd_Margin_ValueChanged;
      bt_DocumentImageOptions.StateChanged                  += bt_DocumentImageOptions_StateChanged;
      bt_PageForceSingle.Click                              += bt_PageForceSingle_Click;
      cbl_DocumentImages.FlagCheck                          += cbl_DocumentImages_FlagCheck;
      tb_TextUserDef.TextChanged                            += tb_TextUserDef_TextChanged;
      tb_TextUserDef.KeyPress                               += tb_TextUserDef_KeyPress;

      // Assigned after all children exist, because loading the parameter writes into the text box,
      // the checkbox list, the buttons and the margin editor.
      this.Parameter                                        = Parameter;
      // Passing null puts the default icon on the logo button; if the parameter has no logo it
      // stores that icon, because UpdateDataFromParameter is not running at this point.
      if(CustomerLogo == null)
        CustomerLogo                                        = null;
      // Sets the button icons even if the setter returned early, for example because the same
      // parameter was already assigned.
      UpdateButtons ();
      } // StarShotDocumentorParameterWinCtrl (Parameter)
    /// <summary>
    /// Re-entrancy guard for the Parameter setter. It is reset in finally, so a failed assignment
    /// does not block later ones.
    /// </summary>
    bool    ParameterActive   = false;
    /// <summary>
    /// The setter ignores an assignment of the current parameter and any nested assignment made
    /// while one is running. It detaches from the old parameter, attaches to the new one, loads its
    /// values, refreshes the tooltips and raises ParameterChanged. Exceptions are reported through
    /// ExceptionRequest instead of being thrown to the caller.
    /// </summary>
    public  IStarShotDocumentorParameter    Parameter {
      get {
        return  Parameter_;
        }
      set {
        if(ParameterActive || value == Parameter_)
          return;
        ParameterActive = true;
        try {
          if(Parameter_ != null)
            Parameter_.DataModified                     -= Parameter_DataModified;
          if(value != null) {
            value.DataModified                          -= Parameter_DataModified;
            value.DataModified                          += Parameter_DataModified;
            }
          Parameter_                                    = value;
          UpdateDataFromParameter ();
          UpdateToolTips ();
          ParameterChanged.InvokeSmart (this, EventArgs.Empty);
          }
        catch (Exception Exception) {
          ExceptionRequest ("StarShotDocumentorParameterWinCtrl.Parameter.set: Exception assigning parameter = " + value + ".", Exception);
          }
        finally {
          ParameterActive = false;
          }
        } // set
      } // Parameter
    IStarShotDocumentorParameter          Parameter_                                            = null;
    /// <summary>
    /// Raised after a new parameter has been assigned and loaded. It is not raised if loading
    /// fails.
    /// </summary>
    public event EventHandler                 ParameterChanged;
    /// <summary>
    /// In this code it is raised only after a logo is loaded from a file.
    /// </summary>
    public event EventHandler                 ParameterModified;
    /// <summary>
    /// Set when the footer text box changes. It is cleared when the TextUserDef getter copies the
    /// box text into the parameter and when Enter commits the text.
    /// </summary>
    bool                                    TextUserDefInvalidated                                = false;
    /// <summary>
    /// Assigning null shows the default icon, rendered at the large default size, and stores that
    /// same icon bitmap. The parameter receives value.CloneSmart(), while the button shows value
    /// itself.
    /// </summary>
    Bitmap                                  CustomerLogo {
      get {
        return  Parameter == null ? null : Parameter.CustomerLogo;
        }
      set {
        if(value == null)
          value = IconDefault.ToBitmap (IconSize.ClasDefaultHugeSize, useAlpha:false);
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.CustomerLogo = value.CloneSmart ();
        bt_CustomerLogo.Image = value;
        } // set
      } // CustomerLogo
    /// <summary>
    /// Forwards the size to the parameter only. No child control shows it, so during loading the
    /// setter does nothing.
    /// </summary>
    Size                                    PageSize {
      get {
        return  Parameter == null ? Size.Empty : Parameter.PageSize;
        }
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.PageSize = value;
        } // set
      } // PageSize
    /// <summary>
    /// Without a parameter, the getter falls back to the margin editor's current value. The setter
    /// always updates the editor as well.
    /// </summary>
    Padding                                 PageMargin {
      get {
        return  Parameter == null ? pd_Margin.Value : Parameter.PageMargin;
        }
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.PageMargin = value;
        pd_Margin.Value = value;
        } // set
      } // PageMargin
    /// <summary>
    /// Also sets the button state and rebuilds the tooltips, because the caption names the current
    /// and the opposite page mode.
    /// </summary>
    bool                                    PageForceSingle {
      get {
        return  Parameter == null ? bt_PageForceSingle.State : Parameter.PageForceSingle;
        }
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.PageForceSingle = value;
        bt_PageForceSingle.State = value;
        UpdateToolTips ();
        }
      }
    /// <summary>
    /// Has no child control, so the setter only writes to the parameter and refreshes the tooltips.
    /// </summary>
    bool                                    DocumentImageKeepAspectRatio {
      get {
        return  Parameter == null ? false : Parameter.DocumentImageKeepAspectRatio;
        }
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.DocumentImageKeepAspectRatio = value;
        UpdateToolTips ();
        }
      }
    /// <summary>
    /// The preferred image block size, in images across and down. It is set from the matrix size
    /// picker in the single-page button's menu.
    /// </summary>
    Size                                    DocumentImageBlockSizePreferred {
      get {
        return  Parameter == null ? Size.Empty : Parameter.DocumentImageBlockSizePreferred;
        } // get
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.DocumentImageBlockSizePreferred = value;
        UpdateToolTips ();
        } // set
      } // DocumentImageBlockSizePreferred
    /// <summary>
    /// The getter falls back to a factor of 1 without a parameter. The setter refreshes the
    /// tooltips, whose caption shows the factor as a percentage.
    /// </summary>
    float                                   DocumentImageOriginFactor {
      get {
        return  Parameter == null ? 1F : Parameter.DocumentImageOriginFactor;
        } // get
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.DocumentImageOriginFactor = value;
        UpdateToolTips ();
        } // set
      } // DocumentImageOriginFactor
    /// <summary>
    /// Without a parameter, the getter reads the current checkbox state. The setter always updates
    /// the checkboxes.
    /// </summary>
    EnumSet<StarShotDocumentImages>         DocumentImages {
      get {
        return  Parameter == null ? DocumentImagesAtControl : Parameter.DocumentImages;
        } // get
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.DocumentImages                          = value;
        DocumentImagesAtControl                             = value;
        } // set
      } // DocumentImages
    /// <summary>
    /// Marks a running TextUserDef getter. It is saved and restored in finally, so nested calls do
    /// not copy the pending text a second time.
    /// </summary>
    bool        TextUserDefActiv                            = false;
    /// <summary>
    /// The getter splits the box text on '\n' only. Lines therefore keep the '\r' of a "\r\n"
    /// break, so "a\r\nb" gives {"a\r", "b"}. With a parameter, the getter returns the parameter's
    /// lines. Without one, it returns the split box text and leaves the pending flag set.
    /// </summary>
    string []   TextUserDef {
      get {
        bool TextUserDefWasActiv = TextUserDefActiv;
        TextUserDefActiv = true;
        try {
          if(Parameter != null) {
            // Pending edits are pushed to the parameter once, unless the getter is already running.
            if(TextUserDefInvalidated && !TextUserDefWasActiv) {
              Parameter.TextUserDef                         = tb_TextUserDef.Text.Split ('\n');
              TextUserDefInvalidated                        = false;
              }
            return Parameter.TextUserDef;
            } // if
          return tb_TextUserDef.Text.Split ('\n');
          } // try
        finally {
          TextUserDefActiv                              = TextUserDefWasActiv;
          }
        } // get
      // Outside loading, the setter writes to the parameter and always replaces the box lines.
      // Replacing the lines raises TextChanged and marks the text as pending again.
      set {
        if(!UpdateDataFromParameterActive && Parameter != null)
          Parameter.TextUserDef = value;
        tb_TextUserDef.Lines = value;
        } // set
      } // TextUserDef
    /// <summary>
    /// The getter turns the checked flags into indices, takes the labels at those indices and reads
    /// the enum value each one carries. The setter works the other way by name: a box is checked
    /// when its label text equals the display name of any value in the set. Matching therefore
    /// depends on display name text, not on the enum value.
    /// </summary>
    EnumSet<StarShotDocumentImages>         DocumentImagesAtControl {
      get {
        return  new EnumSet<StarShotDocumentImages> (cbl_DocumentImages.Labels.Filter (cbl_DocumentImages.Flags.FilterToIndices (bx => bx))
          .Convert (ox => (StarShotDocumentImages)(ox as StringWithObject<object>).Object));
        } // get
      set {
        String [] DocumentImageNames  = value.ToArray ().Convert (cdix => cdix.DisplayName ());
        cbl_DocumentImages.Flags      = cbl_DocumentImages.Labels.Convert (ox => DocumentImageNames.IndexOf (ox.ToString ()) >= 0);
        } // set
      } // DocumentImagesAtControl
    /// <summary>
    /// Guards the layout routine. The auto-size step changes Size, which raises SizeChanged and
    /// would call UpdateControl again.
    /// </summary>
    bool                                    UpdateControlActive         = false;
    /// <summary>
    /// Places the checkbox list in the left half and the footer text box in the right half, both
    /// starting at the top of the client area. It also sizes the button row to one icon cell per
    /// button.
    /// </summary>
    void                                    UpdateControl () {
      if(UpdateControlActive)
        return;
      UpdateControlActive = true;
      SuspendLayout ();
      try {
        // Keeps the client area from collapsing. The minimum is 2·max(dX, dY)+1 pixels but at
        // least 5: with dX = dY = 3 it is 7, and with 1 it is 5.
        Int32     dX_UserMin        = Math.Max (2 * Math.Max (dX, dY) + 1, 5);
        Rectangle ControlClientRect = base.ClientRectangle.TopLeft ().ToRectangle (base.ClientRectangle.Size.Max (new Size (dX_UserMin, dX_UserMin)));

        // Each button cell is the combo box icon size grown by the button image padding, and the
        // row is that cell width times the number of buttons (three).
        Size      ButtonSize        = ComboBoxItemIconSize.ToSize ().Inflate (ButtonImagePadding);
        ca_DocumentImages.ControlsPreferredSize         = ButtonSize;
        ca_DocumentImages.Size                          = new Size (ButtonSize.Width * ca_DocumentImages.ClientControls.Length, ButtonSize.Height);

        // Splits the width into two equal columns with a gap of dX between them. For example, a
        // width of 401 with dX = 4 gives (401 − 4 − 1) / 2 = 198 for each column.
        Int32     dX_UserLeftWidth  = (ControlClientRect.Width - dX - 1) / 2;

        Int32     yTop              = ControlClientRect.Bottom;
        Int32     xLeft             = ControlClientRect.Left;

        // When auto-sizing, the list is made tall enough to show all its items but no taller than
        // the client area. Otherwise it fills the full client height.
        Int32     DocumentImagesH     = SizeAutoAdapt ? cbl_DocumentImages.Height_AllItemsVisible.Min (ControlClientRect.Height)
          : ControlClientRect.Height;
        cbl_DocumentImages.Size                         = new Size (dX_UserLeftWidth, DocumentImagesH);
        cbl_DocumentImages.Location                     = new Point (xLeft, ControlClientRect.Top);
        xLeft                                           = cbl_DocumentImages.Right + dX;
        // The bottom of the list becomes the height used by the auto-size step below.
        yTop                                            = cbl_DocumentImages.Bottom;

        // The text box uses the list's actual height, so both columns end at the same line.
        bcl_TextUserDef.Size                            = new Size (dX_UserLeftWidth, cbl_DocumentImages.Height);
        // The text box is right-aligned, so its right edge meets the client edge and the leftover
        // pixel from the odd division goes to the gap.
        bcl_TextUserDef.Location                        = new Point (ControlClientRect.Right - bcl_TextUserDef.Width, cbl_DocumentImages.Top);

        // Shrinks the control to fit the list height while keeping the current client width.
        if(SizeAutoAdapt)
          Size                                          = this.SizeFromClientSize (new Size (ControlClientRect.Width, yTop - ControlClientRect.Top));
        } // try
      catch (Exception Exception) {
        ExceptionRequest ("BitmapComparerParameterAbsoluteWinCtrl.UpdateControl: Exception assigning controls size and locations.", Exception);
        } // catch
      finally {
        UpdateControlActive = false;
        // Always pairs with the SuspendLayout above, even after an exception.
        ResumeLayout ();
        } // finally
      } // UpdateControl ()
    /// <summary>
    /// Adapts the layout routine to the EventHandler signature needed for Load and SizeChanged.
    /// </summary>
    void                                    UpdateControl (object sender, EventArgs args) {
      UpdateControl ();
      } // UpdateControl (sender, args)
    /// <summary>
    /// While set, the wrapper setters update only the child controls, so loading does not write the
    /// same values back into the parameter. The margin and checkbox handlers also do nothing while
    /// it is set.
    /// </summary>
    bool                                    UpdateDataFromParameterActive = false;
    /// <summary>
    /// Copies every parameter value into the controls through the wrapper properties, then
    /// refreshes the button icons. Nested calls return at once.
    /// </summary>
    void                                    UpdateDataFromParameter () {
      if(UpdateDataFromParameterActive)
        return;
      UpdateDataFromParameterActive                 = true;
      try {
        IStarShotDocumentorParameter  p_Parameter   = Parameter;

        // A parameter without a logo gets the default icon on the button. Because loading is
        // active, that icon is not stored in the parameter.
        CustomerLogo                                = p_Parameter.CustomerLogo;
        PageSize                                    = p_Parameter.PageSize;
        PageMargin                                  = p_Parameter.PageMargin;
        PageForceSingle                             = p_Parameter.PageForceSingle;
        DocumentImages                              = p_Parameter.DocumentImages;
        DocumentImageKeepAspectRatio                = p_Parameter.DocumentImageKeepAspectRatio;
        // Sets the lines directly rather than through TextUserDef. This raises TextChanged, whose
        // handler does not check the loading flag: empty text stores null in the parameter, and
        // other text marks the box text as pending.
        tb_TextUserDef.Lines                        = p_Parameter.TextUserDef;
        UpdateButtons ();
        }
      finally {
        UpdateDataFromParameterActive               = false;
        }
      } // UpdateDataFromParameter ()
    /// <summary>
    /// Rebuilds the tooltip captions from the current values. It reads the block size and the row
    /// and column limits straight from Parameter.
    /// </summary>
    void                                    UpdateToolTips () {
      bt_PageForceSingle.ToolTip_Caption             =
        "Force single page output\n" +
        "Click to switch to " + (!PageForceSingle ? "Single page only" : "Any page number") + "\n" +
        "Right click to select maximum number of imnage rows and columns.\n" +
        "\n" +
        "Selected: " + (PageForceSingle ? "Single page only" : "Any page number") + "\n" +
        "  Image block size " + Parameter.DocumentImageBlockSizePreferred.Width + " x " + 
          Parameter.DocumentImageBlockSizePreferred.Height + " (H x V)\n" +
        "  Maximum block size " + Parameter.DocumentImagesPerRowMax + " x " + 
          Parameter.DocumentImagesPerColumnMax + " (H x V)";
      // The format "0 %" multiplies by 100, so a factor of 1.5 is shown as "150 %".
      bt_DocumentImageOptions.ToolTip_Caption        =
        "Image origination size\n" +
        "The bigger the size of the original image the more details are included.\n" +
        "Too fine details might not be shown by the output device (printer).\n" +
        "\n" +
        "Selected: " + DocumentImageOriginFactor.ToString ("0 %");
      bt_CustomerLogo.ToolTip_Caption                =
        "Left top logo\n" +
        "Click to load logo image from file.\n" +
        "Right click for additional options.";
      cbl_DocumentImages.BaseControlLabelled.ToolTip_Caption       = 
        "Select the chart types included in the documentation.";
      }
    /// <summary>
    /// Chooses the origination icon from the factor thresholds and the page icon from the
    /// single-page flag. The bitmaps are rendered first, and only the assignment to the buttons is
    /// passed to InvokeSmart.
    /// </summary>
    void                                    UpdateButtons () {
      Image   img_DocumentImageOptions    = DocumentImageOriginFactorIcon (Parameter.DocumentImageOriginFactor).ToBitmap (ComboBoxItemIconSize);
      Image   img_PageForceSingle         = (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocNew : Resources.Icons.PreDef.DocTriple).ToBitmap (ComboBoxItemIconSize);
      InvokeSmart ((ss, ee) => {
        bt_PageForceSingle.Image                      = img_PageForceSingle;
        bt_DocumentImageOptions.Image                 = img_DocumentImageOptions;
        });
      }

    /// <summary>
    /// One menu item per predefined factor, labelled as a percentage. An item is checked only when
    /// the parameter's factor equals it exactly, so a factor such as 1.25 checks none. Items are
    /// enabled only with a parameter. A click sets the parameter's factor directly, not the wrapper
    /// property.
    /// </summary>
    ToolStripMenuItem[]                 MenuItems_ImageOrigination {
      get {
        return  DocumentImageOriginFactorPreDef.Convert (fx => BaseControl.ToolStripMenuItemNew (
                  DocumentImageOriginFactorIcon (fx).ToBitmap (ToolStripMenuItemIconSize),
                  fx.ToString ("0 %"),
                  (ss, ee) => Parameter.DocumentImageOriginFactor = fx, 
                  Parameter.DocumentImageOriginFactor == fx,
                  Parameter != null
                  ));
        } // get
      } // MenuItems_ImageOrigination

    /// <summary>
    /// Appends one submenu holding the origination factor items, with the current factor's icon and
    /// percentage in its caption. It returns the number of items added to the collection.
    /// </summary>
    public int                          AddMenuItem_ImageOrigination (ToolStripItemCollection tsic, int pos) {
      int     tsic_Count                      = tsic.Count;
      pos                                     = Math.Max (0, Math.Min (tsic_Count, pos));
      IStarShotDocumentorParameter  Parameter = this.Parameter;
      tsic.Add (BaseControl.ToolStripMenuItemNew (
        DocumentImageOriginFactorIcon (Parameter.DocumentImageOriginFactor).ToBitmap (ToolStripMenuItemIconSize),
        "Oversize factor image origination (" + Parameter.DocumentImageOriginFactor.ToString ("0 %") + ")",
        MenuItems_ImageOrigination));
      return  tsic.Count - tsic_Count;
      } // AddMenuItem_ImageOrigination (tsic, pos)
    /// <summary>
    /// Appends a toggle for single-page output, a separator and a matrix size picker for the image
    /// block. It returns how many items the collection grew by.
    /// </summary>
    public int                          AddMenuItem_ImageBlock (ToolStripItemCollection tsic, int pos) {
      int     tsic_Count                      = tsic.Count;
      pos                                     = Math.Max (0, Math.Min (tsic_Count, pos));
      IStarShotDocumentorParameter  Parameter = this.Parameter;
      // The icon and text describe the state a click switches to, which is the opposite of the
      // current flag.
      tsic.Add (BaseControl.ToolStripMenuItemNew (
        (Parameter.PageForceSingle ? Resources.Icons.PreDef.DocTriple : Resources.Icons.PreDef.DocNew).ToBitmap (ToolStripMenuItemIconSize),
        Parameter.PageForceSingle ? "Allow any page size" : "Force single page",
        (ss, ee) => PageForceSingle = !PageForceSingle)
        );
      tsic.SeparatorAdd ();
      // The picker's bounds are the parameter's maximum images per row and per column, and the
      // current preferred block size is preselected.
      tsic.Add (MatrixSizeWinCtrl.ToolStrip ("Images",
        new Size (Parameter.DocumentImagesPerRowMax, Parameter.DocumentImagesPerColumnMax),
        Parameter.DocumentImageBlockSizePreferred,
        (ss, ee) => {
          // Choosing a block size stores it and turns single-page output off.
          MatrixSizeWinCtrl   MatrixSizeWinCtrl = ss as MatrixSizeWinCtrl;
          DocumentImageBlockSizePreferred = MatrixSizeWinCtrl.MatrixSize;
          PageForceSingle                 = false;
          }));
      return  tsic.Count - tsic_Count;
      } // AddMenuItem_ImageBlock (tsic, pos)

    #region Control events

    /// <summary>
    /// Rebuilds the logo menu on every opening with these entries: open from file, save to file,
    /// copy, paste and reset.
    /// </summary>
    void        bt_CustomerLogo_ContextMenuStrip_Opening (object sender, CancelEventArgs e) {
      ToolStripItemCollection   tsic  = (sender as ContextMenuStrip).Items;
      tsic.Clear ();
      tsic.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.FolderOpen.ToBitmap (ToolStripMenuItemIconSize), "Open logo from file",
        (ss, ee) => bt_CustomerLogo_Click (this, EventArgs.Empty)));
      tsic.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.DiskSave.ToBitmap (ToolStripMenuItemIconSize), "Save logo as …",
        (ss, ee) => {
          SaveFileDialog SaveFileDialog = FileDialogs.BitmapFileSaveDialog;
          if(SaveFileDialog.ShowDialog () == DialogResult.OK) {
            try {
              String                    Extension       = System.IO.Path.GetExtension (SaveFileDialog.FileName);
              // Uses the first registered writer for the chosen extension. Without one, the file
              // is written with Bitmap.Save.
              IFileHandler<Bitmap>[]    BitmapWriters   = FileHandlerColl.GetKnownWriter<Bitmap> (Extension);
              if(!BitmapWriters.IsNullOrEmpty ())
                BitmapWriters [0].Writer (CustomerLogo, SaveFileDialog.FileName);
              else
                CustomerLogo.Save (SaveFileDialog.FileName);
              ProgressStatusRequest ("Customer logo saved to '" + SaveFileDialog.FileName + "'.");
              }
            catch (Exception Exception) {
              ExceptionRequest ("StarShotDocumentorParameterWinCtrl: Exception saving customer logo image to '" + SaveFileDialog.FileName + "'.", Exception);
              }
            } // if
          })); // Save logo as …
      tsic.SeparatorAdd ();
      tsic.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.DocDouble.ToBitmap (ToolStripMenuItemIconSize), "Copy logo", 
        (ss, ee) => Clipboard.SetImage (CustomerLogo), false, CustomerLogo != null));
      tsic.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.Paste.ToBitmap (ToolStripMenuItemIconSize), "Paste logo",
        (ss, ee) => {
          // The menu enables Paste from the clipboard state when it opens. The check is repeated
          // on click because the clipboard may have changed in between.
          if(Clipboard.ContainsData (DataFormats.Bitmap))
            CustomerLogo = Clipboard.GetData(DataFormats.Bitmap) as Bitmap;
          else 
            ExceptionRequest ("Clipboard data are not convertible into an image.");
          }, false, Clipboard.ContainsData (DataFormats.Bitmap)));
      tsic.SeparatorAdd ();
      tsic.Add (BaseControl.ToolStripMenuItemNew (BaseControl.IconDefault.ToBitmap (BaseControl.ToolStripMenuItemIconSize, useAlpha:false), "Reset", 
        (ss, ee) => CustomerLogo = IconDefault.ToBitmap (IconSize.ClasDefaultHugeSize, useAlpha:false)));
      // Cancels the opening when no item was added, so an empty menu is never shown.
      e.Cancel = tsic.Count == 0;
      } // bt_CustomerLogo_ContextMenuStrip_Opening (sender, e)

    void        bt_DocumentImageOptions_ContextMenuStrip_Opening (object sender, CancelEventArgs e) {
      ToolStripItemCollection   tsic  = (sender as ContextMenuStrip).Items;
      tsic.Clear ();
      MenuItems_ImageOrigination.AddTo (tsic);
      e.Cancel = tsic.Count == 0;
      } // bt_DocumentImageOptions_ContextMenuStrip_Opening (sender, e)

    void        bt_PageForceSingle_ContextMenuStrip_Opening (object sender, CancelEventArgs e) {
      ToolStripItemCollection   tsic  = (sender as ContextMenuStrip).Items;
      tsic.Clear ();
      // Passes the current count, so the requested position is the end of the list.
      AddMenuItem_ImageBlock (tsic, tsic.Count);
      e.Cancel = tsic.Count == 0;
      } // bt_PageForceSingle_ContextMenuStrip_Opening (sender, e)

    /// <summary>
    /// Loads the logo from the selected file. It uses the first registered reader for the
    /// extension, or the Bitmap file constructor when none is registered. A successful load raises
    /// ParameterModified, and a failed one is reported.
    /// </summary>
    void        bt_CustomerLogo_Click (object sender, EventArgs e) {
      OpenFileDialog  OpenFileDialog = FileDialogs.BitmapFileSelectionDialog;
      OpenFileDialog.Multiselect  = false;
      if(OpenFileDialog.ShowDialog () == DialogResult.OK) {
        try {
          String                    Extension = System.IO.Path.GetExtension (OpenFileDialog.FileName);
          IFileHandler<Bitmap>[]    BitmapReaders = FileHandlerColl.GetKnownReader<Bitmap> (Extension);
          if(!BitmapReaders.IsNullOrEmpty ())
            CustomerLogo = BitmapReaders [0].Reader (OpenFileDialog.FileName);
          else
            CustomerLogo = new Bitmap (OpenFileDialog.FileName);
          ParameterModified.InvokeSmart (this, EventArgs.Empty);
          }
        catch (Exception Exception) {
          ExceptionRequest ("StarShotDocumentorParameterWinCtrl: Exception loading customer logo image from '" + OpenFileDialog.FileName + "'.", Exception);
          }
        } // if
      } // bt_CustomerLogo_Click (sender, e)

    /// <summary>
    /// Any state change of this button opens its factor menu at the mouse position, shifted by
    /// ContextMenuStripOffset.
    /// </summary>
    void                                    bt_DocumentImageOptions_StateChanged (object sender, EventArgs e) {
      bt_DocumentImageOptions.ContextMenuStrip.Show (MousePosition.Add (ContextMenuStripOffset));
      } // bt_DocumentImageOptions_StateChanged (sender, e)
    /// <summary>
    /// A left click opens the same menu as a right click: the single-page toggle and the block size
    /// picker.
    /// </summary>
    void                                    bt_PageForceSingle_Click (object sender, EventArgs e) {
      bt_PageForceSingle.ContextMenuStrip.Show (MousePosition.Add (ContextMenuStripOffset));
      } // bt_PageForceSingle_Click (sender, e)
    /// <summary>
    /// With a parameter, clearing the box stores null as the footer text at once and leaves the
    /// pending flag unchanged. Any other change only marks the text as pending until the
    /// TextUserDef getter or Enter commits it.
    /// </summary>
    void                                    tb_TextUserDef_TextChanged  (object sender, EventArgs e) {
      if(Parameter != null) {
        String    Text  = tb_TextUserDef.Text;
        if(Text.IsNullOrEmpty ()) {
          Parameter.TextUserDef = null;
          return;
          }
        }
      TextUserDefInvalidated = true;
      } // tb_TextUserDef_TextChanged (sender, e)
    /// <summary>
    /// Handles three keys itself and marks them handled, so the text box does not apply its own
    /// behaviour to them. Every other key returns before e.Handled is set and is typed normally.
    /// </summary>
    void                                    tb_TextUserDef_KeyPress (object sender, KeyPressEventArgs e) {
      Char    KeyChar         = e.KeyChar;
      Boolean ControlPressed  = Control.ModifierKeys == Keys.Control;
      switch(e.KeyChar) {
        // Selects the whole text and scrolls to the caret. Empty text is left alone.
        case '\u0001': {
          if(!tb_TextUserDef.Text.IsNullOrEmpty ()) {
            tb_TextUserDef.SelectionStart   = 0;
            tb_TextUserDef.SelectionLength  = tb_TextUserDef.Text.Length;
            tb_TextUserDef.ScrollToCaret ();
            } // if
          break;
          } // case
        // Escape throws away edits by reloading the parameter's lines.
        case (Char)Keys.Escape: {
          if(Parameter != null)
            tb_TextUserDef.Lines = Parameter.TextUserDef;
          break;
          } // case
        // Enter does not let the box insert the newline. It splits the text at the caret into the
        // lines before it and the lines after it and stores the combined lines in the parameter.
        // For example, "ab|cd" with the caret at 2 gives {"ab", "cd"}. The caret then moves to 2 +
        // 2 = 4, the start of "cd", just after the "\r\n" that joins the lines.
        case (Char)Keys.Enter: {
          if(Parameter != null) {
            TextUserDefInvalidated              = false;
            Int32         CurrSelectionStart    = tb_TextUserDef.SelectionStart;
            String        UnFormattedText       = tb_TextUserDef.Text;
            String        UnFormattedTextPart_1 = UnFormattedText.Substring (0, CurrSelectionStart);
            String        UnFormattedTextPart_2 = UnFormattedText.Substring (CurrSelectionStart, UnFormattedText.Length - CurrSelectionStart);
            if(UnFormattedTextPart_2.Length == 0)
              UnFormattedTextPart_2 = "";
            String []     FormattedTextPart_1   = UnFormattedTextPart_1.Split (new String [] {"\r\n"}, StringSplitOptions.None);
            String []     FormattedTextPart_2   = UnFormattedTextPart_2.Split (new String [] {"\r\n"}, StringSplitOptions.None);
            String []     FormattedText         = FormattedTextPart_1.Append (FormattedTextPart_2);
            Parameter.TextUserDef               = FormattedText;
            tb_TextUserDef.Lines                = FormattedText;
            tb_TextUserDef.SelectionStart       = CurrSelectionStart + 2;
            tb_TextUserDef.SelectionLength      = 0;
            tb_TextUserDef.ScrollToCaret ();
            }
          break;
          } // case
        default:
          return;
        } // switch
      e.Handled = true;
      } // tb_TextUserDef_KeyPress (sender, e)

    /// <summary>
    /// Outside loading, writes the editor's margin to the parameter. PageMargin also sets the same
    /// value back into the editor.
    /// </summary>
    void                                    pd_Margin_ValueChanged (object sender, EventArgs e) {
      if(UpdateDataFromParameterActive)
        return;
      PageMargin = pd_Margin.Value;
      } // pd_Margin_ValueChanged (sender, e)

    /// <summary>
    /// Outside loading, takes the checked set from the list and writes it to the parameter through
    /// DocumentImages.
    /// </summary>
    void                                    cbl_DocumentImages_FlagCheck (object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args) {
      if(UpdateDataFromParameterActive)
        return;
      DocumentImages = DocumentImagesAtControl;
      } // cbl_DocumentImages_FlagCheck (sender, args)

    #endregion

    #region Event Handling

    /// <summary>
    /// Stops a DataModified raised during reloading from starting another reload.
    /// </summary>
    bool                                    Parameter_DataModified_Active = false;
    /// <summary>
    /// Reloads all controls from the parameter whenever it reports a change. The flag is reset in
    /// finally, so the next change is handled even if this reload fails.
    /// </summary>
    void                                    Parameter_DataModified (object sender, EventArgs e) {
      if(Parameter_DataModified_Active)
        return;
      Parameter_DataModified_Active = true;
      try {
        UpdateDataFromParameter ();
        }
      finally {
        Parameter_DataModified_Active = false;
        }
      } // Parameter_DataModified (sender, e)


    /// <summary>
    /// Sets the DataChanged flag of the parameter, which is cast to IChangeable.
    /// </summary>
    void bc_BitmapComparerMappings_ParameterPanel_ParameterChanged (object sender, EventArgs e) {
      ((IChangeable)Parameter).DataChanged = true;
      }

    #endregion

    }
  }
