/*
 * Turns tab-separated clipboard text into an image on a treatment object's bitmap, shows combo
 * boxes over case-tree nodes under the mouse, and queues changed treatment objects so their nodes
 * are refreshed later. PasteCsvDataObject parses the clipboard text into a float gray or RGB
 * bitmap and reads optional image info and channel ranges from the data object, falling back to
 * the table's own min and max. It then lets the user confirm the image info in a dialog, converts
 * to a 48-bit bitmap and assigns it to the target. TreeNodeShowComboBoxEventHandler hit-tests the
 * mouse, fills the matching combo on demand, positions it over the node and hides the others.
 * NodeUpdater_TObjChanged_Add and es_NodeUpdater_ValidationEvent share _nodeUpdaterTObjChanged
 * under _nodeUpdaterAccessLock, and both defer while _updateCaseTreeActive is set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.ComponentModel;
using Resources;
using BasicsWinCtrl;
using Numerics;
using Basics;
using static FilmQaWinCtrl.TreatmentToolWinCtrl_ImageEditor;

namespace FilmQaWinCtrl
{
    public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
    {
        /// <summary>
        /// Pixel values come from the clipboard's plain text, while image info and channel ranges
        /// come from dobAvailable under the custom formats. pasteRrbColumns selects RGB reading of
        /// the table instead of a single gray channel. Every failure is reported through
        /// ExceptionRequest, and nothing is thrown to the caller.
        /// </summary>
        private void PasteCsvDataObject(IDataObject dobAvailable, ITreatmentObject obj, BitmapManaged bitmapManaged, Boolean pasteRrbColumns)
        {
            try
            {
                ProgressStatusRequest("Accessing clipboard to paste image to " + bitmapManaged + " (" + (pasteRrbColumns ? "RGB" : "monochromic") + ").");
                // Pumps the message loop so the status text can appear before the possibly long
                // parse starts.
                Application.DoEvents();

                // Splits only on line feeds, so each entry is one text row of the table.
                String[] txArray = Clipboard.GetText(TextDataFormat.Text).Split(new char[] { '\n' });

                ProgressStatusRequest("Converting " + txArray.LengthSafe() + " text rows to paste image to " + bitmapManaged + ".");
                // Cells are tab-separated and parsed with Single.TryParse; a null result means the
                // text is not a numeric table, and the method then goes to the error message in
                // the else branch.
                Single[][] csvArray = txArray.CsvToColumnArray<Single>(Single.TryParse, "\t");
                if (csvArray != null)
                {
                    IBitmapFGray bitmapResolutionGray = null;
                    IBitmapF bitmapResolutionColor = null;
                    // Uses the target bitmap's resolution when it is regular and non-empty, and
                    // the default DPI otherwise; the gray branch applies the same choice.
                    if (pasteRrbColumns)
                        bitmapResolutionColor = new BitmapFloatRGB(csvArray.ToColumnRowSwap<float>(0), bitmapManaged.Resolution.IsRegularAndNonEmpty() ? bitmapManaged.Resolution : BitmapManaged.ResolutionDpiDefault);
                    else
                        bitmapResolutionGray = new BitmapFloatGray(csvArray, PointF.Empty, true) { Resolution = bitmapManaged.Resolution.IsRegularAndNonEmpty() ? bitmapManaged.Resolution : BitmapManaged.ResolutionDpiDefault };

                    // Despite the names, resolutionX holds the pixel size of the table and
                    // resolutionY holds its resolution; both are used below to check or build the
                    // image info.
                    Size resolutionX = pasteRrbColumns ? bitmapResolutionColor.Size : bitmapResolutionGray.Size;
                    PointF resolutionY = pasteRrbColumns ? bitmapResolutionColor.Resolution : bitmapResolutionGray.Resolution;

                    ImageInfo imageInfo = null;
                    // Image info on the clipboard is optional. When its frame size differs from
                    // the table, only the frame is replaced by the table's size and the rest of
                    // the info is kept, so the info always describes the pasted data.
                    if (dobAvailable.GetDataPresent(DataFormatsImageInfo))
                    {
                        try
                        {
                            imageInfo = dobAvailable.GetRecurSerializable(DataFormatsImageInfo) as ImageInfo;
                            if (imageInfo == null)
                                ExceptionRequest("Unable to copy image information from clipboard, using default data.");
                            else if (imageInfo.Frame.Size != resolutionX)
                            {
                                ExceptionRequest("Size mismatch, clipboard image information size = " + imageInfo.Frame.Size + ", image table size = " + resolutionX + ", data adjusted.");
                                imageInfo.Frame = resolutionX.ToRectangle();
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying image information from clipboard (" + (pasteRrbColumns ? "RGB" : "monochromic") + ").", ex);
                        }
                    }


                    ArrayOfAnyType<ColorChannel, IRangeScalar> imageRange = null;
                    if (dobAvailable.GetDataPresent(DataFormatsColorChannelIRangeScalar))
                    {
                        try
                        {
                            // The channel ranges are accepted only when their count equals the
                            // exporter's channel list. Otherwise imageRange stays null and the
                            // data range is used below.
                            ColorChannel[] colorChannels = BitmapManagedTool_BitmapExporter.ColorChannels;
                            IRangeScalar[] iranges = dobAvailable.GetRecurSerializableArray(DataFormatsColorChannelIRangeScalar) as IRangeScalar[];
                            if (!iranges.IsNullOrEmpty() && iranges.Length == colorChannels.Length)
                                imageRange = new ArrayOfAnyType<ColorChannel, IRangeScalar>(colorChannels, iranges);
                            if (imageRange == null)
                                ExceptionRequest("Unable to copy image range from clipboard, using default data.");
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying image range from clipboard (" + (pasteRrbColumns ? "RGB" : "monochromic") + ").", ex);
                        }
                    }

                    // The minimum starts high and the maximum starts low, so the values folded in
                    // from each entry of csvArray replace them.
                    Single csvRangeMin = 3.3687953e+38f;
                    Single csvRangeMax = -3.3687953e+38f;
                    for (Int32 ix = 0; ix < csvArray.Length; ix++)
                    {
                        csvRangeMin = csvRangeMin.Min(csvArray[ix]);
                        csvRangeMax = csvRangeMax.Max(csvArray[ix]);
                    }
                    // rangeM is a single range over the whole table, shared by all channels, and
                    // it is the fallback for both the image info and the pixel mapping.
                    IRangeScalar rangeM = new RangeScalar(csvRangeMin, csvRangeMax);

                    // Without clipboard info, a 48bpp RGB info of the table's size is built, and
                    // every channel range is set to the data range; for example, data from 0.2 to
                    // 1.8 gives R, G and B each 0.2 to 1.8.
                    if (imageInfo == null)
                    {
                        imageInfo = new ImageInfo(resolutionX, PixelFormat.Format48bppRgb, resolutionY);
                        imageInfo.Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>();
                        imageInfo.Range[ColorChannel.Red] = rangeM;
                        imageInfo.Range[ColorChannel.Green] = rangeM;
                        imageInfo.Range[ColorChannel.Blue] = rangeM;
                    }

                    // Without clipboard ranges, the same data range maps values to pixels for each
                    // channel.
                    if (imageRange == null)
                    {
                        imageRange = new ArrayOfAnyType<ColorChannel, IRangeScalar>();
                        imageRange[ColorChannel.Red] = rangeM;
                        imageRange[ColorChannel.Green] = rangeM;
                        imageRange[ColorChannel.Blue] = rangeM;
                    }

                    // assigned is set only by the OK handler, so closing the dialog any other way
                    // counts as a cancel; useAsPixelRange is read from the dialog's check box at
                    // the same moment.
                    Boolean assigned = false;
                    Boolean useAsPixelRange = false;
                    using (ImageInfoDialog dlg = ImageInfoDialog())
                    {
                        // The dialog edits a clone, and imageInfo is replaced only when OK is
                        // pressed.
                        dlg.ImageInfo = imageInfo.CloneSmart();
                        EventHandler fx = (a, b) =>
                        {
                            imageInfo = dlg.ImageInfo.CloneSmart();
                            useAsPixelRange = (dlg.ImageInfoWinCtrl.ClientControl as CheckBox).Checked;
                            assigned = true;
                        };
                        dlg.InputWinCtrl.ButtonOK_Click += fx;
                        dlg.ImageInfoWinCtrl.UnitIdAvailable = BitmapManagedImageInfoUnitIdAvailableDefault;
                        dlg.Text = "Paste CSV data - '" + obj.Name + TitleHyphen + bitmapManaged.Name + "' image info";
                        dlg.CopyFrom(this);
                        try
                        {
                            dlg.ShowDialog();
                            // Returns without touching the target when the dialog was not
                            // confirmed or the edited info is null or invalid; the finally block
                            // still detaches the handler.
                            if (!assigned || imageInfo.IsNullOrNotValid())
                            {
                                ProgressStatusRequest("Pasting image to " + bitmapManaged + " cancelled.");
                                return;
                            }
                        }
                        finally
                        {
                            dlg.InputWinCtrl.ButtonOK_Click -= fx;
                        }
                    }

                    // A gray table is turned into an RGB float bitmap here, so the code below
                    // handles gray and RGB the same way.
                    if (!pasteRrbColumns)
                        bitmapResolutionColor = new BitmapFloatRGB(bitmapResolutionGray);

                    // For each channel whose unit is a color channel, the info range is turned
                    // into a pixel range and the info range is reset to 0..1. With s = data width
                    // / info width, the pixel range runs from rangeM.Min - info.Min*s to
                    // rangeM.Min + (1 - info.Min)*s. Example: data 0..200 and info range 0.5..0.9
                    // give s = 500 and a pixel range of -250..250.
                    if (useAsPixelRange)
                    {
                        imageInfo.UnitId.ToIndexArray().Iterate(ccx =>
                        {
                            if (UnitId.ColorChannel.SameAs(imageInfo.UnitId[ccx]))
                            {
                                Double s = rangeM.Width / imageInfo.Range[ccx].Width;
                                imageRange[ccx] = new RangeScalar(rangeM.Min - imageInfo.Range[ccx].Min * s, rangeM.Min + (1 - imageInfo.Range[ccx].Min) * s);
                                imageInfo.Range[ccx] = RangeScalar.Zero2One;
                            }
                        });
                    }

                    // imageRange decides how the float values of each channel map to the 48-bit
                    // pixel values.
                    IBitmap64 bitmap64 = bitmapResolutionColor.ToBitmap48RGB(imageRange);
                    BitmapManaged bitmap = BitmapManaged.New(bitmap64.Size, bitmap64.Resolution);

                    bitmap.Bitmap64 = bitmap64;
                    bitmap.ImageContext.ImageInfo = imageInfo;
                    // A fresh bitmap carries the pixels and the info, and the existing target
                    // instance takes them through AssignFrom instead of being replaced.
                    bitmapManaged.AssignFrom(bitmap);

                    ProgressStatusRequest("CSV table of size " + resolutionX + " pasted as image to " + bitmapManaged + " (" + (pasteRrbColumns ? "RGB" : "monochromic") + ")" + ((useAsPixelRange) ? " using color channel range to scale pixel value range" : String.Empty) + ".");
                }
                else
                {
                    ExceptionRequest("Clipboard data not convertible into image data.");
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception pasting data from clipboard (" + (pasteRrbColumns ? "RGB" : "monochromic") + ").", ex);
            }
        }

        #region TreeNode

        /// <summary>
        /// Takes a point in screen coordinates and converts it to the tree's client coordinates
        /// before hit-testing.
        /// </summary>
        public TreeViewHitTestInfo HitTest(Point pt)
        {
            return _tvCaseTree.HitTest(_tvCaseTree.PointToClient(pt));
        }

        /// <summary>
        /// Hit-tests the tree node under the current mouse cursor.
        /// </summary>
        public TreeViewHitTestInfo HitTestMousePosition()
        {
            return HitTest(Control.MousePosition);
        }

        /// <summary>
        /// The flag blocks re-entry while a combo is being filled or moved, and the finally block
        /// always clears it. A combo is shown only for a node that contains the mouse point and
        /// whose left edge lies fully inside the tree's client area. Otherwise every combo is
        /// hidden through cb_XXX_Hide.
        /// </summary>
        private void TreeNodeShowComboBoxEventHandler()
        {
            if (_treeNodeShowComboBoxEventHandlerActive)
                return;

            try
            {
                _treeNodeShowComboBoxEventHandlerActive = true;

                Point pt = _tvCaseTree.PointToClient(System.Windows.Forms.Control.MousePosition);
                TreeViewHitTestInfo tvhti = _tvCaseTree.HitTest(pt);

                if (tvhti.Node != null)
                    if (tvhti.Node.Bounds.Contains(pt) && _tvCaseTree.ClientRectangle.Contains(tvhti.Node.Bounds.TopLeft()) && _tvCaseTree.ClientRectangle.Contains(tvhti.Node.Bounds.BottomLeft()))
                    {
                        if (tvhti.Node is TreeNodeWithObject<TreatmentHeader> && _showTreatmentHeaderComboBox)
                        {
                            // The patient-header list is built only while the combo is empty. If
                            // the case's header is not among the available ones and is not null,
                            // it is listed first. The marker icon goes on the current entry, and
                            // "<None>" and an edit action are added last. When the current header
                            // was not found, index 0 is selected, which is the inserted header or
                            // else the first available one.
                            if (_cbTreatmentHeader.Items.Count == 0)
                            {
                                TreatmentHeader[] treatmentHeaderArray = TreatmentHeaderColl.TreatmentHeaderAvailable;
                                TreatmentHeader tchCase = _treatmentCase.Header.Id;
                                Int32 tchCaseIndex = treatmentHeaderArray.IndexOf(tchCase);
                                _cbTreatmentHeader.Items.Clear();
                                if (tchCaseIndex < 0)
                                    if (!TreatmentHeader.IsNullValue(tchCase))
                                        _cbTreatmentHeader.Items_Add(Resources.Icons.PreDef.OKGraySmall.ToBitmap(BaseControl.ComboBoxItemIconSize), ToStringConverter_TreatmentHeader(tchCase), tchCase);
                                 treatmentHeaderArray.Iterate((tchx, ix) => _cbTreatmentHeader.Items_Add(Resources.Icons.PreDef.OKGraySmall.If(ix == tchCaseIndex).ToBitmap(BaseControl.ComboBoxItemIconSize), ToStringConverter_TreatmentHeader(tchx), tchx));
                                _cbTreatmentHeader.Items_Add(Resources.Icons.PreDef.User1.ToBitmap(BaseControl.ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.OverlayCrossRed.ToBitmap(BaseControl.ComboBoxItemIconSize)), "<None>", new TreatmentHeader());
                                _cbTreatmentHeader.Items_Add(Resources.Icons.PreDef.UserGroup2.ToBitmap(BaseControl.ComboBoxItemIconSize), "<Edit patient data>", new Action(TreatmentHeaderEdit));
                                if (tchCaseIndex < 0) tchCaseIndex = 0;
                                _cbTreatmentHeader.SelectedIndex = tchCaseIndex;

                            }
                            // Places the combo over the node; the early return leaves the combos
                            // handled further down as they are.
                            tv_CaseTree_Control_Bounds(_cbTreatmentHeader, tvhti.Node);
                            return;
                        }
                        _cbTreatmentHeader.Visible = false;

                        if (tvhti.Node is TreeNodeWithObject<TreatmentCaseHeader> && _showTreatmentCaseHeaderComboBox)
                        {
                            if (_cbTreatmentCaseHeader.Items.Count == 0)
                            {
                                TreatmentCaseHeader[] treatmentCaseHeaderArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
                                // Headers whose display text equals the empty-header text are
                                // dropped before the list is built and before the current header
                                // is looked up.
                                treatmentCaseHeaderArray = treatmentCaseHeaderArray.Filter(tchx => ToStringConverter_TreatmentCaseHeader(tchx) != TxtTreatmentCaseHeaderEmpty);
                                TreatmentCaseHeader tchCase = _treatmentCase.Header;
                                Int32 tchCaseIndex = treatmentCaseHeaderArray.IndexOf(tchCase);
                                _cbTreatmentCaseHeader.Items.Clear();
                                if (tchCaseIndex < 0)
                                    if (!TreatmentCaseHeader.IsNullValue(tchCase))
                                        _cbTreatmentCaseHeader.Items_Add(Resources.Icons.PreDef.OKGraySmall.ToBitmap(BaseControl.ComboBoxItemIconSize), ToStringConverter_TreatmentCaseHeader(tchCase), tchCase);
                                treatmentCaseHeaderArray.Iterate((tchx, ix) => _cbTreatmentCaseHeader.Items_Add(Resources.Icons.PreDef.OKGraySmall.If(ix == tchCaseIndex).ToBitmap(BaseControl.ComboBoxItemIconSize), ToStringConverter_TreatmentCaseHeader(tchx), tchx));
                                _cbTreatmentCaseHeader.Items_Add(Resources.Icons.PreDef.Radiation.ToBitmap(BaseControl.ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.OverlayCrossRed.ToBitmap(BaseControl.ComboBoxItemIconSize)), "<None>", new TreatmentCaseHeader());
                                _cbTreatmentCaseHeader.Items_Add(Resources.Icons.PreDef.RadiationMultiple.ToBitmap(BaseControl.ComboBoxItemIconSize), "<Edit case data>", new Action(TreatmentCaseHeaderEdit));
                                if (tchCaseIndex < 0) tchCaseIndex = 0;
                                _cbTreatmentCaseHeader.SelectedIndex = tchCaseIndex;
                            }
                            tv_CaseTree_Control_Bounds(_cbTreatmentCaseHeader, tvhti.Node);
                            return;
                        }
                        _cbTreatmentCaseHeader.Visible = false;

                        if (tvhti.Node is TreeNodeWithObject<TreatmentDependence>)
                        {
                            // Unlike the other combos, this one is rebuilt whenever a different
                            // dependence node is hovered, and _cbDependenceNode records the node
                            // it was built for.
                            if (!ReferenceEquals(_cbDependenceNode, tvhti.Node))
                            {
                                _cbDependenceNode = tvhti.Node as TreeNodeWithObject<TreatmentDependence>;

                                // The owning treatment-object node is the parent or the
                                // grandparent; if neither is one, an error is reported and nothing
                                // is shown.
                                TreeNodeWithTreatmentObject parentNode = _cbDependenceNode.Parent as TreeNodeWithTreatmentObject;
                                if (parentNode == null)
                                    parentNode = _cbDependenceNode.Parent.Parent as TreeNodeWithTreatmentObject;
                                if (parentNode == null)
                                {
                                    ExceptionRequest(GetType().Name + ".TreeNodeShowComboBoxEventHandler: ParentNode cannot be null, SelectorNode = '" + _cbDependenceNode.Text + "'.");
                                    return;
                                }

                                ITreatmentObject obj = parentNode.TObj;
                                // Lists the case objects that can be assigned to the required
                                // type. The current object is selected by its position in that
                                // list, which is -1 when it is absent.
                                ITreatmentObject[] objRange = _treatmentCase.TreatmentObjectsAssignable(_cbDependenceNode.Object.TypeRequired);
                                _cbDependence.Items.Clear();
                                objRange.Iterate(tox => _cbDependence.Items_Add(tox.GetType().DisplayIcon().ToBitmap(BaseControl.ComboBoxItemIconSize), ToStringConverter_ITreatmentObject(tox), tox));
                                _cbDependence.SelectedIndex = objRange.IndexOf(_cbDependenceNode.Object.Obj);
                            }
                            tv_CaseTree_Control_Bounds(_cbDependence, tvhti.Node);
                            return;
                        }
                        _cbDependence.Visible = false;



                        // The object and case management nodes are matched by reference. Both
                        // checks run, so each combo is shown or hidden on its own.
                        if (ReferenceEquals(tvhti.Node, _nodeTreatmentObjectManagement))
                        {
                            if (_cbAddTreatmentObject.Items.Count == 0)
                            {
                                // Lists the object types without the exclude attribute, then an
                                // action to open an object from file.
                                TypeLoaderWinCtrl.NamedType[] types = TreatmentObjectTypes.Types.Filter(ntx => !ntx.Type.AttributeAssigned<TreatmentObjectExcludeAttribute>());
                                types.Iterate(ntx => _cbAddTreatmentObject.Items_Add(ntx.Type.DisplayIcon().ToBitmap(BaseControl.ComboBoxItemIconSize), ntx.DisplayName, ntx));
                                _cbAddTreatmentObject.Items_Add(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(BaseControl.ComboBoxItemIconSize), "<Open case object from file>", new Action(OpenTreatmentObject));
                                if (_cbAddTreatmentObject.Items.Count > 0)
                                {
                                    _cbAddTreatmentObject.SelectedIndex = 0;
                                }
                            }
                            tv_CaseTree_Control_Bounds(_cbAddTreatmentObject, tvhti.Node);
                        }
                        else
                            _cbAddTreatmentObject.Visible = false;


                        if (ReferenceEquals(tvhti.Node, _nodeTreatmentCaseManagement))
                        {
                            if (_cbNewTreatmentCase.Items.Count == 0)
                            {
                                // Lists the templates, then an empty-case action. The same-types
                                // option is added only if the case held objects when the list was
                                // first built, since the list is not rebuilt later. The
                                // open-from-file action comes last, and index 0 is selected.
                                TreatmentCaseTemplateColl.TreatmentCaseTemplates.Iterate(tctx => _cbNewTreatmentCase.Items_Add(tctx.Name, tctx));
                                _cbNewTreatmentCase.Items_Add(Resources.Icons.PreDef.New1.ToBitmap(BaseControl.ComboBoxItemIconSize), "<New (empty) case>", new Action(NewTreatmentCase));
                                if (TreatmentCase.TObj.Length > 0)
                                {
                                    _cbNewTreatmentCase.Items_Add(Resources.Icons.PreDef.New1.ToBitmap(BaseControl.ComboBoxItemIconSize).MakeTransparent(0.8f).Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(BaseControl.ComboBoxItemIconSize)), "<New case with same type objects>", new Action(
                                        () =>
                                        {
                                            try
                                            {
                                                // With unsaved changes, Yes saves first and stops if
                                                // the save does not succeed, Cancel stops, and any
                                                // other answer goes on without saving.
                                                if (TreatmentCase.DataChanged)
                                                {
                                                    switch (TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveMessageBox(TreatmentCase))
                                                    {
                                                        case DialogResult.Yes:
                                                            if (!TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveWithDialog(TreatmentCase, this))
                                                                return;
                                                            break;

                                                        case DialogResult.Cancel:
                                                            return;
                                                    }
                                                }

                                                // The new case gets one new object of each type in
                                                // the old case, in the same order. The data of the
                                                // old objects is not carried over.
                                                TreatmentCase tchNew = new TreatmentCase();
                                                ITreatmentObject[] objRetained = TreatmentCase.TObj;
                                                for (Int32 tx = 0; tx < objRetained.Length; tx++)
                                                    tchNew.TObjAdd(objRetained[tx].GetType());
                                                ProgressStatusRequest("New case created, " + objRetained.Length.ToLongString() + " object" + objRetained.Length.IsPlural("s") + " added.");
                                                TreatmentCase = tchNew;
                                            }
                                            catch (Exception ex)
                                            {
                                                ExceptionRequest(GetType().Name + ".TreeNodeShowComboBoxEventHandler: Exception assigning case with same type objects.", ex);
                                            }
                                        }
                                    ));
                                }
                                _cbNewTreatmentCase.Items_Add(Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(BaseControl.ComboBoxItemIconSize), "<Open case from file>", new Action(OpenTreatmentCase));
                                _cbNewTreatmentCase.SelectedIndex = 0;
                            }
                            tv_CaseTree_Control_Bounds(_cbNewTreatmentCase, tvhti.Node);
                        }
                        else
                            _cbNewTreatmentCase.Visible = false;
                        return;
                    }
                // Reached when there is no node under the mouse or the node fails the bounds
                // checks.
                cb_XXX_Hide();
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".TreeNodeShowComboBoxEventHandler: Exception assigning ComboBox data.", ex);
            }
            finally
            {
                _treeNodeShowComboBoxEventHandlerActive = false;
            }
        }

        /// <summary>
        /// Searches the tree for the node whose TObj is the same instance as obj, and returns null
        /// when no such node exists.
        /// </summary>
        private TreeNodeWithTreatmentObject DataNodeFromTreatmentCaseTObj(ITreatmentObject obj)
        {
            return _tvCaseTree.Nodes.FindNode(10, tnx =>
            {
                if (tnx is TreeNodeWithTreatmentObject)
                    return ReferenceEquals((tnx as TreeNodeWithTreatmentObject).TObj, obj);
                else
                    return false;
            }) as TreeNodeWithTreatmentObject;
        }

        /// <summary>
        /// During a full case-tree update the pending list is cleared instead of extended.
        /// Otherwise obj is added once, with duplicates skipped, and the updater is invalidated so
        /// its validation event runs later. Both steps happen under the lock shared with the
        /// validation event.
        /// </summary>
        private void NodeUpdater_TObjChanged_Add(ITreatmentObject obj)
        {
            if (_updateCaseTreeActive)
            {
                _nodeUpdaterTObjChanged = new ITreatmentObject[0];
            }
            else
            {
                lock (_nodeUpdaterAccessLock)
                {
                    if (_nodeUpdaterTObjChanged.IndexOf(obj) < 0)
                        _nodeUpdaterTObjChanged = _nodeUpdaterTObjChanged.Append(obj);
                    _esNodeUpdater.Invalidate();
                }
            }
        }

        /// <summary>
        /// While a full update is running, the updater invalidates itself again so the refresh is
        /// retried later.
        /// </summary>
        private void es_NodeUpdater_ValidationEvent(Object sender, EventArgs args)
        {
            if (_updateCaseTreeActive)
            {
                _esNodeUpdater.Invalidate();
            }
            else
            {
                TreeNodeWithTreatmentObject[] nodes = null;
                // The queued objects are mapped to nodes under the lock. The queue itself is left
                // as is; it is emptied only by NodeUpdater_TObjChanged_Add during a full tree
                // update.
                lock (_nodeUpdaterAccessLock)
                {
                    nodes = _nodeUpdaterTObjChanged.Convert(tox => DataNodeFromTreatmentCaseTObj(tox));
                }
                // The node refresh runs through InvokeSmart on the control's thread; any error is
                // reported with the names of the nodes involved.
                InvokeSmart(new EventHandler((a, b) =>
                {
                    TreeNodeWithTreatmentObject[] localNodes = nodes;
                    try
                    {
                        localNodes.Iterate(nox => RefreshTreeNode(nox, 5));
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(GetType().Name + ".NodeUpdater_Worker: Exception updating treatment object nodes - Nodes = " + localNodes.Convert(nox => nox.Name).Concat(" / ") + ".", ex);
                    }
                }));
            }
        }
        #endregion
    }
}
