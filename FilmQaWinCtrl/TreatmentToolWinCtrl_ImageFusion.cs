/*
 * Hosts a bitmap arithmetic control that works on the bitmap array of the case's selected
 * treatment object, together with an assign-result button whose context menu is rebuilt each time
 * it opens. Case, selection and object events from the base class set TreatmentObjectSelected and
 * invalidate the EventSynchronizer es_UpdateData. Its validation event calls UpdateData through
 * InvokeSmart, and UpdateData passes the array, or null, to the control. Pausing disables that
 * synchronizer and pauses the control; the synchronizer starts disabled and is enabled on Load.
 * Serialization stores base state, control state and the comparer mapping under key suffixes 1, 2
 * and 10.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Fusion tool that gives the selected treatment object's bitmap array to a
  /// BitmapManagedArithmeticWinCtrl; the TreatmentObject attribute names the three object types it
  /// is declared for.
  /// </summary>
  [DisplayName("Image fusion")]
  [Description("Imagte fusion tool to create image composites.")]
    [DisplayIcon("PanelImageFusion")]
    [TreatmentObject(typeof(TreatmentObject_ImageOnlyMultipleBitmap), typeof(TreatmentObject_DoseFromMultipleFilm), typeof(TreatmentObject_FilmBackgroundLateralWithCrossReference))]
  [TreatmentToolImageSelectionIgnored]
  public class TreatmentToolWinCtrl_ImageFusion : BaseControlTreatmentObjectContainerClient, ITreatmentObjectContainerClientWinCtrl, ITreatmentCaseRef, Basics.IRecurSerializable, IPausable
  {
    #region Resources

    public static Icon Icon
    { get { return Resources.Icons.PreDef.PanelImageFusion; } }

    #endregion

    #region Controls

    private BitmapManagedArithmeticWinCtrl bma_ImageFusor;

    private ButtonWinCtrl bt_AssignResultImage;

    #endregion

    #region State

    /// <summary>
    /// Backing field written only through the private TreatmentObjectSelected setter, which also
    /// moves the BitmapChanged subscription.
    /// </summary>
    private IBitmapManagedArrayRef TreatmentObjectSelected_;

    private IBitmapComparerMapping BitmapComparerMapping;

    #endregion

    #region Construction and Destruction

    /// <summary>
    /// Default parameterless constructor.
    /// </summary>
    public TreatmentToolWinCtrl_ImageFusion()
    {
      bt_AssignResultImage = new ButtonWinCtrl();
      bt_AssignResultImage.ImagePadding = ButtonImagePadding;
      bt_AssignResultImage.PushButtonMode = true;
      // UpdateButtons touches only bt_AssignResultImage, so it can run before bma_ImageFusor is
      // created.
      UpdateButtons();

      bma_ImageFusor = new BitmapManagedArithmeticWinCtrl();

      Controls_Add(bma_ImageFusor);

      // The menu is empty until opened; its Opening handler fills it on demand.
      bt_AssignResultImage.ContextMenuStrip = ContextMenuStripNew(bt_RegistrarAssign_ContextMenuStrip_Opening);

      // Interactions.
      Load += this_Load;
      SizeChanged += UpdateControl;
      Disposed += this_Disposed;

      TreatmentCaseChange += this_TreatmentCaseChange;
      TreatmentCaseTObjChanged += this_TreatmentCaseTObjChanged;
      TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
      TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
      TreatmentCaseTObjBitmapManagedArrayChanged += this_TreatmentCaseTObjBitmapManagedArrayChanged;

      // Created disabled, so no UpdateData runs from invalidations before Load sets Pause to
      // false, which enables it.
      es_UpdateData = new EventSynchronizer();
      es_UpdateData.ValidationEvent += eds_UpdateData_ValidationEvent;
      es_UpdateData.Enabled = false;
      es_UpdateData.EnableOnInvalidation = false;
      es_UpdateData.ValidationPeriod_ms = UpdateValidationPeriod_ms;
      ExceptionInvoker_Add(es_UpdateData);

      bma_ImageFusor.BitmapManagedArray = null;
    }

    #endregion

    #region TObj Subscription - Updating

    /// <summary>
    /// Validation period in milliseconds, passed to es_UpdateData in the constructor.
    /// </summary>
    private int UpdateValidationPeriod_ms = 150;

    private bool UpdateControlActive = false;

    /// <summary>
    /// Stretches the fusion control over the client area; exceptions are reported rather than
    /// thrown.
    /// </summary>
    private void UpdateControl()
    {
      if (UpdateControlActive) 
        return;
      
      try
      {
        UpdateControlActive = true;
        bma_ImageFusor.Size = ClientSize;

      }
      catch (Exception xc)
      { ExceptionRequest(nameof(TreatmentToolWinCtrl_ImageFusion) + "." + nameof(UpdateControl) + ": Exception updating controls size and location.", xc); }
      finally
      { UpdateControlActive = false; }
    }

    private void UpdateControl(object sender, EventArgs e)
    { UpdateControl(); }

    private bool UpdateDataActive = false;

    /// <summary>
    /// The control gets the array only when it is non-null and non-empty; otherwise it receives
    /// null.
    /// </summary>
    private void UpdateData()
    {
      if (UpdateDataActive)
        return;

      try
      {
        UpdateDataActive = true;

        IBitmapManagedArrayRef tos = TreatmentObjectSelected;

        if (tos != null && tos.BitmapManagedArray.IsNotNullOrEmpty())
        {
          bma_ImageFusor.BitmapManagedArray = tos.BitmapManagedArray;
        }
        else
        {
          bma_ImageFusor.BitmapManagedArray = null;
        }
      }
      catch (Exception xc)
      {  ExceptionRequest(GetType().Name + ".UpdateData" + ": Exception updating treatment case data.", xc); }
      finally
      { UpdateDataActive = false; }
    }

    private void UpdateData(object sender, EventArgs e)
    { UpdateData(); }

    /// <summary>
    /// The icon bitmap is created on the calling thread, while the button updates run through
    /// InvokeSmart; the image under key true is a copy with saturation transformed by 0.7f.
    /// </summary>
    private void UpdateButtons()
    {
      if (bt_AssignResultImage != null)
      {
        Bitmap img = Resources.Icons.PreDef.DocDoubleNewBlue.ToBitmap(ComboBoxItemIconSize);

        InvokeSmart((object ss, EventArgs ee) => {
          bt_AssignResultImage.Images[false] = img;
          bt_AssignResultImage.Images[true] = img.TransformSaturation(0.7f);
          bt_AssignResultImage.Invalidate();
          bt_AssignResultImage.ToolTip_Caption = "Assign result image\nAdds result image to treatment object image array.\nClick to assign result image";
        });
      }
    }
     
    private void UpdateButtons(object sender, EventArgs args)
    { UpdateButtons(); }

    #endregion

    #region Image Fusion

    #region Context Strip Menu Items

    /// <summary>
    /// Returns how many items were added, computed as the growth of the collection's count.
    /// </summary>
    public int AddMenuItem_AssignResultImage(ToolStripItemCollection tsic)
    {
      int itemCount = tsic.Count;

      return tsic.Count - itemCount;
    }

    /// <summary>
    /// The menu is cleared and rebuilt on every opening, and the opening is cancelled when no items
    /// result.
    /// </summary>
    private void bt_RegistrarAssign_ContextMenuStrip_Opening(
      object sender, CancelEventArgs e)
    {
      var cms = sender as ContextMenuStrip;
      ToolStripItemCollection tsic = cms.Items;

      tsic.Clear();

      AddMenuItem_AssignResultImage(tsic);
   
      e.Cancel = tsic.Count == 0;
    }
    #endregion

    #endregion

    #region IGetObjectData Members

    public override void GetObjectData(
      string prefix,
      ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      bma_ImageFusor.GetObjectData(prefix + 2.ToString(), info, context);
      info.AddValue(prefix + 10.ToString(), BitmapComparerMapping);    
    }

    #endregion

    #region ISetObjectData Members

    public override void SetObjectData(
      string prefix,
      ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      bma_ImageFusor.SetObjectData(prefix + 2.ToString(), info, context);
      // The as cast gives null if the stored value is not an IBitmapComparerMapping.
      BitmapComparerMapping = info.GetValue(prefix + 10.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
    }

    #endregion
    
    #region IPausable Members

    /// <summary>
    /// Pause is the inverse of the synchronizer's Enabled flag. A value equal to the current state
    /// returns early, so the control's Pause is set only on real changes.
    /// </summary>
    public bool Pause
    {
      get { return !es_UpdateData.Enabled; }
      set
      {
        if (value == Pause) return;

        es_UpdateData.Enabled = !value;
        bma_ImageFusor.Pause = value;
      }
    }

    /// <summary>
    /// Subscribers are attached directly to the synchronizer's EnabledChanged, so they fire
    /// whenever Pause flips.
    /// </summary>
    public event EventHandler PauseChanged
    {
      add { es_UpdateData.EnabledChanged += value; }
      remove { es_UpdateData.EnabledChanged -= value; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Assigning the same instance does nothing. Otherwise BitmapChanged moves to the new object,
    /// the cached selected bitmap is refreshed, an update is requested, and
    /// TreatmentObjectSelected_Changed is raised.
    /// </summary>
    public IBitmapManagedArrayRef TreatmentObjectSelected
    {
      get { return TreatmentObjectSelected_; }
      private set
      {
        if (TreatmentObjectSelected_ == value)
          return;

        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.BitmapChanged -= TreatmentObjectSelected_BitmapChanged;
        }

        TreatmentObjectSelected_ = value;

        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_BitmapSelected = TreatmentObjectSelected.BitmapManagedSelected();
          TreatmentObjectSelected_.BitmapChanged += TreatmentObjectSelected_BitmapChanged;
        }
        else
        {
          TreatmentObjectSelected_BitmapSelected = null;
        }

        // Invalidation is skipped while UpdateData or the synchronizer's validation is already
        // running.
        if (!UpdateDataActive && !es_UpdateData.ValidationEventActive)
          es_UpdateData.Invalidate();

        if (TreatmentObjectSelected_Changed != null)
          TreatmentObjectSelected_Changed(this, EventArgs.Empty);
      }
    }
    public event EventHandler TreatmentObjectSelected_Changed;

    private void this_Load(object sender, EventArgs e)
    {
      Pause = false;
      ProgressStatusRequest(GetType()?.ToString() + ".this_Load"); 
    }

    private void this_Disposed(object sender, EventArgs e)
    {
      Pause = true;
    }

    /// <summary>
    /// Case, selection and object changes all re-read the selection and invalidate; the extra
    /// Invalidate covers the case where the setter returned early for an unchanged object.
    /// </summary>
    private void this_TreatmentCaseChange(object sender, EventArgs e)
    {
      TreatmentObjectSelected = TreatmentCase?.SelectedTreatmentObject;
      es_UpdateData.Invalidate();
    }

    private void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected = TreatmentCase?.SelectedTreatmentObject;
      es_UpdateData.Invalidate();
    }

    private void this_TreatmentCaseTObjChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected = TreatmentCase?.SelectedTreatmentObject;
      es_UpdateData.Invalidate();
    }

    /// <summary>
    /// The selected object itself is unchanged here, so only a refresh is requested.
    /// </summary>
    private void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
    {
      es_UpdateData.Invalidate();
    }

    private void this_TreatmentCaseTObjBitmapManagedArrayChanged(object sender, TreatmentCaseTreatmentObjectEventArgs args)
    {
      es_UpdateData.Invalidate();
    }

    /// <summary>
    /// Attached to the cached selected bitmap's BitmapChanged, so edits to that bitmap request a
    /// refresh.
    /// </summary>
    private void eds_UpdateData_Invalidate(object sender, EventArgs e)
    {
      es_UpdateData.Invalidate();
    }

    private void eds_UpdateData_ValidationEvent(object sender, EventArgs e)
    { InvokeSmart(new EventHandler(UpdateData)); }

    private EventSynchronizer es_UpdateData;

    private BitmapManaged TreatmentObjectSelected_BitmapSelected_;

    /// <summary>
    /// Moves the BitmapChanged subscription from the previous bitmap to the new one; assigning the
    /// same instance does nothing, and exceptions are reported through ExceptionRequest.
    /// </summary>
    private BitmapManaged TreatmentObjectSelected_BitmapSelected
    {
      get { return TreatmentObjectSelected_BitmapSelected_; }
      set 
      {
        try
        {
          if (TreatmentObjectSelected_BitmapSelected_ == value)
            return;

          if (TreatmentObjectSelected_BitmapSelected_ != null)
            TreatmentObjectSelected_BitmapSelected_.BitmapChanged -= eds_UpdateData_Invalidate;

          TreatmentObjectSelected_BitmapSelected_ = value;

          if (TreatmentObjectSelected_BitmapSelected_ != null)
            TreatmentObjectSelected_BitmapSelected_.BitmapChanged += eds_UpdateData_Invalidate;
        }
        catch (Exception xc)
        { ExceptionRequest(nameof(TreatmentToolWinCtrl_ImageFusion) + "." + nameof(TreatmentObjectSelected_BitmapSelected) + "_set: Exception assigning client image.", xc); }
      }
    }

    /// <summary>
    /// The selected object's bitmap changed, so its selected bitmap is re-read, which moves the
    /// subscription, before a refresh is requested.
    /// </summary>
    private void TreatmentObjectSelected_BitmapChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected_BitmapSelected = TreatmentObjectSelected?.BitmapManagedSelected();
      es_UpdateData.Invalidate();
    }
    #endregion
  }
}
