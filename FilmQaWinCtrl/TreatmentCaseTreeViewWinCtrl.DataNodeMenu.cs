/*
 * Rebuilds the context menu of the tree node under the mouse each time the menu opens. When that
 * node holds an image, the opening handler adds items for loading, scanning, removing, renaming,
 * saving, copying and pasting the image. It also adds items for its scanner source info and its
 * scaling range. Many items act on the parent treatment object found by walking up the tree, or on
 * the whole case. Next it lets that parent object adjust the menu, then raises
 * ContextMenuStripDataNodeOpening for any node type, and cancels the opening if no item was added.
 * Two helper methods build the selection-frame copy item and the CSV paste submenu.
 */
using Basics;
using BasicsWinCtrl;
using Resources;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace FilmQaWinCtrl {
    /// <summary>
    /// Tree view window control UI class for treatment case data.
    /// Inherits tree view window control,
    /// originally intended as member of case data window control,
    /// but now also used for project tree views.
    /// </summary>
    public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef {
        #region user interface management
        #region tree view management
        /// <summary>
        /// Tree node menu command.
        /// </summary>
        private void this_ContextMenuStrip_DataNode_Opening(object sender, System.ComponentModel.CancelEventArgs e) {
            // The same strip is reused on every opening, so its items are cleared first; without
            // this, items from the previous opening would pile up.
            ToolStripItemCollection openContextMenuStip = (sender as ContextMenuStrip).Items;
            openContextMenuStip.Clear();

            // The node is found by hit-testing the mouse position, not from the selected node, so
            // a right-click on an unselected node still gets that node's menu.
            TreeViewHitTestInfo tvhti = HitTestMousePosition();
            if (tvhti.Node is TreeNodeWithObject<BitmapManaged> bitmapManagedNode) {
                try {
                    BitmapManaged bitmapManaged = bitmapManagedNode.Object;
                    // bitmap information from treatment object
                    TreeNodeWithTreatmentObject trtObjNode = tvhti.Node.ParentRoot<TreeNodeWithTreatmentObject>(); // node with parent treatment object
                    // If no treatment object node is found above this one, the parent is null; the
                    // name reset, object-wide paste and parent menu hook are then all skipped.
                    ITreatmentObject treatmentCaseObjectParent = trtObjNode?.TObj; // determine BitmapManaged.Names
                    string[] bitmapManagedNames = (treatmentCaseObjectParent as IBitmapManagedArrayRef)?.BitmapManagedArrayNameDefault;
                    // When the parent does not implement IBitmapManagedArrayRef,
                    // bitmapManagedNames is null and the null-conditional index is never
                    // evaluated, so the default name stays null and the reset-name item is left
                    // out.
                    string bitmapManagedNameDefault = bitmapManagedNames?[(treatmentCaseObjectParent as IBitmapManagedArrayRef).BitmapManagedArray.IndexOf(bitmapManaged)];
                    // Builds the note shown with the open-file prompts: the loadable resolution
                    // range and pixel formats, read from static BitmapManaged settings. 48 bpp RGB
                    // is always listed; the other formats appear only when their flags are set.
                    string promptSuffix = "\n\nLoadable images:\n  Resolution range: " + ImageToolBase.ToStringConverter_Resolution(BitmapManaged.ResolutionDpiMinLoadable) + TitleHyphen + ImageToolBase.ToStringConverter_Resolution(BitmapManaged.ResolutionDpiMaxLoadable) + "\n  Accepted formats: 48 bpp RGB" + (BitmapManaged.PixelFormatLoadable_24bppRgb ? ", 24 bpp RGB" : string.Empty) + (BitmapManaged.PixelFormatLoadable_16bppGray ? ", 16 bpp Gray" : string.Empty) + (BitmapManaged.PixelFormatLoadable_8bppGray ? ", 8 bpp Gray" : string.Empty) + "\n\nSee case tree options to change settings.";
                    openContextMenuStip.Add(OpenImageFileToolStripMenuItem(bitmapManagedNode, promptSuffix));
                    openContextMenuStip.Add(OpenDicomImageFileToolStripMenuItem(bitmapManagedNode, promptSuffix));
                    // Reload is offered only when the image remembers the Uri it came from.
                    if (bitmapManaged.Uri != null)
                        openContextMenuStip.Add(ReloadImageFromToolStripMenuItem(bitmapManagedNode));
                    if (BitmapFileHistory.Length > 0) {
                        openContextMenuStip.Add(RecentImageFilesToolStripMenuItem(bitmapManagedNode));
                    }
                    // With no Twain object the scan item is omitted, and an exception request is
                    // raised on every opening of the menu.
                    if (Twain != null) {
                        openContextMenuStip.Add(ScanImageToolStripMenuItem(bitmapManagedNode));
                    } else {
                        ExceptionRequest("Twain object not assigned, unable to scan.  Twain type = '" + TwainAcquisitionWinCtrl.TwainType + "'.");
                    }
                    openContextMenuStip.SeparatorAdd();

                    openContextMenuStip.Add(RemoveImageToolStripMenuItem(bitmapManagedNode));
                    openContextMenuStip.SeparatorAdd();

                    // Reset is offered only when a default name is known and the current name
                    // differs from it.
                    if (bitmapManagedNameDefault != null && bitmapManaged.Name != bitmapManagedNameDefault) {
                        // The handler sets both the image name and the node text, so the tree
                        // shows the new name without a node refresh.
                        openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Reset image name to '" + bitmapManagedNameDefault + "'", (a, b) => { bitmapManaged.Name = bitmapManagedNameDefault; tvhti.Node.Text = bitmapManagedNameDefault; }));
                        openContextMenuStip.SeparatorAdd();
                    }
                    openContextMenuStip.Add(SaveImageFileToolStripMenuItem(bitmapManagedNode));
                    openContextMenuStip.Add(CopyImageToolStripMenuItem(bitmapManagedNode));
                    // A missing clipboard object is replaced by an empty DataObject, so the
                    // GetDataPresent checks below need no null tests.
                    IDataObject dobAvailable = Clipboard.GetDataObject() ?? new DataObject();
                    // The image's own clipboard format takes precedence; text is offered for CSV
                    // paste only when no image data is present.
                    if (dobAvailable.GetDataPresent(BitmapManaged.DataFormats_BitmapManaged)) {
                        openContextMenuStip.Add(PasteImageToolStripMenuItem(bitmapManaged, dobAvailable));
                    } else if (dobAvailable.GetDataPresent(DataFormats.Text)) { // text data suitable for indirect image creation
                        openContextMenuStip.Add(PasteCvsDataToolStripMenuItem(bitmapManaged, dobAvailable, treatmentCaseObjectParent));
                    }
                    if (bitmapManaged.Frames.Length > 0) {
                        openContextMenuStip.Add(CopySelectionFrameToolStripMenuItem(bitmapManagedNode));
                    }
                    // scanner header = image source info
                    if (bitmapManaged.IsNotNullOrEmpty()) {
                        openContextMenuStip.SeparatorAdd();
                        // The label reads "Edit" when source info exists and "Assign" otherwise.
                        // The item is enabled only for an image that is not read-only, not locked
                        // and not empty.
                        openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.ScannerBlue.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Edit".If(bitmapManaged.ImageContext.SourceInfo != null) + "Assign".If(bitmapManaged.ImageContext.SourceInfo == null) + " scanner info '" + bitmapManaged.Name + "'", (a, b) => {
                            InputDialog scannerHeaderGridInputDialog = TreatmentObjectContainerWinCtrl.ScannerHeaderGridInputDialog;
                            SizeF sizemAbs = bitmapManaged.Size.ToSizeAbs(bitmapManaged.ImageContext.ImageInfo.Resolution);
                            ScannerHeader scannerHeader = null;
                            if (bitmapManaged.ImageContext.SourceInfo != null) {
                                SourceInfo sourceInfoManaged = bitmapManaged.ImageContext.SourceInfo;
                                // Existing source info is matched to a known scanner header by
                                // manufacturer and product name, with a conversion of the source
                                // info itself as fallback.
                                scannerHeader = ScannerHeaderColl.ScannerHeaderAvailable.First(shx => shx.Manufacturer == sourceInfoManaged.Manufacturer && shx.ProductName == sourceInfoManaged.ProductName);
                                if (scannerHeader == null)
                                    scannerHeader = sourceInfoManaged.ToScannerHeader();
                            } else {
                                // Without source info, a known header is chosen whose frame size
                                // matches the image's absolute size within 0.0005 on each side.
                                // For example, a width of 0.2160 matches a header width of 0.2158.
                                scannerHeader = ScannerHeaderColl.ScannerHeaderAvailable.First(shx => Math.Abs(shx.FrameWidth - sizemAbs.Width) < .0005f && Math.Abs(shx.FrameHeight - sizemAbs.Height) < .0005f);
                                if (scannerHeader == null) {
                                    // A new header is built with both frame and full frame equal
                                    // to the image's absolute size. The manufacturer names the
                                    // image, and the product names its file path, or "Scanner" if
                                    // the image has no Uri.
                                    scannerHeader = new ScannerHeader();
                                    scannerHeader.FrameHeight = sizemAbs.Height;
                                    scannerHeader.FrameWidth = sizemAbs.Width;
                                    scannerHeader.FullFrameHeight = sizemAbs.Height;
                                    scannerHeader.FullFrameWidth = sizemAbs.Width;
                                    scannerHeader.Manufacturer = "From '" + bitmapManaged.Name + "'";
                                    scannerHeader.ProductName = ("Same as " + bitmapManaged.Uri.AbsoluteOrFilePath()).If(bitmapManaged.Uri != null) + "Scanner".If(bitmapManaged.Uri == null);
                                }
                            }
                            ((scannerHeaderGridInputDialog.ClientControl as InputWinCtrl).ClientControl as ScannerHeaderGridWinCtrl).ScannerHeader = scannerHeader;
                            // The edited header is written back as source info only on OK; the
                            // node is refreshed so its display reflects the new info.
                            if (scannerHeaderGridInputDialog.ShowDialog() == DialogResult.OK) {
                                bitmapManaged.ImageContext.SourceInfo = ((scannerHeaderGridInputDialog.ClientControl as InputWinCtrl).ClientControl as ScannerHeaderGridWinCtrl).ScannerHeader.ToSourceInfo();
                                RefreshTreeNode(tvhti.Node);
                            }
                        }, false, !bitmapManaged.ReadOnly && !bitmapManaged.Locked && !bitmapManaged.IsEmpty));
                    }
                    if (bitmapManaged.IsNotNullOrEmpty()) {
                        // bmnsix stays empty when there is no source info, so the string building
                        // below never reads a product name from a null object.
                        string bmnsix = string.Empty;
                        if (bitmapManaged.ImageContext.SourceInfo != null) bmnsix = bitmapManaged.ImageContext.SourceInfo.ProductName;
                        // The product name appears in the label, and the item is enabled, only
                        // when the source info is not null and valid.
                        openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Copy scanner info" + (" '" + bmnsix + "'").If(bitmapManaged.ImageContext.SourceInfo.IsNotNullAndValid()) + " from '" + bitmapManaged.Name + "'", (a, b) => {
                            try {
                                Update();
                                DataObject dobClipboard = new DataObject();
                                // The header is stored under DataFormatsScannerHeader, the same
                                // format tested below, so another image node's menu can offer to
                                // paste it.
                                dobClipboard.SetRecurSerializable(DataFormatsScannerHeader, bitmapManaged.ImageContext.SourceInfo.ToScannerHeader());
                                // Passing true keeps the data on the clipboard after the
                                // application exits.
                                Clipboard.SetDataObject(dobClipboard, true);
                                ProgressStatusRequest("'" + bitmapManaged.ImageContext.SourceInfo.ProductName + "' scanner info of '" + bitmapManaged + "' copied to clipboard.");
                            } catch (Exception ex) {
                                ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying scanner header data to clipboard.", ex);
                            }
                        }, false, bitmapManaged.ImageContext.SourceInfo.IsNotNullAndValid()));
                    }
                    if (dobAvailable.GetDataPresent(DataFormatsScannerHeader)) {
                        // The "as" cast yields null for a payload of another type, which skips all
                        // scanner paste items.
                        ScannerHeader scannerHeader = dobAvailable.GetRecurSerializable(DataFormatsScannerHeader) as ScannerHeader;
                        if (scannerHeader != null) {
                            // Holds 1 when this image is loaded, else 0. It serves as the
                            // threshold for the wider paste items: the object-wide item appears
                            // only when the object holds more loaded images than this one node
                            // covers.
                            int availSizeMenuItems = bitmapManaged.IsNotNullOrEmpty() ? 1 : 0;
                            if (availSizeMenuItems > 0) {
                                openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Paste.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Paste '" + scannerHeader.ProductName + "' info To '" + bitmapManaged.Name + "'", (a, b) => {
                                    try {
                                        Update();
                                        // A new context is built from a copy and assigned through
                                        // the ImageContext property, instead of changing the
                                        // existing context in place.
                                        ImageContext ic = new ImageContext(bitmapManaged.ImageContext);
                                        ic.SourceInfo = scannerHeader.ToSourceInfo();
                                        bitmapManaged.ImageContext = ic;
                                        ProgressStatusRequest("'" + scannerHeader.ProductName + "' info assigned to '" + bitmapManaged.Name + "'.");
                                    } catch (Exception exx) {
                                        ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying scanner header data to bitmap.", exx);
                                    }
                                }));
                            }
                            // The lambda scores 1 for each image that is not null or empty, giving
                            // the number of loaded images in the parent object. For example, with
                            // 3 loaded images here the object item reads "(3)" and is shown, since
                            // 3 > 1.
                            int availableImagesInObject = (treatmentCaseObjectParent != null ? (~treatmentCaseObjectParent.BitmapManagedArray).Count(bmx => bmx.IsNotNullOrEmpty() ? 1 : 0) : 0);
                            if (availableImagesInObject > availSizeMenuItems) {
                                openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew("Paste '" + scannerHeader.ProductName + "' info To all '" + treatmentCaseObjectParent.Name + "' images (" + availableImagesInObject + ")", (a, b) => {
                                    try {
                                        Update();
                                        (~treatmentCaseObjectParent.BitmapManagedArray).Iterate(bmx => {
                                            ImageContext ic = new ImageContext(bmx.ImageContext);
                                            ic.SourceInfo = scannerHeader.ToSourceInfo();
                                            bmx.ImageContext = ic;
                                            ProgressStatusRequest("'" + scannerHeader.ProductName + "' info assigned to '" + bmx.Name + "'.");
                                        });
                                    } catch (Exception exx) {
                                        ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying scanner header data to treatment object bitmaps.", exx);
                                    }
                                }));
                            }
                            // The same count is taken over every treatment object of the case. The
                            // case-wide item is shown only when the case has more loaded images
                            // than the parent object, e.g. 5 in the case against 3 here.
                            int availableImagesInCase = (~TreatmentCase.TObj).Count(tox => (~tox.BitmapManagedArray).Count(bmx => bmx.IsNotNullOrEmpty() ? 1 : 0));
                            if (availableImagesInCase > availableImagesInObject) {
                                openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew("Paste '" + scannerHeader.ProductName + "' info To all case images (" + availableImagesInCase + ")", (a, b) => {
                                    try {
                                        Update();
                                        (~TreatmentCase.TObj).Iterate(tox => (~tox.BitmapManagedArray).Iterate(bmx => {
                                            ImageContext ic = new ImageContext(bmx.ImageContext);
                                            ic.SourceInfo = scannerHeader.ToSourceInfo();
                                            bmx.ImageContext = ic;
                                            ProgressStatusRequest("'" + scannerHeader.ProductName + "' info assigned to '" + bmx.Name + "'.");
                                        }));
                                    } catch (Exception exx) {
                                        ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying scanner header data to treatment object bitmaps.", exx);
                                    }
                                }));
                            }
                        }
                    }
                    // image information ImageInfo range
                    if (bitmapManaged.IsNotNullOrEmpty()) {
                        openContextMenuStip.SeparatorAdd();
                        openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Edit1.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Edit scaling range '" + bitmapManaged.Name + "'", (a, b) => {
                            // The dialog is obtained from the bitmap information tool and receives
                            // a clone, so edits reach the image only when Apply or OK fires.
                            ImageInfoDialog dlg = (BitmapManagedTool_BitmapInformation.ImageInfoDialog() as ImageInfoDialog);
                            dlg.ImageInfo = bitmapManaged.ImageContext.ImageInfo.CloneSmart();
                            // One handler serves both Apply and OK. It commits a cloned context
                            // carrying a clone of the dialog's info, so Apply commits changes
                            // without closing the dialog.
                            EventHandler eh = (d, f) => {
                                ImageContext bicp = bitmapManaged.ImageContext.CloneSmart();
                                bicp.ImageInfo = dlg.ImageInfo.CloneSmart();
                                bitmapManaged.ImageContext = bicp;
                            };
                            dlg.InputWinCtrl.ButtonApply_Visisble = true;
                            dlg.InputWinCtrl.ButtonApply_Click += eh;
                            dlg.InputWinCtrl.ButtonOK_Click += eh;
                            dlg.ImageInfoWinCtrl.UnitIdAvailable = TreatmentToolWinCtrl_ImageEditor.BitmapManagedImageInfoUnitIdAvailableDefault;
                            dlg.Text = "'" + treatmentCaseObjectParent?.Name + TitleHyphen + bitmapManaged.Name + "' image info";
                            dlg.CopyFrom(this);
                            // The handlers are detached in finally, so they do not stay attached
                            // to the dialog after it closes, even if ShowDialog throws.
                            try {
                                dlg.ShowDialog();
                            } finally {
                                dlg.InputWinCtrl.ButtonApply_Click -= eh;
                                dlg.InputWinCtrl.ButtonOK_Click -= eh;
                            }
                        }, false, !bitmapManaged.ReadOnly && !bitmapManaged.Locked && !bitmapManaged.IsEmpty));
                    }
                    if (bitmapManaged.IsNotNullOrEmpty()) {
                        openContextMenuStip.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Copy scaling range '" + bitmapManaged.Name + "'", (a, b) => {
                            try {
                                Update();
                                // The scaling range is serialized to memory under
                                // DataFormatsImageInfo, the format the paste item below checks
                                // for.
                                Clipboard.SetData(DataFormatsImageInfo, bitmapManaged.ImageContext.ImageInfo.SerializeToMem());
                                ProgressStatusRequest("Scaling range of image '" + bitmapManaged + "' copied to clipboard.");
                            } catch (Exception ex) {
                                ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying image scaling range to clipboard.", ex);
                            }
                        }, false, !bitmapManaged.IsEmpty));
                    }
                    // The paste item appears only when this image is loaded and the clipboard
                    // holds data in the image-info format that deserializes to an ImageInfo.
                    if (bitmapManaged.IsNotNullOrEmpty() && dobAvailable.GetDataPresent(DataFormatsImageInfo) && (dobAvailable.GetRecurSerializable(DataFormatsImageInfo) is ImageInfo imageInfo) && imageInfo != null) {
                        ToolStripMenuItem sizeMenuItemPaste = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Paste.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Paste scaling range '" + bitmapManaged.Name + "'");
                        // The parent item is disabled for read-only, locked or empty images, which
                        // also blocks both sub-items.
                        sizeMenuItemPaste.Enabled = !bitmapManaged.ReadOnly && !bitmapManaged.Locked && !bitmapManaged.IsEmpty;
                        // "All channels" copies only the range, name and unit id into a clone of
                        // the current context; every other ImageInfo field of this image is kept.
                        sizeMenuItemPaste.DropDownItems.Add(BaseControl.ToolStripMenuItemNew((ColorsRGB.Rgb24Gray).ToIconColorDot().ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "All channels", (a, b) => {
                            ImageContext bicp = bitmapManaged.ImageContext.CloneSmart();
                            bicp.ImageInfo.Range = imageInfo.Range;
                            bicp.ImageInfo.Name = imageInfo.Name;
                            bicp.ImageInfo.UnitId = imageInfo.UnitId;
                            bitmapManaged.ImageContext = bicp;
                        }));
                        sizeMenuItemPaste.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Edit1.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Paste dialog", (a, b) => {
                            // The dialog starts from the current info with the pasted range, name
                            // and unit id applied. ImageInfoReset keeps the current values, so a
                            // reset in the dialog returns to what the image had.
                            ImageInfo imageExtentNew = bitmapManaged.ImageContext.ImageInfo.CloneSmart();
                            imageExtentNew.Range = imageInfo.Range;
                            imageExtentNew.Name = imageInfo.Name;
                            imageExtentNew.UnitId = imageInfo.UnitId;
                            ImageInfoDialog dlg = (BitmapManagedTool_BitmapInformation.ImageInfoDialog() as ImageInfoDialog);
                            dlg.ImageInfo = imageExtentNew;
                            dlg.ImageInfoReset = bitmapManaged.ImageContext.ImageInfo.CloneSmart();
                            EventHandler eh = (d, f) => {
                                ImageContext bicp = bitmapManaged.ImageContext.CloneSmart();
                                bicp.ImageInfo = dlg.ImageInfo.CloneSmart();
                                bitmapManaged.ImageContext = bicp;
                            };
                            dlg.InputWinCtrl.ButtonApply_Visisble = true;
                            dlg.InputWinCtrl.ButtonApply_Click += eh;
                            dlg.InputWinCtrl.ButtonOK_Click += eh;
                            dlg.ImageInfoWinCtrl.UnitIdAvailable = TreatmentToolWinCtrl_ImageEditor.BitmapManagedImageInfoUnitIdAvailableDefault;
                            dlg.Text = "'" + treatmentCaseObjectParent?.Name + TitleHyphen + bitmapManaged.Name + "' image info";
                            dlg.CopyFrom(this);
                            try {
                                dlg.ShowDialog();
                            } finally {
                                dlg.InputWinCtrl.ButtonApply_Click -= eh;
                                dlg.InputWinCtrl.ButtonOK_Click -= eh;
                            }
                        }));
                        openContextMenuStip.Add(sizeMenuItemPaste);
                    }
                    // call treatment object context strip event
                    if (treatmentCaseObjectParent != null) {
                        // The shared event args carry the current Cancel flag in and the parent's
                        // decision back out, so the treatment object can add items or cancel the
                        // menu.
                        _treatmentObjectBitmapManagedEventArgs.Cancel = e.Cancel;
                        _treatmentObjectBitmapManagedEventArgs.Object = bitmapManaged;
                        treatmentCaseObjectParent.TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(sender, _treatmentObjectBitmapManagedEventArgs);
                        e.Cancel = _treatmentObjectBitmapManagedEventArgs.Cancel;
                    }
                } catch (Exception ex) {
                    // Any failure while building the image items is reported, and opening
                    // continues; items added before the failure stay in the menu.
                    ExceptionRequest(base.GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception assigning tool tip items.", ex);
                }
            }
            // Raised for every node, whether or not it holds an image, after the image items have
            // been added.
            ContextMenuStripDataNodeOpening?.Invoke(sender, e);
            // if no items were added, cancel event
            if (openContextMenuStip.Count == 0)
                e.Cancel = true;
        }

        /// <summary>
        /// Builds the item that copies the image's selection frames.
        /// </summary>
        private ToolStripMenuItem CopySelectionFrameToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node) {
            BitmapManaged bitmapManaged = node.Object;
            // An image with an empty name is labelled "unnamed".
            string imageName = bitmapManaged.Name.DefaultIfEmpty("unnamed");
            // The plural suffix comes from IsPlural on the frame count, and the count is also
            // shown in brackets. The item is enabled unless the image is locked.
            return BaseControl.ToolStripMenuItemNew("Copy  selection frame" + (bitmapManaged.Frames.Length.IsPlural("s")) + " '" + imageName + "' (" + bitmapManaged.Frames.Length + ")", (a, b) => {
                try {
                    Update();
                    // The frames are stored under the full type name of BitmapRegionSelector[] as
                    // the clipboard format.
                    Clipboard.SetData(typeof(BitmapRegionSelector[]).FullName, bitmapManaged.Frames.SerializeToMem());
                    ProgressStatusRequest(bitmapManaged.Frames.Length + " frames of image '" + bitmapManaged + "' copied to clipboard.");
                } catch (Exception ex) {
                    ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying selection frame data to clipboard.", ex);
                }
            }, false, !bitmapManaged.Locked);
        }
        /// <summary>
        /// Menu item to paste CSV data.
        /// </summary>
        /// <param name="bitmapManaged">Image to fill.</param>
        /// <param name="dobAvailable">Clipboard data ibject with text data format.</param>
        /// <param name="obj">Object containing image for history collection.</param>
        /// <returns>Tool strip menu item to paste CSV data.</returns>
        private ToolStripMenuItem PasteCvsDataToolStripMenuItem(BitmapManaged bitmapManaged, IDataObject dobAvailable, ITreatmentObject obj) {
            // Builds the CSV paste icon by overlaying a half-transparent CSV icon on the paste
            // icon.
            Bitmap iconPaste = Resources.Icons.PreDef.Paste.ToBitmap(BaseControl.ToolStripMenuItemIconSize); // overlay
            Bitmap iconCsv = Resources.Icons.PreDef.CSV.ToBitmap(BaseControl.ToolStripMenuItemIconSize).MakeTransparent(.5f);
            Image icon = iconPaste.Overlay(iconCsv);
            ToolStripMenuItem pasteCvsDataMenuItem = BaseControl.ToolStripMenuItemNew(icon, "Paste CSV data as image to '" + bitmapManaged.Name + "'");
            // Both sub-items call PasteCsvDataObject with the same clipboard data and parent
            // object. The last argument selects the layout: false for a monochrome table, true for
            // RGB columns.
            pasteCvsDataMenuItem.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.ColorDotR.ToBitmap(BaseControl.ToolStripMenuItemIconSize).TransformToGray(), "From monochromic table", (a, b) => {
                PasteCsvDataObject(dobAvailable, obj, bitmapManaged, false);
            }, false, !bitmapManaged.ReadOnly && !bitmapManaged.Locked));
            pasteCvsDataMenuItem.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.ColorDotRGB.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "From RGB columns", (a, b) => {
                PasteCsvDataObject(dobAvailable, obj, bitmapManaged, true);
            }, false, !bitmapManaged.ReadOnly && !bitmapManaged.Locked));
            return pasteCvsDataMenuItem;
        }
        #endregion
        #endregion
    }
}
