/*
 * Builds and refreshes the case tree of a treatment-case view. UpdateCaseTree clears every node
 * and regenerates them from the current case, together with a fresh image list. The
 * RefreshTreeNode family instead changes text, icons, tooltips and context menus of existing nodes
 * in place. All nodes share one image list: each node's ImageIndex points into it, and refresh
 * code either overwrites that slot or appends a new image. Sorting and icon-size changes end in
 * UpdateCaseTree, while header assignment ends in the case-description refresh. Overlay combo
 * boxes are placed over a node by tv_CaseTree_Control_Bounds, hidden by cb_XXX_Hide, and sized
 * from the tree's item height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using IconsPreDef = Resources.Icons.PreDef;

namespace FilmQaWinCtrl;

partial class TreatmentCaseTreeViewWinCtrl
{
 #region Tree
  /// <summary>
  /// Rebuilds the whole tree under _dataLock; _updateCaseTreeActive is reset in finally, so an
  /// exception still leaves later rebuilds possible, and the control is re-enabled either way.
  /// </summary>
  public void UpdateCaseTree(bool statusLine)
  {
   // A C# lock is reentrant on the same thread, so this flag, not the lock, is what stops a nested
   // call (for example from the IconSizeImageListCaseTree setter) from rebuilding inside a
   // rebuild.
   if (_updateCaseTreeActive) { return; }
   lock (_dataLock)
   {
    try
    {
     _updateCaseTreeActive = true;
     _nodeUpdaterTObjChanged = [];
     // Expanded object-node texts are captured before the nodes are cleared, so expansion can be
     // restored below by matching text on the new nodes.
     var treeNodeNamesExpanded = _tvCaseTree.Nodes.Filter(5, tnx => tnx is TreeNodeWithTreatmentObject && tnx.IsExpanded).Convert(tnx => tnx.Text);
   _internalNodeDictionary.Clear();
   _tvCaseTree.Nodes.Clear();
   var tNodes = new List<TreeNode>();
   // Per-node images are appended after the managed icons; with 10 managed icons the header image
   // gets index 10 and the first object 11.
   var imageList = _imageListCaseTree.Clone(); // Start with managed icons.

    #region Treatment Object Nodes
   if (_treatmentCase != null)
   {
    var caseHeader = _treatmentCase.Header;
    // Read before Add, the count equals the position the new image lands at, which the node then
    // uses as its image index.
    var index = imageList.Images.Count;
    imageList.Images.Add(Image_CaseHeader(caseHeader, IconSizeImageListCaseTree));
    _tvCaseTree.Nodes.Add(NewCaseDescriptionNode(caseHeader, index));
    foreach (var tobj in _treatmentCase.TObj)
    {
     index = imageList.Images.Count;
     imageList.Images.Add(Image_TObj(tobj, IconSizeImageListCaseTree));
     var node = new TreeNodeWithTreatmentObject(ToStringConverter_ITreatmentObject(tobj), tobj, index);
     // In BasicTreatment mode children are mostly not attached; the full child set is kept in
     // _internalNodeDictionary keyed by node text. Other modes attach title, dependency and tool
     // nodes directly.
     if (StartupMode == StartupMode.BasicTreatment)
     {
      node.ContextMenuStrip = ContextMenuStripNew(BasicModeContextMenuStrip_Opening);
      var tnaa = AddTitleNodes(tobj.BitmapManagedArray, imageList); // BasicTreatment mode
      // Exact text match; _initialExpandDone is not reset here, so only the first dose-map node
      // built during the control's life is auto-expanded.
      if (node.Text == "Dose map (single scan)")      // expand first nodes for dose map
      {
       node.Nodes.AddRange(tnaa.Take(2).ToArray());
       if (!_initialExpandDone) { _initialExpandDone = true; node.Expand(); }
      }
      var tnaaa = tnaa.Concat(AddDependencyNodes(tobj, imageList)).Concat(AddToolNodes(imageList, tobj.GetType())).ToArray(); // BasicTreatment mode
      // A repeated key replaces the earlier entry, so objects with the same text share the last
      // entry stored.
      _internalNodeDictionary[node.Text] = tnaaa;
     }
     else
     {
      node.ContextMenuStrip = _contextMenuStripNode;
      node.Nodes.AddRange(AddTitleNodes(tobj.BitmapManagedArray, imageList));
      node.Nodes.AddRange(AddDependencyNodes(tobj, imageList));
      node.Nodes.AddRange(AddToolNodes(imageList, tobj.GetType()));
     }
     // Restores expansion for any new node whose text matches a node that was expanded before the
     // rebuild.
     if (treeNodeNamesExpanded.IndexOfFirst(sx => sx == node.Text) >= 0) { node.Expand(); }
     tNodes.Add(node);
    }
   } 
    #endregion

    #region Special Nodes
   if (StartupMode == StartupMode.Management) { tNodes.Add(CaseObjectManagementNode()); }
   if (StartupMode == StartupMode.BasicTreatment) { tNodes.Add(CaseReportNode()); }
   if (StartupMode == StartupMode.LateralCorrection) { tNodes.Add(CreateLateralCorrectionNode()); } 
    #endregion

   // Assigned even when no nodes were built, since the refresh methods and the item-height
   // calculation read the tree's ImageList.
   _tvCaseTree.ImageList = imageList;
   if (tNodes.Count > 0)
   {
    _tvCaseTree.Nodes.AddRange(tNodes.ToArray());
    tv_CaseTree_UpdateItemHeight();
   }

   _cbNewTreatmentCase.Items.Clear();
   if (statusLine) { ProgressStatusRequest("Treatment case tree refreshed."); }
    }
    catch (Exception e) { ExceptionRequest(GetType().Name + ".UpdateCaseTree: Exception updating type tree.", e); }
    finally { Enabled = true; _updateCaseTreeActive = false; }
   }
 }

  /// <summary>
  /// Sorts the case objects, optionally reverses them, writes them back and rebuilds the tree; does
  /// nothing while _setObjectDataActive is set.
  /// </summary>
  private void SortCaseTree(TreatmentObjectTypes.SortingModes sortingMode, bool reverse)
  {
   if (_setObjectDataActive) { return; }
   try
   {
    var tobj = (~TreatmentCase.TObj).Sort(sortingMode.ToComparer(true).Invoke);
    if (reverse) { tobj = tobj.Reverse(); }
    TreatmentCase.TObj = tobj;
    ProgressStatusRequest(TreatmentCase.TObj.Length.ToLongString().CapitalizeFirst() + " objects sorted by '" + sortingMode.DisplayName() + "'.");
    // The rebuild replaces all nodes, so the management node is selected only afterwards.
    UpdateCaseTree(false); _tvCaseTree.SelectedNode = _nodeTreatmentObjectManagement;
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".SortCaseTree: Exception sorting objects.", e); }
  }

  /// <summary>
  /// When the bar is shown it is sized and attached as the label counter control; otherwise the
  /// control is detached by setting null.
  /// </summary>
  private void UpdateButtonBar()
  {
   if (_showButtonBar)
   {
    _caButtonBar.BorderStyle = BorderStyle.None;
    ca_ButtonBar_Size_Update();
    _bclCaseTree.LabelCounterControl = _caButtonBar;
   }
   else
   { _bclCaseTree.LabelCounterControl = null; }
  }

  private void UpdateButtonBar(object s, EventArgs e) { UpdateButtonBar(); }

  /// <summary>
  /// Only sets tooltip captions; the update button's caption names the selected object when one
  /// exists.
  /// </summary>
  private void UpdateButtons()
  {
   ITreatmentObject tobj = TreatmentCase.SelectedTreatmentObject;
   _btUpdate.ToolTip_Caption = "Update treatment object" + (tobj != null ? " '" + tobj.Name + "'" : string.Empty) + ".\nRight click for more options.";
   _btBmpFile.ToolTip_Caption = "Open image file and assign to the selected data node.";
   _btSaveCaseFile.ToolTip_Caption = "Save treatment case to file.";
   _btOpenCaseFile.ToolTip_Caption = "Open treatment case from file.";
   _btNewCaseFile.ToolTip_Caption = "New (empty) treatment case.";
   _btExpandTree.ToolTip_Caption = "Expand selected treatment object tree node only.";
   _btTwain.ToolTip_Caption = "Configure Twain scanner.";
   _btConfiguration.ToolTip_Caption = "Case data configurations - save, edit or assign configuration settings.";
  }
 #endregion
 #region Tree Nodes
  private void RefreshTreeNode(TreeNode node)
  { RefreshTreeNode(node, 0); }

  /// <summary>
  /// Updates a node by its runtime type, then recurses: nodeLevels 0 touches only this node, 1 also
  /// its children, and so on; a negative level or null node returns at once.
  /// </summary>
  private void RefreshTreeNode(TreeNode node, int nodeLevels)
  {
   try
   {
    if (node == null || nodeLevels < 0) { return; }
    var imageList = _tvCaseTree.ImageList;
   if (node is TreeNodeWithTreatmentObject)
   {
    var tobj = (node as TreeNodeWithTreatmentObject).TObj;
    node.Text = tobj.Name;
    var image = Image_TObj(tobj, IconSizeImageListCaseTree);
    // Overwriting the node's own slot keeps every other node's index valid; a node without an
    // image (index below 0) gets a new slot appended at the end.
    if (node.ImageIndex >= 0) { imageList.Images[node.ImageIndex] = image; }
    else
    { var k = imageList.Images.Count; imageList.Images.Add(image); node.ImageIndex = k; node.SelectedImageIndex = node.ImageIndex; }
    node.ContextMenuStrip = StartupMode == StartupMode.BasicTreatment ? ContextMenuStripNew(BasicModeContextMenuStrip_Opening) : _contextMenuStripNode;
   }
   else if (node is TreeNodeWithObject<BitmapManaged>)
   {
    var uc = (node as TreeNodeWithObject<BitmapManaged>).Object;
    var tmp = "Data - "; if (ShowTitleNodeData) { tmp = string.Empty; }
    // Strips the prefix repeatedly and case-insensitively from the bitmap's own Name, changing the
    // object itself; "data - Data - Scan" becomes "Scan", displayed as "Data - Scan" outside
    // BasicTreatment. With ShowTitleNodeData the prefix is empty and the loop never runs.
    while (tmp.Length > 0 && uc.Name.StartsWith(tmp, true, null)) { uc.Name = uc.Name.Substring(tmp.Length).TrimStart(); }
    node.Text = (StartupMode == StartupMode.BasicTreatment ? "" : tmp) + uc.Name;
    node.Name = NodeNameBitmap;
    if (node.ImageIndex >= 0) { imageList.Images[node.ImageIndex] = BitmapManaged.Image_BitmapMangedIcon(uc, IconSizeImageListCaseTree); }
    else
    { var k = imageList.Images.Count; imageList.Images.Add(BitmapManaged.Image_BitmapMangedIcon(uc, IconSizeImageListCaseTree)); node.ImageIndex = k; node.SelectedImageIndex = node.ImageIndex; }
    node.ToolTipText = uc.Name;
    // Status words collect into a suffix; an empty, read-only bitmap ends with " (empty read
    // only)" after trimming the leading space.
    var st = string.Empty;
    if (uc.IsEmpty) { st += " empty"; node.ToolTipText += "\nBitmap not assigned."; }
    if (uc.ReadOnly) { st += " read only"; node.ToolTipText += "\nRead only"; }
    if (!uc.IsEmpty) { node.ToolTipText += ("\n" + ToToolTipConverter_ImageContext(uc, UnitSystem)); }
    if (st.Length > 0) { node.Text += (" (" + st.Trim() + ")"); }
    node.ContextMenuStrip = StartupMode == StartupMode.BasicTreatment ? ContextMenuStripNew(BasicModeContextMenuStrip_Opening) : _contextMenuStripDataNode;
   }
   else if (node is TreeNodeWithObject<TreatmentDependence>)
   {
    var td = (node as TreeNodeWithObject<TreatmentDependence>).Object;
    var tmp = "Dependence - "; if (ShowTitleNodeDependence) { tmp = string.Empty; }
    node.Text = tmp + ToStringConverter_TreatmentDependence(td);
    node.Name = NodeNameDependence;
    var image = Image_Dependence(td, IconSizeImageListCaseTree);
    if (node.ImageIndex >= 0) { imageList.Images[node.ImageIndex] = image; }
    else
    { var k = imageList.Images.Count; imageList.Images.Add(image); node.ImageIndex = k; node.SelectedImageIndex = node.ImageIndex; }
    node.SelectedImageIndex = node.ImageIndex;
    node.ToolTipText = td.TypeRequired.Description(node.Text);
    // An unassigned dependence is marked both in the node text and in its tooltip.
    if (td.Obj == null) { node.Text += " (not assigned)"; node.ToolTipText += "\nData not assigned."; }
    if (td.ReadOnly) { node.ToolTipText += "Read only"; }
    node.ContextMenuStrip = _contextMenuStripDependenceNode;
   }
   else if (node is TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj>)
   {
    // Tool - 
    var tt = (node as TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj>).Object;
    var tmp = "Tool - "; if (ShowTitleNodeTool) { tmp = string.Empty; }
    // Uses the tool's own icon only when ShowToolTypeSpecificIcon is set, otherwise a shared panel
    // icon.
    var bmp = (ShowToolTypeSpecificIcon ? tt.Icon : IconsPreDef.PanelTool).ToBitmap(IconSizeImageListCaseTree);
    if (node.ImageIndex >= 0) { imageList.Images[node.ImageIndex] = bmp; }
    else
    { var k = imageList.Images.Count; imageList.Images.Add(bmp); node.ImageIndex = k; node.SelectedImageIndex = node.ImageIndex; }
    node.Text = tmp + ToStringConverter_TreatmentTool(tt);
    node.Name = NodeNameTool;
    node.ToolTipText = ((object)tt).GetType().Description(node.Text);
    node.ContextMenuStrip = _contextMenuStripToolNode;
   }

    // Each recursion step lowers the depth by one, so level-2 refresh reaches grandchildren and
    // stops.
    if (nodeLevels > 0 && node.Nodes != null) { foreach (TreeNode go in node.Nodes)  RefreshTreeNode(go, nodeLevels - 1); }
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".RefreshTreeNode: Exception refreshing tree node '" + node.Name + "'.", e); }
  }

  /// <summary>
  /// Refreshes the text and image of every dependence node the iteration reaches, writing straight
  /// into each node's existing image slot.
  /// </summary>
  private void RefreshDependenceNodes()
  {
   var imageList = _tvCaseTree.ImageList;
   _tvCaseTree.Nodes.IterateNodes(10, tn =>
   {
    if (tn is TreeNodeWithObject<TreatmentDependence>)
    {
     var td = (tn as TreeNodeWithObject<TreatmentDependence>).Object;
     tn.Text = ToStringConverter_TreatmentDependence(td);
     imageList.Images[tn.ImageIndex] = Image_Dependence(td, IconSizeImageListCaseTree);
    }
    return true;
   });
  }

  /// <summary>
  /// Replaces the case header icon in its slot, or appends one, then rebuilds the related tooltips.
  /// </summary>
  private void RefreshCaseDescriptionNodes()
  {
   try
   {
    var imageList = _tvCaseTree.ImageList;
    var tn = _nodeCaseDescription;
    var tch = TreatmentCase.Header;
    var image = Image_CaseHeader(tch, IconSizeImageListCaseTree);
    if (tn.ImageIndex >= 0) { imageList.Images[tn.ImageIndex] = image; }
    else
    { var k = imageList.Images.Count; imageList.Images.Add(image); tn.ImageIndex = k; tn.SelectedImageIndex = tn.ImageIndex; }
    RefreshCaseDescriptionNodes_ToolTips();
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".RefreshCaseDescriptionNodes: Exception refreshing Node_CaseDescription tree nodes.", e); }
  }

  /// <summary>
  /// Composes the case-description tooltip from the header type description, the patient tooltip
  /// and, when a file name is known, file location, creating version and origin; returns early when
  /// there is no case.
  /// </summary>
  private void RefreshCaseDescriptionNodes_ToolTips()
  {
   var tc = TreatmentCase; if (tc == null) { return; }
   var tch = TreatmentCase.Header;
   if (_nodeCaseDescription != null)
    {
    var tmp = typeof(TreatmentCaseHeader).Description();
    if (tch != null) 
     { 
     tmp += tch.Id.ToolTipText;
     if (!tch.LastKnownFileName.IsNullOrTrimmedEmpty())
      tmp += "\n\nFile location: " + tch.LastKnownFileName +
       "\nCreating program version: " + (tc is FilmQaWinCtrl.TreatmentCase ? (tc as FilmQaWinCtrl.TreatmentCase).ExecutingAssemblyVersionOldestUsed + (FilmQaWinCtrl.TreatmentCase.ExecutingAssemblyVersion.ToString() == (tc as FilmQaWinCtrl.TreatmentCase).ExecutingAssemblyVersionOldestUsed ? " (this)" : string.Empty) : "N/A") +
       "\nOrigin: " + (tc is Basics.ObjectBase ? (tc as Basics.ObjectBase).Origin : "N/A");
     }
    _nodeCaseDescription!.ToolTipText = tmp;
    }
   if (_nodeTreatmentHeader != null) { _nodeTreatmentHeader.ToolTipText = tch.Id.ToolTipText + "\n\nDouble click icon to assign new patient data set."; }
   if (_nodeTreatmentCaseHeader != null) { _nodeTreatmentCaseHeader.ToolTipText = tch.ToolTipText + "\n\nDouble click to assign new case data set."; }
  }

  private void tv_CaseTree_UpdateItemHeight()
  {
   // "IgHp" covers ascenders and descenders; a text height of 15.2 gives 21 after adding 6.1 and
   // truncating.
   var itemHeight = (int)(BaseControl.Graphics.MeasureString("IgHp", _tvCaseTree.Font).Height + 6.1f);
   // With images, a 24-pixel icon raises the height to 30 if the text needs less.
   if (_tvCaseTree.ImageList != null) { itemHeight = Math.Max(IconSizeImageListCaseTree.ToInt() + 6, itemHeight); }
   _tvCaseTree.ItemHeight = itemHeight;
   itemHeight -= 4; // combo box is higher than treeview nodes when item height is the same
   _cbNewTreatmentCase.ItemHeight = itemHeight;
   _cbAddTreatmentObject.ItemHeight = itemHeight;
   _cbDependence.ItemHeight = itemHeight;
   _cbTreatmentHeader.ItemHeight = itemHeight;
   _cbTreatmentCaseHeader.ItemHeight = itemHeight;
  }

  /// <summary>
  /// Lays an overlay control across a node's row and records the node in _tvCaseTreeNodeOverlayed;
  /// cb_XXX_Hide undoes this.
  /// </summary>
  private void tv_CaseTree_Control_Bounds(Control control, TreeNode node)
  {
   if (_tvCaseTree.SelectedNode != null) { _tvCaseTree.HideSelection = true; }
   // The control starts a pixels left of the node text to cover its icon and reaches the client's
   // right edge; with 16-pixel icons a is 20, and node left 40 with client right 200 gives width
   // 181.
   var b = node.Bounds; var a = IconSizeImageListCaseTree.ToInt() + 4;
   var s = new Size(_tvCaseTree.ClientRectangle.Right - b.Left + 1 + a, control.Height);
   // Shifted by the tree's Location because the control is positioned in the parent's coordinates,
   // not the tree's.
   control.Bounds = b.MiddleLeft().Add(-a, 0).ToRectangle(s, ContentAlignment.MiddleLeft).Shift(1, 1).Shift(_tvCaseTree.Location);
   control.Visible = true; control.Update(); control.Focus();
   _tvCaseTreeNodeOverlayed = node;
   if (control is ComboBox)
    { (control as ComboBox).DropDownWidthSetAllVisible(); }
  }

  /// <summary>
  /// Collapses header and management nodes, expands every other node reached and collapses their
  /// children.
  /// </summary>
  private void tv_CaseTree_ExpandNodes_FirstLevel()
  {
   try
   {
    _tvCaseTree.Nodes.IterateNodes(0, tn =>
    {
     if (tn is TreeNodeWithObject<TreatmentCaseHeader> || tn.Name == NodeNameCaseManagement) { tn.Collapse(); }
     else
     {
      tn.Expand();
      tn.Nodes.IterateNodes(0, tn2 => { tn2.Collapse(); return true; });
     }
     return true;
    });
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".tv_CaseTree_ExpandNodes_FirstLevel: Exception expanding tree nodes.", e); }
  }

  /// <summary>
  /// Expands only the node holding the selected object and collapses the rest.
  /// </summary>
  private void tv_CaseTree_ExpandNodes_FirstLevelSelected()
  {
   try
   {
    ITreatmentObject tb_selected = null;
    // With SelectedIndex -1 tb_selected stays null, and Object.Equals(null, obj) is false for any
    // non-null object, so every node collapses.
    if (TreatmentCase.SelectedIndex >= 0) { tb_selected = TreatmentCase.TObj[TreatmentCase.SelectedIndex]; }
    _tvCaseTree.Nodes.IterateNodes(0, tn =>
    {
     if (tn is TreeNodeWithObject<TreatmentCaseHeader> || tn.Name == NodeNameCaseManagement)
     {
      tn.Collapse(); return true;
     }
     else
     {
      if (tn is TreeNodeWithTreatmentObject)
      {
       if (Object.Equals(tb_selected, (tn as TreeNodeWithTreatmentObject).TObj))
       {
        tn.Expand();
        tn.Nodes.IterateNodes(0, tnx => { tnx.Collapse(); return true; });
        return true;
       }
      }
      tn.Collapse(); return true;
     }
    });
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".tv_CaseTree_ExpandNodes_FirstLevelSelected: Exception expanding tree node.", e); }
  }
 #endregion
 #region Update Case Content

  /// <summary>
  /// Rebuilds either the selected object or every rebuildable object, reporting progress through
  /// status messages.
  /// </summary>
  private void Update_TreatmentCase_TObj(bool updateSelectedOnly)
  {
   if (TreatmentCase == null || TreatmentCase.TObj.LengthSafe() == 0) { return; }
   if (updateSelectedOnly)
   {
    ITreatmentObject tobj = TreatmentCase.SelectedTreatmentObject;
    if (tobj is ITreatmentObjectRebuildable)
    { ProgressStatusRequest("Rebuilt '" + tobj.Name + "'."); (tobj as ITreatmentObjectRebuildable).RebuiltContent(true); }
    else if (tobj != null)
    { ProgressStatusRequest("Rebuilding not supported by '" + tobj.GetType().DisplayName() + "' objects."); }
    else
    { ProgressStatusRequest("No object selected to rebuilt."); }
   }
   else
   {
    var tobja = TreatmentCase.TObj;
    ProgressStatusRequest("Start to rebuild case with " + tobja.Length.ToString() + " objects.");
    var i = 0;
    foreach (var tobj in tobja)
    {
     if (!(tobj is ITreatmentObjectRebuildable)) { continue; }
     i++;
     ProgressStatusRequest("Rebuilding '" + tobj.Name + "'.");     
     (tobj as ITreatmentObjectRebuildable).RebuiltContent(true);
     // Pauses 800 ms after each rebuilt object on the calling thread, so 3 rebuildable objects add
     // about 2.4 s.
     System.Threading.Thread.Sleep(800);
    }
    // i counts only rebuildable objects; 5 objects with 3 rebuildable report "Rebuilt 3 of 5
    // objects."
    ProgressStatusRequest("Rebuilt " + i.ToString() + " of " + tobja.Length.ToString() + " objects.");
   }
  }
 #endregion
 #region Update ComboBoxes

  /// <summary>
  /// Hides every overlay combo box; the header combos are also hidden whenever their show flag is
  /// off. Then clears the overlaid node and shows the selection again.
  /// </summary>
  private void cb_XXX_Hide()
  {
  if (_cbDependence.Visible) _cbDependence.Visible = false;
  if (_cbTreatmentHeader.Visible || !_showTreatmentHeaderComboBox) _cbTreatmentHeader.Visible = false;
  if (_cbTreatmentCaseHeader.Visible || !_showTreatmentCaseHeaderComboBox) _cbTreatmentCaseHeader.Visible = false;
  if (_cbAddTreatmentObject.Visible) _cbAddTreatmentObject.Visible = false;
  if (_cbNewTreatmentCase.Visible) _cbNewTreatmentCase.Visible = false;
  _tvCaseTreeNodeOverlayed = null;
  if (_tvCaseTree.HideSelection) _tvCaseTree.HideSelection = false;
  }

  private IconSize IconSizeImageListCaseTree
  {
   get { return _iconSizeImageListCaseTree; }
   // Setting the same size is a no-op; a new size recreates the managed icon list and rebuilds the
   // tree once it exists.
   set { if (value == _iconSizeImageListCaseTree) { return; } _iconSizeImageListCaseTree = value; _imageListCaseTree = ImageList_CaseTree_New(_iconSizeImageListCaseTree); if (_tvCaseTree != null) UpdateCaseTree(false); }
  }

  /// <summary>
  /// Stores the patient header on the case, updates its node's text and object, then refreshes the
  /// description icon and tooltips.
  /// </summary>
  private void AssignTreatmentHeader(TreatmentHeader treatmentHeader)
  {
   TreatmentCase.Header.Id = treatmentHeader;
   _nodeTreatmentHeader.Text = ToStringConverter_TreatmentHeader(treatmentHeader);
   _nodeTreatmentHeader.Object = treatmentHeader;
   RefreshCaseDescriptionNodes();
  }

  private void AssignTreatmentCaseHeader(TreatmentCaseHeader treatmentCaseHeader)
  {
   TreatmentCase.Header = treatmentCaseHeader;
   _nodeTreatmentCaseHeader.Text = ToStringConverter_TreatmentCaseHeader(treatmentCaseHeader);
   _nodeTreatmentCaseHeader.Object = treatmentCaseHeader;
   // Chains to the patient header of the new case header, so both nodes and the tooltips follow.
   AssignTreatmentHeader(treatmentCaseHeader.Id);
  }

  /// <summary>
  /// Edits the case header in a shared dialog; the edited value is applied only when the dialog
  /// returns OK.
  /// </summary>
  private void TreatmentCaseHeaderEdit()
  {
   try
   {
    var tchid = TreatmentObjectContainerWinCtrl.TreatmentCaseHeaderGridInputDialog;
    tchid.CopyFrom(this);
    tchid.CenterToForm(ParentForm);
    var tcghwc = tchid.InputWinCtrl.ClientControl as TreatmentCaseHeaderGridWinCtrl;
    tcghwc.TreatmentCaseHeader = TreatmentCase.Header;
    if (tchid.ShowDialog() == DialogResult.OK)
    {
     // Control.Update repaints pending invalidated areas before the new header is applied.
     Update();
     TreatmentCase.Header = tcghwc.TreatmentCaseHeader;
     AssignTreatmentCaseHeader(tcghwc.TreatmentCaseHeader);
    }
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".TreatmentCaseHeaderEdit: Exception editing TreatmentCaseHeader data.", e); }
  }

  private void TreatmentHeaderEdit()
  {
   try
   {
    var thid = TreatmentObjectContainerWinCtrl.TreatmentHeaderGridInputDialog;
    thid.CopyFrom(this);
    thid.CenterToForm(ParentForm);
    var tghwc = thid.InputWinCtrl.ClientControl as TreatmentHeaderGridWinCtrl;
    tghwc.TreatmentHeader = TreatmentCase.Header.Id;
    if (thid.ShowDialog() == DialogResult.OK)
    {
     Update();
     AssignTreatmentHeader(tghwc.TreatmentHeader);
    }
   }
   catch (Exception e) { ExceptionRequest(GetType().Name + ".TreatmentHeaderEdit: Exception editing TreatmentHeader data.", e); }
  }

  private void TreatmentHeaderFromDicom()
  {
   var ofd = FileDialogs.DicomFileSelectionDialog;
   if (ofd.ShowDialog() == DialogResult.OK)
   {
    Update();
    // A null result leaves the current header unchanged.
    var th = TreatmentHeader.DicomRead(ofd.OpenFile(), this);
    if (th != null) { AssignTreatmentHeader(th); }
   }
  }

  /// <summary>
  /// Icon size plus padding: 6 pixels wide and 1 pixel high on each side of the inflate call.
  /// </summary>
  private Size SizeButton => _iconSizeButton.ToSize().Inflate(6, 1);

  private void ca_ButtonBar_Size_Update()
  {
   var sz = SizeButton;
   // n buttons with n-1 gaps of dX; 4 buttons 30 wide with dX 2 give 4*32-2 = 126.
   _caButtonBar.Size = new Size(_caButtonBar.ClientControls.Length * (dX + sz.Width) - dX, sz.Height);
  }
 #endregion
 #region TObjToolType

  /// <summary>
  /// Returns the single tool type applicable to the selected object that lacks the
  /// image-selection-ignored attribute; zero or several matches, a clear flag, no handler or no
  /// selection give null.
  /// </summary>
  public TreatmentObjectToolTypes.NamedTypeWithControlObj TreatmentCaseTObjToolType
  {
   get
   {
    var tobj = this.TreatmentCase.SelectedTreatmentObject;
    if (ManageOnlyImageSelectionNotIgnoredTool && (TreatmentObjectToolChanged != null) && tobj != null)
    {
     var type = tobj.GetType(); var o = TreatmentObjectToolTypes.Types.Filter(ntwcox => ntwcox.IsApplicableTo(type));
     var oi = o.Filter(nt => !nt.Type.AttributeAssigned<TreatmentToolImageSelectionIgnoredAttribute>());
     if (oi.LengthSafe() == 1) { return oi[0]; }
     { return null; }
    }
    return null;
   }
  }
 #endregion
} // TreatmentCaseTreeViewWinCtrl
