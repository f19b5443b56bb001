#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

using Resources;

#endregion

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Control to visualize the result of registering a film with a reference image.
  /// </summary>
  [LicenseProvider (typeof (BaseLicenseProvider))]
  [ConfigurationBaseControl ("star shot", "iniss", 16)]
  public partial class BitmapStarShotRegistrationAndResultTabWinCtrl : BaseControl, IRecurSerializable, IPausable, IStarShotDataRef
  {

    #region Constructor, copy constructor and destructor

    /// <summary>
    /// Constructor
    /// </summary>
    public BitmapStarShotRegistrationAndResultTabWinCtrl ()
    {
      // License check
      if (LicenseManager.Validate (typeof (BitmapStarShotRegistrationAndResultTabWinCtrl), this).LicenseKey.CompareTo (typeof (BitmapStarShotRegistrationAndResultTabWinCtrl).GUID.ToString ()) != 0)
        throw (new Exception (string.Format ("License for '{0}' was not granted.", GetType ().FullName)));

      // Create child windows
      {
        // Submittent and reference image
        bssr_Registrar = new BitmapStarShotRegistrationWinCtrl  ();
        bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ShowToolButtons (false, false, true, false, true);
        // The configuration item is appended to the registrant tool strip, and its clicks are
        // handled by this control, not by the registrar.
        bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Add (ToolStripItemConfiguration (ToolStripMenuItemIconSize));
        bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.ItemClicked += new ToolStripItemClickedEventHandler (bssr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked);
        // Report
        ssd_Report = new StarShotDocumentorWinCtrl ();
        // Chart analysis
        ssa_Analysis = new StarShotAnalysisWinCtrl ();
        // Star shot path
        ssp_Profile = new StarShotProfileWinCtrl ();
      }
      // Assign the export table of contents
      {
        // The report gets references to the other three panels so it can export their content in
        // its own table of contents.
        ssd_Report.BitmapStarShotRegistrationWinCtrl = bssr_Registrar;
        ssd_Report.StarShotAnalysisWinCtrl = ssa_Analysis;
        ssd_Report.StarShotProfileWinCtrl = ssp_Profile;
      }
      tp_Report = new TabPageWinCtrl () { Image = Icons.PreDef.DocReport.ToBitmap (TabImageSize), Text = txt_Report, Tag = txt_Report, ClientControl = ssd_Report };
      tp_AnalysisChart = new TabPageWinCtrl () { Image = Icons.PreDef.StarShotAnalysis.ToBitmap (TabImageSize), Text = txt_Analysis, Tag = txt_Analysis, ClientControl = ssa_Analysis };
      tp_Profile = new TabPageWinCtrl () { Image = Icons.PreDef.StarShotPath.ToBitmap (TabImageSize), Text = txt_Profile, Tag = txt_Profile, ClientControl = ssp_Profile };
      // The order of this array sets the tab order: analysis, profile, report; the selected index
      // read next refers to it.
      tc_Panel = new TabWinCtrl () { ImageSize = TabImageSize.ToSize (), Tabs = new TabPageWinCtrl[] { tp_AnalysisChart, tp_Profile, tp_Report } };
      // The selected index is kept in a field so UpdateTabData can read it without touching the
      // tab control from another thread.
      SelectedTabIndex = tc_Panel.SelectedIndex;
      // Throw in a split
      {
        // Registration goes in the first panel and the tabs in the second; a ratio of 0.49 gives
        // the tabs slightly more than half.
        sc_RegistrarAndTab = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Vertical, bssr_Registrar, tc_Panel);
        sc_RegistrarAndTab.SplitRatio = 0.49f;
        Controls_Add (sc_RegistrarAndTab);
      }
      // Event registration for this control
      Load += new EventHandler (this_Load);
      // Every size change re-fits the split container to the client area.
      SizeChanged += UpdateControl;
      Disposed += new EventHandler (this_Disposed);
      // Event registration for registrar
      tc_Panel.SelectedIndexChanged += new EventHandler (tc_Panel_SelectedIndexChanged);
      // Only the registrant view's display changes are listened to; the handlers below copy them
      // onto the reference view.
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += new EventHandler (this_StretchFactorChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += new EventHandler (this_AxisUnitModeChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBaseChanged += new EventHandler (this_ColorMatrixBaseChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRangeChanged += new EventHandler (this_ColorRangeChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectionDataChanged += new EventHandler (bssr_Registrar_BitmapManagedRegistrantProjectedChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged += new EventHandler (bssr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameFrameChanged += new EventHandler(bssr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged);
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameChanged += new EventHandler(bssr_Registrar_BitmapManagedReferenceSelectionFrameChanged);
      bssr_Registrar.StarShotDataChanged += new EventHandler (bssr_Registrar_StarShotDataChanged);
      // Set up the event synchronizers for the filter update
      eds_UpdateFrameData = new EventDoubleSynchronizer ();
      // The synchronizer starts disabled, which means the control starts paused until Pause is set
      // to false.
      eds_UpdateFrameData.Enabled = false;
      // Invalidating must not re-enable the synchronizer on its own, or an update during pause
      // would silently end the pause.
      eds_UpdateFrameData.EnableOnInvalidation = false;
      eds_UpdateFrameData.ValidationEvent += new EventHandler (eds_UpdateFrameData_ValidationEvent);
      // Exceptions raised inside the synchronizer's validation callback are routed through this
      // control's exception handling.
      ExceptionInvoker_Add (eds_UpdateFrameData);
      // The periods are set from the registrar's current mode here, before any change event
      // arrives, so the synchronizer never runs with its own defaults.
      UpdateBitmapManagedRegistrantProjectedUpdateMode ();
      // Get default settings, just in case
      try { ConfigurationFileLoadDefault (false); } catch { }
    }

    #endregion

    #region IRecurSerializable methods

    /// <summary>
    /// Member function for object serialization
    /// </summary>
    /// <param name="prefix">Prefix for naming fields of the sub-class objects</param>
    /// <param name="info">Serialization info</param>
    /// <param name="context">Serialization context</param>
    public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Child keys nest under this prefix, for example prefix "x" gives "x_1" for the registrar
      // and "x_20" for the class version.
      prefix += "_";
      // Attributes of child windows
      bssr_Registrar.GetObjectData (prefix + 1.ToString (), info, context);
      ssa_Analysis.GetObjectData (prefix + 2.ToString (), info, context);
      ssp_Profile.GetObjectData (prefix + 3.ToString (), info, context);
      ssd_Report.GetObjectData (prefix + 4.ToString (), info, context);
      // The keys 20 to 23 and the child keys 1 to 4 must match SetObjectData exactly, or stored
      // settings will not read back.
      info.AddValue (prefix + 20.ToString (), ClassVersion);
      info.AddValue (prefix + 21.ToString (), (int)tc_Panel.SelectedIndex);
      info.AddValue (prefix + 22.ToString (), (int)ColorChannel);
      // End
      ConfigurationHistoryGetObjectData (prefix + 23.ToString (), info, context);
    }

    /// <summary>
    /// Member function for object deserialization
    /// </summary>
    /// <param name="prefix">Prefix for naming fields of the sub-class objects</param>
    /// <param name="info">Serialization info</param>
    /// <param name="context">Serialization context</param>
    public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Attributes of child windows
      bssr_Registrar.SetObjectData (prefix + 1.ToString (), info, context);
      ssa_Analysis.SetObjectData (prefix + 2.ToString (), info, context);
      ssp_Profile.SetObjectData (prefix + 3.ToString (), info, context);
      ssd_Report.SetObjectData (prefix + 4.ToString (), info, context);
      // This local hides the constant of the same name; it holds the version that was stored, not
      // the current one.
      int ClassVersion = info.GetInt32 (prefix + 20.ToString ());
      tc_Panel.SelectedIndex = info.GetInt32 (prefix + 21.ToString ());
      // The stored channel passes through the ColorChannel setter, so an undefined or non-RGB
      // value falls back to RGB.
      ColorChannel = (ColorChannel)info.GetInt32 (prefix + 22.ToString ());
      // End
      if (ClassVersion >= 1)
        ConfigurationHistorySetObjectData (prefix + 23.ToString (), info, context);
    }

    #endregion

    #region Member properties and events

    /// <summary>
    /// Pause state of the object
    /// </summary>
    public bool Pause
    {
      // Pause is not a separate field: it is read back from the synchronizer, so the state is
      // whatever Enabled holds.
      get { return !eds_UpdateFrameData.Enabled; }
      set
      {
        // Child controls are paused before the synchronizer is switched, so no update starts
        // against children still running.
        bssr_Registrar.Pause = value;
        ssa_Analysis.Pause = value;
        eds_UpdateFrameData.Enabled = !value;
        // On resume, one invalidation is forced so changes made during the pause reach the tabs.
        if (!Pause)
          eds_UpdateFrameData.Invalidate ();
      }
    }

    /// <summary>
    /// Pause state of the object
    /// </summary>
    public event EventHandler PauseChanged
    {
      // The event is the synchronizer's EnabledChanged, so it fires whenever Pause changes that
      // flag, not only for changes made through this property.
      add { eds_UpdateFrameData.EnabledChanged += value; }
      remove { eds_UpdateFrameData.EnabledChanged -= value; }
    }

    /// <summary>
    /// Star shot data
    /// </summary>
    public StarShotData StarShotData
    {
      get { return bssr_Registrar.StarShotData; }
      set
      {
        bssr_Registrar.StarShotData = value;
        // The synchronizer is invalidated after the registrar takes the data, so the tabs update
        // from the new value.
        eds_UpdateFrameData.Invalidate ();
      }
    }

    /// <summary>
    /// Star shot data changed event
    /// </summary>
    public event EventHandler StarShotDataChanged
    {
      add { bssr_Registrar.StarShotDataChanged += value; }
      remove { bssr_Registrar.StarShotDataChanged -= value; }
    }

    /// <summary>
    /// Tab control appending method.
    /// </summary>
    /// <param name="ToolControl">Control to be added.</param>
    /// <param name="ToolIcon">Icon associated to the control tab.</param>
    /// <param name="ToolTitle">Title associated to the control tab.</param>
    public void TabControlAppend (Control ToolControl, Icon ToolIcon, string ToolTitle)
    {
      TabControlInsert (int.MaxValue, ToolControl, ToolIcon, ToolTitle);
    }

    /// <summary>
    /// Tab control insertion method.
    /// </summary>
    /// <param name="TabPos">Position at which the control tab will be inserted. Negative values make the control tab to be inserted
    /// first and values larger than the current tab control length will make the control tab to be appended to the list of control tabs.</param>
    /// <param name="ToolControl">Control to be added.</param>
    /// <param name="ToolIcon">Icon associated to the control tab.</param>
    /// <param name="ToolTitle">Title associated to the control tab.</param>
    public void TabControlInsert (int TabPos, Control ToolControl, Icon ToolIcon, string ToolTitle)
    {
      TabPageWinCtrl tp = new TabPageWinCtrl ()
      {
        Image = ToolIcon.ToBitmap (TabImageSize),
        Text = ToolTitle,
        Tag = ToolTitle,
        ClientControl = ToolControl
      };
      // The position is clamped to 0 through the tab count, so negative values insert first and
      // int.MaxValue appends, as TabControlAppend relies on.
      TabPos = (TabPos.Max (0).Min (tc_Panel.Tabs.Length));
      // The tabs are copied into a list, changed and reassigned as a whole array, so the tab
      // control sees one complete update.
      var TabPages = new System.Collections.Generic.List<TabPageWinCtrl> (~tc_Panel.Tabs);
      TabPages.Insert (TabPos, tp);
      tc_Panel.Tabs = TabPages.ToArray ();
      // Tabs that implement IStarShotWinCtrlObjects receive the shared panels so they can read the
      // same registration, analysis and profile data.
      if (ToolControl is IStarShotWinCtrlObjects)
      {
        IStarShotWinCtrlObjects ss = ToolControl as IStarShotWinCtrlObjects;
        ss.BitmapStarShotRegistrationWinCtrl = bssr_Registrar;
        ss.StarShotAnalysisWinCtrl = ssa_Analysis;
        ss.StarShotProfileWinCtrl = ssp_Profile;
      }
    }

    /// <summary>
    /// Tab control removal method.
    /// </summary>
    /// <param name="TabPos">Position of the tab control to be removed.</param>
    public void TabControlRemove (int TabPos)
    {
      // An out-of-range position, such as the -1 a lookup by control gives when nothing matches,
      // is ignored.
      if (TabPos >= 0 && TabPos < tc_Panel.Tabs.Length)
      {
        Control ToolControl = tc_Panel.Tabs[TabPos].ClientControl;
        if (ToolControl is IStarShotWinCtrlObjects)
        {
          IStarShotWinCtrlObjects ss = ToolControl as IStarShotWinCtrlObjects;
          ss.BitmapStarShotRegistrationWinCtrl = bssr_Registrar;
          ss.StarShotAnalysisWinCtrl = ssa_Analysis;
          ss.StarShotProfileWinCtrl = ssp_Profile;
        }
        var TabPages = new System.Collections.Generic.List<TabPageWinCtrl> (~tc_Panel.Tabs);
        TabPages.RemoveAt (TabPos);
        tc_Panel.Tabs = TabPages.ToArray ();
      }
    }

    /// <summary>
    /// Tab control removal method using the corresponding client control.
    /// </summary>
    /// <param name="ClientControl">Client control of the tab control to be removed.</param>
    public void TabControlRemove (Control ClientControl)
    {
      // The position comes from a lookup by control reference; no match yields an index the range
      // check above ignores.
      TabControlRemove (TabControlToTabPos (ClientControl));
    }

    /// <summary>
    /// Retrieves the client control of a given tab control.
    /// </summary>
    /// <param name="TabPos">Position of the tab control from which the client control will be obtained.</param>
    /// <returns>Client control of the tab control specified or null if no client control is assigned or the position doesn't exist.</returns>
    public Control TabControl (int TabPos)
    {
      // Any position outside 0 to the tab count minus 1 returns null, not an exception.
      return TabPos < 0 || TabPos >= tc_Panel.Tabs.Length ? (null) : tc_Panel.Tabs[TabPos].ClientControl;
    }

    /// <summary>
    /// Retrieves the client control of a given tab control.
    /// </summary>
    /// <param name="ToolTitle">Title of the tab control from which the client control will be obtained.</param>
    /// <returns>Client control of the tab control specified or null if no client control is assigned or the position doesn't exist.</returns>
    public Control TabControl (string ToolTitle)
    {
      // Tabs are matched by Tag, which holds the title given when the tab was created, not its
      // current Text.
      TabPageWinCtrl tp = tc_Panel.Tabs.First (tpx => ToolTitle.CompareTo (tpx.Tag) == 0);
      return tp == null ? (null) : tp.ClientControl;
    }

    /// <summary>
    /// Tab control tab position.
    /// </summary>
    /// <param name="ClientControl">Client control of the tab control.</param>
    /// <returns>Zero-based position of the client control in the tab control.</returns>
    public int TabControlToTabPos (Control ClientControl)
    {
      // The comparison is by reference: only the exact control instance placed in a tab is found.
      return (~tc_Panel.Tabs).IndexOfFirst (tpx => tpx.ClientControl == ClientControl);
    }

    /// <summary>
    /// Tab control tab position.
    /// </summary>
    public int TabControlSelectedTabPos
    {
      get { return tc_Panel.SelectedIndex; }
      set { tc_Panel.SelectedIndex = value; }
    }

    /// <summary>
    /// Tab control tab position changed event.
    /// </summary>
    public event EventHandler TabControlSelectedTabPosChanged
    {
      add { tc_Panel.SelectedIndexChanged += value; }
      remove { tc_Panel.SelectedIndexChanged -= value; }
    }

    /// <summary>
    /// Tab control length (number of tabs).
    /// </summary>
    public int TabControlLength
    {
      get { return tc_Panel.Tabs.Length; }
    }

    /// <summary>
    /// Submitted image to interrogate.
    /// </summary>
    BitmapManaged BitmapManagedReference
    {
      get { return bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReference; }
    }

    /// <summary>
    /// Star shot subject.
    /// </summary>
    public BitmapManaged BitmapManagedStarShot
    {
      get { return bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrant; }
      set
      {
        // The flag stops re-entry when assigning the bitmap raises events that lead back into this
        // setter; a nested assignment is dropped, not queued.
        if (BitmapManagedStarShotActive)
          return;
        BitmapManagedStarShotActive = true;
        try
        {
          // Clear the contents of the tab page windows
          ClearTabData ();
          // Void invalidations
          eds_UpdateFrameData.VoidInvalidation ();
          // Assign the source
          bssr_Registrar.BitmapManagedStarShot = value;
        }
        catch (Exception e)
        {
          ExceptionRequest ("BitmapStarShotRegistrationAndResultTabWinCtrl.Assign: Exception assigning bitmaps.", e);
        }
        finally
        {
          // Invalidate runs in finally, so the tabs are refreshed even when the assignment throws
          // and the exception is only reported.
          eds_UpdateFrameData.Invalidate ();
          BitmapManagedStarShotActive = false;
        }
      }
    }

    /// <summary>
    /// Submitted image Changed event
    /// </summary>
    public event EventHandler BitmapManagedStarShotChanged
    {
      add { bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedChanged += value; }
      remove { bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedChanged -= value; }
    }

    /// <summary>
    /// Submitted image to registrant Projected to Reference updating mode at the change of events.
    /// </summary>
    public EventDoubleSynchronizerValidationModes BitmapManagedRegistrantProjectedUpdateMode
    {
      get { return bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode; }
      set { bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode = value; }
    }

    /// <summary>
    /// Submitted image to registrant Projected to Reference Changed event
    /// </summary>
    public event EventHandler BitmapManagedRegistrantProjectedUpdateModeChanged
    {
      add { bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged += value; }
      remove { bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged -= value; }
    }

    /// <summary>
    /// Color channel to analyze
    /// </summary>
    public ColorChannel ColorChannel
    {
      get { return ColorChannel_; }
      set
      {
        // The flag blocks re-entry when a ColorChannelChanged handler sets this property again.
        if (ColorChannelActive)
          return;
        ColorChannelActive = true;
        try
        {
          // Validate and reject wrong values
          if (!Enum.IsDefined (typeof (ColorChannel), value) || !value.IsRGB ())
            value = ColorChannel.RGB;
          // Just check for a different value
          if (ColorChannel_ == value)
            return;
          // Assign
          ColorChannel_ = value;
          // Invoke the events
          if (ColorChannelChanged != null)
            ColorChannelChanged (this, EventArgs.Empty);
        }
        catch (Exception e)
        {
          ExceptionRequest ("BitmapStarShotRegistrationAndResultTabWinCtrl.ColorChannel.set: Exception updating color channel.", e);
        }
        finally
        {
          ColorChannelActive = false;
        }
      }
    }

    /// <summary>
    /// Color channel to analyze changed event
    /// </summary>
    public event EventHandler ColorChannelChanged;

    #endregion

    #region Exposed child objects

    /// <summary>
    /// Bitmap frame with paths.
    /// </summary>
    BitmapRegionSelector BitmapManagedReferenceSelectionFrame
    {
      get { return BitmapManagedReferenceSelectionFrame_; }
      set
      {
        // Assigning the same frame does nothing, so handlers are never attached twice.
        if (BitmapManagedReferenceSelectionFrame_ == value)
          return;
        // The handler is moved from the old frame to the new one, so shape changes of a dropped
        // frame no longer trigger updates.
        if (BitmapManagedReferenceSelectionFrame_ != null)
          BitmapManagedReferenceSelectionFrame_.ShapeChanged -= new EventHandler (BitmapManagedReferenceSelectionFrame_ShapeChanged);
        BitmapManagedReferenceSelectionFrame_ = value;
        if (BitmapManagedReferenceSelectionFrame_ != null)
          BitmapManagedReferenceSelectionFrame_.ShapeChanged += new EventHandler (BitmapManagedReferenceSelectionFrame_ShapeChanged);
        // Swapping the frame counts as a data change and schedules a tab update.
        eds_UpdateFrameData.Invalidate ();
      }
    }

    /// <summary>
    /// Report control
    /// </summary>
    public StarShotDocumentorWinCtrl WinTabCtrlReport
    {
      get { return ssd_Report; }
    }

    /// <summary>
    /// Numeric analysis.
    /// </summary>
    public StarShotAnalysisWinCtrl WinTabCtrlAnalysis
    {
      get { return ssa_Analysis; }
    }

    /// <summary>
    /// Panel to show profiles
    /// </summary>
    public StarShotProfileWinCtrl WinTabCtrlProfile
    {
      get { return ssp_Profile; }
    }

    /// <summary>
    /// Registration panel.
    /// </summary>
    public BitmapStarShotRegistrationWinCtrl BitmapStarShotRegistrationWinCtrl
    {
      get { return bssr_Registrar; }
    }

    /// <summary>
    /// The user configuration tool strip item to be included in the ItemRegister of the bitmap histogram control.
    /// </summary>
    /// <param name="IconSize">The icon size.</param>
    public ToolStripItem ToolStripItemConfiguration (IconSize IconSize)
    {
      // The item is created once and reused, so later calls ignore a different icon size.
      if (tsmi_Configuration == null)
      {
        tsmi_Configuration = new ToolStripMenuItem (Icons.PreDef.Settings2.ToBitmap (IconSize));
        // The tag is how the tool strip click handler tells this item apart.
        tsmi_Configuration.Tag = ToolStripItemConfigurationTag;
        tsmi_Configuration.ToolTipText = "Configurations\nClick to save, edit or assign configuration settings.";
      }
      return tsmi_Configuration;
    }

    #endregion

    #region Private static and constant members

    /// <summary>
    /// Class version
    /// </summary>
    private const int ClassVersion = 1;

    /// <summary>
    /// Period after the first to next update event
    /// </summary>
    private static int UpdateValidationPeriodAfterFirst_ms
    {
      // Used only in AutomaticSmooth mode as the longest wait after the first change of a burst,
      // so an update runs about every second even while changes keep coming.
      get { return 1034; }
    }

    /// <summary>
    /// Period after the last to next update event
    /// </summary>
    private static int UpdateValidationPeriodAfterLast_ms
    {
      // Wait after the last change before updating, in both automatic modes, so a burst of changes
      // yields one update.
      get { return 280; }
    }

    /// <summary>
    /// Minimum value for the size of the first control in the split container
    /// </summary>
    private const int Panel1MinSize = 120;

    /// <summary>
    /// Tab image size
    /// </summary>
    private static IconSize TabImageSize = IconSize.Size16x16;

    /// <summary>
    /// Report text item
    /// </summary>
    private const string txt_Report = "Report";

    /// <summary>
    /// Analysis text item
    /// </summary>
    private const string txt_Analysis = "Analysis";

    /// <summary>
    /// Profile text item
    /// </summary>
    private const string txt_Profile = "Profile";

    /// <summary>
    /// Configuration item tag
    /// </summary>
    private const string ToolStripItemConfigurationTag = "Configuration";

    #endregion

    #region Private members

    /// <summary>
    /// Register for the bitmap control
    /// </summary>
    private BitmapStarShotRegistrationWinCtrl bssr_Registrar;
    /// <summary>
    /// Report panel
    /// </summary>
    private StarShotDocumentorWinCtrl ssd_Report;
    /// <summary>
    /// Numeric analysis panel
    /// </summary>
    private StarShotAnalysisWinCtrl ssa_Analysis;
    /// <summary>
    /// Profile panel
    /// </summary>
    private StarShotProfileWinCtrl ssp_Profile;
    /// <summary>
    /// Report Tab
    /// </summary>
    private TabPageWinCtrl tp_Report;
    /// <summary>
    /// Numeric analysis Tab
    /// </summary>
    private TabPageWinCtrl tp_AnalysisChart;
    /// <summary>
    /// Proile analysis Tab
    /// </summary>
    private TabPageWinCtrl tp_Profile;
    /// <summary>
    /// Panel Tab
    /// </summary>
    private TabWinCtrl tc_Panel;
    /// <summary>
    /// Split container registrar and tab container
    /// </summary>
    private SplitContainerWinCtrl sc_RegistrarAndTab;
    /// <summary>
    /// Configuration tool item
    /// </summary>
    private ToolStripMenuItem tsmi_Configuration;
    /// <summary>
    /// Event synchronizer for filter processing
    /// </summary>
    private EventDoubleSynchronizer eds_UpdateFrameData;
    /// <summary>
    /// Selected tab page index.
    /// </summary>
    private int SelectedTabIndex = -1;
    /// <summary>
    /// Color channel to consider
    /// </summary>
    private ColorChannel ColorChannel_ = ColorChannel.RGB;
    /// <summary>
    /// Is bitmap managed updating active?
    /// </summary>
    private bool BitmapManagedStarShotActive = false;
    /// <summary>
    /// Is color channel updating active?
    /// </summary>
    private bool ColorChannelActive = false;
    /// <summary>
    /// Is update control code active?
    /// </summary>
    private bool UpdateControlActive = false;
    /// <summary>
    /// Is UpdateTabData in execution?
    /// </summary>
    private bool UpdateTabDataActive = false;
    /// <summary>
    /// Bitmap frame with paths
    /// </summary>
    private BitmapRegionSelector BitmapManagedReferenceSelectionFrame_;
    /// <summary>
    /// Is event this_StretchFactorChanged in execution?
    /// </summary>
    private bool this_StretchFactorChanged_Active = false;
    /// <summary>
    /// Is event this_AxisUnitModeChanged in execution?
    /// </summary>
    private bool this_AxisUnitModeChanged_Active = false;

    #endregion

    #region Private methods

    /// <summary>
    /// Routine to update the position and size of the child controls
    /// </summary>
    private void UpdateControl ()
    {
      // The flag keeps a resize raised by setting the split container size from re-entering this
      // method.
      if (UpdateControlActive)
        return;
      try
      {
        UpdateControlActive = true;
        // Update the control size
        sc_RegistrarAndTab.Size = ClientSize;
      }
      catch (Exception e)
      {
        ExceptionRequest ("BitmapStarShotRegistrationAndResultTabWinCtrl.UpdateControl: Exception updating controls size and location.", e);
      }
      finally
      {
        UpdateControlActive = false;
      }
    }

    /// <summary>
    /// Routine to handle the update events of the child controls
    /// </summary>
    /// <param name="sender">Object firing the event.</param>
    /// <param name="e">Data associated to the event.</param>
    private void UpdateControl (object sender, EventArgs e)
    {
      UpdateControl ();
    }

    /// <summary>
    /// Control data clearing function
    /// </summary>
    private void ClearTabData ()
    {
      // Clearing is skipped while UpdateTabData runs so that data being assigned is not wiped
      // halfway through.
      if (UpdateTabDataActive)
        return;
      // Report
      {
        ssd_Report.BitmapManaged = null;
      }
      // Analysis
      {
        // Star shot data is cleared before the bitmap, so the analysis never holds new star data
        // alongside an old image.
        ssa_Analysis.StarShotData = null;
        ssa_Analysis.BitmapManaged = null;
      }
    }

    /// <summary>
    /// Control data update function
    /// </summary>
    private void UpdateTabData ()
    {
      // The flag guards against re-entry, for example when the synchronizer fires again while a
      // previous update is still assigning data.
      if (UpdateTabDataActive)
        return;
      // In pause return immediately
      if (Pause)
      {
        eds_UpdateFrameData.Invalidate ();
        return;
      }
      // Just block until everything ends
      UpdateTabDataActive = true;
      try
      {
        // Void pending updates
        eds_UpdateFrameData.VoidInvalidation ();
        // Let's get the control displayed and call the Invoker if necessary with the proper parameters
        int SelectedIndex = SelectedTabIndex;
        string TabTagSelected = SelectedIndex >= 0 ? tc_Panel.Tabs[SelectedIndex].Tag as string : null;
        // The star shot bitmap is cloned here, on the calling side, so the tab controls receive
        // their own copy that later changes to the registrant do not touch while the delegate
        // waits to run on the UI thread.
        BitmapManaged REFE = BitmapManagedStarShot.CloneSmart ();
        StarShotData STAR = StarShotData;
        InvokeSmart (new EventHandler (delegate (object ss, EventArgs ee)
        {
          try
          {
            // Only the selected tab receives data. The others keep what they had, or null after
            // ClearTabData, until they are selected, which raises a new update through
            // tc_Panel_SelectedIndexChanged.
            switch (TabTagSelected)
            {
              case txt_Report:
                ssd_Report.BitmapManaged = REFE;
                ssd_Report.StarShotData = STAR;
                break;
              case txt_Analysis:
                ssa_Analysis.BitmapManaged = REFE;
                ssa_Analysis.StarShotData = STAR;
                break;
              // The profile tab takes only the star shot data, never the bitmap.
              case txt_Profile:
                ssp_Profile.StarShotData = STAR;
                break;
              default:
                break;
            }
            (~tc_Panel.Tabs).Iterate ((tpx, ix) =>
            {
              if (tpx.ClientControl is IPausable)
                (tpx.ClientControl as IPausable).Pause = !(ix == SelectedIndex);
            });
          }
          catch (Exception ex)
          {
            ExceptionRequest ("BitmapStarShotRegistrationAndResultTabWinCtrl.UpdateTabData.InvokeSmart: Exception assigning tab control data.", ex);
          }
        }));
      }
      catch (Exception e)
      {
        ExceptionRequest ("BitmapStarShotRegistrationAndResultTabWinCtrl.UpdateTabData: Exception assigning tab control data.", e);
      }
      finally
      {
        UpdateTabDataActive = false;
      }
    }

    /// <summary>
    /// Updating mode of bitmap managed registrant projected.
    /// </summary>
    private void UpdateBitmapManagedRegistrantProjectedUpdateMode ()
    {
      switch (BitmapManagedRegistrantProjectedUpdateMode)
      {
        // Manual mode sets both periods to int.MaxValue, so no timed update fires after a change.
        case EventDoubleSynchronizerValidationModes.Manual:
          eds_UpdateFrameData.ValidationPeriodAfterFirst_ms = int.MaxValue;
          eds_UpdateFrameData.ValidationPeriodAfterLast_ms = int.MaxValue;
          break;
        case EventDoubleSynchronizerValidationModes.Automatic:
          // Automatic mode waits only for changes to settle: 280 ms after the last one, with no
          // cap from the first.
          eds_UpdateFrameData.ValidationPeriodAfterFirst_ms = int.MaxValue;
          eds_UpdateFrameData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
          break;
        case EventDoubleSynchronizerValidationModes.AutomaticSmooth:
          // AutomaticSmooth adds the cap: with changes every 100 ms, an update still runs 1034 ms
          // after the first one.
          eds_UpdateFrameData.ValidationPeriodAfterFirst_ms = UpdateValidationPeriodAfterFirst_ms;
          eds_UpdateFrameData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
          break;
      }
    }

    #endregion

    #region Miscellaneous

    /// <summary>
    /// The user right click to show a context strip event
    /// </summary>
    public event CancelEventHandler ContextMenuStrip_Registrant_Opening
    {
      add { bssr_Registrar.ContextMenuStrip_Registrant_Opening += value; }
      remove { bssr_Registrar.ContextMenuStrip_Registrant_Opening -= value; }
    }

    #endregion

    #region Event handling

    /// <summary>
    /// Tab control load actions to be performed.
    /// </summary>
    /// <param name="sender">Object firing the event.</param>
    /// <param name="e">Data associated to the event.</param>
    private void this_Load (object sender, EventArgs e)
    {
      UpdateControl ();
    }

    /// <summary>
    /// Event handler for the event to update the stretch factors
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void this_StretchFactorChanged (object sender, EventArgs e)
    {
      // The flag stops this handler from re-entering when setting StretchFactorOverlay raises the
      // event again.
      if (this_StretchFactorChanged_Active)
        return;
      this_StretchFactorChanged_Active = true;
      try
      {
        PointF sfo = PointF.Empty;
        PointF sfi = PointF.Empty;
        if (sender == bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
        {
          sfi = bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
          // The overlay factor is scaled by the image-to-overlay ratio, for example 2 × 0.5 gives
          // 1.
          sfo = sfi.Multiply (bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
        }
        if (sfi.IsEmpty)
          sfi = sfo.Divide (bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
        if (!sfo.IsEmpty)
          bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.StretchFactorOverlay = sfo;
      }
      catch (Exception ex)
      {
        ExceptionRequest ("TreatmentToolWinCtrl_ImageComparer.ImageWithAxisWinCtrl_StretchFactorChanged: Exception assigning image stretch factor.", ex);
      }
      finally
      {
        this_StretchFactorChanged_Active = false;
      }
    }

    /// <summary>
    /// Event handler to update the axis unit mode
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void this_AxisUnitModeChanged (object sender, EventArgs e)
    {
      if (this_AxisUnitModeChanged_Active)
        return;
      this_AxisUnitModeChanged_Active = true;
      try
      {
        // The mode is taken from whichever sender reports it and applied to both the registrant
        // view and the analysis panel.
        if (sender is IAxisUnitMode)
        {
          AxisUnitModes AxisUnitMode = (sender as IAxisUnitMode).AxisUnitMode;
          bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = AxisUnitMode;
          ssa_Analysis.AxisUnitMode = AxisUnitMode;
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest ("TreatmentToolWinCtrl_ImageComparer.ImageWithAxisWinCtrl_AxisUnitModeChanged: Exception assigning axis unit mode.", ex);
      }
      finally
      {
        this_AxisUnitModeChanged_Active = false;
      }
    }

    /// <summary>
    /// Event handler to update the color range
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void this_ColorRangeChanged (object sender, EventArgs e)
    {
      ColorRange CoRa = null;
      // Only the registrant view is the source; the range is then applied to both views so they
      // display alike.
      if (sender == bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
        CoRa = bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRange;
      else
        return;
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRange = CoRa;
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorRange = CoRa;
    }

    /// <summary>
    /// Event handler to update the color matrix range
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void this_ColorMatrixBaseChanged (object sender, EventArgs e)
    {
      System.Drawing.Imaging.ColorMatrix ColorMatrixBase = null;
      // As with the color range, only the registrant drives the colour matrix, and both views
      // receive the same one.
      if (sender == bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
        ColorMatrixBase = bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase;
      else
        return;
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase = ColorMatrixBase;
      bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorMatrixBase = ColorMatrixBase;
    }

    /// <summary>
    /// Tab control disposed event to release resources
    /// </summary>
    /// <param name="sender">Control firing the event.</param>
    /// <param name="e">Data associated to the event.</param>
    private void this_Disposed (object sender, EventArgs e)
    {
      // Pausing first stops the synchronizer so no update reaches controls being torn down; the
      // report is then disposed here.
      Pause = true;
      ssd_Report.Dispose ();
    }

    /// <summary>
    /// Event handler to handle the update of reference selection frame event
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void bssr_Registrar_BitmapManagedRegistrantProjectedChanged (object sender, EventArgs e)
    {
      eds_UpdateFrameData.Invalidate ();
    }

    /// <summary>
    /// Event handler to handle the update of reference selection frame event
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void bssr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged (object sender, EventArgs e)
    {
      eds_UpdateFrameData.Invalidate ();
    }

    /// <summary>
    /// Event handler to handle the update of reference selection frame event
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void bssr_Registrar_BitmapManagedReferenceSelectionFrameChanged (object sender, EventArgs e)
    {
      // The frame is reassigned through the property, which moves the shape handler onto the new
      // frame.
      BitmapManagedReferenceSelectionFrame = bssr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrame;
    }

    /// <summary>
    /// Event handler to handle the update of reference selection frame event
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void BitmapManagedReferenceSelectionFrame_ShapeChanged (object sender, EventArgs e)
    {
      eds_UpdateFrameData.Invalidate ();
    }

    /// <summary>
    /// Event handler for the event to update the projected reference and image.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void bssr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged (object sender, EventArgs e)
    {
      UpdateBitmapManagedRegistrantProjectedUpdateMode ();
    }

    /// <summary>
    /// Tab control selected index changed action to be performed.
    /// </summary>
    /// <param name="sender">Object firing the event.</param>
    /// <param name="e">Data associated to the event.</param>
    private void tc_Panel_SelectedIndexChanged (object sender, EventArgs e)
    {
      // The selection is cached before invalidating, since UpdateTabData reads this field, not the
      // tab control.
      SelectedTabIndex = tc_Panel.SelectedIndex;
      eds_UpdateFrameData.Invalidate ();
    }

    /// <summary>
    /// Event handler for the event to validate the time filter user control.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Original data of the event.</param>
    private void eds_UpdateFrameData_ValidationEvent (object sender, EventArgs e)
    {
      // This runs each time the synchronizer's waiting period ends; it is the only path that
      // refills the tabs.
      UpdateTabData ();
    }

    /// <summary>
    /// Event handler to the event of star shot data change
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="e">Data of the event</param>
    private void bssr_Registrar_StarShotDataChanged (object sender, EventArgs e)
    {
      eds_UpdateFrameData.Invalidate ();
    }

    /// <summary>
    /// Routine to handle the click event on any tool strip item in the registrant control
    /// </summary>
    /// <param name="sender">Object firing the event.</param>
    /// <param name="e">Data associated to the event.</param>
    private void bssr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked (object sender, ToolStripItemClickedEventArgs e)
    {
      // Just react to menu items
      if (!(e.ClickedItem is ToolStripMenuItem))
        return;
      ToolStripItemCollection tsic = (e.ClickedItem as ToolStripMenuItem).DropDownItems;
      switch (e.ClickedItem.Tag as string)
      {
        case ToolStripItemConfigurationTag:
          // The drop-down is rebuilt on every click so it shows the current configuration history.
          tsic.Clear ();
          ToolStripMenuItem tsmi = new ToolStripMenuItem ();
          // The history is built into a scratch item; its first child's entries are moved across,
          // so the first entry must be a menu item.
          AddMenuItems_ConfigurationHistory (tsmi.DropDownItems, 0);
          tsic.AddRange ((tsmi.DropDownItems[0] as ToolStripMenuItem).DropDownItems.RemoveAll ());
          tsic.SeparatorAdd ();
          // Reset acts only on the registrar; settings of the other panels are left unchanged.
          tsic.Add (ToolStripMenuItemNew (Icons.PreDef.Undo.ToBitmap (ToolStripMenuItemIconSize), "Reset parameters to program defaults", (ss, ee) => bssr_Registrar.ResetToDefault ()));
          break;
      }
    }

    #endregion

  }
}
