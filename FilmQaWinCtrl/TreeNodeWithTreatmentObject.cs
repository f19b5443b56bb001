/*
 * Tree node that carries a non-null treatment object and keeps its tool tip in step with it. The
 * constructor hooks one handler to four change events and sets the tool tip at once, and Dispose
 * unhooks the same four. Tool tip text falls back from the object's Description to its type's
 * Description, then to its type's DisplayName. A note is appended when not all dependencies are
 * assigned.
 */
using System;
using System.Windows.Forms;
using BasicsWinCtrl;
using Basics;
namespace FilmQaWinCtrl
  {
  public class TreeNodeWithTreatmentObject : TreeNode, IDisposable
    {
    public const string Node_Name_Object = "Object";

    ITreatmentObject TObj_;
    public ITreatmentObject TObj {get{return TObj_;}}

    /// <summary>
    /// TObj is dereferenced here before the other constructor's null check runs. The display-name
    /// text is then replaced by TObj.Name.
    /// </summary>
    public TreeNodeWithTreatmentObject(ITreatmentObject TObj, int ImageIndex) : this(TObj.GetType().DisplayName(), TObj, ImageIndex)
      {        
      }

    public TreeNodeWithTreatmentObject(string Text, ITreatmentObject TObj, int ImageIndex): base(Text, ImageIndex, ImageIndex)
      {
      if(TObj==null) throw new Exception("TreeNodeWithTreatmentObject.ctor: ITreatmentObject object cannot be null.");
      TObj_ = TObj;

      TObj.ContentChanged += TObj_UpdateToolTipText;
      TObj.DependenceChanged += TObj_UpdateToolTipText;
      TObj.DependenceObjectChanged += TObj_UpdateToolTipText;
      TObj.DependenceObjectContentChanged += TObj_UpdateToolTipText;
      TObj_UpdateToolTipText(TObj, EventArgs.Empty);

      // The constant Name lets callers find these nodes by the key "Object".
      Text = TObj.Name;
      Name = Node_Name_Object;
      }
    ~TreeNodeWithTreatmentObject()
      {
      Dispose();
      }

    #region IDisposable Members
    /// <summary> Releases the resources used by the widget without 
    /// waiting for the garbage collecter.</summary>
    public void Dispose()
      {
      TObj.ContentChanged -= TObj_UpdateToolTipText;
      TObj.DependenceChanged -= TObj_UpdateToolTipText;
      TObj.DependenceObjectChanged -= TObj_UpdateToolTipText;
      TObj.DependenceObjectContentChanged -= TObj_UpdateToolTipText;

      GC.SuppressFinalize(this); //dont need the destructor beacuse all resource treatment objects were released before.
      }
    #endregion

    void TObj_UpdateToolTipText(object sender, EventArgs e)
      {
      string Description=string.Empty;
      try
        {
        // A throwing Description getter is swallowed, leaving the empty string so that the
        // type-based fallbacks apply.
        Description = TObj.Description;
        }
      catch{}
      if(Description.IsNullOrEmpty()) Description = TObj.GetType().Description();
      if(Description.IsNullOrEmpty()) Description = TObj.GetType().DisplayName();

      if(!TObj.Dependence_AllAssigned)
        Description += "\nData dependencies are not utterly assigned.";

      // Sets the tool tip through Invoke when the created TreeView needs marshaling. Otherwise,
      // including when the node is not in a tree, it sets it directly.
      if(TreeView!= null&&TreeView.Created&&TreeView.InvokeRequired)
        TreeView.Invoke(new EventHandler((ss,ee)=>ToolTipText = Description));
      else
        ToolTipText = Description;
      }
    }
  }
