/*
 * Rebuilds the basic-mode context menu of the treatment case tree each time it opens, from the
 * node under the mouse. When that node holds a managed bitmap, either itself or through a sub node
 * found by its text, the menu gets items to open, scan, remove and save images. Two treatment
 * object kinds add their own items first. The treatment object then sees the opening through a
 * shared event args field and may cancel it, and outside subscribers are notified last.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using Basics;

using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Implements the treatment case file explorer tree view (TreeView) with basic functionality.
    /// </summary>
    public partial class TreatmentCaseTreeViewWinCtrl: BaseControlTreatmentCaseRef
    {
        #region Methods
        /// <summary>
        /// Runs as the strip's Opening handler, with sender taken as the ContextMenuStrip whose
        /// items are rebuilt.
        /// </summary>
        void BasicModeContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection Items = (sender as ContextMenuStrip).Items;
            // Clearing first keeps items from the previous opening from piling up.
            Items.Clear();
            TreeViewHitTestInfo HitTestInfo = HitTestMousePosition();
            TreeNodeWithObject<BitmapManaged> ObjNode = (object)HitTestInfo.Node as TreeNodeWithObject<BitmapManaged>;
            // A node that isn't a bitmap node itself can still map to one: if its text is a key in
            // _internalNodeDictionary, the bitmap node is looked up by that text.
            if (ObjNode == null && HitTestInfo.Node != null)
            {
                if (_internalNodeDictionary.ContainsKey(HitTestInfo.Node.Text)) 
                {
                    ObjNode = FindSubNode<BitmapManaged>(HitTestInfo.Node.Text);
                }
            }

            if (ObjNode != null)
            {
                try
                {
                    BitmapManaged BitmapMgd = ObjNode.Object;
                    TreeNodeWithTreatmentObject TreatmentObjNode = (object)HitTestInfo.Node as TreeNodeWithTreatmentObject;
                    ITreatmentObject TreatmentObj = TreatmentObjNode?.TObj;
                    // Only these two kinds, matched by display name, contribute items, and those
                    // items come ahead of the image items.
                    if (TreatmentObj is IContextMenuStripItemsRef && TreatmentObj.Name == typeof(TreatmentObject_DoseFromFilm02).DisplayName())
                    {
                        ToolStripItem[] toolStripItems = (TreatmentObj as IContextMenuStripItemsRef).ContextMenuStripItems();
                        if (!toolStripItems.IsNullOrEmpty()) { Items.AddRange(toolStripItems); }
                    }
                    else if (TreatmentObj is IContextMenuStripItemsRef && TreatmentObj.Name == typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground).DisplayName())
                    {
                        ToolStripItem[] toolStripItems = (TreatmentObj as IContextMenuStripItemsRef).ContextMenuStripItems();
                        if (!toolStripItems.IsNullOrEmpty()) { Items.AddRange(toolStripItems); }
                    }
                    // 48 bpp RGB is always listed; the other formats appear only when their
                    // loadable flag is set.
                    string LoadNoteInfo = "\n\nLoadable images:" +
                                          "\n  Resolution range: " + ImageToolBase.ToStringConverter_Resolution(BitmapManaged.ResolutionDpiMinLoadable) + TitleHyphen + ImageToolBase.ToStringConverter_Resolution(BitmapManaged.ResolutionDpiMaxLoadable) +
                                          "\n  Accepted formats: 48 bpp RGB" + (BitmapManaged.PixelFormatLoadable_24bppRgb ? ", 24 bpp RGB" : string.Empty) + (BitmapManaged.PixelFormatLoadable_16bppGray ? ", 16 bpp Gray" : string.Empty) + (BitmapManaged.PixelFormatLoadable_8bppGray ? ", 8 bpp Gray" : string.Empty) +
                                          "\n\nSee case tree options to change settings.";
                    Items.Add(OpenImageFileToolStripMenuItem(ObjNode, LoadNoteInfo));
                    Items.Add(OpenDicomImageFileToolStripMenuItem(ObjNode, LoadNoteInfo));
                    // Without a Twain object the scan item is left out and reported, but the rest
                    // of the menu is still built.
                    if (Twain != null)
                    {
                        Items.Add(ScanImageToolStripMenuItem(ObjNode));
                    }
                    else
                    {
                        ExceptionRequest("Twain object not assigned, unable to scan.  Twain type = '" + TwainAcquisitionWinCtrl.TwainType?.ToString() + "'.");
                    }

                    Items.SeparatorAdd();
                    Items.Add(RemoveImageToolStripMenuItem(ObjNode));
                    Items.SeparatorAdd();
                    Items.Add(SaveImageFileToolStripMenuItem(ObjNode));
                    // The save-as item appears only on the film calibration node, and TreatmentObj
                    // may be null here.
                    if (HitTestInfo.Node.Text == FilmCalibrationNodeText) { Items.Add(SaveAsTreatmentObjectToolStripMenuItem(TreatmentObj)); }

                    if (TreatmentObj != null)
                    {
                        // The shared args carry the current cancel state in and back out, so the
                        // treatment object can veto the opening.
                        _treatmentObjectBitmapManagedEventArgs.Cancel = e.Cancel;
                        _treatmentObjectBitmapManagedEventArgs.Object = BitmapMgd;
                        TreatmentObj.TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(sender, _treatmentObjectBitmapManagedEventArgs);
                        e.Cancel = _treatmentObjectBitmapManagedEventArgs.Cancel;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the items added so far stay, and subscribers are still notified
                    // below.
                    ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception assigning tool tip items.", ex);
                }
            }

            ContextMenuStripDataNodeOpening?.Invoke(sender, e);

            // Cancelling an empty strip keeps an empty menu from showing.
            if (Items.Count == 0) e.Cancel = true;
        }
        #endregion
    }
}
