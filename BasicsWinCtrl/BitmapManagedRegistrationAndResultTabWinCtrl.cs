/*
 * Combines the registration control and the comparison result controls in a tab strip, below a
 * mapping button and the mapping's parameter panel. Each tab's control is attached through its
 * factory when the tab is first selected. A comparer control receives the images, the displayed
 * registration, the mapping and the reference frame through AssignResults. A change of the
 * projected registrant, of the frame, of the mapping or of a mapping parameter goes through
 * UpdateResults. UpdateResults reassigns every comparer already attached and raises
 * ComparisonMapChanged. Pause is passed down to the children, and serialization stores the
 * registration state and the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The image comparer's panel: the registration of the client (e.g. the film dose map) to the
  /// reference (e.g. the plan) and the tabs of the comparison results (map, profile, histograms,
  /// ...), which are computed from the registered client and the comparison mapping. Tabs made
  /// with TabControlAppend are created when first shown.
  /// </summary>
  public class BitmapManagedRegistrationAndResultTabWinCtrl : BaseControl, IPausable, IRecurSerializable
  {
    private readonly TabWinCtrl Tabs = new TabWinCtrl { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds one factory per page. CreateTab uses it only while the page's ClientControl is null,
    /// so a page is never filled twice.
    /// </summary>
    private readonly Dictionary<TabPageWinCtrl, Func<Control>> Factories = new Dictionary<TabPageWinCtrl, Func<Control>>();
    /// <summary>
    /// Its change handler in the constructor is the path by which a user's choice reaches
    /// BitmapComparerMapping.
    /// </summary>
    private readonly BitmapComparerMappingButtonWinCtrl bt_Mapping = new BitmapComparerMappingButtonWinCtrl { Dock = DockStyle.Top, Height = 24 };

    /// <summary>
    /// These result controls are created together with the panel. The factories return these same
    /// instances, so a tab's first selection only attaches its control.
    /// </summary>
    public BitmapManagedRegistrationWinCtrl WinCtrlRegistration { get; } = new BitmapManagedRegistrationWinCtrl();
    public BitmapManagedComparerIsoMapWinCtrl WinTabCtrlMap { get; } = new BitmapManagedComparerIsoMapWinCtrl();
    public BitmapManagedComparerProfileWinCtrl WinTabCtrlProfile { get; } = new BitmapManagedComparerProfileWinCtrl();
    public BitmapManagedComparerHistogramWinCtrl WinTabCtrlHistogram { get; } = new BitmapManagedComparerHistogramWinCtrl();

    public BitmapManagedRegistrationAndResultTabWinCtrl()
    {
      // Tabs is added before the button because WinForms docks the last-added controls first. The
      // button therefore takes the top and Tabs fills the rest.
      Controls.Add(Tabs);
      Controls.Add(bt_Mapping);
      TabControlAppend<Control>(() => WinCtrlRegistration, Resources.Icons.Get("Registration"), "Registration");
      TabControlAppend<Control>(() => WinTabCtrlMap, Resources.Icons.Get("ComparerMap"), "Comparison map");
      TabControlAppend<Control>(() => WinTabCtrlProfile, Resources.Icons.Get("Profile"), "Profile");
      TabControlAppend<Control>(() => WinTabCtrlHistogram, Resources.Icons.Get("Histogram"), "Histogram");
      // Creating the tab before raising the event means listeners already find the selected page
      // filled.
      Tabs.SelectedIndexChanged += (s, e) => { CreateTab(Tabs.SelectedIndex); TabControlSelectedTabPosChanged?.Invoke(this, EventArgs.Empty); };
      // The first tab is created directly here, so it is filled without a selection change.
      CreateTab(0);
      WinCtrlRegistration.BitmapManagedRegistrantProjectedChanged += (s, e) => { UpdateResults(); BitmapManagedRegistrantProjectedChanged?.Invoke(this, EventArgs.Empty); };
      WinCtrlRegistration.BitmapManagedReferenceSelectionFrameChanged += (s, e) => UpdateResults();
      WinCtrlRegistration.BitmapManagedReferenceSelectionFrameFrameChanged += (s, e) => UpdateResults();
      // The profile tab gets the path drawn on the reference.
      WinCtrlRegistration.BitmapPathSelectorChanged += (s, e) => { WinTabCtrlProfile.BitmapPathSelector = WinCtrlRegistration.BitmapPathSelector; WinTabCtrlProfile.Invalidate(); };
      bt_Mapping.BitmapComparerMappingChanged += (s, e) =>
      {
        // A button mapping the same as the current one is ignored. This keeps the setter, which
        // also sets the button, from running again for the same mapping.
        if (BitmapComparerMapping_ != null && bt_Mapping.BitmapComparerMapping != null && bt_Mapping.BitmapComparerMapping.SameAs(BitmapComparerMapping_)) return;
        BitmapComparerMapping = bt_Mapping.BitmapComparerMapping;
      };
      // Starts from whatever mapping the button holds, which may be null.
      BitmapComparerMapping = bt_Mapping.BitmapComparerMapping;
    }

    #region Tabs

    public int TabControlLength => Tabs.Tabs.Length;

    public int TabControlSelectedTabPos
    {
      get { return Tabs.SelectedIndex; }
      // An out-of-range position is ignored, so a saved tab position that no longer exists leaves
      // the selection as it is.
      set { if (value >= 0 && value < TabControlLength) Tabs.SelectedIndex = value; }
    }
    public event EventHandler TabControlSelectedTabPosChanged;

    /// <summary>The tab page at the position.</summary>
    public Control TabControl(int TabPos)
    { return TabPos >= 0 && TabPos < TabControlLength ? Tabs.Tabs[TabPos] : null; }

    /// <summary>Adds a tab whose control the factory makes when the tab is first shown.</summary>
    public void TabControlAppend<T>(Func<T> ControlFactory, Icon Icon, string Title) where T : Control
    {
      TabPageWinCtrl P = new TabPageWinCtrl { Text = Title, Tag = Title, Image = Icon != null ? Icon.ToBitmap() : null };
      // Wraps the typed factory so every page's factory fits one dictionary.
      Factories[P] = () => ControlFactory();
      // Tabs.Tabs is an array, so the new page is appended to a copy and the whole array is set
      // again.
      List<TabPageWinCtrl> L = new List<TabPageWinCtrl>(Tabs.Tabs) { P };
      Tabs.Tabs = L.ToArray();
    }

    private void CreateTab(int TabPos)
    {
      // A position of -1, when nothing is selected, or any out-of-range position does nothing.
      if (TabPos < 0 || TabPos >= TabControlLength) return;
      TabPageWinCtrl P = Tabs.Tabs[TabPos];
      Func<Control> F;
      if (P.ClientControl != null || !Factories.TryGetValue(P, out F)) return;
      Control C = F();
      C.Dock = DockStyle.Fill;
      P.ClientControl = C;
      // UpdateResults reaches only attached controls, so a comparer attached late gets the current
      // results here.
      if (C is BitmapManagedComparerBaseWinCtrl) AssignResults((BitmapManagedComparerBaseWinCtrl)C);
    }

    #endregion

    #region Images and comparison

    public BitmapManaged BitmapManagedReference => WinCtrlRegistration.BitmapManagedReference;
    public BitmapManaged BitmapManagedRegistrant => WinCtrlRegistration.BitmapManagedRegistrant;
    public BitmapManaged BitmapManagedRegistrantProjected => WinCtrlRegistration.BitmapManagedRegistrantProjected;
    public event EventHandler BitmapManagedRegistrantProjectedChanged;

    private IBitmapComparerMapping BitmapComparerMapping_;
    public IBitmapComparerMapping BitmapComparerMapping
    {
      get { return BitmapComparerMapping_; }
      set
      {
        // The old mapping's parameter events are dropped and its panel removed before it is
        // replaced, so an earlier mapping no longer triggers updates.
        if (BitmapComparerMapping_ is IBitmapComparerMapping && BitmapComparerMapping_.ParameterPanel is BitmapComparerParameterBaseWinCtrl)
          ((BitmapComparerParameterBaseWinCtrl)BitmapComparerMapping_.ParameterPanel).ParameterChanged -= Mapping_ParameterChanged;
        if (BitmapComparerMapping_ != null) Controls.Remove(BitmapComparerMapping_.ParameterPanel);
        BitmapComparerMapping_ = value;
        if (value != null && value.ParameterPanel is BitmapComparerParameterBaseWinCtrl)
          ((BitmapComparerParameterBaseWinCtrl)value.ParameterPanel).ParameterChanged += Mapping_ParameterChanged;
        // the mapping's parameters are edited below the mapping button
        if (value != null && value.ParameterPanel != null) { value.ParameterPanel.Dock = DockStyle.Top; Controls.Add(value.ParameterPanel); Controls.SetChildIndex(value.ParameterPanel, 1); }
        // The button is set only when it differs, which together with the check in the constructor
        // keeps button and property from echoing each other.
        if (value != null && bt_Mapping.BitmapComparerMapping != value) bt_Mapping.BitmapComparerMapping = value;
        UpdateResults();
        BitmapComparerMappingChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler BitmapComparerMappingChanged;
    /// <summary>A parameter of the comparison mapping was edited.</summary>
    public event EventHandler BitmapComparerMappingParameterModified;

    /// <summary>
    /// The button text is refreshed because the mapping's DisplayName may change with its
    /// parameters. All attached results are then recomputed.
    /// </summary>
    private void Mapping_ParameterChanged(object sender, EventArgs e)
    {
      bt_Mapping.Text = BitmapComparerMapping_.DisplayName;
      UpdateResults();
      BitmapComparerMappingParameterModified?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The comparison map changed.</summary>
    public event EventHandler ComparisonMapChanged;

    /// <summary>
    /// A null mapping, or the current one, leaves the mapping as it is, so only the images are
    /// assigned.
    /// </summary>
    public void Assign(BitmapManaged Reference, BitmapManaged Client, IBitmapComparerMapping BitmapComparerMapping)
    {
      // a comparison without a mapping of its own keeps the one shown
      if (BitmapComparerMapping != null && BitmapComparerMapping != BitmapComparerMapping_) this.BitmapComparerMapping = BitmapComparerMapping;
      Assign(Reference, Client);
    }

    public void Assign(BitmapManaged Reference, BitmapManaged Client)
    {
      WinCtrlRegistration.Assign(Reference, Client);
      UpdateResults();
    }

    private void AssignResults(BitmapManagedComparerBaseWinCtrl C)
    {
      // Until both images are non-empty, comparers keep what they last had. They receive the
      // unprojected registrant together with the displayed registration.
      if (BitmapManagedReference.IsNullOrEmpty() || BitmapManagedRegistrant.IsNullOrEmpty()) return;
      // The pause state is set before Assign so that a paused comparer receives the data while
      // paused.
      C.Pause = Pause_;
      C.Assign(BitmapManagedReference, BitmapManagedRegistrant, WinCtrlRegistration.CoordinateSystemRegistrationDisplayed, BitmapComparerMapping_, WinCtrlRegistration.BitmapManagedReferenceSelectionFrame);
    }

    private void UpdateResults()
    {
      foreach (TabPageWinCtrl P in Tabs.Tabs)
        if (P.ClientControl is BitmapManagedComparerBaseWinCtrl) AssignResults((BitmapManagedComparerBaseWinCtrl)P.ClientControl);
      ComparisonMapChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region IPausable

    private bool Pause_;
    public bool Pause
    {
      get { return Pause_; }
      set
      {
        // An unchanged value does nothing. A new value reaches the registration and every attached
        // pausable tab, and a comparer attached later takes it in AssignResults.
        if (Pause_ == value) return;
        Pause_ = value;
        WinCtrlRegistration.Pause = value;
        foreach (TabPageWinCtrl P in Tabs.Tabs) if (P.ClientControl is IPausable) ((IPausable)P.ClientControl).Pause = value;
        PauseChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler PauseChanged;

    #endregion

    /// <summary>
    /// The keys are prefix_0, which holds 0; prefix_1, the prefix for the registration's own keys;
    /// and prefix_2, the selected tab.
    /// </summary>
    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      WinCtrlRegistration.GetObjectData(prefix + "1", info, context);
      info.AddValue(prefix + "2", TabControlSelectedTabPos);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      WinCtrlRegistration.SetObjectData(prefix + "1", info, context);
      // Restored after the registration. An out-of-range position is ignored by the setter.
      TabControlSelectedTabPos = info.GetInt32(prefix + "2");
    }
  }
}
