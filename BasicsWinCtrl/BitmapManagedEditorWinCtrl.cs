/*
 * Shows an image in a scaled view with its region and point overlays, next to one tab per tool,
 * and routes mouse input on the image area to the tool on the selected tab. Setting BitmapManaged
 * subscribes to the image's change events, passes the image to every tool and refreshes the view;
 * later changes to pixels, frames or fiducials refresh it again. Setting StandardToolTypes filters
 * the types and rebuilds all tool panels. The editor's view state and tool list are saved and
 * restored under prefixed keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The image viewer and editor: the image with its regions and points, scaled and scrolled, and
  /// the tool panels (information, regions, points, isocentre, registration, filter, export) that
  /// work on it; clicks and drags on the image go to the selected tool.
  /// </summary>
  public class BitmapManagedEditorWinCtrl : BaseControl, IBitmapManagedRef, IRecurSerializable
  {
    /// <summary>The tools of a new editor.</summary>
    public static Type[] StandardToolTypesDefault => new[]
    {
      typeof(BitmapManagedTool_BitmapInformation), typeof(BitmapManagedTool_BitmapRegionSelector), typeof(BitmapManagedTool_BitmapPointSelector),
      typeof(BitmapManagedTool_IsoCenter), typeof(BitmapManagedTool_Registration), typeof(BitmapManagedTool_BitmapFilter), typeof(BitmapManagedTool_BitmapExporter),
    };

    /// <summary>
    /// FixedPanel.Panel2 keeps the tool panel's width when the editor is resized, so only the image
    /// pane grows.
    /// </summary>
    private readonly SplitContainer Split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
    private readonly ImageWinCtrl View = new ImageWinCtrl { Dock = DockStyle.Fill, AutoFitMode = BitmapManagedTool_AutoFitModes.Fit };
    private readonly TabControl ToolTabs = new TabControl { Dock = DockStyle.Fill };
    private readonly List<BitmapManagedToolBase> Tools = new List<BitmapManagedToolBase>();
    private Control EmptyCtrl;
    private PointF DragFrom;
    /// <summary>
    /// Set by a left-button press; MouseUp reads it to tell a drag from a click.
    /// </summary>
    private bool Dragging;

    public BitmapManagedEditorWinCtrl() : this(true) { }

    /// <summary>An editor; ShowTools shows the tool panels beside the image.</summary>
    public BitmapManagedEditorWinCtrl(bool ShowTools)
    {
      Split.Panel1.Controls.Add(View);
      Split.Panel2.Controls.Add(ToolTabs);
      Split.Panel2Collapsed = !ShowTools;
      Controls.Add(Split);
      ImageAreaControl A = ImageArea;
      A.OverlayDraggingAllowed = false;
      A.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { DragFrom = A.ClientToImage(e.Location); Dragging = true; } };
      A.MouseUp += (s, e) =>
      {
        PointF p = A.ClientToImage(e.Location);
        BitmapManagedToolBase T = ToolSelected;
        bool used = false;
        // A release more than 2 image units from the press in x or y counts as a drag, otherwise
        // as a click; e.g. press at (10,10) and release at (11,12) is a click. Other buttons never
        // set Dragging, so they always click. The view is redrawn only if the tool reports that it
        // used the input.
        if (Dragging && T != null && (Math.Abs(p.X - DragFrom.X) > 2 || Math.Abs(p.Y - DragFrom.Y) > 2)) used = T.ImageDrag(DragFrom, p);
        else if (T != null) used = T.ImageClick(p, e.Button);
        Dragging = false;
        if (used) UpdateView();
      };
      View.ContextMenuStrip_Opening += (s, e) => ContextMenuStrip_Image_Opening?.Invoke(s, e);
      // This is set last, after the image area is wired, so the tools built here receive it.
      StandardToolTypes = StandardToolTypesDefault;
    }

    private ImageAreaControl ImageArea
    {
      // Searches View's children and their children and returns the first ImageAreaControl found,
      // or null.
      get { foreach (Control c in View.Controls) foreach (Control cc in c.Controls) if (cc is ImageAreaControl) return (ImageAreaControl)cc; return null; }
    }

    /// <summary>
    /// The tool is the first control on the selected tab, where ResetTools places it.
    /// </summary>
    private BitmapManagedToolBase ToolSelected => ToolTabs.SelectedTab != null && ToolTabs.SelectedTab.Controls.Count > 0 ? ToolTabs.SelectedTab.Controls[0] as BitmapManagedToolBase : null;

    #region Image

    private BitmapManaged BitmapManaged_;
    public BitmapManaged BitmapManaged
    {
      get { return BitmapManaged_; }
      set
      {
        // The old image's handlers are removed before the new ones are added, so changes to an
        // image no longer shown do not refresh the view.
        if (BitmapManaged_ != null) { BitmapManaged_.BitmapChanged -= BitmapManaged_Changed; BitmapManaged_.FramesChanged -= BitmapManaged_Changed; BitmapManaged_.FiducialsChanged -= BitmapManaged_Changed; }
        BitmapManaged_ = value;
        if (BitmapManaged_ != null) { BitmapManaged_.BitmapChanged += BitmapManaged_Changed; BitmapManaged_.FramesChanged += BitmapManaged_Changed; BitmapManaged_.FiducialsChanged += BitmapManaged_Changed; }
        // Tools get the new image before the view refresh and before the BitmapManagedChanged
        // event.
        foreach (BitmapManagedToolBase t in Tools) t.BitmapManaged = value;
        UpdateView();
        BitmapManagedChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler BitmapManagedChanged;

    private void BitmapManaged_Changed(object sender, EventArgs e) { UpdateView(); }

    private void UpdateView()
    {
      View.Image = BitmapManaged_.IsNotNullOrEmpty() ? BitmapManaged_.Bitmap : null;
      ImageAreaControl A = ImageArea;
      // With no image, the overlays get empty arrays rather than null.
      A.Frames = BitmapManaged_ != null ? ~BitmapManaged_.Frames : new BitmapRegionSelector[0];
      A.Points = BitmapManaged_ != null ? ~BitmapManaged_.Fiducials : new BitmapPointSelector[0];
      A.Invalidate();
    }

    public event CancelEventHandler ContextMenuStrip_Image_Opening;

    #endregion

    #region Tools

    private Type[] StandardToolTypes_ = new Type[0];
    /// <summary>The tools shown, in order.</summary>
    public Type[] StandardToolTypes
    {
      // Returns a copy, so callers cannot alter the array behind the setter's filter.
      get { return (Type[])StandardToolTypes_.Clone(); }
      set
      {
        // Keeps only tool types, and only those in the available list when one has been set; null
        // gives no tools. Every set rebuilds all panels.
        StandardToolTypes_ = Array.FindAll(value ?? new Type[0], t => typeof(BitmapManagedToolBase).IsAssignableFrom(t) && (StandardToolTypesAvailable_ == null || Array.IndexOf(StandardToolTypesAvailable_, t) >= 0));
        ResetTools();
      }
    }

    private Type[] StandardToolTypesAvailable_;
    /// <summary>The tools the user may show.</summary>
    public Type[] StandardToolTypesAvailable
    {
      // When unset, the default tools are reported, while the setter's filter then admits any tool
      // type.
      get { return StandardToolTypesAvailable_ ?? StandardToolTypesDefault; }
      set { StandardToolTypesAvailable_ = value; }
    }

    /// <summary>Whether the tools shown are saved with the editor's settings.</summary>
    public bool StandardToolTypesSerialize { get; set; }

    /// <summary>The tool of the type, null if it is not shown.</summary>
    public T Tool<T>() where T : BitmapManagedToolBase
    { return Tools.Find(t => t is T) as T; }

    /// <summary>Rebuilds the tool panels of StandardToolTypes.</summary>
    public void ResetTools()
    {
      ToolTabs.TabPages.Clear();
      // Old tools are disposed after their tabs are removed and before new ones are created, so
      // Tool<T>() finds only the new ones.
      foreach (BitmapManagedToolBase t in Tools) t.Dispose();
      Tools.Clear();
      foreach (Type T in StandardToolTypes_)
      {
        BitmapManagedToolBase t = (BitmapManagedToolBase)Activator.CreateInstance(T);
        t.ImageArea = ImageArea;
        t.BitmapManaged = BitmapManaged_;
        Tools.Add(t);
        // The tab title drops the prefix and every "Bitmap", e.g.
        // BitmapManagedTool_BitmapRegionSelector becomes "RegionSelector".
        TabPage P = new TabPage(T.Name.Replace("BitmapManagedTool_", string.Empty).Replace("Bitmap", string.Empty));
        P.Controls.Add(t);
        ToolTabs.TabPages.Add(P);
      }
    }

    #endregion

    #region Empty state

    /// <summary>Shows the empty-state control (FilmQa's EmptyWinCtrl, found by its type name) in place of the image.</summary>
    public void ShowEmptyState()
    {
      if (EmptyCtrl == null)
      {
        // Created only once; the type is looked up by name in this assembly, with a centred label
        // as the fallback.
        Type T = GetType().Assembly.GetType("FilmQaWinCtrl.EmptyWinCtrl");
        EmptyCtrl = T != null ? Activator.CreateInstance(T) as Control : new Label { Text = "No image", TextAlign = ContentAlignment.MiddleCenter };
        EmptyCtrl.Dock = DockStyle.Fill;
        Controls.Add(EmptyCtrl);
      }
      EmptyCtrl.Visible = true;
      // Brought to the front so it covers the split view.
      EmptyCtrl.BringToFront();
    }

    public void HideEmptyState()
    { if (EmptyCtrl != null) EmptyCtrl.Visible = false; }

    #endregion

    /// <summary>
    /// Editor tool that keeps the image's earlier versions (pixels and image context, up to
    /// LengthMax) as they change, and restores a chosen one.
    /// </summary>
    public class ImageTool_ConfigurationHistory : BitmapManagedToolBase
    {
      public int LengthMax { get; set; } = 10;
      /// <summary>
      /// Ordered newest first; each key is the time and image name, shown in List at the same
      /// index.
      /// </summary>
      private readonly List<KeyValuePair<string, BitmapManaged>> History = new List<KeyValuePair<string, BitmapManaged>>();
      private readonly ListBox List = new ListBox { Dock = DockStyle.Fill };
      private BitmapManaged Current;
      /// <summary>
      /// While set, UpdateData records no entry, so the change a restore makes is not itself added
      /// to the history.
      /// </summary>
      private bool Restoring;

      public ImageTool_ConfigurationHistory()
      {
        Button Restore = new Button { Text = "Restore selected version", Dock = DockStyle.Bottom };
        Restore.Click += (s, e) =>
        {
          int i = List.SelectedIndex;
          if (i < 0 || i >= History.Count || BitmapManaged == null) return;
          Restoring = true;
          // A clone of the stored context is passed, so the history entry keeps its own context.
          try { BitmapManaged.CopyFrom(History[i].Value.Bitmap64, (ImageContext)History[i].Value.ImageContext.Clone()); }
          finally { Restoring = false; }
        };
        Controls.Add(List);
        Controls.Add(Restore);
      }

      protected override void UpdateData()
      {
        // Switching to another image starts an empty history.
        if (!ReferenceEquals(Current, BitmapManaged)) { History.Clear(); Current = BitmapManaged; }
        if (!Restoring && BitmapManaged.IsNotNullOrEmpty())
        {
          History.Insert(0, new KeyValuePair<string, BitmapManaged>(DateTime.Now.ToString("HH:mm:ss") + " " + BitmapManaged.Name, new BitmapManaged(BitmapManaged)));
          // Beyond LengthMax, the oldest entry is dropped.
          if (History.Count > LengthMax) History.RemoveAt(History.Count - 1);
        }
        List.Items.Clear();
        foreach (var h in History) List.Items.Add(h.Key);
      }
    }

    /// <summary>"min - max" of a range in the unit, as the editor shows ranges.</summary>
    public static string ToStringConverter_Range(IRangeScalar Range, IUnitCast UnitCast)
    { return BitmapManaged.ToStringConverter_Range(Range, UnitCast); }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // The keys are the prefix plus "_0" (a constant 0), "_1" (the view's state) and "_2" (the
      // full names of the tool types, or null when they are not saved).
      info.AddValue(prefix + "0", 0);
      View.GetObjectData(prefix + "1", info, context);
      info.AddValue(prefix + "2", StandardToolTypesSerialize ? Array.ConvertAll(StandardToolTypes_, t => t.FullName) : null);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      View.SetObjectData(prefix + "1", info, context);
      // The "_0" entry is not read.
      string[] T = info.GetValue(prefix + "2", typeof(string[])) as string[];
      // Tool types are restored only when StandardToolTypesSerialize is set on this editor; names
      // not found in this assembly are dropped, and the setter filters the rest.
      if (T != null && StandardToolTypesSerialize)
        StandardToolTypes = Array.FindAll(Array.ConvertAll(T, n => GetType().Assembly.GetType(n)), t => t != null);
    }
  }
}
