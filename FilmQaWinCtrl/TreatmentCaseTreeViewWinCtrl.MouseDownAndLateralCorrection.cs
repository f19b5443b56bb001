/*
 * Handles mouse and combo-box events of the treatment case tree view, and computes scanner lateral
 * correction coefficients. Combo-box selections add treatment objects or create cases from
 * templates. Mouse-down goes first to the basic-operation handler when StartupMode says so, then
 * to the lateral correction calculation when its button node is clicked, then to drag-and-drop,
 * and finally to single- or double-click handling. The calculation reads seven strip bitmaps of
 * five regions each, orders each strip's regions, normalises them with scan-to-scan factors, fits
 * linear coefficients against the middle strip and writes them to a text file. Two flags block
 * re-entry: one for combo-box selection events, one for mouse-down handling.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
  #region TreatmentCaseTreeViewWinCtrl
  public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
  {

    #region Private; Controls

    /// <summary>
    /// Runs when an entry of the add-object combo box is picked. Each entry's tag is either a
    /// NamedType, which adds a treatment object of that type to the case, or an Action, which is
    /// invoked.
    /// </summary>
    void cb_AddTreatmentObject_SelectedIndexChanged(Object sender, EventArgs e)
    {
      try
      {
        // The combo box is hidden before any early return, so it disappears even when the event is
        // ignored.
        _cbAddTreatmentObject.Visible = false;
        if (_treeNodeShowComboBoxEventHandlerActive) return; //recursive event due to ShowComboBoxTreeNode
        int iSel = _cbAddTreatmentObject.SelectedIndex;
        // A negative index means nothing is selected, so there is nothing to add.
        if (iSel < 0) return;
        object targetObject = _cbAddTreatmentObject.Items_Tag(iSel);
        if (targetObject is TypeLoaderWinCtrl.NamedType)
        {
          TypeLoaderWinCtrl.NamedType namedType = targetObject as TypeLoaderWinCtrl.NamedType;
          _treatmentCase.TObjAdd(namedType.Type);
          // With auto-sorting on, SortCaseTree rebuilds the tree; otherwise UpdateCaseTree
          // refreshes it, so the new object shows up either way.
          if (TreatmentObjectAutoSortingMode != TreatmentObjectTypes.SortingModes.None)
            SortCaseTree(TreatmentObjectAutoSortingMode, TreatmentObjectAutoSortingReverse);
          else
            UpdateCaseTree(false);
          // For example, type 'Film' with sorting mode Name gives "'Film' object added (tree
          // sorted Name)."; with mode None the bracketed part is left out.
          ProgressStatusRequest("'" + namedType.DisplayName + "' object added" + (
            TreatmentObjectAutoSortingMode != TreatmentObjectTypes.SortingModes.None ? " (tree sorted " +
            TreatmentObjectAutoSortingMode.ToString() + ")" : String.Empty) + ".");
          _tvCaseTree.SelectedNode = _nodeTreatmentObjectManagement;
        }
        else if (targetObject is Action) (targetObject as Action).Invoke();
        else ExceptionRequest(GetType().Name + ".cb_AddTreatmentObject_SelectedIndexChanged: item type '" + targetObject.GetType()?.ToString() + "' not handled.");
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".cb_AddTreatmentObject_SelectedIndexChanged: Exception adding TreatmentObject.", ex);
      }
    }

    /// <summary>
    /// Runs when an entry of the new-case combo box is picked. An Action tag is invoked, and a
    /// TreatmentCaseTemplate tag replaces TreatmentCase with a case built from the template.
    /// </summary>
    void cb_NewTreatmentCase_SelectedIndexChanged(Object sender, EventArgs e)
    {
      try
      {
        _cbNewTreatmentCase.Visible = false;
        if (_treeNodeShowComboBoxEventHandlerActive) return; //recursive event due to ShowComboBoxTreeNode
        int iSel = _cbNewTreatmentCase.SelectedIndex;
        if (iSel < 0) return;
        object targetObject = _cbNewTreatmentCase.Items_Tag(iSel);
        if (targetObject is Action)
            (targetObject as Action).Invoke();
        else if (targetObject is TreatmentCaseTemplate)
        {
          // The status message is posted before the assignment, so it appears even if building or
          // assigning the case throws.
          ProgressStatusRequest("New case created using template '" + (targetObject as TreatmentCaseTemplate).Name + "'.");
          TreatmentCase = (targetObject as TreatmentCaseTemplate).ToTreatmentCase();
        }
        // Reached for every valid selection, including tags that match neither branch, which are
        // ignored without a message.
        _tvCaseTree.SelectedNode = _nodeTreatmentCaseManagement;
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".cb_NewTreatmentCase_SelectedIndexChanged: Exception creating new TreatmentCase.", ex);
      }
    }

    void tv_CaseTree_NodeMouseHover(Object sender, TreeNodeMouseHoverEventArgs e)
    {
      // When ComboBoxAutoPopup is off, hovering does nothing and the combo box must be opened
      // another way.
      if (ComboBoxAutoPopup) TreeNodeShowComboBoxEventHandler();
    }

    void tv_CaseTree_MouseMove(Object sender, MouseEventArgs e)
    {
      try
      {
        // Only checked while a combo box overlays a node; moving the pointer onto any other node,
        // or off all nodes, hides it.
        if (_tvCaseTreeNodeOverlayed != null)
        {
          TreeViewHitTestInfo hti = _tvCaseTree.HitTest(e.Location);
          if (hti.Node != _tvCaseTreeNodeOverlayed) cb_XXX_Hide();
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".tv_CaseTree_MouseMove: Exception handling mouse event.", ex);
      }
    }

    /// <summary>
    /// Handles a left-button press on a treatment-object node or the report node in basic mode. The
    /// report node is looked up under the last key of _internalNodeDictionary; other nodes use
    /// their own Text. A single click publishes a tool change or a bitmap selection, and a double
    /// click opens the image file dialog.
    /// </summary>
    private void HandleCaseTreeMouseDownBasicMode(TreeViewHitTestInfo hti, int clickCount)
    {
      #region
      if (hti.Node == null) return;
      bool isReportNode = hti.Node.Name == DoseToPlanComparisonReportTreeNodeName;
      TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj> toolNode = null;
      TreeNodeWithObject<BitmapManaged> bmpManagedNode = null;
      // Both sub-node lookups stay null when the key is absent, so an unknown node only reaches
      // the double-click branch with nothing to do.
      string nodeKey = isReportNode ? _internalNodeDictionary.Last().Key : hti.Node.Text;
      if (_internalNodeDictionary.ContainsKey(nodeKey))
      {
        toolNode = FindSubNode<TreatmentObjectToolTypes.NamedTypeWithControlObj>(nodeKey);
        bmpManagedNode = FindSubNode<BitmapManaged>(nodeKey);
        // selectedNodeBitmap is updated on every click that finds a bitmap sub-node, before the
        // click count is looked at.
        if (bmpManagedNode != null) selectedNodeBitmap = bmpManagedNode;
      }
      if (clickCount == 1)
      {
        if (toolNode != null)
        {
          if (isReportNode)
            PublishReportToolSelect(toolNode);
          else
            PublishTreatmentObjectToolChanged(toolNode.Object, bmpManagedNode.Object.Name);
        }
        else if (bmpManagedNode != null)
        {
            // Selects the object's bitmap at index 1 and makes the object the case's selected
            // entry before the selection is published, so listeners see the updated indices.
            ITreatmentObject treatmentObject = (hti.Node as TreeNodeWithTreatmentObject).TObj;
            treatmentObject.BitmapManagedSelectedIndex = 1;
          
            TreatmentCase.SelectedIndex = TreatmentCase.TObj.IndexOf(treatmentObject);
            PublishBitmapNodeSelection(bmpManagedNode.Object.Name);
        }
      }
      else if (clickCount > 1)
      {
        // Double clicks on the report node never open a file dialog.
        if (bmpManagedNode != null && hti.Node.Name != DoseToPlanComparisonReportTreeNodeName)
           BitmapManagedOpenImageFileDialog(bmpManagedNode);
      }
      #endregion
    }

    /// <summary>
    /// Raises TreatmentObjectToolChanged with the ReportControl of the node's image comparer as
    /// target, so the report view is shown instead of the comparer itself.
    /// </summary>
    private void PublishReportToolSelect(TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj> toolNode)
    {
      #region
      TreatmentToolWinCtrl_ImageComparer toolCtrl = (toolNode.Object.Control as TreatmentToolWinCtrl_ImageComparer);
      TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs e = new TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs
        { ChangeTool = true, TargetControl = toolCtrl.ReportControl };
      TreatmentObjectToolChanged(this, e);
      #endregion
    }

    /// <summary>
    /// Returns the first node in the key's list that is a TreeNodeWithObject&lt;T&gt;, or null when
    /// there is none. The dictionary indexer requires the key to exist, which is why callers test
    /// ContainsKey first.
    /// </summary>
    private TreeNodeWithObject<T> FindSubNode<T>(string key)
    {
      #region
      return _internalNodeDictionary[key].FirstOrDefault(k => k is TreeNodeWithObject<T>) as TreeNodeWithObject<T>;
      #endregion
    }

    /// <summary>
    /// Routes a mouse press on the case tree by startup mode. Basic mode returns after its own
    /// handler. Lateral correction mode runs the coefficient calculation for its button node and
    /// then falls through to the drag and click handling below.
    /// </summary>
    void tv_CaseTree_MouseDown(Object sender, MouseEventArgs e)
    {
      #region
      if (_tvCaseTreeMouseDownActive) return;  // coming here after showing dialog box should not start another dragging:
      try
      {
        // The finally block clears this flag on every exit, including the early returns.
        _tvCaseTreeMouseDownActive = true;
        // The hit test uses the current cursor position in tree coordinates rather than
        // e.Location.
        System.Drawing.Point mousePosition = _tvCaseTree.PointToClient(Control.MousePosition);
        TreeViewHitTestInfo hti = _tvCaseTree.HitTest(mousePosition);
        #region startup mode; operation:basic
        if (StartupMode == StartupMode.BasicOperation && (hti.Node is TreeNodeWithTreatmentObject || 
            hti.Node?.Name == DoseToPlanComparisonReportTreeNodeName) && (e.Button & MouseButtons.Left) != 0)
        {
          HandleCaseTreeMouseDownBasicMode(hti, e.Clicks);
          return;
        }
        #endregion
        if (StartupMode == StartupMode.LateralCorrection && (hti.Node is TreeNodeWithTreatmentObject || 
            hti.Node?.Name == CreateLateralCorrectionButtonTreeNodeName) && (e.Button & MouseButtons.Left) != 0 )
        {
          #region
          bool isLCButtonNode = hti.Node.Name == CreateLateralCorrectionButtonTreeNodeName;

          if(isLCButtonNode)
          {
            int lcRootNodeIDX = -1;
            for(int n = 0; n < _tvCaseTree.Nodes.Count; n++)
            {
              if(_tvCaseTree.Nodes[n].Text == "Lateral Correction Strips")
              {
                lcRootNodeIDX = n;
                break;
              }
            }
            // Strip bitmaps are the children of the root node with this text, and each child is
            // read as a TreeNodeWithObject<BitmapManaged>.
            TreeNode TreeNodes = _tvCaseTree.Nodes[lcRootNodeIDX];//LateralCorrectionStrips

            bool IsPositive = true;

            for(int n=0;n< TreeNodes.Nodes.Count; n++)
            {
              // Only the first seven children are checked; an empty bitmap among them makes
              // IsPositive false, and the "requires 7 images" message is shown.
              if (n < 7 && (TreeNodes.Nodes[n] as TreeNodeWithObject<BitmapManaged>).Object.IsEmpty)
              {
                IsPositive = false;
                break;
              }
            }

            hti.Node.Expand();
            String message = "";
            if (IsPositive == true)
            {
              #region vsfp check

              TreeNodeWithObject<BitmapManaged> bmpNode = (TreeNodes.Nodes[0] as TreeNodeWithObject<BitmapManaged>);
              ArrayReadOnlyScalar<BitmapRegionSelector> frames = bmpNode.Object.Frames;

              // The image size and X resolution are read from the first strip and written to the
              // [Info] line for all strips.
              int imageWidth = bmpNode.Object.Frame.Width;
              int imageHeight = bmpNode.Object.Frame.Height;
            
              int StripCount = 7;
              int RowsCount = 5;
              int RowsPerStrip = RowsCount - 1;
              int ChannelCount = 3;
              int MaxColor = 65535;
              string resolutionX = bmpNode.Object.Resolution.X.ToString();

              int[] imageAnchors = new int[StripCount];

              var LCstats = new ArrayOfAnyType<ColorChannel, ArrayStatistics>[StripCount, RowsCount];

              var LCstats_corrected = new ArrayOfAnyType<ColorChannel, ArrayStatistics>[StripCount, RowsCount];

              message = "";
              bool IsGood = true;
              // Every one of the seven strips must define exactly RowsCount (5) regions, or
              // nothing is computed.
              for(int s = 0; s < StripCount; s++)
              {
                bmpNode = (TreeNodes.Nodes[s] as TreeNodeWithObject<BitmapManaged>);
                int framesCount = bmpNode.Object.Frames.Length;

                if (framesCount != RowsCount) {
                    IsGood = false;
                    break;
                }
              }

              if (IsGood == true) {
                for (int i1 = 0; i1 < StripCount; i1++)
                {
                  int imageAnchor = 0;
                  int whiteRoiRight = 0;
                  message += "\nImage " + i1;
                  bmpNode = (TreeNodes.Nodes[i1] as TreeNodeWithObject<BitmapManaged>);

                  frames = bmpNode.Object.Frames;

                  // After sorting, frames[0] is the region with the largest Top, and frames[1..4]
                  // are in ascending order of red average.
                  frames = LateralCorrection_AutoSortRegionOfInterests(bmpNode);

                  for (int j1 = 0; j1 < RowsCount; j1++)
                  {
                    message += "\n   Rectangle  " + j1;
                    var cmapStat1 = new BitmapColorMapFromColorMatrix(BitmapColorMatrix.Identity);
                    var ropRegionSelector1 = new BitmapRegionSelector(BitmapRegionSelector.RegionTypes.RectangleInside);
                    LCstats[i1, j1] = bmpNode.Object.Bitmap64.Statistics(cmapStat1, frames[j1].Frame.ToRectangle());
                    message += "\n      R Ave: " + LCstats[i1, j1][ColorChannel.Red].Ave.ToString();
                    message += "\n      G Ave: " + LCstats[i1, j1][ColorChannel.Green].Ave.ToString();
                    message += "\n      B Ave: " + LCstats[i1, j1][ColorChannel.Blue].Ave.ToString();
                    // Only rows 1 to 4 contribute to the anchor, so the divisor is RowsPerStrip
                    // (4).
                    if (j1 > 0)
                    {
                      imageAnchor += frames[j1].Frame.Left.ToInt();
                      whiteRoiRight += frames[j1].Frame.Right.ToInt();
                    }
                  }
                  imageAnchor = imageAnchor / RowsPerStrip;
                  whiteRoiRight = whiteRoiRight / RowsPerStrip;
                  // The anchor is the horizontal centre of the averaged regions, using integer
                  // division; a mean Left of 100 and mean Right of 301 give 100 + 201/2 = 200.
                  imageAnchors[i1] = imageAnchor + (whiteRoiRight - imageAnchor) / 2;
                }

                // Row 0 of each strip feeds the scan-to-scan factors, and all rows are divided by
                // their strip's factors before the fit.
                double[,] scanCorrectionFactors = CalculateLateralCorrectionScanToScanCorrectionFactor(LCstats);
                LCstats_corrected = CorrectStatisticsWithScannerCorrectionFactor(LCstats, scanCorrectionFactors);

                int[][,] eachRoi = new int[StripCount][,];
                message = "";
                for (int i2 = 0; i2 < StripCount; i2++)
                {
                  // Reverses the sorted order: eachRoi row r takes stats row 4 - r, so row 0 holds
                  // the region with the highest red average and row 3 holds stats row 1. Averages
                  // are scaled by 65535 and truncated to int.
                  eachRoi[i2] = new int[RowsPerStrip, ChannelCount];
                  for (int r = 0; r < RowsPerStrip; r++)
                  {
                    eachRoi[i2][r, 0] = (int)(LCstats_corrected[i2, (RowsPerStrip - r)][ColorChannel.Red].Ave * MaxColor);
                    eachRoi[i2][r, 1] = (int)(LCstats_corrected[i2, (RowsPerStrip - r)][ColorChannel.Green].Ave * MaxColor);
                    eachRoi[i2][r, 2] = (int)(LCstats_corrected[i2, (RowsPerStrip - r)][ColorChannel.Blue].Ave * MaxColor);
                  }
                }

                var Coe = new CorrectionCoefficients[StripCount, ChannelCount];
                for (int s = 0; s < StripCount; s++)
                {
                  Coe[s, 0] = new CorrectionCoefficients();
                  Coe[s, 1] = new CorrectionCoefficients();
                  Coe[s, 2] = new CorrectionCoefficients();

                  Coe[s, 0].b = 0;
                  Coe[s, 0].a = 0;
                  Coe[s, 1].b = 0;
                  Coe[s, 1].a = 0;
                  Coe[s, 2].b = 0;
                  Coe[s, 2].a = 0;

                  // 7 / 2 = 3, so the fourth strip is the reference that every strip is mapped
                  // onto; for that strip the fit gives slope 1 and intercept 0.
                  int imageNo = StripCount / 2;
                  // r runs over three row pairs (row 0 with rows 1, 2 and 3). ChannelCount happens
                  // to equal that count.
                  for (int r = 0; r < ChannelCount; r++) {
                    // Slope of the line through row 0 and row r+1 that maps strip s onto the
                    // reference, for example (40000 - 30000) / (38000 - 29000) = 1.111. Equal
                    // values in those two rows of strip s make the denominator zero, and the
                    // double result becomes Infinity or NaN.
                    double A_r = (double)(eachRoi[imageNo][0, 0] - eachRoi[imageNo][r + 1, 0]) / (double)(eachRoi[s][0, 0] - eachRoi[s][r + 1, 0]);
                    // Intercept that makes row 0 of strip s land on row 0 of the reference, for
                    // example 40000 - 1.111 * 38000 = -2222.
                    double B_r = eachRoi[imageNo][0, 0] - A_r * eachRoi[s][0, 0];

                    double A_g = (double)(eachRoi[imageNo][0, 1] - eachRoi[imageNo][r + 1, 1]) / (double)(eachRoi[s][0, 1] - eachRoi[s][r + 1, 1]);
                    double B_g = eachRoi[imageNo][0, 1] - A_g * eachRoi[s][0, 1];

                    double A_b = (double)(eachRoi[imageNo][0, 2] - eachRoi[imageNo][r + 1, 2]) / (double)(eachRoi[s][0, 2] - eachRoi[s][r + 1, 2]);
                    double B_b = eachRoi[imageNo][0, 2] - A_b * eachRoi[s][0, 2];

                    Coe[s, 0].b += A_r;
                    Coe[s, 0].a += B_r;

                    Coe[s, 1].b += A_g;
                    Coe[s, 1].a += B_g;

                    Coe[s, 2].b += A_b;
                    Coe[s, 2].a += B_b;
                  }
                  // Field b ends up as the mean of the three slopes and field a as the mean of the
                  // three intercepts.
                  Coe[s, 0].b = Coe[s, 0].b / ChannelCount;
                  Coe[s, 0].a = Coe[s, 0].a / ChannelCount;

                  Coe[s, 1].b = Coe[s, 1].b / ChannelCount;
                  Coe[s, 1].a = Coe[s, 1].a / ChannelCount;

                  Coe[s, 2].b = Coe[s, 2].b / ChannelCount;
                  Coe[s, 2].a = Coe[s, 2].a / ChannelCount;
                }

                StringBuilder message_builder = new StringBuilder();

                string scannerName = "scanner";
                
                scannerName = ShowInputDialogBox("Please Enter a Scanner Name: ", "New Scanner");
                // The dialog returns this text when closed without OK; typing it as a name is
                // treated the same way.
                if (scannerName.Equals("-cancelled-"))
                {
                  message = "Cancelled!";
                }
                else
                {
                  // File layout: an [Info] line with height, width and X resolution, then for each
                  // strip one [Anchor] line and one [R], [G] and [B] line holding intercept a and
                  // slope b, tab-separated.
                  message_builder.AppendLine("[Info]\t" + imageHeight +"\t" + imageWidth + "\t" + resolutionX);
                  for (int m = 0; m < StripCount; m++)
                  {
                    message_builder.AppendLine("[Anchor]\t" + imageAnchors[m]);
                    message_builder.AppendLine("[R]\t" + Coe[m, 0].a + "\t" + Coe[m, 0].b);
                    message_builder.AppendLine("[G]\t" + Coe[m, 1].a + "\t" + Coe[m, 1].b);
                    message_builder.AppendLine("[B]\t" + Coe[m, 2].a + "\t" + Coe[m, 2].b);
                  }

                  int i3 = 1;
                  string ext4 = ".txt";
                  string string2 = AppDomain.CurrentDomain.BaseDirectory + "Lateral_Correction_Coefficients\\";

                  string _path = string2 + scannerName + ext4;
                  System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Lateral_Correction_Coefficients");
                  // An existing name.txt leads to name002.txt, then name003.txt and so on, because
                  // i3 starts at 1 and is incremented before first use; earlier files are never
                  // overwritten.
                  while (System.IO.File.Exists(_path))
                  {
                    i3++;
                    _path = string2 + scannerName + i3.ToString().PadLeft(3, '0') + ext4;
                  }
                  System.IO.File.WriteAllText(_path, message_builder.ToString());

                  message = "Lateral Correction Factor Calculated and Saved to the system!";
                }
              } else {
                message = "Make sure each image has 5 region of interest defined.\n" +
                    " Example:\n 1. Unexposed\n 2. Least Exposed\n 3. More Exposed\n 4. Most exposed\n 5. Reference";
              }
              #endregion
            }
            else
              message = "Calibration Requires 7 images. For each image please make sure to select region of interests from unexposed to most exposed plus a reference.";
            MessageBox.Show(message, "Lateral Correction", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
          }
          #endregion
        }

        #region
        // Dragging starts only from the icon area of a bitmap node; presses on the label go on to
        // click handling.
        if ((hti.Location == TreeViewHitTestLocations.Image) && (hti.Node is TreeNodeWithObject<BitmapManaged>))
        {
          if (AllowDrag && e.Button == MouseButtons.Left && e.Clicks == 1)
          {
            TreeNodeWithObject<BitmapManaged> tnbm = hti.Node as TreeNodeWithObject<BitmapManaged>;
            if (tnbm.Object != null)
            {
              BitmapManaged bitmapManaged = tnbm.Object;
              if (!bitmapManaged.IsEmpty)
              {
                try
                {
                  DoDragDrop(bitmapManaged.ToDataObject(), DragDropEffects.Copy);
                  // If DoDragDrop throws, the error is reported and the press continues into the
                  // click handling below.
                  return; //without HandleSingleClick(hti)
                }
                catch (Exception ex)
                {
                  ExceptionRequest(GetType().Name + ".tv_CaseTree_MouseDown: Exception starting to drag data.", ex);
                }
              }
            }
          }
        }
        #endregion

        // The results of HandleSingleClick and HandleDoubleClick only cause an early return, and
        // nothing follows them, so they do not change the outcome.
        if (e.Clicks == 1)
        {
          if (HandleSingleClick(hti)) return;
        }
        else if (e.Clicks > 1)
        {
          if (HandleDoubleClick(hti)) return;
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".tv_CaseTree_MouseDown: Exception handling mouse click action.", ex);
      }
      finally { _tvCaseTreeMouseDownActive = false; }
      #endregion
    }

    /// <summary>
    /// Orders a strip's regions for the calculation. Element 0 is the region with the largest Top;
    /// on ties the earlier one is kept. The remaining regions follow in ascending order of red
    /// average. The node needs at least one frame, because frames[0] is read unconditionally.
    /// </summary>
    private ArrayReadOnlyScalar<BitmapRegionSelector> LateralCorrection_AutoSortRegionOfInterests(TreeNodeWithObject<BitmapManaged> node)
    {
      ArrayReadOnlyScalar<BitmapRegionSelector> frames = node.Object.Frames;
      BitmapRegionSelector first = frames[0];
      BitmapRegionSelector[] workingFrames = new BitmapRegionSelector[frames.Length - 1];
      for (int i = 1; i < frames.Length; i++)
      {
        // A single pass keeps the current candidate in first and moves any region it displaces
        // into workingFrames, so every region other than the final first is kept once.
        if (frames[i].Frame.Top > first.Frame.Top)
        {
          workingFrames[i - 1] = first;
          first = frames[i];
        }
        else
        {
          workingFrames[i - 1] = frames[i];
        }
      }
      var cMapStats = new BitmapColorMapFromColorMatrix(BitmapColorMatrix.Identity);
      ArrayOfAnyType<ColorChannel, ArrayStatistics>[] LCstats =
        new ArrayOfAnyType<ColorChannel, ArrayStatistics>[workingFrames.Length];

      for (int i = 0; i < workingFrames.Length; i++)
      {
        LCstats[i] = node.Object.Bitmap64.Statistics(cMapStats, workingFrames[i].Frame.ToRectangle());
      }

      bool isAllSorted = false;
      // Bubble sort that repeats passes until one makes no swap; statistics and regions are
      // swapped together, so they stay paired by index.
      while(!isAllSorted)
      {
        bool isStartedSorting = false;
        for(int i = 0; i < workingFrames.Length-1; i ++)
        {
          if(LCstats[i][ColorChannel.Red].Ave > LCstats[i + 1][ColorChannel.Red].Ave)
          {
            isStartedSorting = true;
            //LCstats
            ArrayOfAnyType<ColorChannel, ArrayStatistics> bufferStat = LCstats[i + 1];              
            LCstats[i + 1] = LCstats[i];
            LCstats[i] = bufferStat;
            //workingFrames
            BitmapRegionSelector bufferRS = workingFrames[i + 1];
            workingFrames[i + 1] = workingFrames[i];
            workingFrames[i] = bufferRS;
          }
        }
        if(!isStartedSorting)
        {
          isAllSorted = true;
        }
      }

      BitmapRegionSelector[] arrayRS = new BitmapRegionSelector[frames.Length];
      arrayRS[0] = first;
      for(int i = 1; i < frames.Length; i++)
      {
        arrayRS[i] = workingFrames[i-1];
      }
      
      return (ArrayReadOnlyScalar<BitmapRegionSelector>)arrayRS;
    }

    /// <summary>
    /// Writes the pixels of bNode's framed bitmap as text, row by row. Each pixel's RGB channels
    /// are joined with Hyphen and followed by Hyphen and a space, and every row ends with a line
    /// break.
    /// </summary>
    public String ToCSV(ColorsRGB Colors, Rectangle Frame, Boolean UseColorValue,
      Char Hyphen, IUnitSystem UnitSystem, TreeNodeWithObject<BitmapManaged> bNode)
    {
      var colorChannels = Colors.ToColorChannels().Filter(ccx => ccx.IsRGB());
      ImageInfo ImageInfo = bNode.Object.ImageContext.ImageInfo;
      IBitmap64 bitmap = bNode.Object.Bitmap64Get(bNode.Object.Frame);

      System.Text.StringBuilder BufferString = new System.Text.StringBuilder();
      double Color64Fac = 1.0 / Color64.ColorChannelMax;
      // With UseColorValue set, or when the image defines no unit for a channel, the generic
      // color-channel unit is used; otherwise the channel's own unit from ImageInfo is used.
      IUnitCast[] UnitCast = colorChannels.Convert(ccx => (UseColorValue || ImageInfo.UnitId[ccx] == null)
        ? UnitSystem[UnitId.ColorChannel].Standard : UnitSystem[ImageInfo.UnitId[ccx]].Standard);
      var UnitCast_FromSI = UnitCast.Convert<IUnitCast, Func<Double, Double>>(uc => uc.FromSI);
      var UnitCast_Format = UnitCast.Convert(ucx => ucx.Format);
      // Every channel's number format is replaced by this scientific format, whatever the unit
      // defines.
      UnitCast_Format.AssignConst("0.00000E+00");
      System.Drawing.Size size = bitmap.Size;
      Func<Color64, String[]> StringAssign;
      // Raw channel values are first scaled to 0..1 by Color64Fac. Color values are then converted
      // directly, while physical values are first mapped into the channel's ImageInfo range via
      // ScaleFrom01.
      if (UseColorValue) StringAssign = c64 => c64.ToArray(Colors).Convert((icolx, ix) => UnitCast_FromSI[ix](icolx * Color64Fac).ToString(UnitCast_Format[ix]));
      else
      {
        var Range = colorChannels.Convert(ccx => ImageInfo.Range[ccx]);
        StringAssign = c64 => c64.ToArray(Colors).Convert((icolx, ix) => UnitCast_FromSI[ix](Range[ix].ScaleFrom01(icolx * Color64Fac)).ToString(UnitCast_Format[ix]));
      }
      for (int y = 0; y < size.Height; y++)
      {
        for (int x = 0; x < size.Width; x++)
        {
          BufferString.Append(StringAssign(bitmap[new System.Drawing.Point(x, y)]).Concat(Hyphen) + Hyphen + " ");
        }
        BufferString.AppendLine();
      }
      return BufferString.ToString();
    }


    /// <summary>
    /// Builds new statistics whose Red, Green and Blue Ave values equal the input averages divided
    /// by the strip's factor for that channel. A factor of 1.111 turns 0.5 into 0.45. Only Ave is
    /// set on the new ArrayStatistics objects.
    /// </summary>
    private ArrayOfAnyType<ColorChannel, ArrayStatistics>[,] CorrectStatisticsWithScannerCorrectionFactor(
      ArrayOfAnyType<ColorChannel, ArrayStatistics>[,] statistics, double[,] scanCorrectionFactors)
    {
      ArrayOfAnyType<ColorChannel, ArrayStatistics>[,] statisticsCorrected = 
        new ArrayOfAnyType<ColorChannel, ArrayStatistics>[statistics.GetLength(0), statistics.GetLength(1)];

      for (int i = 0; i < statistics.GetLength(0); i++)
      {
        for (int j = 0; j < statistics.GetLength(1); j++)
        {
          statisticsCorrected[i, j] = new ArrayOfAnyType<ColorChannel, ArrayStatistics>(new ColorChannel[] {
            ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }, new ArrayStatistics[] {
              new ArrayStatistics(), new ArrayStatistics(), new ArrayStatistics() });
          statisticsCorrected[i, j][ColorChannel.Red].Ave = (statistics[i, j][ColorChannel.Red].Ave / scanCorrectionFactors[i, 0]);
          statisticsCorrected[i, j][ColorChannel.Green].Ave = (statistics[i, j][ColorChannel.Green].Ave / scanCorrectionFactors[i, 1]);
          statisticsCorrected[i, j][ColorChannel.Blue].Ave = (statistics[i, j][ColorChannel.Blue].Ave / scanCorrectionFactors[i, 2]);
        }
      }

      return statisticsCorrected;
    }
    
    /// <summary>
    /// For each channel, averages row 0 over all strips, then divides each strip's row-0 value by
    /// that mean. Red row-0 values 0.8, 0.9 and 1.0 give a mean of 0.9 and factors of 0.889, 1.0
    /// and 1.111.
    /// </summary>
    private double[,] CalculateLateralCorrectionScanToScanCorrectionFactor(
      ArrayOfAnyType<ColorChannel, ArrayStatistics>[,] stats)
    {
      double rAnchor = 0, gAnchor = 0, bAnchor = 0;

      int stripCount = stats.GetLength(0);
      for (int i = 0; i < stripCount; i++)
      {
        rAnchor += stats[i, 0][ColorChannel.Red].Ave;
        gAnchor += stats[i, 0][ColorChannel.Green].Ave;
        bAnchor += stats[i, 0][ColorChannel.Blue].Ave;
      }
      double[] anchorValuesRGB = new double[] { rAnchor / stripCount, gAnchor / stripCount, bAnchor / stripCount };

      double[,] scanCorrectionFactors = new double[stripCount, 3];

      for (int i = 0; i < stripCount; i++)
      {
        scanCorrectionFactors[i, 0] = stats[i, 0][ColorChannel.Red].Ave / anchorValuesRGB[0];
        scanCorrectionFactors[i, 1] = stats[i, 0][ColorChannel.Green].Ave / anchorValuesRGB[1];
        scanCorrectionFactors[i, 2] = stats[i, 0][ColorChannel.Blue].Ave / anchorValuesRGB[2];
      }

      return scanCorrectionFactors;     
    }

    /// <summary>
    /// Shows a modal dialog with one text box. OK or Enter returns the typed text, which may be
    /// empty; closing the window any other way returns "-cancelled-".
    /// </summary>
    public static string ShowInputDialogBox(string labelText, string title)
    {
      Form box = new Form()
      {
        Width = 246,
        Height = 152,
        Text = title,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        StartPosition = FormStartPosition.CenterScreen
      };
      Label label = new Label() { Left = 15, Top = 20, Text = labelText, Width = 300 };
      TextBox textBox = new TextBox() { Left = 20, Top = 45, Width = 206 };
      Button confirmation= new Button()
      {
        Text = "Ok",
        Left = 73,
        Width = 100,
        Height = 36,
        Top = 75,
        DialogResult = DialogResult.OK
      };
      // The button's DialogResult already ends ShowDialog with OK, so this Close call does not
      // change the result.
      confirmation.Click += (sender, e) => { box.Close(); };

      box.Controls.Add(label);
      box.Controls.Add(textBox);
      box.Controls.Add(confirmation);
      box.AcceptButton = confirmation;

      return box.ShowDialog() == DialogResult.OK ? textBox.Text : "-cancelled-";
    }

    #endregion

  }

  #endregion
}
