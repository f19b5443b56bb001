using Basics;
using BasicsWinCtrl;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace FilmQaWinCtrl
	{
	public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
		{
		/// <summary>
		/// Menu of the plain nodes: a treatment object node offers the object's own items, copy,
		/// save and remove; the case description nodes the header edit items; the case management
		/// nodes the removed objects. The default items follow. CancelEventArgs.Cancel = true does
		/// not open the menu.
		/// </summary>
		private void this_ContextMenuStrip_Node_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();
			TreeNode node = HitTestMousePosition().Node;
			ITreatmentObject to = (node as TreeNodeWithTreatmentObject)?.TObj;

			if(to != null)
				{
				if(to is IContextMenuStripItemsRef)
					{
					ToolStripItem[] toolStripItems = (to as IContextMenuStripItemsRef).ContextMenuStripItems();
					if(!toolStripItems.IsNullOrEmpty())
						toolStripItemCollection.AddRange(toolStripItems);
					}
				toolStripItemCollection.SeparatorAddIfNonEmpty();
				toolStripItemCollection.Add(CopyTreatmentObjectToolStripMenuItem(to));
				toolStripItemCollection.Add(SaveAsTreatmentObjectToolStripMenuItem(to));
				toolStripItemCollection.Add(RemoveTreatmentObjectToolStripMenuItem(to));
				}
			else if(node != null && (node == _nodeCaseDescription || node == _nodeTreatmentHeader || node == _nodeTreatmentCaseHeader))
				AddMenuItem_TreatmentHeaders(toolStripItemCollection, -1);
			else if(node != null && (node.Name == NodeNameCaseManagement || node == _nodeTreatmentObjectManagement))
				AddMenuItem_RecoverRemovedObject(toolStripItemCollection, -1);

			// Expand is offered here only when the button bar is hidden, as in the tree's own menu.
			if(ShowButtonBar == false)
				{
				toolStripItemCollection.SeparatorAddIfNonEmpty();
				AddMenuItem_ExpandCollaps(toolStripItemCollection, -1);
				}

			AddMenuItem_Defaults(toolStripItemCollection);

			// The treatment object and then external subscribers may add items or set Cancel.
			to?.TreatmentObject_ContextMenuStrip_Opening(sender, e);
			ContextMenuStripNodeOpening?.Invoke(sender, e);

			toolStripItemCollection.SeparatorRemoveAllOdds();
			if(toolStripItemCollection.Count == 0) // implicitly cancels
				e.Cancel = true;
			}

		/// <summary>
		/// Inserts the case tree options, as a submenu or, when AddAsSubmenu is false, directly
		/// into tsic. Returns the number of items added.
		/// </summary>
		public int AddMenuItem_Options(ToolStripItemCollection tsic, bool AddAsSubmenu)
			{
			int num = tsic.Count;

			ToolStripMenuItem miOptions = ToolStripMenuItemNew(
				ToolStripMenuItemText_Options_Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), ToolStripMenuItemText_Options);
			miOptions.DropDownItems.Add(ToolStripMenuItemNew("Show button bar", (ss, ee) => ShowButtonBar = !ShowButtonBar, ShowButtonBar));
			miOptions.DropDownItems.Add(ToolStripMenuItemNew("Show tool type specific icons", (ss, ee) => ShowToolTypeSpecificIcon = !ShowToolTypeSpecificIcon, ShowToolTypeSpecificIcon));
			miOptions.DropDownItems.Add(ToolStripMenuItemNew("Show title nodes", (ss, ee) => ShowTitleNodeAll = !ShowTitleNodeAll, ShowTitleNodeAll));

			if(AddAsSubmenu)
				tsic.Add(miOptions);
			else
				tsic.AddRange(miOptions.DropDownItems.RemoveAll());

			return tsic.Count - num;
			}

		private ToolStripMenuItem CopyTreatmentObjectToolStripMenuItem(ITreatmentObject treatmentObject)
			{
			string name = treatmentObject.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DocDouble.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Copy case object '" + name + "'",
				((a, b) =>
					{
						try
							{
							// Pasted again through "Paste treatment object".
							Clipboard.SetDataObject(treatmentObject.ToDataObject(), true);
							ProgressStatusRequest("'" + name + "' object copied to clipboard.");
							}
						catch(Exception ex)
							{
							ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_Node_Opening: Exception copying case object to clipboard.", ex);
							}
					}));
			}

		/// <summary>
		/// ToolStripMenuItem to remove the treatment object from the case; "Recover removed object"
		/// of the case management nodes adds it again.
		/// </summary>
		private ToolStripMenuItem RemoveTreatmentObjectToolStripMenuItem(ITreatmentObject treatmentObject)
			{
			string name = treatmentObject.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DeleteRed.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Remove case object '" + name + "'",
				((a, b) =>
					{
						try
							{
							TreatmentObjectRemove(treatmentObject);
							UpdateCaseTree(false);
							}
						catch(Exception ex)
							{
							ExceptionRequest(GetType().Name + ".RemoveTreatmentObjectToolStripMenuItem: Exception removing case object '" + name + "'.", ex);
							}
					}));
			}

		/// <summary>
		/// ToolStripMenuItem to save the treatment object to a case object file, which
		/// "Open case object from file" reads back; disabled without an object.
		/// </summary>
		private ToolStripMenuItem SaveAsTreatmentObjectToolStripMenuItem(ITreatmentObject treatmentObject)
			{
			string name = treatmentObject != null ? treatmentObject.Name.DefaultIfEmpty("unnamed") : "unnamed";
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Save case object '" + name + "' as ...",
				((a, b) =>
					{
						try
							{
							SaveFileDialog sfd = FileDialogsFilmQa.TreatmentObjectFileSaveDialog;
							sfd.FileName = FileDialogsFilmQa.TreatmentObjectFileNameDefault(treatmentObject);
							if(sfd.ShowDialog() == DialogResult.OK)
								{
								RecurSerializable.SerializeToFile(sfd.FileName, treatmentObject);
								sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
								ProgressStatusRequest("'" + name + "' object saved.");
								}
							}
						catch(Exception ex)
							{
							ExceptionRequest(GetType().Name + ".SaveAsTreatmentObjectToolStripMenuItem: Exception saving case object '" + name + "'.", ex);
							}
					}), false, // dTS
				enabled: treatmentObject != null);
			}
		}
	}
