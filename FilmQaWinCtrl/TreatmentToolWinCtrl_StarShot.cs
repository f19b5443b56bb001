/*
 * Hosts a star-shot registration-and-result tab control that fills the client area and feeds it
 * the bitmap selected on the treatment case's selected star-shot object. Treatment-case events set
 * TreatmentObjectSelected, which moves the bitmap change subscriptions to the new object, and
 * every change path calls Invalidate on es_UpdateData. The synchronizer's ValidationEvent routes
 * UpdateData through InvokeSmart, and UpdateData then pushes or clears the registrar's bitmap. The
 * synchronizer starts disabled: this_Load clears Pause to enable it, and Disposed sets Pause
 * again. Serialization writes the base state, the registrar and the comparer mapping under keys
 * derived from one prefix.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
    /// <summary> Starshot physics QA.</summary>
    [TreatmentObject(typeof(ITreatmentObject_StarShot))]
    [Description("Start shot physics QA tool to verify isocenter alignment of isometric machines.")]
    [DisplayName("Star shot physics QA")]
    [DisplayIcon("PanelStarShot")]
    [WebReferenceTreatmentTool("FilmQA_Pro_PhysicsQA_files/StarShotAnalysis.htm", "TreatmentToolWinCtrl_StarShot.avi")]
    public class TreatmentToolWinCtrl_StarShot: BaseControlTreatmentObjectContainerClient, IPausable
      {
      public static System.Drawing.Icon Icon {get{return Resources.Icons.PreDef.PanelStarShot;}}
      #region Contruction, Destruction ...

      /// <summary>
      /// The only child added to Controls here: UpdateControl sizes it to ClientSize, and
      /// UpdateData assigns its BitmapManagedStarShot.
      /// </summary>
      private BitmapStarShotRegistrationAndResultTabWinCtrl bssrr_Registrar;
      private ButtonWinCtrl bt_RegistrarAssign;
      /// <summary>
      /// The bitmap last handed to the registrar, or null when the selected object has no non-empty
      /// bitmap.
      /// </summary>
      private BitmapManaged BitmapManagedStarShot;
      /// <summary>
      /// Stored and restored only through GetObjectData and SetObjectData, under the key suffix 10.
      /// </summary>
      private IBitmapComparerMapping BitmapComparerMapping;
      /// <summary>
      /// Every change handler calls Invalidate on this, and its ValidationEvent leads to UpdateData
      /// running through InvokeSmart.
      /// </summary>
      private EventSynchronizer es_UpdateData;

      private int UpdateValidationPeriod_ms = 150;
      /// <summary>
      /// Saved tab index, kept while the control has no parent and restored in this_ParentChanged.
      /// </summary>
      private int bssrr_Registrar_TabControlSelectedTabPos = 0;
      public TreatmentToolWinCtrl_StarShot()
        {
        #region bt_RegistrarAssign
          {
        bt_RegistrarAssign = new ButtonWinCtrl();
        bt_RegistrarAssign.ImagePadding = BaseControl.ButtonImagePadding;
          bt_RegistrarAssign.PushButtonMode = true;
        // Called after the button exists, because UpdateButtons does nothing while
        // bt_RegistrarAssign is null.
        UpdateButtons();
          bssrr_Registrar = new BitmapStarShotRegistrationAndResultTabWinCtrl();
          Controls_Add(bssrr_Registrar);
        bt_RegistrarAssign.ContextMenuStrip = ContextMenuStripNew(bt_RegistrarAssign_ContextMenuStrip_Opening);
          }
        #endregion

        #region Event
        Load += this_Load;
        SizeChanged += UpdateControl;
        Disposed += this_Disposed;
        ParentChanged += this_ParentChanged;
        TreatmentCaseChange += this_TreatmentCaseChange;
        TreatmentCaseTObjChanged += this_TreatmentCaseTObjChanged;
        TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
        TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
        TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
        #endregion
        #region EventSynchronizer
        es_UpdateData = new EventSynchronizer();
        es_UpdateData.ValidationEvent += eds_UpdateData_ValidationEvent;
        // Created disabled; this_Load sets Pause to false, which sets Enabled to true.
        es_UpdateData.Enabled = false;
        es_UpdateData.EnableOnInvalidation = false;
        es_UpdateData.ValidationPeriod_ms = UpdateValidationPeriod_ms;
        ExceptionInvoker_Add(es_UpdateData);
        #endregion
        }
      /// <summary>
      /// With prefix "Tool", the keys become "Tool_1" for base, "Tool_2" for the registrar and
      /// "Tool_10" for the mapping. SetObjectData must read the same keys.
      /// </summary>
      public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
        prefix += "_";
        base.GetObjectData(prefix + 1.ToString(), info, context);
        bssrr_Registrar.GetObjectData(prefix+2.ToString(), info, context);
        info.AddValue(prefix+10.ToString(), BitmapComparerMapping);
        }
      public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
        prefix += "_";
        base.SetObjectData(prefix + 1.ToString(), info, context);
        bssrr_Registrar.SetObjectData(prefix+2.ToString(), info, context);
        // The as cast yields null when the stored value is missing or is not an
        // IBitmapComparerMapping.
        BitmapComparerMapping = info.GetValue(prefix+10.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
        }
      #endregion

      #region IPausable Members

      /// <summary>
      /// Pause is the inverse of es_UpdateData.Enabled. The early return means the registrar's
      /// Pause is written only on a real change.
      /// </summary>
      public bool Pause
        {get{return !es_UpdateData.Enabled;}
        set
          {
          if(value==Pause) return;
          es_UpdateData.Enabled = !value;

          bssrr_Registrar.Pause = value;
          }
        }

      /// <summary>
      /// Subscribers are attached directly to the synchronizer's EnabledChanged, so they fire
      /// whenever Pause flips Enabled.
      /// </summary>
      public event System.EventHandler PauseChanged
        {add{es_UpdateData.EnabledChanged += value;}
        remove{es_UpdateData.EnabledChanged -= value;}
        }
      #endregion

      #region Properties ...

        private ITreatmentObject_StarShot TreatmentObjectSelected_;
      public ITreatmentObject_StarShot TreatmentObjectSelected
        {get{return TreatmentObjectSelected_;}
        private set
          {
          // Reference comparison: assigning the same object does nothing, including no event.
          if(TreatmentObjectSelected_==value) return;
          if(TreatmentObjectSelected_!=null)
            {
            // Detach from the previous object first, so it stops calling
            // TreatmentObjectSelected_BitmapChanged after replacement.
            TreatmentObjectSelected_.BitmapChanged -= TreatmentObjectSelected_BitmapChanged;
            }
          TreatmentObjectSelected_ = value;
          if(TreatmentObjectSelected_!=null)
            {
            // Moves the bitmap subscription to the new object's selected bitmap, or to nothing
            // when the object is null.
            TreatmentObjectSelected_BitmapSelected = TreatmentObjectSelected.BitmapManagedSelected();
            TreatmentObjectSelected_.BitmapChanged += TreatmentObjectSelected_BitmapChanged;
            }
          else
            {
            TreatmentObjectSelected_BitmapSelected = null;
            }
          // Skipped while UpdateData or the validation handler runs; the treatment-case handlers
          // that set this property call Invalidate themselves right after.
          if(!UpdateDataActive && !es_UpdateData.ValidationEventActive)
            es_UpdateData.Invalidate();
            if(TreatmentObjectSelected_Changed!=null) TreatmentObjectSelected_Changed(this, EventArgs.Empty);
          }
        }
      public event EventHandler TreatmentObjectSelected_Changed;

      BitmapManaged TreatmentObjectSelected_BitmapSelected_;
      /// <summary>
      /// Keeps exactly one BitmapChanged subscription, on the current bitmap, pointing at
      /// eds_UpdateData_Invalidate. Exceptions are reported through ExceptionRequest instead of
      /// propagating, and the field may already hold the new value when one occurs.
      /// </summary>
      BitmapManaged TreatmentObjectSelected_BitmapSelected
        {get{return TreatmentObjectSelected_BitmapSelected_;}
        set
          {
          try
            {
            if(TreatmentObjectSelected_BitmapSelected_==value) return;
            if(TreatmentObjectSelected_BitmapSelected_!=null)
              TreatmentObjectSelected_BitmapSelected_.BitmapChanged -= eds_UpdateData_Invalidate;
            TreatmentObjectSelected_BitmapSelected_ = value;
            if(TreatmentObjectSelected_BitmapSelected_!=null)
              TreatmentObjectSelected_BitmapSelected_.BitmapChanged += eds_UpdateData_Invalidate;
            }
          catch(System.Exception exc)
            {
            ExceptionRequest("TreatmentToolWinCtrl_StarShot.TreatmentObjectSelected_BitmapSelected_set: Exception assigning client image.", exc);
            }
          }
        }
     #endregion

      #region Image and Data update methods ...
        private bool UpdateControlActive = false;
      void UpdateControl()
        {
        // Re-entrancy guard: a nested call while sizing returns at once. The finally block resets
        // the flag even after an exception.
        if(UpdateControlActive) return;
        try
          {
          UpdateControlActive = true;
          bssrr_Registrar.Size = ClientSize;
          }
        catch(Exception exc)
          {
          ExceptionRequest("TreatmentToolWinCtrl_StarShot.UpdateControl: Exception updating controls size and location.", exc);
          }
        finally
          {
          UpdateControlActive = false;
          }
        }
      void UpdateControl(object sender, EventArgs e)
        {UpdateControl();}

      private bool UpdateDataActive=false;
      /// <summary>
      /// Re-reads BitmapManagedSelected from the object instead of using the cached bitmap field,
      /// so it sees the current selection at validation time. The UpdateDataActive flag also makes
      /// the TreatmentObjectSelected setter skip Invalidate.
      /// </summary>
      void UpdateData()
        {
        if(UpdateDataActive) return;
        try
          {
          UpdateDataActive = true;
          ITreatmentObject_StarShot tobj = TreatmentObjectSelected;
          if(tobj!=null&&tobj.BitmapManagedSelected().IsNotNullOrEmpty())
            {
            BitmapManagedStarShot = tobj.BitmapManagedSelected();
            bssrr_Registrar.BitmapManagedStarShot = BitmapManagedStarShot;
            }
          else
            {
            BitmapManagedStarShot = null;
            // Writes null to the registrar only if it currently holds a non-empty bitmap, avoiding
            // a redundant assignment when it is already empty.
            if(!bssrr_Registrar.BitmapManagedStarShot.IsNullOrEmpty()) bssrr_Registrar.BitmapManagedStarShot=null;
            }
          }
        catch(Exception exc)
          {
          ExceptionRequest("TreatmentToolWinCtrl_StarShot.UpdateData: Exception updating treatment case data.", exc);
          }
        finally
          {
          UpdateDataActive = false;
          }
        }
      void UpdateData(object sender, EventArgs e)
        {UpdateData();}

      /// <summary>
      /// Builds the icon once at ComboBoxItemIconSize. Images[false] gets it and Images[true] gets
      /// a copy at saturation factor 0.7. These control updates go through InvokeSmart.
      /// </summary>
      void UpdateButtons()
        {
        if(bt_RegistrarAssign!=null)
          {
          Image img = Resources.Icons.PreDef.DocDoubleNewBlue.ToBitmap(ComboBoxItemIconSize);
          InvokeSmart((ss,ee)=>
            {
            bt_RegistrarAssign.Images[false] = img;
            bt_RegistrarAssign.Images[true] = img.TransformSaturation(0.7f);
            bt_RegistrarAssign.Invalidate();
            bt_RegistrarAssign.ToolTip_Caption = "Assign star shot analysis data\nAssigns star shot analysis data to treatment object.\nClick to assign star shot data";
              });
          }
        }
      void UpdateButtons(object  sender, EventArgs args){UpdateButtons();}
      #endregion

      #region ContextMenus ...
      /// <summary>
      /// Returns how many items were appended to tsic, measured as the change in its Count.
      /// </summary>
      public int AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(ToolStripItemCollection tsic)
        {
        int i_ = tsic.Count;
        return tsic.Count-i_;
        }
      /// <summary>
      /// Rebuilds the items each time the menu opens, and cancels opening when none were added, so
      /// an empty menu never shows.
      /// </summary>
      void bt_RegistrarAssign_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
        ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
        tsic.Clear();
        AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(tsic);
        e.Cancel = tsic.Count==0;
        }
      #endregion

      #region Event handlers ...

      void this_Load(object sender, EventArgs e)
        {
        // Starts at the first tab before enabling updates through Pause.
        bssrr_Registrar.TabControlSelectedTabPos = 0;
        Pause = false;
        ProgressStatusRequest(GetType()?.ToString()+".this_Load");
        }

      private void this_ParentChanged(object sender, EventArgs e)
        {
        // On detach, this saves the registrar's tab. On reattach, it restores the saved tab
        // clamped by Min to the last index: a saved 3 with 2 tabs becomes 1.
        if(Parent==null)
          bssrr_Registrar_TabControlSelectedTabPos = bssrr_Registrar.TabControlSelectedTabPos;
        else
          bssrr_Registrar.TabControlSelectedTabPos = bssrr_Registrar_TabControlSelectedTabPos.Min(bssrr_Registrar.TabControlLength-1);
        }
      /// <summary>
      /// Stops the synchronizer and pauses the registrar, as Pause is the only path that disables
      /// them.
      /// </summary>
      void this_Disposed(object sender, EventArgs e)
        {Pause = true;}

      void this_TreatmentCaseChange(object sender, EventArgs e)
        {
        // The as cast makes a selected object of another treatment type become null, which clears
        // the registrar on the next update.
        TreatmentObjectSelected = (TreatmentCase!=null)?TreatmentCase.SelectedTreatmentObject as ITreatmentObject_StarShot:null;
        es_UpdateData.Invalidate();
        }
      void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
        {
        TreatmentObjectSelected = (TreatmentCase!=null)?TreatmentCase.SelectedTreatmentObject as ITreatmentObject_StarShot:null;
        es_UpdateData.Invalidate();
        }
      void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
        {
        // Dependence changes on other treatment objects are ignored; only the selected index, with
        // a star-shot object present, triggers an update.
        if(TreatmentCase!=null && args.IndexTobj==TreatmentCase.SelectedIndex && TreatmentObjectSelected != null) es_UpdateData.Invalidate();
        }
      void this_TreatmentCaseTObjChanged(object sender, EventArgs e)
        {
        TreatmentObjectSelected = (TreatmentCase!=null)?TreatmentCase.SelectedTreatmentObject as ITreatmentObject_StarShot:null;
        es_UpdateData.Invalidate();
        }
      void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
        {
        es_UpdateData.Invalidate();
        }
      void eds_UpdateData_Invalidate(object sender, EventArgs e) {es_UpdateData.Invalidate();}
      void eds_UpdateData_ValidationEvent(object sender, EventArgs e)
        {
        // Routes UpdateData through InvokeSmart, the same path UpdateButtons uses for control
        // changes.
        InvokeSmart(new EventHandler(UpdateData));
        }
      void TreatmentObjectSelected_BitmapChanged(object sender, EventArgs e)
        {
        // The object may now select a different bitmap, so the subscription is moved to it before
        // invalidating.
        TreatmentObjectSelected_BitmapSelected = (TreatmentObjectSelected!=null)?TreatmentObjectSelected.BitmapManagedSelected():null;
        es_UpdateData.Invalidate();
        }
      #endregion
      }
  }
