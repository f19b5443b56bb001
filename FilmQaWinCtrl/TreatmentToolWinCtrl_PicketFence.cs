/*
 * Shows the selected picket fence item of the treatment case in a registration and result tab
 * control that fills the panel, and writes the control's edits back to the item. Case, item and
 * bitmap events only invalidate an EventSynchronizer; its validation event runs UpdateData through
 * InvokeSmart, which pushes the selected bitmap, the non-empty bitmaps and the matching picket
 * fence data into the tab control. Edits from the tab control go back through PicketFenceDataSet,
 * and a shared flag stops the item's change event from pushing the same data straight back. Pause
 * enables or disables the synchronizer; Load unpauses it and Disposed pauses it and drops the
 * selected item.
 */
using Basics;
using BasicsWinCtrl;
using FilmQa;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Tool panel for ITreatmentObject_PicketFence items; its only child is the registration and
    /// result tab control, which it sizes to the client area and feeds from the case selection.
    /// </summary>
    [TreatmentObject(typeof(ITreatmentObject_PicketFence))]
    [Description("MLC picket fence physics QA tool to verify isocenter alignment of isometric machines.")]
    [DisplayName("MLC picket fence physics QA")]
    [DisplayIcon("PanelPicketFence")]
    public class TreatmentToolWinCtrl_PicketFence : BaseControlTreatmentObjectContainerClient, ITreatmentObjectContainerClientWinCtrl
    {
        public static Icon Icon { get { return Resources.Icons.PreDef.PanelPicketFence; } }

        /// <summary>
        /// Created in the constructor and never replaced, so every other member can use it without
        /// a null check.
        /// </summary>
        BitmapPicketFenceRegistrationAndResultTabWinCtrl bpfrr_Registrar = null;
        /// <summary>
        /// Handed to the synchronizer as its validation period and read only in the constructor, so
        /// changing this field later has no effect.
        /// </summary>
        private int UpdateValidationPeriod_ms = 150;
        /// <summary>
        /// Tab index saved while the control has no parent and restored when it is attached again.
        /// </summary>
        private int bpfrr_Registrar_TabControlSelectedTabPos = 0;
        private ITreatmentObject_PicketFence TreatmentObjectSelected_ = null;
        /// <summary>
        /// Bitmap last handed to the tab control as the picket fence image, or null after
        /// UpdateData finds nothing to show.
        /// </summary>
        private BitmapManaged BitmapManagedPicketFence = null;
        /// <summary>
        /// Written to and read from the serialization info under the "_10" key.
        /// </summary>
        private IBitmapComparerMapping BitmapComparerMapping = null;
        /// <summary>
        /// Re-entrancy guard for UpdateControl, which can be reached again while it sets the
        /// child's size.
        /// </summary>
        private bool UpdateControlActive = false;
        /// <summary>
        /// True while UpdateData runs; the TreatmentObjectSelected setter checks it so that a data
        /// push does not queue another one.
        /// </summary>
        private bool UpdateDataActive = false;
        /// <summary>
        /// Every case, item and bitmap event only invalidates this; the actual refresh happens in
        /// its validation event.
        /// </summary>
        private EventSynchronizer es_UpdateData = null;
        /// <summary>
        /// Backing field for the bitmap whose BitmapChanged event is currently subscribed.
        /// </summary>
        private BitmapManaged TreatmentObjectSelected_BitmapSelected_ = null;
        /// <summary>
        /// True while an edit from the tab control is being written to the item, so that the item's
        /// change event is not echoed back.
        /// </summary>
        private bool bpfrr_Registrar_PicketFenceDataChanged_Active = false;

        public TreatmentToolWinCtrl_PicketFence()
        {
            // The tab control is created and added before any handler is attached, because several
            // handlers below belong to it or to its analysis path button.
            bpfrr_Registrar = new BitmapPicketFenceRegistrationAndResultTabWinCtrl();
            Controls_Add(bpfrr_Registrar);
            ((Control)bpfrr_Registrar.BitmapPicketFenceRegistrationWinCtrl.ButtonAnalysisPath).ContextMenuStrip.Opening += new CancelEventHandler(bpfrr_Registrar_BitmapPicketFenceRegistrationWinCtrl_ButtonAnalysisPath_ContextMenuStrip_Opening);

            // Main control
            Load += this_Load;
            // Resizing the panel resizes the tab control to fill it.
            SizeChanged += UpdateControl;
            Disposed += this_Disposed;
            ParentChanged += this_ParentChanged;

            // Treatment case
            TreatmentCaseChange += this_TreatmentCaseChange;
            // All six case events either reselect the item or only invalidate the synchronizer;
            // none of them updates the child directly.
            TreatmentCaseTObjChanged += this_TreatmentCaseTObjChanged;
            TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
            TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
            TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
            TreatmentCaseTObjBitmapChanged += this_TreatmentCaseTObjBitmapChanged;

            // Control bpfrr_Registrar
            bpfrr_Registrar.PicketFenceDataArrayRequested += new EventHandler(bpfrr_Registrar_PicketFenceDataArrayRequested);
            // Edits made in the tab control are written to the selected item by this handler.
            bpfrr_Registrar.PicketFenceDataChanged += new EventHandler(bpfrr_Registrar_PicketFenceDataChanged);

            // Event Synchronizers updator
            es_UpdateData = new EventSynchronizer();
            es_UpdateData.ValidationEvent += new EventHandler(eds_UpdateData_ValidationEvent);
            // The synchronizer starts disabled and an invalidation does not enable it, so nothing
            // is pushed until this_Load sets Pause to false.
            es_UpdateData.Enabled = false;
            es_UpdateData.EnableOnInvalidation = false;
            es_UpdateData.ValidationPeriod_ms = UpdateValidationPeriod_ms;
            // The synchronizer is passed to ExceptionInvoker_Add.
            ExceptionInvoker_Add(es_UpdateData);
        }

        #region Serialization

        /// <summary>
        /// Keys get an underscore and a number: with prefix "Tool" the base writes under "Tool_1",
        /// the tab control under "Tool_2" and the mapping under "Tool_10". SetObjectData must use
        /// the same keys.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + 1.ToString(), info, context);
            bpfrr_Registrar.GetObjectData(prefix + 2.ToString(), info, context);
            info.AddValue(prefix + 10.ToString(), BitmapComparerMapping);
        }

        /// <summary>
        /// Mirrors GetObjectData key for key; the "as" cast leaves the mapping null if the stored
        /// value is not an IBitmapComparerMapping.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 1.ToString(), info, context);
            bpfrr_Registrar.SetObjectData(prefix + 2.ToString(), info, context);
            BitmapComparerMapping = info.GetValue(prefix + 10.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
        }

        #endregion

        #region BaseControl:  Ot-Events

        /// <summary>
        /// Paused means the synchronizer is disabled; the tab control receives the same pause
        /// state.
        /// </summary>
        public bool Pause
        {
            get { return !es_UpdateData.Enabled; }
            set
            {
                // Returning on an unchanged value keeps the tab control from getting a redundant
                // Pause assignment.
                if (value == Pause)
                    return;
                es_UpdateData.Enabled = !value;
                bpfrr_Registrar.Pause = value;
            }
        }

        /// <summary>
        /// Subscribers are attached directly to the synchronizer's EnabledChanged, so they are
        /// raised whenever Enabled changes, including when it changes without going through Pause.
        /// </summary>
        public event EventHandler PauseChanged
        {
            add { es_UpdateData.EnabledChanged += value; }
            remove { es_UpdateData.EnabledChanged -= value; }
        }

        #endregion

        public ITreatmentObject_PicketFence TreatmentObjectSelected
        {
            get { return TreatmentObjectSelected_; }
            // Only the case handlers and this_Disposed set this; the old item's handlers are
            // removed before the new item's handlers are added, so only one item is ever listened
            // to.
            private set
            {
                if (TreatmentObjectSelected_ == value)
                    return;

                if (TreatmentObjectSelected_ != null)
                {
                    ((IBitmapManagedArrayRef)TreatmentObjectSelected_).BitmapChanged -= TreatmentObjectSelected_BitmapChanged;
                    TreatmentObjectSelected_.PicketFenceDataChanged -= TreatmentObjectSelected_PicketFenceDataChanged;
                }

                TreatmentObjectSelected_ = value;

                if (TreatmentObjectSelected_ != null)
                {
                    // Following the new item's selected bitmap subscribes that bitmap's
                    // BitmapChanged to the synchronizer.
                    TreatmentObjectSelected_BitmapSelected = TreatmentObjectSelected.PickedFenceBitmapManagedSelected;
                    ((IBitmapManagedArrayRef)TreatmentObjectSelected_).BitmapChanged += TreatmentObjectSelected_BitmapChanged;
                    TreatmentObjectSelected_.PicketFenceDataChanged += TreatmentObjectSelected_PicketFenceDataChanged;
                }
                else TreatmentObjectSelected_BitmapSelected = null;

                // No invalidation while UpdateData or the validation event is running, so a
                // selection change made during a push cannot queue another push.
                if (!UpdateDataActive && !es_UpdateData.ValidationEventActive) es_UpdateData.Invalidate();
                if (TreatmentObjectSelected_Changed != null) TreatmentObjectSelected_Changed(this, EventArgs.Empty);

            }
        }

        public event EventHandler TreatmentObjectSelected_Changed = null;

        /// <summary>
        /// Subscribes each newly selected bitmap's BitmapChanged to the synchronizer and
        /// unsubscribes the previous one; a failure is reported through ExceptionRequest rather
        /// than thrown.
        /// </summary>
        private BitmapManaged TreatmentObjectSelected_BitmapSelected
        {
            get { return TreatmentObjectSelected_BitmapSelected_; }
            set
            {
                try
                {
                    // Assigning the same bitmap again returns here, so its handler is never
                    // attached twice.
                    if (TreatmentObjectSelected_BitmapSelected_ == value)
                        return;

                    if (TreatmentObjectSelected_BitmapSelected_ != null)
                        TreatmentObjectSelected_BitmapSelected_.BitmapChanged -= eds_UpdateData_Invalidate;

                    TreatmentObjectSelected_BitmapSelected_ = value;

                    if (TreatmentObjectSelected_BitmapSelected_ != null)
                        TreatmentObjectSelected_BitmapSelected_.BitmapChanged += eds_UpdateData_Invalidate;
                }
                catch (Exception exc)
                {
                    ExceptionRequest("TreatmentToolWinCtrl_PicketFence.TreatmentObjectSelected_BitmapSelected_set: Exception assigning client image.", exc);
                }
            }
        }

        /// <summary>
        /// Keeps the tab control the size of the client area; the flag stops a nested call while
        /// the size is being set.
        /// </summary>
        private void UpdateControl()
        {
            if (UpdateControlActive)
                return;

            try
            {
                UpdateControlActive = true;
                bpfrr_Registrar.Size = ClientSize;
            }
            catch (Exception e)
            {
                ExceptionRequest("TreatmentToolWinCtrl_PicketFence.UpdateControl: Exception updating controls size and location.", e);
            }
            finally
            {
                UpdateControlActive = false;
            }
        }

        private void UpdateControl(object sender, EventArgs e)
        {
            UpdateControl();
        }

        /// <summary>
        /// Runs from the synchronizer's validation event; it reads the selected item and its
        /// selected bitmap at that moment, so a burst of invalidations ends with the latest state.
        /// </summary>
        private void UpdateData()
        {
            if (UpdateDataActive)
                return;

            try
            {
                UpdateDataActive = true;

                ITreatmentObject_PicketFence tobj = TreatmentObjectSelected;
                BitmapManaged bmSelected = tobj != null ? tobj.PickedFenceBitmapManagedSelected : null;

                // A selected bitmap that is null or empty counts the same as having no item and
                // takes the clearing branch.
                if (tobj != null && bmSelected.IsNotNullOrEmpty())
                {
                    BitmapManaged[] bmArray = ~tobj.PickedFenceBitmapManagedArray;
                    // One index list filters both arrays, so position i of the data stays paired
                    // with position i of the bitmaps. For bitmaps [A, empty, C] the indices are
                    // [0, 2], and both arrays keep only those two entries.
                    int[] bmArrIndices = bmArray.FilterToIndices(bmx => bmx.IsNotNullOrEmpty());
                    // The item's picket fence data is cut to the selected index range before the
                    // filter indices are applied.
                    PicketFenceData[] picketFenceData = tobj.PicketFenceData.Section(tobj.PickedFenceBitmapManagedSelectedIndexRange);

                    BitmapManagedPicketFence = bmSelected;
                    bpfrr_Registrar.BitmapManagedPicketFence = BitmapManagedPicketFence;
                    bpfrr_Registrar.BitmapManagedArray = bmArray.Filter(bmArrIndices);
                    bpfrr_Registrar.PicketFenceDataArray = picketFenceData.Filter(bmArrIndices);
                }
                else
                {
                    BitmapManagedPicketFence = null;
                    // The tab control's properties are set to null only when they hold something,
                    // so repeated empty pushes do not assign them again.
                    if (!bpfrr_Registrar.BitmapManagedPicketFence.IsNullOrEmpty())
                        bpfrr_Registrar.BitmapManagedPicketFence = null;
                    if (!bpfrr_Registrar.BitmapManagedArray.IsNullOrEmpty())
                        bpfrr_Registrar.BitmapManagedArray = null;
                    if (!bpfrr_Registrar.PicketFenceDataArray.IsNullOrEmpty())
                        bpfrr_Registrar.PicketFenceDataArray = null;
                }
            }
            catch (Exception e)
            {
                ExceptionRequest("TreatmentToolWinCtrl_PicketFence.UpdateData: Exception updating treatment case data.", e);
            }
            finally
            {
                UpdateDataActive = false;

            }
        }

        private void UpdateData(object sender, EventArgs e)
        {
            UpdateData();
        }

        /// <summary>
        /// Copies the tab control's current picket fence data to the selected item. It returns
        /// quietly when the control has no data or no bitmap, and reports an error when no item is
        /// selected.
        /// </summary>
        private void PicketFenceDataToTObj()
        {
            ITreatmentObject_PicketFence tObj = TreatmentObjectSelected;
            if (tObj == null)
                ExceptionRequest("Unable to assign picket fence data, no treatment object available to compare images.");
            else
            {
                PicketFenceData picketFenceData = bpfrr_Registrar.PicketFenceData;
                if (picketFenceData == null)
                    return;
                BitmapManagedPicketFence = bpfrr_Registrar.BitmapManagedPicketFence;
                if (BitmapManagedPicketFence == null)
                    return;
                // After storing the data, a status message names the bitmap and the item, and the
                // tab control's data is invalidated so that it redraws.
                tObj.PicketFenceDataSet(picketFenceData);
                ProgressStatusRequest("Picket fence data assigned to '" + picketFenceData.BitmapManagedName + "' ('" + tObj.Name + "').");
                bpfrr_Registrar.InvalidateTabData();
            }
        }

        public int AddMenuItem_RegistrantProjectedAndComparisonMapUpdate(ToolStripItemCollection tsic)
        {
            int iTsic = tsic.Count;

            return tsic.Count - iTsic;
        }

        /// <summary>
        /// The first tab is selected and the synchronizer is enabled here, so the first data push
        /// happens once the control has loaded.
        /// </summary>
        private void this_Load(object sender, EventArgs e)
        {
            bpfrr_Registrar.TabControlSelectedTabPos = 0;
            Pause = false;
            ProgressStatusRequest(GetType() + ".this_Load");
        }

        /// <summary>
        /// The tab index is saved on detach and clamped to the last tab on reattach. For a saved
        /// index of 3 and a tab count of 2, Min(3, 1) gives 1.
        /// </summary>
        private void this_ParentChanged(object sender, EventArgs e)
        {
            if (Parent == null)
                bpfrr_Registrar_TabControlSelectedTabPos = bpfrr_Registrar.TabControlSelectedTabPos;
            else
                bpfrr_Registrar.TabControlSelectedTabPos = bpfrr_Registrar_TabControlSelectedTabPos.Min(bpfrr_Registrar.TabControlLength - 1);
        }

        /// <summary>
        /// Pausing stops further pushes; clearing the selection runs the setter, which unsubscribes
        /// the item and its bitmap.
        /// </summary>
        private void this_Disposed(object sender, EventArgs e)
        {
            Pause = true;
            TreatmentObjectSelected = null;
        }

        private void this_TreatmentCaseChange(object sender, EventArgs e)
        {
            // The "as" cast turns a selected item of another type into null, which clears the tab
            // control.
            TreatmentObjectSelected = (TreatmentCase != null ? TreatmentCase.SelectedTreatmentObject : null) as ITreatmentObject_PicketFence;
            // Invalidated unconditionally because the setter returns without invalidating when the
            // same item is selected again.
            es_UpdateData.Invalidate();
        }

        private void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
        {
            TreatmentObjectSelected = (TreatmentCase != null ? TreatmentCase.SelectedTreatmentObject : null) as ITreatmentObject_PicketFence;
            es_UpdateData.Invalidate();
        }

        private void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
        {
            // Only a dependence change of the currently selected item triggers a refresh.
            if (TreatmentCase != null && args.IndexTobj == TreatmentCase.SelectedIndex && TreatmentObjectSelected != null)
                es_UpdateData.Invalidate();
        }


        private void this_TreatmentCaseTObjChanged(object sender, EventArgs e)
        {
            TreatmentObjectSelected = (TreatmentCase != null ? TreatmentCase.SelectedTreatmentObject : null) as ITreatmentObject_PicketFence;
            es_UpdateData.Invalidate();
        }

        private void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
        {
            es_UpdateData.Invalidate();
        }

        private void this_TreatmentCaseTObjBitmapChanged(object sender, TreatmentCaseBitmapEventArgs args)
        {
            es_UpdateData.Invalidate();
        }

        /// <summary>
        /// Answers the tab control's request with the same sectioned and filtered data that
        /// UpdateData pushes, without touching the bitmaps.
        /// </summary>
        private void bpfrr_Registrar_PicketFenceDataArrayRequested(object sender, EventArgs e)
        {
            if (TreatmentObjectSelected != null)
            {
                BitmapManaged[] bmArray = ~TreatmentObjectSelected.PickedFenceBitmapManagedArray;
                int[] bmArrIndices = bmArray.FilterToIndices(bmx => bmx.IsNotNullOrEmpty());
                PicketFenceData[] picketFenceData = TreatmentObjectSelected.PicketFenceData.Section(TreatmentObjectSelected.PickedFenceBitmapManagedSelectedIndexRange);
                bpfrr_Registrar.PicketFenceDataArray = picketFenceData.Filter(bmArrIndices);
            }
        }

        private void bpfrr_Registrar_PicketFenceDataChanged(object sender, EventArgs e)
        {
            if (bpfrr_Registrar_PicketFenceDataChanged_Active)
                return;

            // The flag is cleared in finally, so an exception in PicketFenceDataSet cannot leave
            // the item's change events muted.
            bpfrr_Registrar_PicketFenceDataChanged_Active = true;
            try
            {
                if (TreatmentObjectSelected != null)
                    TreatmentObjectSelected.PicketFenceDataSet(bpfrr_Registrar.PicketFenceData);
            }
            finally
            {
                bpfrr_Registrar_PicketFenceDataChanged_Active = false;
            }
        }

        /// <summary>
        /// Adds an entry to the analysis path button's menu each time it opens; the entry clears
        /// all picket fence data of the selected item.
        /// </summary>
        private void bpfrr_Registrar_BitmapPicketFenceRegistrationWinCtrl_ButtonAnalysisPath_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection tsic = ((ContextMenuStrip)sender).Items;
            // Options sits at index k and the entry is inserted at k - 1, so it comes before the
            // entry just above Options.
            int tsiIdx = ToolStripItemIdxFromText(ToolStripMenuItemText_Options, tsic) - 1;

            tsic.Insert(tsiIdx++, ToolStripMenuItemNew(
                Resources.Icons.PreDef.PicketFenceGray.ToBitmap(ToolStripMenuItemIconSize)
                .Overlay(Resources.Icons.PreDef.OverlayDocNew.ToBitmap(ToolStripMenuItemIconSize))
                .Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)),
                "Delete all picked fence data in the treatmenbt object",
                (ss, ee) => { if (TreatmentObjectSelected != null) TreatmentObjectSelected.PicketFenceDataClear(); },
                false, TreatmentObjectSelected != null));
        }

        private void eds_UpdateData_Invalidate(object sender, EventArgs e)
        { es_UpdateData.Invalidate(); }

        /// <summary>
        /// Runs UpdateData through InvokeSmart rather than calling it directly from the
        /// synchronizer's event.
        /// </summary>
        private void eds_UpdateData_ValidationEvent(object sender, EventArgs e)
        { InvokeSmart(new EventHandler(UpdateData)); }

        void TreatmentObjectSelected_BitmapChanged(object sender, EventArgs e)
        {
            // Re-reading the selected bitmap moves the BitmapChanged subscription to whichever
            // bitmap the item now selects.
            TreatmentObjectSelected_BitmapSelected = TreatmentObjectSelected != null ? TreatmentObjectSelected.PickedFenceBitmapManagedSelected : null;
            es_UpdateData.Invalidate();
        }

        void TreatmentObjectSelected_PicketFenceDataChanged(object sender, EventArgs e)
        {
            // Skipped while this control is writing the tab control's own edit to the item, which
            // would only send the same data back.
            if (bpfrr_Registrar_PicketFenceDataChanged_Active)
                return;

            // Like UpdateData, this pushes the item's PicketFenceData sectioned and filtered.
            bpfrr_Registrar_PicketFenceDataArrayRequested(sender, e);
        }
    }
 
}
