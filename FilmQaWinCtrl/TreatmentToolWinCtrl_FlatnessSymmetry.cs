/*
 * Keeps a hosted flatness and symmetry registration and result tab control in step with the
 * flatness and symmetry treatment object selected in the current treatment case, and writes the
 * control's edited data back to that object. Treatment case events reselect the object or call
 * InvalidateData, which only invalidates the es_UpdateData synchronizer. The synchronizer's
 * ValidationEvent then runs UpdateData through InvokeSmart, and UpdateData pushes the object's
 * bitmaps and data into bssrr_Registrar. The registrar's FlatnessSymmetryDataChanged event stores
 * its data in the object's array at the selected bitmap index. Pause turns the synchronizer off
 * and pauses the registrar together.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


using BasicsWinCtrl;

using Basics;

using static System.Math;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// An <see cref="ITreatmentToolWinCtrl"/> which performs <see cref="ITreatmentObject_FlatnessSymmetry"/>
  /// input and assignment to treatment object.
  /// </summary>
  [TreatmentObject(typeof(ITreatmentObject_FlatnessSymmetry))]
  [Description("Flatness and symmetry physics QA tool to verify flat field properties.")]
  [DisplayName("Flatness and symmetry physics QA")]
  [DisplayIcon("PanelFlatnessSymmetry")]
  public class TreatmentToolWinCtrl_FlatnessSymmetry : BaseControlTreatmentObjectContainerClient, IPausable
  {
    #region ControlArrangement

    /// <summary>
    /// The new modifier hides the inherited Icon member; this one is static, so it is read from the
    /// type rather than from an instance.
    /// </summary>
    public static new Icon Icon => Resources.Icons.PreDef.PanelFlatnessSymmetry;

    /// <summary>
    /// Read only once, when the constructor copies it into es_UpdateData.ValidationPeriod_ms, so
    /// later changes do not reach the synchronizer.
    /// </summary>
    private int UpdateValidationPeriod_ms = 150;

    /// <summary>
    /// Assignment controls.
    /// </summary>
    private BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl bssrr_Registrar;
    /// <summary>
    /// Tab index saved when the control loses its parent and restored, clamped to the tab count,
    /// when it gets a parent again.
    /// </summary>
    private int bssrr_Registrar_TabControlSelectedTabPos = 0;

    ButtonWinCtrl bt_RegistrarAssign;

    /// <summary>
    /// Round-trips through serialization under the key suffix 10.
    /// </summary>
    private IBitmapComparerMapping BitmapComparerMapping;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TreatmentToolWinCtrl_FlatnessSymmetry() : base()
    {
      bt_RegistrarAssign = new ButtonWinCtrl();
      bt_RegistrarAssign.ImagePadding = BaseControl.ButtonImagePadding;
      bt_RegistrarAssign.PushButtonMode = true;
      // Placed after the button exists because UpdateButtons does nothing while bt_RegistrarAssign
      // is null.
      UpdateButtons();
      bssrr_Registrar = new BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl();
      Controls_Add(bssrr_Registrar);
      bt_RegistrarAssign.ContextMenuStrip = ContextMenuStripNew(bt_RegistrarAssign_ContextMenuStrip_Opening);
      this.Load += this_Load;
      this.SizeChanged += UpdateControl;
      this.Disposed += this_Disposed;
      this.ParentChanged += this_ParentChanged;
      // Treatment case events reselect the object or call InvalidateData; none of them calls
      // UpdateData directly.
      this.TreatmentCaseChange += this_TreatmentCaseChange;
      this.TreatmentCaseTObjChanged += this_TreatmentCaseTObjChanged;
      this.TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
      this.TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
      this.TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
      this.bssrr_Registrar.FlatnessSymmetryDataChanged += bssrr_Registrar_FlatnessSymmetryDataChanged;
      es_UpdateData = new EventSynchronizer();
      es_UpdateData.ValidationEvent += eds_UpdateData_ValidationEvent;
      // Starts disabled, so Pause reads true until this_Load sets Pause to false.
      es_UpdateData.Enabled = false;
      es_UpdateData.EnableOnInvalidation = false;
      es_UpdateData.ValidationPeriod_ms = UpdateValidationPeriod_ms;
      ExceptionInvoker_Add(es_UpdateData);
    }

    /// <inheritdoc/>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Nested keys are built from the prefix: prefix "P" gives "P_1" for the base, "P_2" for the
      // registrar and "P_10" for the mapping; SetObjectData must read back the same keys.
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      this.bssrr_Registrar.GetObjectData(prefix + 2.ToString(), info, context);
      info.AddValue(prefix + 10.ToString(), BitmapComparerMapping);
    }

    /// <inheritdoc/>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      this.bssrr_Registrar.SetObjectData(prefix + 2.ToString(), info, context);
      // The as cast leaves the mapping null when the stored value is not an
      // IBitmapComparerMapping.
      this.BitmapComparerMapping = info.GetValue(prefix + 10.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
    }

    #endregion

    #region Pause

    /// <inheritdoc/>
    public bool Pause
    {
      // Pause is defined as the inverse of the synchronizer's Enabled flag, so the two can never
      // disagree.
      get { return !es_UpdateData.Enabled; }
      set
      {
        // Returning on an unchanged value keeps the registrar from being told the same state
        // again.
        if (value == this.Pause) return;
        es_UpdateData.Enabled = !value;
        bssrr_Registrar.Pause = value;
      }
    }

    /// <inheritdoc/>
    public event EventHandler PauseChanged
    {
      add
      {
        // Handlers are forwarded to the synchronizer's EnabledChanged; because Pause is derived
        // from Enabled, they run exactly when Pause flips.
        es_UpdateData.EnabledChanged += value;
      }
      remove
      {
        es_UpdateData.EnabledChanged -= value;
      }
    }

    #endregion

    #region TreatmentObjectSelected

    /// <summary>
    /// <see cref="ITreatmentObject_FlatnessSymmetry"/> client containing data to plot.
    /// </summary>
    public ITreatmentObject_FlatnessSymmetry TreatmentObjectSelected
    {
      get { return TreatmentObjectSelected_; }
      private set
      {
        if (TreatmentObjectSelected_ == value) return;
        // Detaching from the old object first means only the current object's BitmapChanged
        // reaches this control.
        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.BitmapChanged -= TreatmentObjectSelected_BitmapChanged;
        }
        TreatmentObjectSelected_ = value;
        if (TreatmentObjectSelected_ != null)
        {
          // Every selected object must also implement IBitmapManagedArrayRef; otherwise this cast
          // throws.
          TreatmentObjectSelected_BitmapSelected = ((IBitmapManagedArrayRef)TreatmentObjectSelected).BitmapManagedSelected();
          TreatmentObjectSelected_.BitmapChanged += TreatmentObjectSelected_BitmapChanged;
        }
        else TreatmentObjectSelected_BitmapSelected = null;
        // Skipped while UpdateData runs or the synchronizer is in its validation event, so an
        // update does not invalidate itself.
        if (!UpdateDataActive && !es_UpdateData.ValidationEventActive) InvalidateData();
        if (TreatmentObjectSelected_Changed != null) TreatmentObjectSelected_Changed(this, EventArgs.Empty);
      }
    }
    private ITreatmentObject_FlatnessSymmetry TreatmentObjectSelected_;

    /// <summary>
    /// Event raised when <see cref="TreatmentObjectSelected"/> changes.
    /// </summary>
    public event EventHandler TreatmentObjectSelected_Changed;

    /// <summary>
    /// Selected bitmap for <see cref="TreatmentObjectSelected"/>.
    /// </summary>
    private BitmapManaged TreatmentObjectSelected_BitmapSelected
    {
      get { return TreatmentObjectSelected_BitmapSelected_; }
      set
      {
        try
        {
          // The equality check prevents subscribing twice to the same bitmap. Exceptions are
          // reported through ExceptionRequest and not rethrown.
          if (TreatmentObjectSelected_BitmapSelected_ == value) return;
          if (TreatmentObjectSelected_BitmapSelected_ != null) TreatmentObjectSelected_BitmapSelected_.BitmapChanged -= eds_UpdateData_Invalidate;
          TreatmentObjectSelected_BitmapSelected_ = value;
          if (TreatmentObjectSelected_BitmapSelected_ != null) TreatmentObjectSelected_BitmapSelected_.BitmapChanged += eds_UpdateData_Invalidate;
        }
        catch (Exception ex)
        {
          ExceptionRequest("TreatmentToolWinCtrl_FlatnessSymmetry.TreatmentObjectSelected_BitmapSelected_set: Exception assigning client image.", ex);
        }
      }
    }
    private BitmapManaged TreatmentObjectSelected_BitmapSelected_;

    #endregion

    #region Update

    private bool UpdateControlActive = false;
    /// <summary>
    /// Required to support asynchronous initialization.
    /// </summary>
    private void UpdateControl()
    {
      // The flag makes nested calls return at once while the resize is in progress.
      if (UpdateControlActive) return;
      try
      {
        UpdateControlActive = true;
        // The registrar always fills the whole client area.
        this.bssrr_Registrar.Size = this.ClientSize;
      }
      catch (Exception ex)
      {
        ExceptionRequest("TreatmentToolWinCtrl_FlatnessSymmetry.UpdateControl: Exception updating controls size and location.", ex);
      }
      finally
      {
        UpdateControlActive = false;
      }
    }
    private void UpdateControl(object sender, EventArgs e) { UpdateControl(); }

    private bool UpdateDataActive = false;
    private void UpdateData()
    {
      // The same flag is read by the TreatmentObjectSelected setter to suppress invalidation
      // during an update.
      if (UpdateDataActive) return;
      try
      {
        UpdateDataActive = true;
        ITreatmentObject_FlatnessSymmetry obj = this.TreatmentObjectSelected;
        if ((obj != null) && obj.BitmapManagedSelected().IsNotNullOrEmpty())
        {
          // When this slot is null, the registrar keeps the data it already shows.
          FlatnessSymmetryData data = obj.FlatnessSymmetryData.GetSafe(obj.BitmapManagedSelectedIndex);
          // Double-scan objects supply their own bitmap array; any other object is shown as a
          // one-element array holding its selected bitmap.
          if (obj is ITreatmentObject_FlatnessSymmetryDoubleScan)
          { this.bssrr_Registrar.BitmapManagedFlatnessSymmetry = (obj as ITreatmentObject_FlatnessSymmetryDoubleScan).BitmapManagedDoubleScan; }
          else
          { this.bssrr_Registrar.BitmapManagedFlatnessSymmetry = new BitmapManaged[] { obj.BitmapManagedSelected() }; }
          if (data != null) this.bssrr_Registrar.FlatnessSymmetryData = data;
        }
        else
        {
          // Cleared only when the registrar still holds bitmaps, which avoids a redundant null
          // assignment.
          if (this.bssrr_Registrar.BitmapManagedFlatnessSymmetry.IsNotNullOrEmpty()) this.bssrr_Registrar.BitmapManagedFlatnessSymmetry = null;
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest("TreatmentToolWinCtrl_FlatnessSymmetry.UpdateData: Exception updating treatment case data.", ex);
      }
      finally
      {
        UpdateDataActive = false;
      }
    }
    private void UpdateData(object sender, EventArgs e) { UpdateData(); }

    /// <summary>
    /// <see cref="EventSynchronizer"/> executing data update.
    /// </summary>
    private EventSynchronizer es_UpdateData;

    /// <summary>
    /// Required to support asynchronous initialization.
    /// </summary>
    private void InvalidateData()
    {
      // Does not update anything itself; UpdateData runs later, when the synchronizer raises
      // ValidationEvent.
      es_UpdateData.Invalidate();
    }

    /// <summary>
    /// Assigns button data.
    /// </summary>
    private void UpdateButtons()
    {
      if (bt_RegistrarAssign != null)
      {
        // The image is built outside InvokeSmart. The unpressed state gets it as is; the pressed
        // state gets a copy with saturation factor 0.7.
        var img = Resources.Icons.PreDef.DocDoubleNewBlue.ToBitmap(ComboBoxItemIconSize);
        InvokeSmart((ss, ee) =>
        {
          bt_RegistrarAssign.Images[false] = img;
          bt_RegistrarAssign.Images[true] = img.TransformSaturation(0.7f);
          bt_RegistrarAssign.Invalidate();
          bt_RegistrarAssign.ToolTip_Caption = "Assign Flatness and symmetry analysis data\nAssigns Flatness and symmetry analysis data to treatment object.\nClick to assign Flatness and symmetry data";
        });
      }
    }
    /// <summary>
    /// Assigns button data.
    /// </summary>
    private void UpdateButtons(object sender, EventArgs args)
    {
      UpdateButtons();
    }

    #endregion

    #region ContextMenuStrip

    /// <summary>
    /// Adds <see cref="ToolStripItem"/>s
    /// </summary>
    public int AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(ToolStripItemCollection tsic)
    {
      int count0 = tsic.Count;
      // Returns the number of items appended, taken as Count after minus Count before.
      return tsic.Count - count0;
    }

    /// <summary>
    /// Populates context menu of assignment button.
    /// </summary>
    private void bt_RegistrarAssign_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      var tsic = (sender as ContextMenuStrip).Items;
      tsic.Clear();
      AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(tsic);
      // The menu is not shown when it ends up with no items.
      e.Cancel = (tsic.Count == 0);
    }

    #endregion

    #region Events

    private void this_Load(object sender, EventArgs e)
    {
      // Each load starts on the first tab and unpauses, which enables the synchronizer.
      bssrr_Registrar.TabControlSelectedTabPos = 0;
      Pause = false;
      ProgressStatusRequest(GetType()?.ToString() + ".this_Load");
    }

    private void this_ParentChanged(object sender, EventArgs e)
    {
      // For example, a saved position of 3 with 2 tabs restores Min(3, 1) = 1.
      if (this.Parent == null) bssrr_Registrar_TabControlSelectedTabPos = bssrr_Registrar.TabControlSelectedTabPos;
      else bssrr_Registrar.TabControlSelectedTabPos = Min(bssrr_Registrar_TabControlSelectedTabPos, bssrr_Registrar.TabControlLength - 1);
    }

    private void this_Disposed(object sender, EventArgs e)
    {
      // Pausing on dispose disables the synchronizer, so no queued update runs on a disposed
      // control.
      Pause = true; 
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseChange(object sender, EventArgs e)
    {
      // The as cast turns an object of another type into null, which clears the selection.
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FlatnessSymmetry : null;
      InvalidateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
    {
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FlatnessSymmetry : null;
      InvalidateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
    {
      // Only a dependence change of the currently selected object triggers an update.
      if ((this.TreatmentCase != null) &&
          (args.IndexTobj == this.TreatmentCase.SelectedIndex) && 
          (this.TreatmentObjectSelected != null)) InvalidateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjChanged(object sender, EventArgs e)
    {
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FlatnessSymmetry : null;
      InvalidateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
    {
      InvalidateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void eds_UpdateData_Invalidate(object sender, EventArgs e)
    {
      InvalidateData();
    }

    private void eds_UpdateData_ValidationEvent(object sender, EventArgs e)
    {
      // The synchronizer's event is routed through InvokeSmart before UpdateData touches the child
      // control.
      InvokeSmart(UpdateData);
    }

    private void TreatmentObjectSelected_BitmapChanged(object sender, EventArgs e)
    {
      // Re-reading the selected bitmap moves the BitmapChanged subscription to the object's new
      // bitmap.
      TreatmentObjectSelected_BitmapSelected = (TreatmentObjectSelected != null) ? TreatmentObjectSelected.BitmapManagedSelected() : null;
      InvalidateData();
    }

    /// <summary>
    /// Writes the registrar's data into the array returned by obj.FlatnessSymmetryData at the
    /// selected index. A negative index, a null array or an empty array is ignored. An index past
    /// the end of a non-empty array is reported instead: for length 2 and index 3, the message
    /// names both numbers and nothing is stored.
    /// </summary>
    private void bssrr_Registrar_FlatnessSymmetryDataChanged(object sender, EventArgs e)
    {
      ITreatmentObject_FlatnessSymmetry obj = this.TreatmentObjectSelected;
      if ((obj != null) && obj.BitmapManagedSelected().IsNotNullOrEmpty())
      {
        int index = obj.BitmapManagedSelectedIndex;
        if (index >= 0)
        {
          FlatnessSymmetryData[] data = obj.FlatnessSymmetryData;
          if (data.LengthSafe() > index)
          { data[index] = this.bssrr_Registrar.FlatnessSymmetryData; }
          else
          if (data.LengthSafe() > 0)
          { ExceptionRequest(GetType()?.ToString() + ".bssrr_Registrar_FlatnessSymmetryDataChanged: Unable to assign FlatnessSymmetryData at selected index = " + index.ToString() + " to array of length = " + data.LengthSafe().ToString() + "."); }
        }
      }
    }

    #endregion
  }

}
