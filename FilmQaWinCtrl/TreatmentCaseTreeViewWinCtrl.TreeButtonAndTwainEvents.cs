/*
 * Handles the case tree's mouse, selection, label-edit and draw events, the toolbar buttons and
 * the TWAIN scan callbacks for the treatment case control. Clicks either publish a tool change
 * through TreatmentObjectToolChanged or open editors and file dialogs. Selection handlers keep
 * TreatmentCase.SelectedIndex and each treatment object's BitmapManagedSelectedIndex in step with
 * the clicked node. Two fields are shared across handlers: selectedNodeBitmap is the image node
 * that selection and DoseMap scans use, and _twainAcquisitionTreeNode is the scan target.
 * AcquireStarting sets that target, AcquiredImage writes into it, and Finished or Cancelled clear
 * it and close the TWAIN source.
 */
namespace FilmQaWinCtrl {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Windows.Forms;
    using Basics;
    using BasicsWinCtrl;

    public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
    {
        #region treeview processing
        #region event handling

        /// <summary>
        /// Consumes the click only for nodes named NodeNameTool. The tool is announced together
        /// with the first empty image of its treatment object, and that image also becomes
        /// selectedNodeBitmap. Every other node makes the method return false after the combobox
        /// handler runs.
        /// </summary>
        private bool HandleSingleClick(TreeViewHitTestInfo hti) {
            if (hti.Node != null && hti.Node.Name == NodeNameTool) {
                TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj> nodeObj = hti.Node as TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj>;
                // A tool node may sit directly under its treatment object node or one level
                // deeper, so the parent is tried first and then the grandparent.
                TreeNodeWithTreatmentObject nodeTObj = hti.Node.Parent as TreeNodeWithTreatmentObject ?? hti.Node.Parent.Parent as TreeNodeWithTreatmentObject;
                if (nodeTObj == null) {
                    ExceptionRequest(GetType().Name + ".tv_CaseTree_MouseDown: ParentNode cannot be null, SelectorNode = '" + hti.Node.Text + "'.");
                    return true;
                }
                // When no empty image exists, selectedNodeBitmap keeps its previous value and an
                // empty display name is published.
                TreeNodeWithObject<BitmapManaged> nodeEmp = FirstEmptyNode(nodeTObj);
                if (nodeEmp != null) selectedNodeBitmap = nodeEmp;
                PublishTreatmentObjectToolChanged(nodeObj.Object, nodeEmp == null ? "" : nodeEmp.Object.Name);
                return true;
            }
            TreeNodeShowComboBoxEventHandler(); // kill combobox editor upon mouse down in a place else than one of the above
            return false;
        }

        /// <summary>
        /// Searches only the direct children of the node for image nodes and returns the first one
        /// whose bitmap reports IsEmpty, or null when none does. Deeper descendants are not
        /// searched.
        /// </summary>
        private TreeNodeWithObject<BitmapManaged> FirstEmptyNode(TreeNodeWithTreatmentObject node) {
            return node.Nodes.OfType<TreeNodeWithObject<BitmapManaged>>().FirstOrDefault(t => t.Object.IsEmpty);
        }

        /// <summary>
        /// Raises the tool event with ChangeTool set to true. Without a subscriber the event is not
        /// raised and the missing handler is reported through ExceptionRequest instead.
        /// </summary>
        private void PublishTreatmentObjectToolChanged(TreatmentObjectToolTypes.NamedTypeWithControlObj nodeTool, string displayName) {
            if (TreatmentObjectToolChanged != null) {
                TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs ea = new TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs() { ChangeTool = true, TreatmentObjectToolType = nodeTool, Name = displayName };
                TreatmentObjectToolChanged(this, ea);
            } else {
                ExceptionRequest("TreatmentCaseTreeViewWinCtrl: TreatmentObjectToolChanged event handler not assigned.");
            }
        }

        /// <summary>
        /// Tests run in a fixed order and the first match wins. A treatment header reacts only when
        /// its icon is hit, while a case header or image node reacts anywhere on the node. The
        /// three named nodes return true and become the selected node even when the permission flag
        /// blocks the type dialog.
        /// </summary>
        private bool HandleDoubleClick(TreeViewHitTestInfo hti) {
            if (hti.Location == TreeViewHitTestLocations.Image && hti.Node is TreeNodeWithObject<TreatmentHeader>) {
                TreatmentHeaderEdit();
                return true;
            }
            if (hti.Node is TreeNodeWithObject<TreatmentCaseHeader>) {
                TreatmentCaseHeaderEdit();
                return true;
            }
            if (hti.Node is TreeNodeWithObject<BitmapManaged>) {
                BitmapManagedOpenImageFileDialog(hti.Node as TreeNodeWithObject<BitmapManaged>);
                return true;
            }
            if (hti.Node?.Name == NodeNameNewCase) {
                TreatmentCaseTemplateColl.TemplateCollEdit(this);
                _tvCaseTree.SelectedNode = hti.Node;
                return true;
            }
            if (hti.Node?.Name == NodeNameAddCaseObject) {
                if (TreatmentObjectTypes.TypeManagementPermission_TreatmentObject) TreatmentObjectTypes.TypeDialogEdit(this);
                _tvCaseTree.SelectedNode = hti.Node;
                return true;
            }
            if (hti.Node?.Name == NodeNameTool) {
                if (TreatmentObjectToolTypes.TypeManagementPermission_TreatmentTool) TreatmentObjectToolTypes.TypeDialogEdit(this);
                _tvCaseTree.SelectedNode = hti.Node;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Skipped while _updateCaseTreeActive is set. Otherwise it resolves the owning treatment
        /// object from the node itself, its parent or its grandparent, and moves the case's
        /// SelectedIndex before the selection change completes.
        /// </summary>
        private void tv_CaseTree_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
            if (_updateCaseTreeActive) return;
            try {
                TreeNodeWithTreatmentObject selNode = e.Node as TreeNodeWithTreatmentObject;
                if (selNode == null && e.Node.Parent != null) {
                    selNode = e.Node.Parent as TreeNodeWithTreatmentObject ?? e.Node.Parent.Parent as TreeNodeWithTreatmentObject;
                }
                if (selNode != null) {
                    // Nodes with no treatment object on any of these three levels leave
                    // SelectedIndex unchanged.
                    _treatmentCase.SelectedIndex = _treatmentCase.TObj.IndexOf(selNode.TObj);
                }
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".tv_CaseTree_BeforeSelect: Exception selecting node.", ex);
            }
        }

        /// <summary>
        /// In DoseMap mode the first node is chosen from the tool and image sub-nodes. Otherwise
        /// the first empty image is used.
        /// </summary>
        public void SelectFirstNode() {
            // The StartupMode value 6 returns without selecting or publishing anything.
            if (StartupMode == (StartupMode)6) return;
            if (StartupMode == StartupMode.DoseMap) {
                SelectFirstNodeDoseMap();
            } else {
                SelectFirstNodeFromTree();
            }
        }

        /// <summary>
        /// Looks only at the second root node, index 1. A selection is published only when that
        /// node has an empty image child.
        /// </summary>
        private void SelectFirstNodeFromTree() {
            TreeNodeWithObject<BitmapManaged> nodeBit = null;
            TreeNode nodTob = _tvCaseTree.Nodes[1];
            // First empty image node
            nodeBit = FirstEmptyNode(nodTob as TreeNodeWithTreatmentObject);
            if (nodeBit != null) selectedNodeBitmap = nodeBit;
            if (nodeBit != null) {
                PublishBitmapNodeSelection(nodeBit.Object.Name);
            }
        }

        /// <summary>
        /// Sub-nodes are looked up only when _internalNodeDictionary has an entry for the root
        /// node's text. A found tool takes precedence over the image: the tool event carries the
        /// image name, and a bitmap-only selection is published only when no tool is found.
        /// </summary>
        private void SelectFirstNodeDoseMap() {
            TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj> nodeTol = null;
            TreeNodeWithObject<BitmapManaged> nodeBit = null;
            TreeNode nodTob = _tvCaseTree.Nodes[1];
            if (_internalNodeDictionary.ContainsKey(nodTob.Text)) {
                nodeTol = FindSubNode<TreatmentObjectToolTypes.NamedTypeWithControlObj>(nodTob.Text);
                nodeBit = FindSubNode<BitmapManaged>(nodTob.Text);
                if (nodeBit != null) selectedNodeBitmap = nodeBit;
            }
            if (nodeTol != null) {
                // When a tool is found, the image name comes from nodeBit as well, or is "" when
                // there is no image node.
                PublishTreatmentObjectToolChanged(nodeTol.Object, nodeBit == null ? "" : nodeBit.Object.Name);
            } else if (nodeBit != null) {
                PublishBitmapNodeSelection(nodeBit.Object.Name);
            }

        }

        /// <summary>
        /// For an image node, the treatment object found through ParentRoot gets its
        /// BitmapManagedSelectedIndex set to the bitmap's position in BitmapManagedArray, and then
        /// the case index follows. For a treatment object node, an unset image index defaults to
        /// the first image; for example, an index of -1 with three images becomes 0.
        /// </summary>
        private void tv_CaseTree_AfterSelect(object sender, TreeViewEventArgs e) {
            try {
                if (e.Node is TreeNodeWithObject<BitmapManaged>) {
                    TreeNodeWithObject<BitmapManaged> nodeObj = e.Node as TreeNodeWithObject<BitmapManaged>;
                    TreeNode nodeTOb = e.Node.ParentRoot();
                    if (nodeTOb is TreeNodeWithTreatmentObject) {
                        ITreatmentObject tOb = (nodeTOb as TreeNodeWithTreatmentObject).TObj;
                        // assign selected index for the current node
                        tOb.BitmapManagedSelectedIndex = tOb.BitmapManagedArray.IndexOf(nodeObj.Object);
                        // finally assign current tree object
                        TreatmentCase.SelectedIndex = TreatmentCase.TObj.IndexOf(tOb);
                    }
                    // In DoseMap mode the clicked image node is replaced by the image sub-node
                    // found under the root's text. The node that is published and stored can
                    // therefore differ from the one clicked.
                    if (StartupMode == StartupMode.DoseMap) {
                        nodeObj = FindSubNode<BitmapManaged>(nodeTOb.Text);
                    }
                    selectedNodeBitmap = nodeObj;
                    PublishBitmapNodeSelection(nodeObj.Object.Name);
                } else if (e.Node is TreeNodeWithTreatmentObject) {
                    ITreatmentObject tOb = (e.Node as TreeNodeWithTreatmentObject).TObj;
                    if (tOb != null && tOb.BitmapManagedSelectedIndex < 0 && tOb.BitmapManagedArray.Length > 0) {
                        tOb.BitmapManagedSelectedIndex = 0;
                    }
                    TreatmentCase.SelectedIndex = TreatmentCase.TObj.IndexOf(tOb);
                }
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".tv_CaseTree_AfterSelect: Exception selecting node.", ex);
            }
        }

        /// <summary>
        /// Label editing is allowed only on nodes named NodeNameObject and on image nodes whose
        /// bitmap exists and is not ReadOnly. Every other node has its edit cancelled before it
        /// starts.
        /// </summary>
        private void tv_CaseTree_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e) {
            try {
                if (e.Node.Name == NodeNameObject) return;
                if ((e.Node as TreeNodeWithObject<BitmapManaged>)?.Object != null && !(e.Node as TreeNodeWithObject<BitmapManaged>).Object.ReadOnly) return;
                e.CancelEdit = true;
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".tv_CaseTree_BeforeLabelEdit: Exception starting label edit.", ex);
            }
        }

        /// <summary>
        /// A treatment object is renamed only when the trimmed label is non-blank. A null label, as
        /// produced by an aborted edit, still refreshes the dependence nodes and resets
        /// _cbDependenceNode.
        /// </summary>
        private void tv_CaseTree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e) {
            try {
                if (e.Node is TreeNodeWithTreatmentObject) {
                    if (e.Label != null && e.Label.Trim().Length > 0) (e.Node as TreeNodeWithTreatmentObject).TObj.Name = e.Label.Trim();
                    RefreshDependenceNodes();
                    _cbDependenceNode = null;
                } else if ((e.Node as TreeNodeWithObject<BitmapManaged>)?.Object != null && !(e.Node as TreeNodeWithObject<BitmapManaged>).Object.ReadOnly && e.Label != null) {
                    // Image names are stored without the display prefix, and the node text is
                    // rebuilt with it. Repeated prefixes are stripped case-insensitively: "data -
                    // Data - Scan1 " trims to "data - Data - Scan1", loses one prefix to give
                    // "Data - Scan1", then another to give "Scan1". The name becomes "Scan1" and
                    // the text "Data - Scan1".
                    string prefix = "Data - ";
                    string name = e.Label.Trim();
                    while (name.StartsWith(prefix, true, null)) name = name.Substring(prefix.Length).TrimStart();
                    (e.Node as TreeNodeWithObject<BitmapManaged>).Object.Name = name;
                    (e.Node as TreeNodeWithObject<BitmapManaged>).Text = prefix + name;
                    // Cancelling keeps the raw typed label from being applied over the Text set
                    // just above.
                    e.CancelEdit = true;
                } else e.CancelEdit = true;
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".tv_CaseTree_AfterLabelEdit: Exception finalizing node name editing.", ex);
            }
        }

        /// <summary>
        /// Owner drawing renders only the node text, using the tree's ForeColor and the node font
        /// when one is set. The text is placed at the left edge of the node bounds, centred
        /// vertically on its measured size.
        /// </summary>
        private void tv_CaseTree_DrawNode(object sender, DrawTreeNodeEventArgs e) {
            try {
                if (e.Node != null && e.Node.IsVisible && e.Node.Text != null) {
                    Brush brush = new SolidBrush(_tvCaseTree.ForeColor);
                    Font font = _tvCaseTree.Font;
                    if (e.Node.NodeFont != null) font = e.Node.NodeFont;
                    Size textSize = e.Graphics.MeasureString(e.Node.Text, font).ToSize();
                    e.Graphics.DrawString(e.Node.Text, font, brush, e.Bounds.MiddleLeft().ToRectangle(textSize, ContentAlignment.MiddleLeft).TopLeft());
                }
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".tv_CaseTree_DrawNode: Exception drawing node.", ex);
            }
        }
        #endregion

        #region toolbar processing

        private void bt_NewCaseFile_Click(object sender, EventArgs e) {
            NewTreatmentCase();
        }

        private void bt_OpenCaseFile_Click(object sender, EventArgs e) {
            OpenTreatmentCase();
        }

        private void bt_SaveCaseFile_Click(object sender, EventArgs e) {
            // Saving goes through TreatmentObjectContainerWinCtrl, which receives this control
            // along with the case.
            TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveWithDialog(TreatmentCase, this);
        }

        private void bt_ExpandTree_Click(object sender, EventArgs e) {
            tv_CaseTree_ExpandNodes_FirstLevelSelected();
        }

        private void bt_Update_Click(object sender, EventArgs e) {
            Update_TreatmentCase_TObj(true);
        }

        private void bt_Twain_Click(object sender, EventArgs e) {
            // Opens the button's context menu at the mouse position shifted by
            // ContextMenuStripOffset, the same placement used by the configuration button.
            _btTwain.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
        }

        /// <summary>
        /// Reading a file requires an image node to be selected. Otherwise the message names the
        /// selected node, or says that none is selected.
        /// </summary>
        private void bt_BmpFile_Click(object sender, EventArgs e) {
            if (_tvCaseTree.SelectedNode is TreeNodeWithObject<BitmapManaged>) {
                BitmapManagedOpenImageFileDialog(_tvCaseTree.SelectedNode as TreeNodeWithObject<BitmapManaged>);
            } else {
                string txt = "File opening cancelled. Select first the tree node of the image to be read.";
                if (_tvCaseTree.SelectedNode != null) txt += "Currently selected node '" + _tvCaseTree.SelectedNode?.ToString() + "'."; else txt += "No node is selected.";
                ExceptionRequest(txt);
            }
        }

        private void bt_Configuration_Click(object sender, EventArgs e) {
            _btConfiguration.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
        }

        private void bt_ToolTip_Click(object sender, EventArgs e) {
            // Only the flag is flipped here. bt_ToolTip_Update picks the caption and icon, drawing
            // a red cross over the icon while tool tips are hidden.
            ToolTip_Active = !ToolTip_Active;
        }

        private void bt_ToolTip_Update() {
            if (ToolTip_Active) {
                _btToolTip.ToolTip_Caption = "Hide tool tip.";
                _btToolTip.Image = Resources.Icons.PreDef.ToolTip.ToBitmap(_iconSizeButton);
            } else {
                _btToolTip.ToolTip_Caption = "Show tool tip.";
                _btToolTip.Image = Resources.Icons.PreDef.ToolTip.ToBitmap(_iconSizeButton).Overlay(Resources.Icons.PreDef.OverlayCrossRed.ToBitmap(_iconSizeButton));
            }
        }

        /// <summary>
        /// The scan target is selectedNodeBitmap in DoseMap mode and the tree's selected node
        /// otherwise. While a target is already set, the call returns without touching it or the
        /// cancel flag, so the first target stays in effect until it is cleared.
        /// </summary>
        private void Twain_AcquireStarting(object sender, CancelTransferEventArgs e) {
            TreeNode treeNode = StartupMode == StartupMode.DoseMap ? selectedNodeBitmap : _tvCaseTree.SelectedNode;
            if (_twainAcquisitionTreeNode != null) return;
            if (treeNode is TreeNodeWithObject<BitmapManaged>) {
                _twainAcquisitionTreeNode = treeNode as TreeNodeWithObject<BitmapManaged>;
                if (_twainAcquisitionTreeNode.Object == null) {
                    ExceptionRequest("Tree node Bitmap structure is empty, Twain acquisition cancelled.");
                    _twainAcquisitionTreeNode = null;
                    e.Cancel = true;
                    return;
                }
                // The scanner's pixel format must be one of PixelFormatAcceptable. The message
                // lists the allowed formats by display name, separated by ", ".
                if (!PixelFormatAcceptable.Contains(e.ImageInfo.PixelFormat)) {
                    string str = PixelFormatAcceptable.ToArray().Convert(pfx => pfx.DisplayName()).Concat(", ");
                    ExceptionRequest("Insufficient scanner pixel format '" + e.ImageInfo.PixelFormat.DisplayName() + "', Twain acquisition cancelled. Allowed formats: " + str);
                    _twainAcquisitionTreeNode = null;
                    e.Cancel = true;
                    return;
                }
            } else {
                string txt = "Twain aquisition cancelled. Selected tree node does not refer to an image. ";
                if (treeNode != null) txt += "Currently selected node '" + treeNode + "'."; else txt += "No node is selected.";
                ExceptionRequest(txt);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The status message appears only when a target is still set. The TWAIN source is closed
        /// in every case.
        /// </summary>
        private void Twain_AcquireFinished(object sender, EventArgs e) {
            if (_twainAcquisitionTreeNode != null) {
                ProgressStatusRequest("Twain acquisition finished.");
                _twainAcquisitionTreeNode = null;
            }
            Twain.CloseSource();
        }

        /// <summary>
        /// The scanned bitmap is copied into the target only when that image is not Locked, and
        /// then the node is redrawn. The finally block clears the target after the first image, so
        /// any further image in the same transfer reaches the else branch and is reported.
        /// </summary>
        private void Twain_AcquiredImage(object sender, ImageTransferEventArgs e) {
            if (_twainAcquisitionTreeNode != null) {
                try {
                    if (!_twainAcquisitionTreeNode.Object.Locked) {
                        _twainAcquisitionTreeNode.Object.AssignFrom(e.BitmapManaged);
                        RefreshTreeNode(_twainAcquisitionTreeNode);
                    } else {
                        ExceptionRequest("Image '" + _twainAcquisitionTreeNode.Object.Name + "' is locked, scanned data discarded.  Wait until image becomes available and rescan.");
                    }

                } catch (Exception ex) {
                    // On a failed assignment the source is closed before the error is reported.
                    Twain.CloseSource();
                    ExceptionRequest(GetType().Name + ".Twain_AcquiredImage: Exception assigning acquired image '" + _twainAcquisitionTreeNode.Object.Name + "'.", ex);
                } finally {
                    _twainAcquisitionTreeNode = null;
                }
            } else {
                ExceptionRequest(GetType().Name + ".Twain_AcquiredImage: Tree node reference 'TwainAcquisitionTreeNode' not assigned.");
            }
        }

        /// <summary>
        /// Clears the target, reports the cancellation and closes the TWAIN source.
        /// </summary>
        private void Twain_AcquireCancelled(object sender, EventArgs e) {
            _twainAcquisitionTreeNode = null;
            ProgressStatusRequest("Twain aquisition cancelled.");
            Twain.CloseSource();
        }

        /// <summary>
        /// A change to the treatment header collection empties the items of the treatment header
        /// combobox.
        /// </summary>
        private void TreatmentHeaderColl_CollChanged(object sender, System.EventArgs e) {
            _cbTreatmentHeader.Items.Clear();
        }

        /// <summary>
        /// A change to the case header collection empties the items of the case header combobox.
        /// </summary>
        private void TreatmentCaseHeaderColl_CollChanged(object sender, System.EventArgs e) {
            _cbTreatmentCaseHeader.Items.Clear();
        }

        /// <summary>
        /// A change to the treatment object types empties the items of the add-object combobox.
        /// </summary>
        private void TreatmentObjectTypes_TypesChanged(object sender, System.EventArgs e) {
            _cbAddTreatmentObject.Items.Clear();
        }
        #endregion
        #endregion
        /// <summary>
        /// Nested holder with two settable double properties, a and b, both 0 after the
        /// parameterless constructor.
        /// </summary>
        public class CorrectionCoefficients {
            public CorrectionCoefficients() { }
            public double a { get; set; }
            public double b { get; set; }
        }
    }
}
