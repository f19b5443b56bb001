/*
 * A composite WinForms control that places a flatness and symmetry registration panel beside a tab
 * control with Profile, Surface and Report tabs, and keeps the tabs supplied with the registrar's
 * data. Registrar changes, tab switches, data setters and unpausing call Invalidate on a single
 * EventDoubleSynchronizer. Its ValidationEvent runs UpdateTabData, which gives the current data
 * only to the selected tab and pauses every other IPausable tab. The synchronizer's timing follows
 * the registrar's projected update mode, and view settings from the registrant view are copied to
 * the reference view and the other tabs. Bool guard fields block re-entry into setters and
 * handlers, and serialization stores child state and own values under numbered keys with a class
 * version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Draw = System.Drawing;

namespace FilmQaWinCtrl {
		/// <summary>
		/// A form to enter image.
		/// </summary>
		[LicenseProvider(typeof(BaseLicenseProvider))]
		[ConfigurationBaseControlAttribute("Flatness and symmetry", "inifs", 16)]
		public class BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl : BaseControl, IRecurSerializable, IPausable, IFlatnessSymmetryDataRef {
				/// <summary>
				/// Written under key 20; SetObjectData restores the configuration history only from
				/// version 1 and FlatnessSymmetryData only from version 2, so new keys need this
				/// value raised and a matching version check.
				/// </summary>
				private const int ClassVersion = 2;
				private const int Panel1MinSize = 0120;
				/// <summary>
				/// These three texts are used as each built-in tab's Text and Tag, and as the case
				/// labels in UpdateTabData, so changing one changes which tab receives data.
				/// </summary>
				private const string txt_Report = "Report";
				private const string txt_Surface3D = "Surface";
				private const string txt_Profile = "Profile";
				/// <summary>
				/// Tag of the configuration menu item, matched in the registrant tool strip's
				/// ItemClicked handler to rebuild its drop-down.
				/// </summary>
				private const string ToolStripItemConfigurationTag = "Configuration";
				private BitmapFlatnessSymmetryRegistrationWinCtrl bfsr_Registrar;
				private FlatnessSymmetryDocumentorWinCtrl fsr_Report;
				private FlatnessSymmetrySurface3DWinCtrl fss3d_Surface3D;
				private FlatnessSymmetryProfileWinCtrl fsp_Profile;
				private TabPageWinCtrl tp_Report;
				private TabPageWinCtrl tp_Surface3D;
				private TabPageWinCtrl tp_Profile;
				private TabWinCtrl tc_Panel;
				private readonly SplitContainerWinCtrl _scRegistrarAndTab;
				private ToolStripMenuItem tsmi_Configuration;
				/// <summary>
				/// Merges many invalidations into one UpdateTabData call; its timing is set by
				/// UpdateBitmapManagedRegistrantProjectedUpdateMode, and its Enabled flag is the
				/// Pause state.
				/// </summary>
				private EventDoubleSynchronizer eds_UpdateTabData;
				/// <summary>
				/// Cached copy of tc_Panel.SelectedIndex that UpdateTabData reads; -1 means no tab
				/// is selected.
				/// </summary>
				private int SelectedTabIndex = -1;
				private ColorChannel ColorChannel_ = ColorChannel.RGB;
				/// <summary>
				/// Re-entry guards: each is set while its setter or handler runs, so a nested call
				/// caused by the same work returns at once.
				/// </summary>
				private bool BitmapManagedFlatnessSymmetryActive = false;
				private bool ColorChannelActive = false;
				private bool UpdateControlActive = false;
				private bool UpdateTabDataActive = false;
				private bool this_StretchFactorChanged_Active = false;
				private bool this_AxisUnitModeChanged_Active = false;
				/// <summary>
				/// Backing field whose setter also moves the ShapeChanged subscription to the new
				/// frame.
				/// </summary>
				private BitmapRegionSelector BitmapManagedReferenceSelectionFrame_;
				private static IconSize TabImageSize = IconSize.Bitmap;
				/// <summary>
				/// Delay after the first invalidation, used only in Integrator mode.
				/// </summary>
				private static int UpdateValidationPeriodAfterFirst_ms => 1034;
				/// <summary>
				/// Delay after the last invalidation, used in Idle and Integrator modes.
				/// </summary>
				private static int UpdateValidationPeriodAfterLast_ms => 0000280;

				/// <summary>
				/// The registrar is built first because the tool strip item, the report's
				/// references and most event subscriptions below depend on it.
				/// </summary>
				public BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl () {
						// Construction throws unless the license key granted for this type equals
						// the string form of the type's GUID.
						if (LicenseManager.Validate (typeof (BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl), this).LicenseKey.CompareTo (typeof (BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl).GUID.ToString ()) != 0) throw new Exception ("License for '" + GetType ().FullName + "' was not granted.");
						bfsr_Registrar = new BitmapFlatnessSymmetryRegistrationWinCtrl ();
						// Puts the lazily created configuration item into the registrant tool
						// strip; the click handler on the next line fills its drop-down.
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Add (ToolStripItemConfiguration (ToolStripMenuItemIconSize));
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.ItemClicked += bfsr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked;
						fss3d_Surface3D = new FlatnessSymmetrySurface3DWinCtrl ();
						fsp_Profile = new FlatnessSymmetryProfileWinCtrl ();
						// The report holds references to the registrar, profile and surface
						// controls.
						fsr_Report = new FlatnessSymmetryDocumentorWinCtrl {
								BitmapFlatnessSymmetryRegistrationWinCtrl = bfsr_Registrar,
								FlatnessSymmetryProfileWinCtrl = fsp_Profile,
								FlatnessSymmetrySurface3DWinCtrl = fss3d_Surface3D
						};
						tp_Report = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.DocReport.ToBitmap (TabImageSize),
								Text = txt_Report,
								Tag = txt_Report,
								ClientControl = fsr_Report
						};
						tp_Surface3D = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.Surface3D.ToBitmap (TabImageSize),
								Text = txt_Surface3D,
								Tag = txt_Surface3D,
								ClientControl = fss3d_Surface3D
						};
						// The profile tab icon is the flatness-symmetry icon with the dose-profile
						// icon overlaid.
						tp_Profile = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.FlatnessSymmetry.ToBitmap (TabImageSize).Overlay (Resources.Icons.PreDef.DoseProfile.ToBitmap (TabImageSize)),
								Text = txt_Profile,
								Tag = txt_Profile,
								ClientControl = fsp_Profile
						};
						// The tab order here sets the initial indices: 0 Profile, 1 Surface, 2
						// Report.
						tc_Panel = new TabWinCtrl () {
								ImageSize = TabImageSize.ToSize(), 
								Tabs = new [] { tp_Profile, tp_Surface3D, tp_Report, }
						};
						// Seeds the cached index, because the selection made while the tabs were
						// assigned is not reported to tc_Panel_SelectedIndexChanged, which is
						// attached later.
						SelectedTabIndex = tc_Panel.SelectedIndex;
						// The registrar takes one side of the vertical split and the tabs the
						// other, with a 0.52 split ratio.
						_scRegistrarAndTab = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Vertical, bfsr_Registrar, tc_Panel) {
								SplitRatio = 0.52f
						};
						Controls_Add (_scRegistrarAndTab);
						Load += this_Load;
						// Each size change resizes the split container to the new client size.
						SizeChanged += UpdateControl;
						Disposed += this_Disposed;
						tc_Panel.SelectedIndexChanged += tc_Panel_SelectedIndexChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += this_StretchFactorChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += this_AxisUnitModeChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBaseChanged += this_ColorMatrixBaseChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRangeChanged += this_ColorRangeChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectionDataChanged += bfsr_Registrar_BitmapManagedRegistrantProjectedChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged += bfsr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameFrameChanged += bfsr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameChanged += bfsr_Registrar_BitmapManagedReferenceSelectionFrameChanged;
						bfsr_Registrar.FlatnessSymmetryDataChanged += bfsr_Registrar_FlatnessSymmetryDataChanged;
						// The profile tab's axis unit mode changes go to the same handler as the
						// registrant's, so a change in either view reaches all three views.
						fsp_Profile.AxisUnitModeChanged += this_AxisUnitModeChanged;
						fsp_Profile.ProfileNormalizationModeChanged += fsp_Profile_ProfileNormalizationModeChanged;
						// The synchronizer starts disabled with EnableOnInvalidation off, so the
						// control starts paused and Pause stays true until a caller sets it to
						// false.
						eds_UpdateTabData = new EventDoubleSynchronizer {
								Enabled = false,
								EnableOnInvalidation = false
						};
						eds_UpdateTabData.ValidationEvent += eds_UpdateTabData_ValidationEvent;
						ExceptionInvoker_Add (eds_UpdateTabData);
						// Applies the timing of the registrar's current update mode before any
						// invalidation can start a refresh.
						UpdateBitmapManagedRegistrantProjectedUpdateMode ();
						// Loads the default configuration; any exception is swallowed so
						// construction still succeeds when that load fails.
						try {
								ConfigurationFileLoadDefault (false);
						} catch {
						}
				}

				/// <summary>
				/// Keys are the prefix plus "_" plus a number: for prefix "a", child state goes
				/// under "a_1", "a_3" and "a_4", and own values under "a_20" to "a_24".
				/// </summary>
				public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context) {
						prefix += "_";
						bfsr_Registrar.GetObjectData (prefix + 1, info, context);
						fsp_Profile.GetObjectData (prefix + 3, info, context);
						fsr_Report.GetObjectData (prefix + 4, info, context);
						info.AddValue (prefix + 20, ClassVersion);
						info.AddValue (prefix + 21, tc_Panel.SelectedIndex);
						info.AddValue (prefix + 22, (Int32)ColorChannel);
						ConfigurationHistoryGetObjectData (prefix + 23, info, context);
						info.AddValue (prefix + 24, FlatnessSymmetryData);
				}

				/// <summary>
				/// Reads the same keys that GetObjectData writes; the version read from key 20
				/// decides whether keys 23 and 24 are present.
				/// </summary>
				public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context) {
						prefix += "_";
						bfsr_Registrar.SetObjectData (prefix + 1, info, context);
						fsp_Profile.SetObjectData (prefix + 3, info, context);
						fsr_Report.SetObjectData (prefix + 4, info, context);
						var ItemVersion = info.GetInt32 (prefix + 20);
						tc_Panel.SelectedIndex = info.GetInt32 (prefix + 21);
						// Goes through the ColorChannel setter, so an undefined or non-RGB stored
						// value becomes RGB.
						ColorChannel = (ColorChannel)info.GetInt32 (prefix + 22);
						if (!(ItemVersion < 1))
								ConfigurationHistorySetObjectData (prefix + 23, info, context);
						if (!(ItemVersion < 2))
								FlatnessSymmetryData = (FlatnessSymmetryData)info.GetValue (prefix + 24, typeof (FlatnessSymmetryData));
				}
				/// <summary>
				/// Switches inactive this control's event activity. When this control gets inactive, events do not occur until control activity is switched a second time. When this control is switched active, all queued asynchronous events are triggered.
				/// </summary>
		public bool Pause {
						// Pause has no field of its own; it is the inverse of the synchronizer's
						// Enabled flag.
						get => !eds_UpdateTabData.Enabled;
						set {
								// The registrar is paused or resumed along with this control.
								bfsr_Registrar.Pause = value;
								eds_UpdateTabData.Enabled = !value;
								// Resuming invalidates once, so changes that arrived while paused
								// are applied in a single refresh.
								if (!Pause)
										eds_UpdateTabData.Invalidate ();
						}
				}

		public event EventHandler PauseChanged {
						add { eds_UpdateTabData.EnabledChanged += value; }
						remove { eds_UpdateTabData.EnabledChanged -= value; }
				}

		/// <summary>
		/// The data lives in the registrar; a non-null value also sets the registrar's default
		/// profile normalization mode from its own mode before a tab refresh is scheduled.
		/// </summary>
		public FlatnessSymmetryData FlatnessSymmetryData {
						get => bfsr_Registrar.FlatnessSymmetryData;
						set {
								bfsr_Registrar.FlatnessSymmetryData = value;
								if (value != null)
										bfsr_Registrar.ProfileNormalizationModeDefault = value.ProfileNormalizationMode;
								eds_UpdateTabData.Invalidate ();
						}
				}

		public event EventHandler FlatnessSymmetryDataChanged {
						add => bfsr_Registrar.FlatnessSymmetryDataChanged += value;
						remove => bfsr_Registrar.FlatnessSymmetryDataChanged -= value;
				}
				/// <summary>
				/// Appendates tab of an extra tool defined by its control, icon and title.
				/// </summary>
				/// <param name="ToolControl">User control in the tab.</param>
				/// <param name="ToolIcon">Appearing tab icon.</param>
				/// <param name="ToolTitle">Appearing tab title.</param>
				public void TabControlAppend (Control ToolControl, Icon ToolIcon, string ToolTitle) {
						// Int32.MaxValue is clamped to the current tab count in TabControlInsert,
						// so the tab is added at the end.
						TabControlInsert (Int32.MaxValue, ToolControl, ToolIcon, ToolTitle);
				}
				/// <summary>
				/// Inserts tab of an extra tool defined by its control, icon and title.
				/// </summary>
				/// <param name="TabPos">Insertion index of the tool.</param>
				/// <param name="ToolControl">User control in the tab.</param>
				/// <param name="ToolIcon">Appearing tab icon.</param>
				/// <param name="ToolTitle">Appearing tab title.</param>
				public void TabControlInsert (Int32 TabPos, Control ToolControl, Icon ToolIcon, string ToolTitle) {
						var tp = new TabPageWinCtrl();
						tp.Image = ToolIcon.ToBitmap(TabImageSize);
						tp.Text = ToolTitle;
						tp.Tag = ToolTitle;
						tp.ClientControl = ToolControl;
						// Clamps the position to 0..Tabs.Length; with 3 tabs, -3 becomes 0 and 10
						// becomes 3, which appends.
						TabPos = TabPos.Max(0).Min(tc_Panel.Tabs.Length);
						// The tab array is rebuilt from a list and assigned back to Tabs, so
						// tc_Panel receives a complete new set of tabs.
						var TabsList = new List<TabPageWinCtrl>(~tc_Panel.Tabs);
						TabsList.Insert(TabPos, tp);
						tc_Panel.Tabs = TabsList.ToArray();
				}
				/// <summary>
				/// Removes tool tabs at 'TabPos'.
				/// </summary>
				/// <param name="TabPos">Tool index.</param>
				public void TabControlRemove (Int32 TabPos) {
						// A position outside the tab range makes removal a no-op.
						if (TabPos < 0 || TabPos >= tc_Panel.Tabs.Length)
								return;
						var tpSelectedClientControl = tc_Panel.Tabs[TabPos].ClientControl;
						var TabsList = new List<TabPageWinCtrl>(~tc_Panel.Tabs);
						TabsList.RemoveAt(TabPos);
						tc_Panel.Tabs = TabsList.ToArray();
				}
				/// <summary>
				/// Removes tool tabs of 'ClientControl'.
				/// </summary>
				/// <param name="ClientControl">Tool control.</param>
				public void TabControlRemove (Control ClientControl) {
						// If the control belongs to no tab, the resulting position lies outside
						// the tab range and the removal call does nothing.
						TabControlRemove (TabControlToTabPos (ClientControl));
				}
				/// <summary>
				/// Tool control at 'TabPos' or null if not defined.
				/// </summary>
				/// <param name="TabPos">Tool index.</param>
				public Control TabControl (Int32 TabPos) {
						if (TabPos < 0 || TabPos >= tc_Panel.Tabs.Length)
								return null;
						return tc_Panel.Tabs[TabPos].ClientControl;
				}
				/// <summary>
				/// Tool control of 'ToolTitle' or null if not defined.
				/// </summary>
				/// <param name="ToolTitle">Tool title.</param>
				public Control TabControl (String ToolTitle) {
						// Matches the title against each tab's Tag; the tabs built here use the
						// same string for Text and Tag.
						var tabSelected = tc_Panel.Tabs.First(tpx => ToolTitle.CompareTo(tpx.Tag) == 0);
						return tabSelected?.ClientControl;
				}
				/// <summary>
				/// Converts 'ClientControl' to the associated index 'TabPos', or -1 if not defined.
				/// </summary>
				/// <param name="ClientControl">WinCtrl interface.</param>
				public Int32 TabControlToTabPos (Control ClientControl) {
						// Compares ClientControl by reference, so only the exact control instance
						// given to the tab matches.
						return (~tc_Panel.Tabs).IndexOfFirst(tpx=>tpx.ClientControl==ClientControl);
				}
				/// <summary>
				/// Index of selected tool tab.
				/// </summary>
		public Int32 TabControlSelectedTabPos {
						get => tc_Panel.SelectedIndex;
						set => tc_Panel.SelectedIndex = value;
				}
		public event EventHandler TabControlSelectedTabPosChanged {
						add { tc_Panel.SelectedIndexChanged += value; }
						remove { tc_Panel.SelectedIndexChanged -= value; }
				}
				/// <summary>
				/// Number of tools.
				/// </summary>
		public Int32 TabControlLength => tc_Panel.Tabs.Length;
				/// <summary>
				/// The registrar's reference bitmap, kept private.
				/// </summary>
				BitmapManaged BitmapManagedReference => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReference;

		/// <summary>
		/// Assigning the bitmaps goes to the registrar; the guard drops a nested assignment made
		/// while one is still in progress.
		/// </summary>
		public BitmapManaged[] BitmapManagedFlatnessSymmetry {
						get => bfsr_Registrar.BitmapManagedFlatnessSymmetry;
						set {
								if (BitmapManagedFlatnessSymmetryActive)
										return;
								BitmapManagedFlatnessSymmetryActive = true;
								try {
										// Clears pending invalidation before the assignment, then
										// invalidates after it, so the tabs refresh from the new
										// bitmaps.
										eds_UpdateTabData.VoidInvalidation ();
										bfsr_Registrar.BitmapManagedFlatnessSymmetry = value;
										eds_UpdateTabData.Invalidate ();
								} catch (Exception exc) {
										// An assignment failure goes to ExceptionRequest and is
										// not rethrown to the caller.
										ExceptionRequest ("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.Assign: Exception assigning bitmaps.", exc);
								} finally {
										// Invalidating again in finally schedules a tab refresh
										// even when the assignment threw.
										eds_UpdateTabData.Invalidate ();
										BitmapManagedFlatnessSymmetryActive = false;
								}
						}
				}

		public event EventHandler BitmapManagedFlatnessSymmetryChanged {
						add => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedChanged += value;
						remove => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedChanged -= value;
				}

		public EventDoubleSynchronizerValidationModes BitmapManagedRegistrantProjectedUpdateMode {
						get => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode;
						set => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode = value;
				}

		public event EventHandler BitmapManagedRegistrantProjectedUpdateModeChanged {
						add => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged += value;
						remove => bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged -= value;
				}

		public ColorChannel ColorChannel {
						get => ColorChannel_;
						set {
								if (ColorChannelActive)
										return;
								ColorChannelActive = true;
								try {
										// Values not defined in the enum, or for which IsRGB() is
										// false, are replaced by RGB.
										if (!Enum.IsDefined (typeof (ColorChannel), value) || !value.IsRGB ())
												value = ColorChannel.RGB;
										// No event is raised when the normalized value equals the
										// current one.
										if (ColorChannel_ == value)
												return;
										ColorChannel_ = value;
										ColorChannelChanged?.Invoke (this, EventArgs.Empty);
								} catch (Exception exc) {
										ExceptionRequest ("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.ColorChannel.set: Exception updating color channel.", exc);
								} finally {
										ColorChannelActive = false;
								}
						}
				}

		public event EventHandler ColorChannelChanged;

		/// <summary>
		/// Changing the frame moves the ShapeChanged subscription from the old frame to the new
		/// one, so shape edits keep invalidating the tabs; null frames are allowed.
		/// </summary>
		BitmapRegionSelector BitmapManagedReferenceSelectionFrame {
						get => BitmapManagedReferenceSelectionFrame_;
						set {
								if (BitmapManagedReferenceSelectionFrame_ == value)
										return;
								if (BitmapManagedReferenceSelectionFrame_ != null)
										BitmapManagedReferenceSelectionFrame_.ShapeChanged -= BitmapManagedReferenceSelectionFrame_ShapeChanged;
								BitmapManagedReferenceSelectionFrame_ = value;
								if (BitmapManagedReferenceSelectionFrame_ != null)
										BitmapManagedReferenceSelectionFrame_.ShapeChanged += BitmapManagedReferenceSelectionFrame_ShapeChanged;
								eds_UpdateTabData.Invalidate();
						}
						}
				/// <summary>
				/// Report.
				/// </summary>
		public FlatnessSymmetryDocumentorWinCtrl WinTabCtrlReport => fsr_Report;

		public FlatnessSymmetrySurface3DWinCtrl FlatnessSymmetrySurface3DWinCtrl => fss3d_Surface3D;

		public FlatnessSymmetryProfileWinCtrl WinTabCtrlProfile => fsp_Profile;

		public BitmapFlatnessSymmetryRegistrationWinCtrl BitmapFlatnessSymmetryRegistrationWinCtrl => bfsr_Registrar;

		/// <summary>
		/// The item is created once; IconSize is used only on the first call, and later calls
		/// return the same item whatever size they pass.
		/// </summary>
		public ToolStripItem ToolStripItemConfiguration (IconSize IconSize) {
						if (tsmi_Configuration == null) {
								tsmi_Configuration = new ToolStripMenuItem (Resources.Icons.PreDef.Settings2.ToBitmap (IconSize));
								tsmi_Configuration.Tag = ToolStripItemConfigurationTag;
								tsmi_Configuration.ToolTipText = "Configurations\nClick to save, edit or assign configuration settings.";
						}
						return tsmi_Configuration;
				}

				/// <summary>
				/// Fits the split container to the client area; the guard blocks nested calls made
				/// while the resize is running.
				/// </summary>
				void UpdateControl () {
						if (UpdateControlActive)
								return;
						try {
								UpdateControlActive = true;
								_scRegistrarAndTab.Size = ClientSize;
						} catch (Exception exc) {
								ExceptionRequest ("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.UpdateControl: Exception updating controls size and location.", exc);
						} finally {
								UpdateControlActive = false;
						}
				}

				void UpdateControl (Object sender, EventArgs e) {
						UpdateControl ();
				}

				/// <summary>
				/// Runs when the synchronizer validates and gives current data only to the selected
				/// tab, identified by its Tag.
				/// </summary>
				void UpdateTabData () {
						if (UpdateTabDataActive)
								return;
						// While paused, the refresh is not dropped but invalidated again, so it
						// runs after Pause is set to false.
						if (Pause) {
								eds_UpdateTabData.Invalidate ();
								return;
						}
						UpdateTabDataActive = true;
						try {
								eds_UpdateTabData.VoidInvalidation();
								// The selected index, tab tag, data and bitmap array are read
								// here, before InvokeSmart, and the lambda uses only these local
								// values.
								var SelectedIndex = SelectedTabIndex;
								var TabTagSelected = SelectedIndex >= 0 ? tc_Panel.Tabs[SelectedIndex].Tag as string : null;
								var FlatnessSymmetryData = this.FlatnessSymmetryData;
								var BitmapManagedFlatnessSymmetry = this.BitmapManagedFlatnessSymmetry.CloneArray();
								InvokeSmart ((ss, ee) => {
										try {
												// Example: with SelectedTabIndex 1 and the built-in
												// order, the tag is "Surface", so only the 3D
												// surface receives the bitmap array and data.
												switch (TabTagSelected) {
														case txt_Profile:
																fsp_Profile.FlatnessSymmetryData = FlatnessSymmetryData;
																break;
														case txt_Report:
																// The report receives only the first bitmap of the
																// array.
																fsr_Report.BitmapManaged = BitmapManagedFlatnessSymmetry.First();
																fsr_Report.FlatnessSymmetryData = FlatnessSymmetryData;
																break;
														case txt_Surface3D:
																fss3d_Surface3D.BitmapManagedArray = BitmapManagedFlatnessSymmetry;
																fss3d_Surface3D.FlatnessSymmetryData = FlatnessSymmetryData;
																break;
														default:
																if (SelectedIndex >= 0) {
																		var ctrlSelected = tc_Panel.Tabs[SelectedIndex].ClientControl;
																}
																break;
												}
												(~tc_Panel.Tabs).Iterate((tpx, ix) => {
														if (tpx.ClientControl is IPausable)
																(tpx.ClientControl as IPausable).Pause = !(ix == SelectedIndex);
												});
										} catch (Exception exc) {
												ExceptionRequest ("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.UpdateTabData.InvokeSmart: Exception assigning tab control data.", exc);
										}
								});
						} catch (Exception exc) {
								ExceptionRequest ("BitmapFlatnessSymmetryRegistrationAndResultTabWinCtrl.UpdateTabData: Exception assigning tab control data.", exc);
						} finally {
								// The guard is cleared in finally so an exception does not block
								// later refreshes.
								UpdateTabDataActive = false;
						}
				}

				/// <summary>
				/// Permanent sets both delays to Int32.MaxValue; Idle waits only on the after-last
				/// delay; Integrator uses both the after-first and the after-last delays; any other
				/// mode keeps the previous delays.
				/// </summary>
				void UpdateBitmapManagedRegistrantProjectedUpdateMode () {
						switch (BitmapManagedRegistrantProjectedUpdateMode) {
								case EventDoubleSynchronizerValidationModes.Permanent:
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = Int32.MaxValue;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = Int32.MaxValue;
										break;
								case EventDoubleSynchronizerValidationModes.Idle:
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = Int32.MaxValue;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
										break;
								case EventDoubleSynchronizerValidationModes.Integrator:
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = UpdateValidationPeriodAfterFirst_ms;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
										break;
						}
				}

		public event CancelEventHandler ContextMenuStrip_Registrant_Opening {
						add { bfsr_Registrar.ContextMenuStrip_Registrant_Opening += value; }
						remove { bfsr_Registrar.ContextMenuStrip_Registrant_Opening -= value; }
				}

				void this_Load (Object sender, EventArgs e) {
						UpdateControl ();
				}

				/// <summary>
				/// Applies the registrant view's overlay stretch to the reference view; stretch
				/// events from other senders leave both values empty and change nothing.
				/// </summary>
				void this_StretchFactorChanged (Object sender, EventArgs e) {
						if (this_StretchFactorChanged_Active)
								return;
						this_StretchFactorChanged_Active = true;
						try {
								var stretchOverlay = Draw.PointF.Empty;
								var stretchImage = Draw.PointF.Empty;
								if (sender == bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant) {
										stretchImage = bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
										// The overlay stretch is the registrant's stretch factor
										// multiplied by its image-to-overlay ratio.
										stretchOverlay = stretchImage.Multiply(bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
								}
								if (stretchImage.IsEmpty)
										stretchImage = stretchOverlay.Divide(bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
								// The reference view is updated only when the computed overlay
								// stretch is non-empty.
								if (!stretchOverlay.IsEmpty)
										bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.StretchFactorOverlay = stretchOverlay;
						} catch (Exception exc) {
								ExceptionRequest ("TreatmentToolWinCtrl_ImageComparer.ImageWithAxisWinCtrl_StretchFactorChanged: Exception assigning image stretch factor.", exc);
						} finally {
								this_StretchFactorChanged_Active = false;
						}
				}

				/// <summary>
				/// Copies the sender's axis unit mode to the registrant view, profile and 3D
				/// surface; the guard stops the assignments from re-entering this handler through
				/// the events it is subscribed to.
				/// </summary>
				void this_AxisUnitModeChanged (Object sender, EventArgs e) {
						if (this_AxisUnitModeChanged_Active)
								return;
						this_AxisUnitModeChanged_Active = true;
						try {
								if (sender is IAxisUnitMode) {
										var axisUnitMode = (sender as IAxisUnitMode).AxisUnitMode;
										bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = axisUnitMode;
										fsp_Profile.AxisUnitMode = axisUnitMode;
										fss3d_Surface3D.AxisUnitMode = axisUnitMode;
								}
						} catch (Exception exc) {
								ExceptionRequest ("TreatmentToolWinCtrl_ImageComparer.ImageWithAxisWinCtrl_AxisUnitModeChanged: Exception assigning axis unit mode.", exc);
						} finally {
								this_AxisUnitModeChanged_Active = false;
						}
				}

				/// <summary>
				/// Only a change from the registrant view is copied, to itself and to the reference
				/// view, so both views use one color range.
				/// </summary>
				void this_ColorRangeChanged (Object sender, EventArgs e) {
						ColorRange colorRange = null;
						if (sender == bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
								colorRange = bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRange;
						else
								return;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRange = colorRange;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorRange = colorRange;
				}

				/// <summary>
				/// Like the color range handler, this copies the registrant's color matrix to both
				/// views and ignores other senders.
				/// </summary>
				void this_ColorMatrixBaseChanged (Object sender, EventArgs e) {
						ColorMatrix colorMatrix = null;
						if (sender == bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
								colorMatrix = bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase;
						else
								return;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase = colorMatrix;
						bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorMatrixBase = colorMatrix;
				}

				/// <summary>
				/// Pausing first disables the synchronizer so no tab refresh starts while the
				/// report is being disposed.
				/// </summary>
				void this_Disposed (Object sender, EventArgs e) {
						Pause = true;
						fsr_Report.Dispose();
				}

				/// <summary>
				/// Projection data changes from the registrar only schedule a tab refresh; the
				/// update runs later through the synchronizer.
				/// </summary>
				void bfsr_Registrar_BitmapManagedRegistrantProjectedChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bfsr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bfsr_Registrar_BitmapManagedReferenceSelectionFrameChanged (Object sender, EventArgs e) {
						// Takes the registrar's current frame so the property setter can move the
						// ShapeChanged subscription.
						BitmapManagedReferenceSelectionFrame = bfsr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrame;
				}

				void BitmapManagedReferenceSelectionFrame_ShapeChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bfsr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged (Object sender, EventArgs e) {
						// Re-applies synchronizer timing whenever the registrar's update mode
						// changes.
						UpdateBitmapManagedRegistrantProjectedUpdateMode ();
				}

				void tc_Panel_SelectedIndexChanged (Object sender, EventArgs e) {
						// The index must be cached before invalidating because UpdateTabData reads
						// SelectedTabIndex, not the live value.
						SelectedTabIndex = tc_Panel.SelectedIndex;
						eds_UpdateTabData.Invalidate ();
				}

				void eds_UpdateTabData_ValidationEvent (Object sender, EventArgs e) {
						UpdateTabData ();
				}

				void bfsr_Registrar_FlatnessSymmetryDataChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				/// <summary>
				/// Rebuilds the configuration drop-down on each click from the configuration
				/// history.
				/// </summary>
				void bfsr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked (Object sender, ToolStripItemClickedEventArgs e) {
						if (!(e.ClickedItem is ToolStripMenuItem))
								return;
						var toolStripItemCollection = (e.ClickedItem as ToolStripMenuItem).DropDownItems;
						switch (e.ClickedItem.Tag as String) {
								case ToolStripItemConfigurationTag:
										toolStripItemCollection.Clear ();
										var tsmi = new ToolStripMenuItem ();
										// The history menu is built into a temporary item, and the
										// sub-items of its first entry are moved into the clicked
										// item.
										AddMenuItems_ConfigurationHistory (tsmi.DropDownItems);
										toolStripItemCollection.AddRange ((tsmi.DropDownItems[0] as ToolStripMenuItem).DropDownItems.RemoveAll ());
										break;
						}
				}

				void fsp_Profile_ProfileNormalizationModeChanged (Object sender, EventArgs e) {
						// Keeps the registrar's default normalization mode in step with the
						// profile tab's choice.
						bfsr_Registrar.ProfileNormalizationModeDefault = fsp_Profile.ProfileNormalizationMode;
				}
		}
}
