/*
 * Hosts a bitmap editor inside a treatment-case client and keeps it showing the selected bitmap of
 * the case's selected treatment object. Assigning TreatmentCase unhooks the old case and selected
 * object, clears the editor, hooks the new case and then runs the selection handler by hand. The
 * selection handler moves the bitmap subscriptions to the newly selected object. Every bitmap,
 * object or selection change is routed through InvokeSmart to UpdateData, which configures the
 * region selector tool before handing the bitmap to the editor. The flags UpdateControlActive and
 * UpdateDataActive make nested calls to UpdateControl and UpdateData return at once.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Image information tool that makes the image info editable and limits its selectable unit ids
  /// to the editor's default list.
  /// </summary>
  [DisplayName("Image information")]
  [Description("Standard information of an image and its source.")]
    [DisplayIcon("InfoRed")]
    internal class BitmapManagedTool_BitmapInformation_TreatmentToolWinCtrl_ImageEditor : BitmapManagedTool_BitmapInformation
  {
    public BitmapManagedTool_BitmapInformation_TreatmentToolWinCtrl_ImageEditor()
    : base()
    {
      BitmapManagedImageInfoEditable = true;
      BitmapManagedImageInfoUnitIdAvailable = TreatmentToolWinCtrl_ImageEditor.BitmapManagedImageInfoUnitIdAvailableDefault;
    }
  }

  [TreatmentObject(typeof(ITreatmentObject))]
  [Description("Image viewer and editor, pixel and color filtering, pixel statistics, data exchange with other applications, file handling.")]
  [DisplayName("Image viewer and editor")]
  [DisplayIcon("PanelViewer")]
  public class TreatmentToolWinCtrl_ImageEditor : BaseControlTreatmentObjectContainerClient
  {
    public static Icon Icon 
    { get { return Resources.Icons.PreDef.PanelViewer; } }

    private BitmapManagedEditorWinCtrl bme_Editor;

    private ITreatmentCase TreatmentCase_;

    /// <summary>
    /// Each read builds a new array, so a caller that changes the returned array does not affect
    /// later reads.
    /// </summary>
    public static IUnitId[] BitmapManagedImageInfoUnitIdAvailableDefault =>
      new IUnitId[] { UnitId.RadiationAbsorbedDose, UnitId.RadiationDoseEquivalent, UnitId.RadiationActivity, UnitId.ColorChannel };

    /// <summary>
    /// Enum.GetValues returns an array of the enum type itself, so the cast succeeds; each read
    /// gives a new array with every RegionTypes value.
    /// </summary>
    public static BitmapRegionSelector.RegionTypes[] RegionTypesAll =>
      Enum.GetValues(typeof(BitmapRegionSelector.RegionTypes)) as BitmapRegionSelector.RegionTypes[];

    /// <summary>
    /// The object whose BitmapChanged and BitmapManagedSelectedIndexChanged events are currently
    /// subscribed; it is compared with the case's selection to skip redundant rewiring.
    /// </summary>
    private ITreatmentObject TreatmentCase_SelectedTreatmentObject = null;

    public TreatmentToolWinCtrl_ImageEditor()
    {
      bme_Editor = new BitmapManagedEditorWinCtrl(true);

      // The tool list starts from the editor defaults, gets the configuration history tool
      // appended, and has the plain information tool swapped for the subclass above at index 0.
      Type[] sttat =
        BitmapManagedEditorWinCtrl.StandardToolTypesDefault
          .Append(typeof(BitmapManagedEditorWinCtrl.ImageTool_ConfigurationHistory))
          .Remove(typeof(BitmapManagedTool_BitmapInformation))
          .Insert(0, typeof(BitmapManagedTool_BitmapInformation_TreatmentToolWinCtrl_ImageEditor));
      // Every tool in sttat is listed as available, but the iso-center tool is left out of the
      // tools that start active.
      bme_Editor.StandardToolTypes = sttat.Remove(typeof(BitmapManagedTool_IsoCenter));
      bme_Editor.StandardToolTypesAvailable = sttat;
      bme_Editor.StandardToolTypesSerialize = true;

      Controls_Add(bme_Editor);

      bme_Editor.ContextMenuStrip_Image_Opening += bme_Editor_ContextMenuStrip_Image_Opening;

      SizeChanged += UpdateControl;
    }

    /// <summary>
    /// A prefix "P" becomes keys "P_1" (base), "P_2" (editor) and "P_3" (configuration history);
    /// SetObjectData reads the same keys in the same order.
    /// </summary>
    public override void GetObjectData(
      string prefix,
      ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      bme_Editor.GetObjectData(prefix + 2.ToString(), info, context);
      bme_Editor.ConfigurationHistoryGetObjectData(prefix + 3.ToString(), info, context);
    }

    public override void SetObjectData(
      string prefix,
      ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      bme_Editor.SetObjectData(prefix + 2.ToString(), info, context);
      bme_Editor.ConfigurationHistorySetObjectData(prefix + 3.ToString(), info, context);
    }

    public override ITreatmentCase TreatmentCase
    {
      get { return TreatmentCase_; }
      set
      {
        // Handlers are detached from the old case and old selected object first, so those objects
        // no longer call into this control.
        if (TreatmentCase_ != null)
        {
          TreatmentCase_.SelectedIndexChange -= TreatmentCase_SelectedIndexChange;
          TreatmentCase_.TObjChanged -= TreatmentCase_TObjChanged;
          TreatmentCase_.TObjBitmapManagedArrayChanged -= TreatmentCase_TObjBitmapManagedArrayChanged;
        }

        if (TreatmentCase_SelectedTreatmentObject != null)
        {
          TreatmentCase_SelectedTreatmentObject.BitmapChanged -= TreatmentCase_SelectedTreatmentObject_BitmapChanged;
          TreatmentCase_SelectedTreatmentObject.BitmapManagedSelectedIndexChanged -= TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
        }

        // Clearing the cached selection, the editor bitmap and its tools leaves no state from the
        // previous case behind.
        TreatmentCase_SelectedTreatmentObject = null;
        bme_Editor.BitmapManaged = null;
        bme_Editor.ResetTools();

        TreatmentCase_ = value;

        if (TreatmentCase_ != null)
        {
          TreatmentCase_.SelectedIndexChange += TreatmentCase_SelectedIndexChange;
          TreatmentCase_.TObjChanged += TreatmentCase_TObjChanged;
          TreatmentCase_.TObjBitmapManagedArrayChanged += TreatmentCase_TObjBitmapManagedArrayChanged;
        }

        // Because the cached selection is now null, the handler returns early only when the new
        // case also has no selection. With a selected object it subscribes to it and queues
        // UpdateData. With a null case it does nothing further, and the editor was already cleared
        // above.
        TreatmentCase_SelectedIndexChange(TreatmentCase_, EventArgs.Empty);

        base.TreatmentCase = TreatmentCase_;
      }
    }

    private bool UpdateControlActive = false;

    /// <summary>
    /// Stretches the editor over the whole client area; exceptions go to ExceptionRequest instead
    /// of propagating.
    /// </summary>
    private void UpdateControl()
    {
      if (UpdateControlActive) 
        return;
      
      try
      {
        UpdateControlActive = true;

        bme_Editor.Size = ClientSize;

      }
      catch (Exception xc)
      { ExceptionRequest(nameof(TreatmentToolWinCtrl_ImageEditor) + "." + nameof(UpdateControl) + ": Exception updating controls size and location.", xc); }
      finally
      { UpdateControlActive = false; }
    }

    private void UpdateControl(object sender, EventArgs e)
    { UpdateControl(); }

    private bool UpdateDataActive = false;

    /// <summary>
    /// Reads the case's selected object and that object's selected bitmap. If no case or no object
    /// exists, the editor bitmap is cleared.
    /// </summary>
    private void UpdateData()
    {
      if (UpdateDataActive) 
        return;
      
      try
      {
        UpdateDataActive = true;

        if (TreatmentCase_ != null)
        {
          var tos = TreatmentCase_.SelectedTreatmentObject;
          if (tos != null)
          {
            var bmt_BitmapRegionSelector = bme_Editor.Tool<BitmapManagedTool_BitmapRegionSelector>();
            BitmapManaged bms = tos.BitmapManagedSelected();

            // The region selector tool is configured before the bitmap is assigned, so the editor
            // receives a bitmap whose frame settings are already in place.
            if (bmt_BitmapRegionSelector != null && bms != null)
            {
              // For each frame index of FramesUnitIdDefault, that frame's unit id is copied into
              // the matching frame template of the region selector.
              bms.FramesUnitIdDefault.ToIndexArray()
                .Iterate(rtx => bmt_BitmapRegionSelector.FrameTemplate(rtx).UnitId = bms.FramesUnitIdDefault[rtx]);
              
              // An empty FramesRegionTypesAvailable on the bitmap means no restriction, so every
              // RegionTypes value is offered.
              bmt_BitmapRegionSelector.FramesRegionTypesAvailable = bms.FramesRegionTypesAvailable.Length > 0
                ? bms.FramesRegionTypesAvailable
                : RegionTypesAll;
              
              // This choice is also keyed on the length of FramesRegionTypesAvailable, so when
              // that list is empty every region type is made changeable.
              bmt_BitmapRegionSelector.FramesRegionTypesEnableChangeable = bms.FramesRegionTypesAvailable.Length > 0
                ? bms.FramesRegionTypesEnableChangeable
                : RegionTypesAll;
            }

            // The editor is assigned even when bms is null, which clears it.
            bme_Editor.BitmapManaged = bms;

            if (bms != null)
              bme_Editor.Text = tos.Name + " - " + bms.Name;
            else
              bme_Editor.Text = tos.Name + " - empty";

            // The empty state is shown for a null or empty bitmap, except when the startup mode is
            // MethodDemo.
            if (bms.IsNullOrEmpty() && BaseControl.StartupMode != StartupMode.MethodDemo)
            { bme_Editor.ShowEmptyState(); }
            else
            {
              bme_Editor.HideEmptyState();
            }
          }
          else
            bme_Editor.BitmapManaged = null;
        }
        else 
          bme_Editor.BitmapManaged = null;
      }
      catch (Exception xc)
      { ExceptionRequest(nameof(TreatmentToolWinCtrl_ImageEditor) + "." + nameof(UpdateData) + ": Exception updating treatment case data.", xc); }
      finally
      { UpdateDataActive = false; }
    }

    private void UpdateData(object sender, EventArgs e)
    { UpdateData(); }

    /// <summary>
    /// Raised with the editor's own sender and CancelEventArgs whenever the editor's image context
    /// menu opens, so subscribers can change the menu or set Cancel.
    /// </summary>
    public event CancelEventHandler ContextMenuStrip_Opening;

    private void bme_Editor_ContextMenuStrip_Image_Opening(object sender, CancelEventArgs e)
    {
      var cms = sender as ContextMenuStrip;
      ToolStripItemCollection tsic = cms.Items;
      if (ContextMenuStrip_Opening != null) ContextMenuStrip_Opening(sender, e);
    }

    /// <summary>
    /// Nothing is done when the case still points to the same selected object. Otherwise
    /// subscriptions move from the old object to the new one.
    /// </summary>
    private void TreatmentCase_SelectedIndexChange(object sender, EventArgs e)
    {
      if (TreatmentCase_ != null && TreatmentCase_SelectedTreatmentObject == TreatmentCase_.SelectedTreatmentObject)
        return;

      if (TreatmentCase_SelectedTreatmentObject != null)
      {
        TreatmentCase_SelectedTreatmentObject.BitmapChanged -= TreatmentCase_SelectedTreatmentObject_BitmapChanged;
        TreatmentCase_SelectedTreatmentObject.BitmapManagedSelectedIndexChanged -= TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
      }

      if (TreatmentCase_ != null)
      {
        TreatmentCase_SelectedTreatmentObject = TreatmentCase_.SelectedTreatmentObject;

        if (TreatmentCase_SelectedTreatmentObject != null)
        {
          TreatmentCase_SelectedTreatmentObject.BitmapChanged += TreatmentCase_SelectedTreatmentObject_BitmapChanged;
          TreatmentCase_SelectedTreatmentObject.BitmapManagedSelectedIndexChanged += TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
        }

        // Called directly so UpdateData is queued even when the new selection is null; in that
        // case UpdateData clears the editor.
        TreatmentCase_SelectedTreatmentObject_BitmapChanged(this, EventArgs.Empty);
      }
    }

    private void TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
    {  InvokeSmart(new EventHandler(UpdateData)); }
    
    private void TreatmentCase_SelectedTreatmentObject_BitmapChanged(object sender, EventArgs e)
    {  InvokeSmart(new EventHandler(UpdateData)); }

    private void TreatmentCase_TObjChanged(object sender, EventArgs e)
    {  InvokeSmart(new EventHandler(UpdateData)); }

    /// <summary>
    /// A change to an object's bitmap array is treated as a selection change. If the selected
    /// object is the same instance, the handler returns at once and this path alone does not queue
    /// UpdateData.
    /// </summary>
    private void TreatmentCase_TObjBitmapManagedArrayChanged(object sender, TreatmentCaseTreatmentObjectEventArgs args)
    { TreatmentCase_SelectedIndexChange(sender, args); }

  }
}
