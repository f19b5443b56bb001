/*
 * Hosts a registration and comparison panel that aligns a treatment object's client image to its
 * reference image, builds a comparison map and can write both results back into the object. The
 * selected treatment case object is tracked through TreatmentObjectSelected, whose setter moves
 * event subscriptions from the old object and its two images to the new ones. Those events only
 * invalidate es_UpdateReferenceAndClient, whose ValidationEvent runs UpdateReferenceAndClient to
 * push the object's images and mapping into bmrrt_Registrar and the report. The assign button and
 * its context menu compute the map from the panel's projected image and copy both images into the
 * object. Pause switches the synchronizer and the panel together, and serialization stores the
 * panel, the report and the mapping under numbered keys.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Data.Linq;

using Basics;
using BasicsWinCtrl;
using Resources;



namespace FilmQaWinCtrl
{
  /// <remarks>
  /// <para><b>Overview</b> This tool server as an image comparison tool including image registration and comparison maps. TObj must be of type 'ITreatmentObject_ImageComparison'.</para>
  /// </remarks>
  [Description("Image comparison tool including image registration and comparison maps.")]
  [DisplayName("Image comparer")]
  [DisplayIcon("PanelBlank")]
  [LicenseProvider(typeof(BaseLicenseProvider))]
  [TreatmentObject(typeof(ITreatmentObject_ImageComparison))]
  [TreatmentToolImageSelectionIgnored]
  public class TreatmentToolWinCtrl_ImageComparer : 
    BaseControlTreatmentObjectContainerClient,
    IPausable
  {
    #region Constructor and license check
    public TreatmentToolWinCtrl_ImageComparer()
    {
      // Construction throws unless the license manager returns a key that compares equal to this
      // type's GUID string.
      if(LicenseManager.Validate(typeof(TreatmentToolWinCtrl_ImageComparer), this).LicenseKey.CompareTo(typeof(TreatmentToolWinCtrl_ImageComparer).GUID.ToString()) != 0)
        throw new Exception("License for '" + GetType().FullName + "' was not granted.");
      else if(WorkerLicense.Valid<ImageComparison_LicenseBlock>())
        throw new Exception("License key not available to grant '" + GetType().FullName + "' license.");


      bt_RegistrarAssign = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
      // Both button handlers run at click time, so bt_Update may refer to bmrrt_Registrar before
      // the field is assigned further down.
      bt_RegistrarAssign.Click += (ss, ee) => RegistrantProjectedAndComparisonMapToTObj();


      bt_Update = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
      // Asks the registration panel to recompute the projected client image now instead of waiting
      // for its own update.
      bt_Update.Click += (ss, ee) => bmrrt_Registrar.WinCtrlRegistration.UpdateBitmapManagedRegistrantProjectedNow();


      // Runs before ca_Buttons exists, since it only touches the two buttons and skips any that
      // are still null.
      UpdateButtons();
      ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_Update, bt_RegistrarAssign);



      bmrrt_Registrar = new BitmapManagedRegistrationAndResultTabWinCtrl();

      // The report tab is added in every startup mode except ToolTip, and its lambda creates the
      // report control only when the tab asks for it.
      if(BaseControl.StartupMode != StartupMode.ToolTip)
        bmrrt_Registrar.TabControlAppend<Control>(() => ReportControl, Icons.PreDef.DocReport, "Report");


      var bc = bmrrt_Registrar.WinCtrlRegistration.BaseControlLabelled_Registrant;
      bc.LabelCounterWinCtrl_AssignLabelHeight = false;
      bc.LabelCounterWinCtrl_dY = 2;
      // The two buttons sit in the counter slot next to the registrant label; the height is fixed
      // at dY 2 instead of copying the label height.
      bc.LabelCounterControl = ca_Buttons;


      Controls_Add(bmrrt_Registrar);


      bt_RegistrarAssign.ContextMenuStrip = ContextMenuStripNew(bt_RegistrarAssign_ContextMenuStrip_Opening);


      Load += this_Load;
      SizeChanged += UpdateControl;
      Disposed += this_Disposed;
      ParentChanged += this_ParentChanged;

      TreatmentCaseChange += this_TreatmentCaseChange;
      // Unlike the other case events, a change of the treatment object runs the update handler
      // directly, so it is not collected by the synchronizer.
      TreatmentCaseTObjChanged += eds_UpdateReferenceAndClient_ValidationEvent;
      TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
      TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;

      bmrrt_Registrar.ComparisonMapChanged += bmrrt_Registrar_WinTabCtrlMap_ComparisonMapChanged;
      bmrrt_Registrar.BitmapComparerMappingChanged += bmrrt_Registrar_BitmapComparerMappingChanged;
      // A parameter edit on the current mapping is handled like a new mapping, so the object
      // receives the panel's mapping in both cases.
      bmrrt_Registrar.BitmapComparerMappingParameterModified += bmrrt_Registrar_BitmapComparerMappingChanged;
      bmrrt_Registrar.BitmapManagedRegistrantProjectedChanged += bmrrt_Registrar_BitmapManagedRegistrantProjectedChanged;
      bmrrt_Registrar.TabControlSelectedTabPosChanged += bmrrt_Registrar_TabControlSelectedTabPosChanged;


      // Created disabled, so the tool stays paused until this_Load clears Pause; it does not
      // enable itself on invalidation.
      this.es_UpdateReferenceAndClient = new EventSynchronizer()
      {
        Enabled = false,
        EnableOnInvalidation = false,
        ValidationPeriod_ms = UpdateValidationPeriod_ms
      };

      es_UpdateReferenceAndClient.ValidationEvent += eds_UpdateReferenceAndClient_ValidationEvent;

      ExceptionInvoker_Add(es_UpdateReferenceAndClient); 
    }
    #endregion



    #region Control assembly

    public const string ToolStripItemRotateFlipTag = "RotateFlip";
    BitmapManagedRegistrationAndResultTabWinCtrl bmrrt_Registrar;
    DoseToPlanComparisonDocumentorWinCtrl dc_Report = null;
    ButtonWinCtrl bt_RegistrarAssign;
    ButtonWinCtrl bt_Update;
    ControlArrayWinCtrl ca_Buttons;
    ToolStripMenuItem tsmi_RotateFlip = null;


    public static System.Drawing.Icon Icon => Icons.PreDef.PanelBlank;


    /// <summary>
    /// Validation period in milliseconds, handed to the synchronizer in the constructor.
    /// </summary>
    int UpdateValidationPeriod_ms = 150;
    /// <summary>
    /// Remembers the selected tab while the control has no parent, so it can be restored on load or
    /// when reattached.
    /// </summary>
    int bmrrt_Registrar_TabControlSelectedTabPos = 0;
    bool UpdateControlActive = false;

    /// <summary>
    /// Sizes the button strip from the combo box icon size and stretches the panel over the client
    /// area. The flag makes a nested call from the SizeChanged that this work triggers return at
    /// once.
    /// </summary>
    void UpdateControl()
    {
      if(UpdateControlActive) return;

      try
      {
        UpdateControlActive = true;

        // Buttons control
        Size sz = BaseControlTreatmentCaseRef.ComboBoxIconSize.ToSize().Inflate(ButtonImagePadding);
        
        ca_Buttons.ControlsPreferredSize = sz;
        // One preferred-size cell per button in a row, for example a 24 x 24 cell with two buttons
        // gives a 48 x 24 strip.
        ca_Buttons.Size = new Size(sz.Width * ca_Buttons.ClientControls.Length, sz.Height);


        bmrrt_Registrar.Size = ClientSize;
      }
      catch (Exception e)
      {
        ExceptionRequest("TreatmentToolWinCtrl_ImageComparer.UpdateControl: Exception updating controls size and location.", e);
      }
      finally
      {
        UpdateControlActive = false;
      }
    }
    /// <summary>
    /// Adapter so the method can be attached to SizeChanged.
    /// </summary>
    void UpdateControl(object sender, EventArgs e) => UpdateControl();

    bool _updateReferenceAndClientActive = false;
    /// <summary>
    /// Loads the selected object's reference, client, registered image, comparison map and mapping
    /// into the panel and report. With no object, or with either image empty, it clears them
    /// instead. The flag blocks reentry and lets the mapping handler and TreatmentObjectSelected
    /// see that an update is in progress.
    /// </summary>
    void UpdateReferenceAndClient()
    {
      if(_updateReferenceAndClientActive) return;

      try
      {
        _updateReferenceAndClientActive = true;


        TreatmentObjectSelected = TreatmentObjectSelected;


        // All three conditions must hold; an object with only one of its two images still takes
        // the empty branch.
        if(TreatmentObjectSelected != null && !TreatmentObjectSelected.ReferenceIsEmpty && !TreatmentObjectSelected.ClientIsEmpty)
        {
          bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.HideEmptyCtrl();

          BitmapManagedComparisonMap = TreatmentObjectSelected.ComparisonMap;
          BitmapManagedRegistrantProjected = TreatmentObjectSelected.ClientRegistered;

          bmrrt_Registrar.Assign(TreatmentObjectSelected.Reference, TreatmentObjectSelected.Client, TreatmentObjectSelected.BitmapComparerMapping);

          // The cast yields null for image comparison objects that are not dose-to-plan
          // comparisons, and the report gets that null.
          ReportControl.Assign(TreatmentObjectSelected as TreatmentObject_DoseToPlanComparison, bmrrt_Registrar.BitmapManagedRegistrantProjected);
        }
        else
        {
          BitmapManagedComparisonMap = null;
          BitmapManagedRegistrantProjected = null;

          // The empty placeholder is not shown in Bar startup mode.
          if(StartupMode != StartupMode.Bar)
            bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.ShowEmptyCtrl();

          // The panel is cleared only if it still holds a reference or registrant image, which
          // avoids a redundant reassignment when both are already empty.
          if (!(bmrrt_Registrar.BitmapManagedRegistrant.IsNullOrEmpty() && bmrrt_Registrar.BitmapManagedReference.IsNullOrEmpty()))
            bmrrt_Registrar.Assign((BitmapManaged)null, (BitmapManaged)null);

          // Uses the field rather than ReportControl, so clearing never creates a report control
          // that does not exist yet.
          dc_Report?.Assign(null, null);
        }
      }
      catch (Exception e)
      {
        ExceptionRequest("TreatmentToolWinCtrl_ImageComparer.UpdateReferenceAndClient: Exception updating treatment case data.", e);
      }
      finally
      {
        _updateReferenceAndClientActive = false;
      }
    }

    void UpdateReferenceAndClient(object sender, EventArgs e) => UpdateReferenceAndClient();


    /// <summary>
    /// Sets each button's normal image and a pressed image at 0.7 saturation, plus its tooltip. The
    /// bitmaps are built first and the control changes go through InvokeSmart.
    /// </summary>
    void UpdateButtons()
    {
      if(bt_RegistrarAssign != null)
      {
        Bitmap img = Icons.PreDef.DocDoubleNewBlue.ToBitmap(ComboBoxItemIconSize);
        InvokeSmart((ss, ee) => 
        {
          bt_RegistrarAssign.Images[false] = img;
          bt_RegistrarAssign.Images[true] = img.TransformSaturation(0.7f);
          bt_RegistrarAssign.Invalidate();
          bt_RegistrarAssign.ToolTip_Caption = "Assign projected dose map (client image)\nAssigns registered and projected dose map to treatment object.\nClick to assign projected dose map";
        });
      }

      if(bt_Update != null)
      {
        Bitmap img = Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize);
        InvokeSmart((ss, ee) =>
        {
          bt_Update.Images[false] = img;
          bt_Update.Images[true] = img.TransformSaturation(0.7f);
          bt_Update.Invalidate();
          bt_Update.ToolTip_Caption = "Update data now\nClick to start update.";
        });
      }
    }

    void UpdateButtons(object sender, EventArgs args) => UpdateButtons();


    /// <summary>
    /// Computes a comparison map between the cached reference image and the panel's projected
    /// client image. It reports through ExceptionRequest and returns null when either image is
    /// empty, when no mapping exists, or when mapping throws. Reading it also overwrites
    /// BitmapComparerMapping.
    /// </summary>
    public BitmapManaged ComparisonMapRegistrantVsRegistrantProjected
    {
      get
      {
        BitmapManaged BmgReference = TreatmentObjectSelected_Reference;
        BitmapManaged BmgRegistrantProjected = bmrrt_Registrar.BitmapManagedRegistrantProjected;
        IBitmapComparerMapping BitmapComparerMapping_ = bmrrt_Registrar.BitmapComparerMapping ?? TreatmentObjectSelected?.BitmapComparerMapping;
        // The mapping is the one the panel shows (else the treatment object's) and is cached here,
        // so the later status message in RegistrantProjectedAndComparisonMapToTObj can read its
        // display name.
        BitmapComparerMapping = BitmapComparerMapping_;

        if(BmgReference.IsNullOrEmpty())
        {
          ExceptionRequest("Reference image not assigned, unable to calculate comparison map.");
          return null;
        }

        if(BmgRegistrantProjected.IsNullOrEmpty())
        {
          ExceptionRequest("Registered client image not assigned, unable to calculate comparison map.");
          return null;
        }

        if(BitmapComparerMapping_ == null)
        {
          ExceptionRequest("Comparison mapping not assigned, unable to calculate comparison map.");
          return null;
        }

        IBitmapF BitmapFReference = BmgReference.IsNotNullOrEmpty() ? BmgReference.BitmapF : null;
        BitmapRegionSelector BitmapRegionSelector = (BmgReference.IsNotNullOrEmpty() && BmgReference.Frames.Length > 0) ? BmgReference.Frames[0].CloneSmart() : null; // use first selector
        // When the image info is missing or invalid an empty range array is passed, so the mapping
        // gets no explicit channel ranges.
        ArrayOfAnyType<ColorChannel, IRangeScalar> RangeReference = BmgReference.ImageContext.ImageInfo.IsNotNullAndValid() ? BmgReference.ImageContext.ImageInfo.Range : new ArrayOfAnyType<ColorChannel, IRangeScalar>(); // default range

        IBitmapF BitmapFRegistrantProjected = BmgRegistrantProjected.IsNotNullOrEmpty() ? BmgRegistrantProjected.BitmapF : null;
        ArrayOfAnyType<ColorChannel, IRangeScalar> RangeRegistrant = BmgRegistrantProjected.ImageContext.ImageInfo.IsNotNullAndValid() ? BmgRegistrantProjected.ImageContext.ImageInfo.Range : new ArrayOfAnyType<ColorChannel, IRangeScalar>(); // default range

        BitmapComparerData bcd = null;

        // The mapping is registered with the exception invoker only while Map runs; the finally
        // block removes it on success and failure alike.
        ExceptionInvoker_Add(BitmapComparerMapping_);

        try 
        { 
          bcd = BitmapComparerMapping_.Map(BitmapFReference, RangeReference, BitmapFRegistrantProjected, RangeRegistrant, BitmapRegionSelector, null);
          return bcd.ToBitmapManaged(true, true);
        }
        catch (Exception e){
          ExceptionRequest(GetType().Name + ".ComparisonMap: Exception comparing bitmaps.", e);
          return null;
        }
        finally { ExceptionInvoker_Remove(BitmapComparerMapping_); }
      }
    }

    /// <summary>
    /// Writes the projected client image and a freshly computed comparison map into the selected
    /// treatment object, then reports which mapping was used. Nothing is written when there is no
    /// object, no projected image, or the map computation returns null.
    /// </summary>
    void RegistrantProjectedAndComparisonMapToTObj()
    {
      // Update data first

      BitmapManagedRegistrantProjected = bmrrt_Registrar.BitmapManagedRegistrantProjected;


      // Reject invalid

      ITreatmentObject_ImageComparison TObj = TreatmentObjectSelected;
      if(TObj == null)
      {
        ExceptionRequest("Unable to assign registered map, no treatment object available to compare images.");
        return;
      }


      // Validate properties and assign to treatment object

      if(BitmapManagedRegistrantProjected.IsNullOrEmpty())
      {
        ExceptionRequest("Unable to assign registered map, no registered image available.");
      }
      else
      {
        // Reading the property also refreshes BitmapComparerMapping, which the status message
        // below relies on.
        BitmapManagedComparisonMap = ComparisonMapRegistrantVsRegistrantProjected;  // updates the comparison map
        if(BitmapManagedComparisonMap == null)
          return;

        // Pixel data and image context are copied into the object's existing bitmaps instead of
        // replacing them.
        TObj.ClientRegistered.CopyFrom(BitmapManagedRegistrantProjected.Bitmap64, BitmapManagedRegistrantProjected.ImageContext);
        TObj.ComparisonMap.CopyFrom(BitmapManagedComparisonMap.Bitmap64, BitmapManagedComparisonMap.ImageContext);
        TObj.BitmapComparerMapping = BitmapComparerMapping;
        ProgressStatusRequest("Registered dose map and comparison map assigned to '" + TObj.Name + "' using '" + BitmapComparerMapping.DisplayName + "'.");
      }
    }

    /// <summary>Returns the rotate and flip menu item, created on first call.</summary>
    public ToolStripMenuItem ToolStripItemRotateFlip(IconSize IconSize)
    {
      if(tsmi_RotateFlip == null)
      {
        tsmi_RotateFlip = new ToolStripMenuItem() { Tag = ToolStripItemRotateFlipTag };
        tsmi_RotateFlip.DropDownOpening += (ss, ee) => xxx_tsmi_RotateFlip_Opening((ss as ToolStripMenuItem).DropDownItems, ee);
        xxx_RotateFlip_Update();
      }

      return tsmi_RotateFlip;
    }

    /// <summary>
    /// Refreshes the rotate and flip item's icon and tooltip. For a dose-to-plan object the tooltip
    /// adds the current rotation and flip names, leaving out any that are None; with a rotation set
    /// and no flip it ends in "Shown: " and the rotation name.
    /// </summary>
    void xxx_RotateFlip_Update() 
    {
      Image img = Icons.PreDef.RotateFull.ToBitmap(ComboBoxItemIconSize);
      TreatmentObject_DoseToPlanComparison TObjDose = TreatmentObjectSelected as TreatmentObject_DoseToPlanComparison;
      string ToolTipText = "Rotate and flip dose map (client image)" + "\n" +
                           "Action is dose map object specific similar to 'dose map options' of 'dose to plan comparison' object" +
                           ((TObjDose != null) ? "\n\n" + "Shown:" + ((TObjDose.DoseMapRotate!= RotateType.None) ? " " + TObjDose.DoseMapRotate.DisplayName() : string.Empty) + ((TObjDose.DoseMapFlip != FlipType.None) ? " " + TObjDose.DoseMapFlip.DisplayName() : string.Empty) : string.Empty);

      // Skipped until the item has been created, although the tooltip text is still built.
      if(tsmi_RotateFlip != null)
        InvokeSmart((ss, ee) => { tsmi_RotateFlip.Image = img; tsmi_RotateFlip.Invalidate(); tsmi_RotateFlip.ToolTipText = ToolTipText; });
    }


    /// <summary>
    /// Signature matching DoseMapRotateFlipChanged, subscribed in the TreatmentObjectSelected
    /// setter.
    /// </summary>
    void xxx_RotateFlip_Update(object sender, EventArgs args) => xxx_RotateFlip_Update();

    /// <summary>Assigns menu item (assign projected dose map to treatment object) to context menu strip.</summary>
    public int AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(ToolStripItemCollection tsic)
    {
      // Item count before adding, so the return value is the number of items added, 1 here.
      int Count = tsic.Count;

      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.New1Blue.ToBitmap(ToolStripBarIconSize), "Assign projected dose map to teatment object", (ss, ee) => RegistrantProjectedAndComparisonMapToTObj()));


      return tsic.Count - Count;
    }

    /// <summary>
    /// The assign button's context menu is rebuilt every time it opens, and opening is cancelled if
    /// it ends up empty.
    /// </summary>
    void bt_RegistrarAssign_ContextMenuStrip_Opening(object ss, System.ComponentModel.CancelEventArgs ee)
    {
      var tsic = (ss as ContextMenuStrip).Items;

      tsic.Clear();

      AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(tsic);

      ee.Cancel = tsic.Count == 0;
    }

    /// <summary>
    /// Only a dose-to-plan comparison object supplies rotation and flip entries; for any other
    /// object the drop-down stays empty.
    /// </summary>
    void xxx_tsmi_RotateFlip_Opening(ToolStripItemCollection tsic, EventArgs e)
    {
      tsic.Clear();

      if(TreatmentObjectSelected is TreatmentObject_DoseToPlanComparison)
        (TreatmentObjectSelected as TreatmentObject_DoseToPlanComparison).AddMenuItem_RotationFlip(tsic);
    }
    #endregion



    #region Event handlers

    void this_Load(object sender, EventArgs e)
    {
      // Clamps the remembered tab into range. With 5 remembered and 3 tabs, Min(2) gives 2; with
      // no tabs, Min(-1) gives -1 and Max(0) raises it to 0.
      bmrrt_Registrar.TabControlSelectedTabPos = bmrrt_Registrar_TabControlSelectedTabPos.Min(bmrrt_Registrar.TabControlLength - 1).Max(0);

      // Enabling the synchronizer here is what starts updates for a newly loaded tool.
      Pause = false;

      ProgressStatusRequest(GetType()?.ToString() + ".this_Load");
    }
    void this_Disposed(object sender, EventArgs e)
    {
      // Disables updates before the report control is disposed.
      Pause = true;

      dc_Report?.Dispose();
    }



    void this_TreatmentCaseChange(object sender, EventArgs e)
    {
      // Objects that are not image comparison objects become null, which makes the next update
      // clear the panel.
      TreatmentObjectSelected = TreatmentCase != null ? TreatmentCase.SelectedTreatmentObject as ITreatmentObject_ImageComparison : null;

      // The setter already invalidates when the selection changes; this call also covers an
      // unchanged selection.
      es_UpdateReferenceAndClient.Invalidate();
    }
    void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected = TreatmentCase != null ? TreatmentCase.SelectedTreatmentObject as ITreatmentObject_ImageComparison : null;

      es_UpdateReferenceAndClient.Invalidate();
    }
    void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
    {
      // Reacts only when the changed dependence belongs to the selected index and an object is
      // selected.
      if(TreatmentCase != null && args.IndexTobj == TreatmentCase.SelectedIndex && TreatmentObjectSelected != null)
        es_UpdateReferenceAndClient.Invalidate();
    }

    void this_ParentChanged(object sender, EventArgs e)
    {
      // Detaching saves the current tab and reattaching restores it, limited to the last existing
      // tab.
      if(Parent == null)
        bmrrt_Registrar_TabControlSelectedTabPos = bmrrt_Registrar.TabControlSelectedTabPos;
      else
        bmrrt_Registrar.TabControlSelectedTabPos = bmrrt_Registrar_TabControlSelectedTabPos.Min(bmrrt_Registrar.TabControlLength - 1);
    }


    /// <summary>
    /// Keeps the cached map in step with the panel's map tab, so a map computed there is what the
    /// tool holds.
    /// </summary>
    void bmrrt_Registrar_WinTabCtrlMap_ComparisonMapChanged(object sender, EventArgs e) => BitmapManagedComparisonMap = bmrrt_Registrar.WinTabCtrlMap.ComparisonMap;
    void bmrrt_Registrar_BitmapComparerMappingChanged(object sender, EventArgs e)
    {
      // Changes that arrive while UpdateReferenceAndClient runs are ignored, so values being
      // loaded from the object are not written back into it.
      if(_updateReferenceAndClientActive) return; // exclude self call

      ITreatmentObject_ImageComparison TObj = TreatmentObjectSelected;

      if(TObj != null)
        TObj.BitmapComparerMapping = bmrrt_Registrar.BitmapComparerMapping; // overrule update state refresh
    }
    /// <summary>
    /// Rebinds the report whenever the panel produces a new projected image; non-dose objects are
    /// passed as null.
    /// </summary>
    void bmrrt_Registrar_BitmapManagedRegistrantProjectedChanged(object sender, EventArgs e) => ReportControl.Assign(TreatmentObjectSelected as TreatmentObject_DoseToPlanComparison, bmrrt_Registrar.BitmapManagedRegistrantProjected);

    void bmrrt_Registrar_TabControlSelectedTabPosChanged(object sender, EventArgs e)
    {
      if(bmrrt_Registrar.TabControlSelectedTabPos >= 0)
      {
        var tabPage = bmrrt_Registrar.TabControl(bmrrt_Registrar.TabControlSelectedTabPos) as TabPageWinCtrl;

        // When the report tab becomes selected, the report takes the panel's profile path
        // selector.
        if(tabPage != null && dc_Report != null && tabPage.ClientControl == dc_Report)
          dc_Report.BitmapPathSelector = bmrrt_Registrar.WinTabCtrlProfile.BitmapPathSelector;
      }
    }

    void eds_UpdateReferenceAndClient_Invalidate(object sender, EventArgs e) => es_UpdateReferenceAndClient.Invalidate();
    /// <summary>
    /// Signature shared by ValidationEvent and TreatmentCaseTObjChanged; both hand
    /// UpdateReferenceAndClient to InvokeSmart.
    /// </summary>
    void eds_UpdateReferenceAndClient_ValidationEvent(object sender, EventArgs e) => InvokeSmart(UpdateReferenceAndClient);

    void TreatmentObjectSelected_ReferenceChanged(object sender, EventArgs e)
    {
      // Reassigning the cached image moves its event subscriptions to the object's new reference
      // before an update is scheduled.
      TreatmentObjectSelected_Reference = TreatmentObjectSelected != null ? TreatmentObjectSelected.Reference : null;

      es_UpdateReferenceAndClient.Invalidate();
    }
    void TreatmentObjectSelected_ClientChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected_Client = TreatmentObjectSelected != null ? TreatmentObjectSelected.Client : null;

      es_UpdateReferenceAndClient.Invalidate();
    }
    void TreatmentObjectSelected_XXX_ImageContextChanged(object sender, EventArgs e)
    {
      // A context change on either image drops the cached projected image, because it was computed
      // for the old context.
      BitmapManagedRegistrantProjected = null;

      es_UpdateReferenceAndClient.Invalidate();
    }
    #endregion



    #region TreatmentCase interface properties and methods

    ITreatmentObject_ImageComparison TreatmentObjectSelected_ = null;
    /// <summary>
    /// Setter order matters. The old object's handlers are removed before the field changes. The
    /// new object's images are cached, which subscribes their events. The type is updated, which
    /// adds or removes the rotate and flip item. The tooltip is refreshed, an update is scheduled,
    /// and the change event is raised. Assigning the current value returns immediately.
    /// </summary>
    public ITreatmentObject_ImageComparison TreatmentObjectSelected
    { get { return TreatmentObjectSelected_; }
      private set
      { if(TreatmentObjectSelected_ == value) return;


        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.ClientChanged -= TreatmentObjectSelected_ClientChanged;
          TreatmentObjectSelected_.ReferenceChanged -= TreatmentObjectSelected_ReferenceChanged;

          if (TreatmentObjectSelected_ is TreatmentObject_DoseToPlanComparison) (TreatmentObjectSelected_ as TreatmentObject_DoseToPlanComparison).DoseMapRotateFlipChanged -= xxx_RotateFlip_Update;
        }

        TreatmentObjectSelected_ = value;
  
        if (TreatmentObjectSelected_ != null)
        {
          // The field is already set, so the getter used here returns the new object.
          TreatmentObjectSelected_Client = TreatmentObjectSelected.Client;
          TreatmentObjectSelected_Reference = TreatmentObjectSelected.Reference;

          TreatmentObjectSelected_.ClientChanged += TreatmentObjectSelected_ClientChanged;
          TreatmentObjectSelected_.ReferenceChanged += TreatmentObjectSelected_ReferenceChanged;

          TreatmentObjectSelectedType = TreatmentObjectSelected.GetType();
          if (TreatmentObjectSelected_ is TreatmentObject_DoseToPlanComparison) (TreatmentObjectSelected_ as TreatmentObject_DoseToPlanComparison).DoseMapRotateFlipChanged += xxx_RotateFlip_Update;
        }
        else
        {
          TreatmentObjectSelected_Client = null;
          TreatmentObjectSelected_Reference = null;

          TreatmentObjectSelectedType = null;
        }

        // tool has no output, setting of this property is follow up of other property updates!
        xxx_RotateFlip_Update();

        // No invalidation while the update itself or its validation event is running, which would
        // otherwise schedule the same update again.
        if (!(_updateReferenceAndClientActive || es_UpdateReferenceAndClient.ValidationEventActive))
          es_UpdateReferenceAndClient.Invalidate();

        TreatmentObjectSelected_Changed?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler TreatmentObjectSelected_Changed;


    Type TreatmentObjectSelectedType_ = null;
    /// <summary>
    /// Tracks the exact runtime type of the selected object. A TreatmentObject_DoseToPlanComparison
    /// inserts the rotate and flip item into the registrant tool strip, and any other type,
    /// subclasses included, removes it.
    /// </summary>
    protected Type TreatmentObjectSelectedType
    {
      get { return TreatmentObjectSelectedType_; }
      private set
      { if(TreatmentObjectSelectedType_ == value) return;
        TreatmentObjectSelectedType_ = value;


        if(TreatmentObjectSelectedType_ == typeof(TreatmentObject_DoseToPlanComparison))
        {
          // Targets the position just after the item tagged "RotationPole"; if i comes out at 0 or
          // below, the item is appended at the end.
          int i = bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.ToArray().IndexOfFirst(tsix => "RotationPole".CompareTo(tsix.Tag) == 0) + 1;

          if(i <= 0) i = bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Count;

          bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Insert(i++, ToolStripItemRotateFlip(ToolStripMenuItemIconSize));
        }
        else
          bmrrt_Registrar.WinCtrlRegistration.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Remove(ToolStripItemRotateFlip(ToolStripMenuItemIconSize));


        TreatmentObjectSelectedType_Changed?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler TreatmentObjectSelectedType_Changed;


    BitmapManaged TreatmentObjectSelected_Reference_ = null;
    /// <summary>
    /// Holds the reference image currently watched. A bitmap change schedules an update, and a
    /// context change also drops the projected image. The setter catches and reports its own
    /// exceptions.
    /// </summary>
    BitmapManaged TreatmentObjectSelected_Reference
    {
      get { return TreatmentObjectSelected_Reference_; }
      set
      { 
        try
        { 
          if(TreatmentObjectSelected_Reference_ == value) return;


          if(TreatmentObjectSelected_Reference_ != null)
          { 
            TreatmentObjectSelected_Reference_.BitmapChanged -= eds_UpdateReferenceAndClient_Invalidate;
            TreatmentObjectSelected_Reference_.ImageContextChanged -= TreatmentObjectSelected_XXX_ImageContextChanged;
          }

          TreatmentObjectSelected_Reference_ = value;

          if(TreatmentObjectSelected_Reference_ != null)
          {
            TreatmentObjectSelected_Reference_.BitmapChanged += eds_UpdateReferenceAndClient_Invalidate;
            TreatmentObjectSelected_Reference_.ImageContextChanged += TreatmentObjectSelected_XXX_ImageContextChanged;
          }
        }
        catch(Exception e) {
          ExceptionRequest("TreatmentToolWinCtrl_ImageComparer.TreatmentObjectSelected_Reference_set: Exception assigning reference image.", e);   
        }
      }
    }

    BitmapManaged TreatmentObjectSelected_Client_ = null;
    /// <summary>
    /// Same role as the reference property for the client image, with the same two subscriptions.
    /// </summary>
    BitmapManaged TreatmentObjectSelected_Client
    {
      get { return TreatmentObjectSelected_Client_; }
      set
      {
        try
        { 
          if(TreatmentObjectSelected_Client_ == value) return;

          if(TreatmentObjectSelected_Client_ != null)
          {
            TreatmentObjectSelected_Client_.BitmapChanged -= eds_UpdateReferenceAndClient_Invalidate;
            TreatmentObjectSelected_Client_.ImageContextChanged -= TreatmentObjectSelected_XXX_ImageContextChanged;
          }

          TreatmentObjectSelected_Client_ = value;

          if(TreatmentObjectSelected_Client_ != null)
          {
            TreatmentObjectSelected_Client_.BitmapChanged += eds_UpdateReferenceAndClient_Invalidate;
            TreatmentObjectSelected_Client_.ImageContextChanged += TreatmentObjectSelected_XXX_ImageContextChanged;
          }
        }
        catch(Exception e) {
          ExceptionRequest("TreatmentToolWinCtrl_ImageComparer.TreatmentObjectSelected_Client_set: Exception assigning client image.", e);   
        }
      }
    }
    #endregion



    #region Registrant projected mapping to tool

    /// <summary>
    /// Latest comparison map, set by UpdateReferenceAndClient, the panel's map tab or the assign
    /// action.
    /// </summary>
    BitmapManaged BitmapManagedComparisonMap = null;
    /// <summary>
    /// Projected client image taken from the treatment object or the panel; cleared on any image
    /// context change.
    /// </summary>
    BitmapManaged BitmapManagedRegistrantProjected = null;
    /// <summary>
    /// Mapping cached by the comparison map getter, and also saved and restored by serialization.
    /// </summary>
    IBitmapComparerMapping BitmapComparerMapping { get; set; } = null;
    #endregion



    #region Pause
    EventSynchronizer es_UpdateReferenceAndClient;

    /// <summary>
    /// Paused means the update synchronizer is disabled; setting it also pauses or resumes the
    /// panel, and an unchanged value does nothing.
    /// </summary>
    public bool Pause
    {
      get => !es_UpdateReferenceAndClient.Enabled;

      set
      {
        if(value == Pause) return;

        es_UpdateReferenceAndClient.Enabled = !value;

        bmrrt_Registrar.Pause = value;
      }
    }
    /// <summary>
    /// Subscribers are attached to the synchronizer's EnabledChanged, so they fire whenever Pause
    /// changes.
    /// </summary>
    public event EventHandler PauseChanged
    {
      add { es_UpdateReferenceAndClient.EnabledChanged += value; }
      remove { es_UpdateReferenceAndClient.EnabledChanged -= value; }
    }
    #endregion



    #region Serialization

    /// <summary>
    /// Sections are written under the prefix plus "_1" for the base, "_2" for the panel, "_3" for
    /// the report and "_10" for the mapping, for example "Tool_2". The report section is written
    /// only if the report control has been created.
    /// </summary>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      bmrrt_Registrar.GetObjectData(prefix + 2.ToString(), info, context);
      dc_Report?.GetObjectData(prefix + 3.ToString(), info, context);

      info.AddValue(prefix + 10.ToString(), BitmapComparerMapping);
    }

    /// <summary>
    /// Reads the same keys that GetObjectData writes; the report section is read only if the report
    /// control already exists at that point.
    /// </summary>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      bmrrt_Registrar.SetObjectData(prefix + 2.ToString(), info, context);
      dc_Report?.SetObjectData(prefix + 3.ToString(), info, context);

      BitmapComparerMapping = info.GetValue(prefix + 10.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
    }
    #endregion


    /// <summary>
    /// Created on first access and kept in dc_Report, which the rest of the code checks for null to
    /// avoid creating it.
    /// </summary>
    public DoseToPlanComparisonDocumentorWinCtrl ReportControl => dc_Report ?? (dc_Report = new DoseToPlanComparisonDocumentorWinCtrl());
  }
}
