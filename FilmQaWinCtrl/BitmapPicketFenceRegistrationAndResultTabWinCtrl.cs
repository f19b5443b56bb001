/*
 * Hosts a picket fence registration control beside a tab control of four result views, and keeps
 * those views fed with the registrar's current image and analysis data. Changes in the registrar,
 * the tab selection, the reference frame or the image arrays all end in a call to Invalidate on
 * one event synchronizer, whose validation event runs UpdateTabData. That method fills only the
 * selected tab and pauses every other pausable tab. The synchronizer starts disabled, so nothing
 * is fed until the owner sets Pause to false. Settings such as axis unit mode, stretch factor,
 * color range and color matrix are mirrored between the registrant image, the reference image and
 * the result views. State is saved and restored through prefixed keys shared with the child
 * controls.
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
		/// Picket fence registration beside the tabs of its results: leaf analysis, profiles across
		/// the images, profiles of one image and the report.
		/// </summary>
		[ConfigurationBaseControlAttribute("Picket fence", "inipf", 16)]
		public class BitmapPicketFenceRegistrationAndResultTabWinCtrl : BaseControl, IRecurSerializable, IPausable, IPicketFenceDataRef {
				/// <summary>
				/// Written under key 20 by GetObjectData and read back under the same key by
				/// SetObjectData.
				/// </summary>
				private const int ClassVersion = 0;
				/// <summary>
				/// The four tab texts also serve as the tab Tags. UpdateTabData switches on the
				/// Tag, so each case label and its tab must keep using the same constant.
				/// </summary>
				private const string txt_Report = "Report";
				private const string txt_LeafAnalysis = "Leaf analysis";
				private const string txt_MultiProfile = "Profiles";
				private const string txt_SingleProfile = "Profile";
				/// <summary>
				/// Tag that marks the configuration menu item, so the tool strip click handler can
				/// recognise it among the registrant's items.
				/// </summary>
				private const string ToolStripItemConfigurationTag = "Configuration";
				private BitmapPicketFenceRegistrationWinCtrl bpfr_Registrar;
				private PicketFenceDocumentorWinCtrl pfd_Report;
				private PicketFenceLeafAnalysisDataWinCtrl pfla_LeafAnalysis;
				private PicketFenceMultiProfileWinCtrl pfmp_Profiles;
				private PicketFenceSingleProfileWinCtrl pfsp_Profile;
				private TabPageWinCtrl tp_Report;
				private TabPageWinCtrl tp_LeafAnalysis;
				private TabPageWinCtrl tp_MultiProfile;
				private TabPageWinCtrl tp_SingleProfile;
				private TabWinCtrl tc_Panel;
				private readonly SplitContainerWinCtrl _scRegistrarAndTab;
				private ToolStripMenuItem tsmi_Configuration;
				/// <summary>
				/// Collapses the many change notifications into calls of UpdateTabData. Its Enabled
				/// flag is also the inverse of Pause.
				/// </summary>
				private EventDoubleSynchronizer eds_UpdateTabData;
				/// <summary>
				/// Cached copy of tc_Panel.SelectedIndex, refreshed in
				/// tc_Panel_SelectedIndexChanged. With -1, UpdateTabData feeds no tab and pauses
				/// every pausable one, since no index equals -1.
				/// </summary>
				private int SelectedTabIndex = -1;
				/// <summary>
				/// Never null: the setter replaces null by an empty array.
				/// </summary>
				private BitmapManaged[] BitmapManagedArray_ = new BitmapManaged[0];
				private PicketFenceData[] PicketFenceDataArray_ = new PicketFenceData[0];
				/// <summary>
				/// Re-entrancy guards: each flag makes its method return at once while that method
				/// is already running.
				/// </summary>
				private bool UpdateControlActive = false;
				private bool UpdateTabDataActive = false;
				private bool this_StretchFactorChanged_Active = false;
				private bool this_AxisUnitModeChanged_Active = false;
				private BitmapRegionSelector BitmapManagedReferenceSelectionFrame_;
				/// <summary>
				/// Shared by the tab images and the tab control's ImageSize, so images and slots
				/// have the same size.
				/// </summary>
				private static IconSize TabImageSize = IconSize.Bitmap;
				/// <summary>
				/// Synchronizer period used in Integrator mode. Idle and Integrator modes both use
				/// the period after last.
				/// </summary>
				private static int UpdateValidationPeriodAfterFirst_ms => 1034;
				private static int UpdateValidationPeriodAfterLast_ms => 0000280;

				public BitmapPicketFenceRegistrationAndResultTabWinCtrl () {
						bpfr_Registrar = new BitmapPicketFenceRegistrationWinCtrl ();
						// The configuration item is added to the registrant's tool strip, and the
						// click handler below fills its drop-down.
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.Items.Add (ToolStripItemConfiguration (ToolStripMenuItemIconSize));
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageRegistrationWinCtrl.ToolStripRegistrant.ItemClicked += bpfr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked;
						pfla_LeafAnalysis = new PicketFenceLeafAnalysisDataWinCtrl ();
						pfmp_Profiles = new PicketFenceMultiProfileWinCtrl ();
						pfsp_Profile = new PicketFenceSingleProfileWinCtrl ();
						// The report gets references to the other panels, so it can copy their
						// settings for the images it draws.
						pfd_Report = new PicketFenceDocumentorWinCtrl {
								BitmapPicketFenceRegistrationWinCtrl = bpfr_Registrar,
								PicketFenceLeafAnalysisDataWinCtrl = pfla_LeafAnalysis,
								PicketFenceMultiProfileWinCtrl = pfmp_Profiles,
								PicketFenceSingleProfileWinCtrl = pfsp_Profile
						};
						tp_Report = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.DocReport.ToBitmap (TabImageSize),
								Text = txt_Report,
								Tag = txt_Report,
								ClientControl = pfd_Report
						};
						tp_LeafAnalysis = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.PicketFenceMarkedCenter.ToBitmap (TabImageSize),
								Text = txt_LeafAnalysis,
								Tag = txt_LeafAnalysis,
								ClientControl = pfla_LeafAnalysis
						};
						tp_MultiProfile = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.PicketFenceProfile.ToBitmap (TabImageSize),
								Text = txt_MultiProfile,
								Tag = txt_MultiProfile,
								ClientControl = pfmp_Profiles
						};
						tp_SingleProfile = new TabPageWinCtrl () {
								Image = Resources.Icons.PreDef.PicketFenceProfileWithBeamLine.ToBitmap (TabImageSize),
								Text = txt_SingleProfile,
								Tag = txt_SingleProfile,
								ClientControl = pfsp_Profile
						};
						// Tab order gives the indices 0 leaf analysis, 1 single profile, 2 multi
						// profile, 3 report. The saved selected index refers to this order, so
						// reordering changes which tab a stored setting restores.
						tc_Panel = new TabWinCtrl () {
								ImageSize = TabImageSize.ToSize(),
								Tabs = new [] { tp_LeafAnalysis, tp_SingleProfile, tp_MultiProfile, tp_Report, }
						};
						// Seeds the cache so UpdateTabData has a valid index before any selection
						// change.
						SelectedTabIndex = tc_Panel.SelectedIndex;
						_scRegistrarAndTab = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Vertical, bpfr_Registrar, tc_Panel) {
								SplitRatio = 0.52f
						};
						Controls_Add (_scRegistrarAndTab);
						Load += this_Load;
						SizeChanged += UpdateControl;
						Disposed += this_Disposed;
						tc_Panel.SelectedIndexChanged += tc_Panel_SelectedIndexChanged;
						// The registrant image's display events are mirrored to the reference
						// image by the handlers below.
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += this_StretchFactorChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += this_AxisUnitModeChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBaseChanged += this_ColorMatrixBaseChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRangeChanged += this_ColorRangeChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectionDataChanged += bpfr_Registrar_BitmapManagedRegistrantProjectedChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateModeChanged += bpfr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameFrameChanged += bpfr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrameChanged += bpfr_Registrar_BitmapManagedReferenceSelectionFrameChanged;
						bpfr_Registrar.PicketFenceDataChanged += bpfr_Registrar_PicketFenceDataChanged;
						// An axis unit mode change in any result view is spread to the registrant
						// and to all views.
						pfmp_Profiles.AxisUnitModeChanged += this_AxisUnitModeChanged;
						pfsp_Profile.AxisUnitModeChanged += this_AxisUnitModeChanged;
						pfla_LeafAnalysis.AxisUnitModeChanged += this_AxisUnitModeChanged;
						// Created disabled, so Pause reads true after construction and tab updates
						// only queue until the owner resumes.
						eds_UpdateTabData = new EventDoubleSynchronizer {
								Enabled = false,
								EnableOnInvalidation = false
						};
						eds_UpdateTabData.ValidationEvent += eds_UpdateTabData_ValidationEvent;
						ExceptionInvoker_Add (eds_UpdateTabData);
						// Runs after the synchronizer exists, because it sets that synchronizer's
						// periods from the registrar's current mode.
						UpdateBitmapManagedRegistrantProjectedUpdateMode ();
						// A failure to load the default configuration is ignored, so construction
						// still completes.
						try {
								ConfigurationFileLoadDefault (false);
						} catch {
						}
				}

				/// <summary>
				/// Keys are the prefix plus "_" plus a number. Child controls use 1 to 5, this
				/// class uses 20 to 22. SetObjectData must read the same keys.
				/// </summary>
				public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context) {
						// With prefix "pf" the keys become "pf_1" to "pf_5" for the children and
						// "pf_20" to "pf_22" here, because adding an int to a string appends its
						// digits.
						prefix += "_";
						bpfr_Registrar.GetObjectData (prefix + 1, info, context);
						pfla_LeafAnalysis.GetObjectData (prefix + 2, info, context);
						pfmp_Profiles.GetObjectData (prefix + 3, info, context);
						pfsp_Profile.GetObjectData (prefix + 4, info, context);
						pfd_Report.GetObjectData (prefix + 5, info, context);
						info.AddValue (prefix + 20, ClassVersion);
						info.AddValue (prefix + 21, tc_Panel.SelectedIndex);
						ConfigurationHistoryGetObjectData (prefix + 22, info, context);
				}

				/// <summary>
				/// Reads the keys in the same order and under the same numbers that GetObjectData
				/// writes. The children are restored before the tab index and the configuration
				/// history.
				/// </summary>
				public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context) {
						prefix += "_";
						bpfr_Registrar.SetObjectData (prefix + 1, info, context);
						pfla_LeafAnalysis.SetObjectData (prefix + 2, info, context);
						pfmp_Profiles.SetObjectData (prefix + 3, info, context);
						pfsp_Profile.SetObjectData (prefix + 4, info, context);
						pfd_Report.SetObjectData (prefix + 5, info, context);
						var ItemVersion = info.GetInt32 (prefix + 20);
						// Restores the selected tab by index, so the tab order set in the
						// constructor must match the one used when saving.
						tc_Panel.SelectedIndex = info.GetInt32 (prefix + 21);
						ConfigurationHistorySetObjectData (prefix + 22, info, context);
				}

				/// <summary>
				/// Switches inactive this control's event activity. While paused, tab updates only
				/// queue; resuming replays them.
				/// </summary>
				public bool Pause {
						get => !eds_UpdateTabData.Enabled;
						set {
								// Pausing reaches the registrar as well as this control's tab
								// updates.
								bpfr_Registrar.Pause = value;
								eds_UpdateTabData.Enabled = !value;
								// On resume, one invalidation replays everything that queued while
								// paused, because UpdateTabData re-invalidates instead of running
								// while paused.
								if (!Pause)
										eds_UpdateTabData.Invalidate ();
						}
				}

				/// <summary>
				/// Analysis data of the picket fence image in the registrar.
				/// </summary>
				public PicketFenceData PicketFenceData {
						get => bpfr_Registrar.PicketFenceData;
						set {
								// Invalidates after assigning, so the selected tab is fed the new
								// data.
								bpfr_Registrar.PicketFenceData = value;
								eds_UpdateTabData.Invalidate ();
						}
				}

				/// <summary>
				/// Handlers are stored on the registrar's event itself, so this control never
				/// raises it directly.
				/// </summary>
				public event EventHandler PicketFenceDataChanged {
						add => bpfr_Registrar.PicketFenceDataChanged += value;
						remove => bpfr_Registrar.PicketFenceDataChanged -= value;
				}

				/// <summary>
				/// Raised before the tabs that show all images are fed, so the owner can assign the
				/// current PicketFenceDataArray.
				/// </summary>
				public event EventHandler PicketFenceDataArrayRequested;

				/// <summary>
				/// Picket fence image analysed in the registrar.
				/// </summary>
				public BitmapManaged BitmapManagedPicketFence {
						get => bpfr_Registrar.BitmapManagedPicketFence;
						set {
								bpfr_Registrar.BitmapManagedPicketFence = value;
								eds_UpdateTabData.Invalidate ();
						}
				}

				/// <summary>
				/// All picket fence images of the case item, for the profiles across images and
				/// the report; null is kept as an empty array.
				/// </summary>
				public BitmapManaged[] BitmapManagedArray {
						get => BitmapManagedArray_;
						set {
								// An empty array stands in for null, so readers never need a null
								// check.
								BitmapManagedArray_ = value ?? new BitmapManaged[0];
								eds_UpdateTabData.Invalidate ();
						}
				}

				/// <summary>
				/// Analysis data of the images in BitmapManagedArray, index for index.
				/// </summary>
				public PicketFenceData[] PicketFenceDataArray {
						get => PicketFenceDataArray_;
						set {
								PicketFenceDataArray_ = value ?? new PicketFenceData[0];
								eds_UpdateTabData.Invalidate ();
						}
				}

				/// <summary>
				/// Schedules the update of the selected tab.
				/// </summary>
				public void InvalidateTabData () {
						eds_UpdateTabData.Invalidate ();
				}

				/// <summary>
				/// Index of selected tool tab.
				/// </summary>
				public Int32 TabControlSelectedTabPos {
						get => tc_Panel.SelectedIndex;
						set => tc_Panel.SelectedIndex = value;
				}

				/// <summary>
				/// Number of tools.
				/// </summary>
				public Int32 TabControlLength => tc_Panel.Tabs.Length;

				/// <summary>
				/// Pass-through to the registrar. When the mode changes, the handler below
				/// recomputes the synchronizer periods.
				/// </summary>
				public EventDoubleSynchronizerValidationModes BitmapManagedRegistrantProjectedUpdateMode {
						get => bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode;
						set => bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedRegistrantProjectedUpdateMode = value;
				}

				BitmapRegionSelector BitmapManagedReferenceSelectionFrame {
						get => BitmapManagedReferenceSelectionFrame_;
						set {
								// Unhooks the old frame so its shape changes no longer trigger
								// updates, then hooks the new one.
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

				public BitmapPicketFenceRegistrationWinCtrl BitmapPicketFenceRegistrationWinCtrl => bpfr_Registrar;

				/// <summary>
				/// Built once and then reused, so IconSize only matters on the first call.
				/// </summary>
				public ToolStripItem ToolStripItemConfiguration (IconSize IconSize) {
						if (tsmi_Configuration == null) {
								tsmi_Configuration = new ToolStripMenuItem (Resources.Icons.PreDef.Settings2.ToBitmap (IconSize));
								tsmi_Configuration.Tag = ToolStripItemConfigurationTag;
								tsmi_Configuration.ToolTipText = "Configurations\nClick to save, edit or assign configuration settings.";
						}
						return tsmi_Configuration;
				}

				void UpdateControl () {
						if (UpdateControlActive)
								return;
						try {
								UpdateControlActive = true;
								// The split container fills the whole client area. Its own split
								// ratio then divides the space between registrar and tabs.
								_scRegistrarAndTab.Size = ClientSize;
						} catch (Exception exc) {
								ExceptionRequest ("BitmapPicketFenceRegistrationAndResultTabWinCtrl.UpdateControl: Exception updating controls size and location.", exc);
						} finally {
								UpdateControlActive = false;
						}
				}

				void UpdateControl (Object sender, EventArgs e) {
						UpdateControl ();
				}

				/// <summary>
				/// Feeds the selected tab with the registrar's image and data, or for the tabs of
				/// all images with the arrays, which the owner is asked to refresh first. The other
				/// tabs are paused.
				/// </summary>
				void UpdateTabData () {
						if (UpdateTabDataActive)
								return;
						// While paused, the request is put back as pending instead of dropped, so
						// resuming still updates the tab.
						if (Pause) {
								eds_UpdateTabData.Invalidate ();
								return;
						}
						UpdateTabDataActive = true;
						try {
								// Pending invalidation is voided before the state is read. An
								// Invalidate raised after this point schedules a further run.
								eds_UpdateTabData.VoidInvalidation();
								// Index, tag, data and image are captured here, so the delegate
								// works with one consistent snapshot, even if the fields change
								// before it runs.
								var SelectedIndex = SelectedTabIndex;
								var TabTagSelected = SelectedIndex >= 0 ? tc_Panel.Tabs[SelectedIndex].Tag as string : null;
								var PicketFenceData = this.PicketFenceData;
								var BitmapManagedPicketFence = this.BitmapManagedPicketFence;
								InvokeSmart ((ss, ee) => {
										try {
												switch (TabTagSelected) {
														case txt_LeafAnalysis:
																pfla_LeafAnalysis.BitmapManaged = BitmapManagedPicketFence;
																pfla_LeafAnalysis.PicketFenceData = PicketFenceData;
																break;
														case txt_SingleProfile:
																pfsp_Profile.PicketFenceData = PicketFenceData;
																break;
														case txt_MultiProfile:
																// The owner is asked to refresh PicketFenceDataArray
																// before it is read. A handler that assigns it also
																// invalidates, which schedules one more pass.
																PicketFenceDataArrayRequested?.Invoke (this, EventArgs.Empty);
																pfmp_Profiles.PicketFenceData = PicketFenceDataArray;
																break;
														case txt_Report:
																PicketFenceDataArrayRequested?.Invoke (this, EventArgs.Empty);
																// The report gets both arrays, whose entries match
																// index for index.
																pfd_Report.BitmapManaged = BitmapManagedArray;
																pfd_Report.PicketFenceData = PicketFenceDataArray;
																break;
												}
												(~tc_Panel.Tabs).Iterate((tpx, ix) => {
														if (tpx.ClientControl is IPausable)
																(tpx.ClientControl as IPausable).Pause = !(ix == SelectedIndex);
												});
										} catch (Exception exc) {
												ExceptionRequest ("BitmapPicketFenceRegistrationAndResultTabWinCtrl.UpdateTabData.InvokeSmart: Exception assigning tab control data.", exc);
										}
								});
						} catch (Exception exc) {
								// Exceptions from the delegate itself are reported inside it. This
								// handler reports those raised while scheduling it.
								ExceptionRequest ("BitmapPicketFenceRegistrationAndResultTabWinCtrl.UpdateTabData: Exception assigning tab control data.", exc);
						} finally {
								// Reset in finally, so an exception cannot leave later updates
								// blocked.
								UpdateTabDataActive = false;
						}
				}

				void UpdateBitmapManagedRegistrantProjectedUpdateMode () {
						// Each mode sets both synchronizer periods, as in the other registration
						// tab controls.
						switch (BitmapManagedRegistrantProjectedUpdateMode) {
								case EventDoubleSynchronizerValidationModes.Permanent:
										// Permanent: both periods are Int32.MaxValue.
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = Int32.MaxValue;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = Int32.MaxValue;
										break;
								case EventDoubleSynchronizerValidationModes.Idle:
										// Idle: only the period after the last invalidation is
										// finite.
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = Int32.MaxValue;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
										break;
								case EventDoubleSynchronizerValidationModes.Integrator:
										// Integrator: both periods are finite, so a steady stream
										// of changes still updates at the period after first.
										eds_UpdateTabData.ValidationPeriodAfterFirst_ms = UpdateValidationPeriodAfterFirst_ms;
										eds_UpdateTabData.ValidationPeriodAfterLast_ms = UpdateValidationPeriodAfterLast_ms;
										break;
						}
				}

				void this_Load (Object sender, EventArgs e) {
						UpdateControl ();
				}

				void this_StretchFactorChanged (Object sender, EventArgs e) {
						if (this_StretchFactorChanged_Active)
								return;
						this_StretchFactorChanged_Active = true;
						try {
								var stretchOverlay = Draw.PointF.Empty;
								var stretchImage = Draw.PointF.Empty;
								// Only a change from the registrant sets the factors. The overlay
								// factor is the image factor times the image-to-overlay ratio of
								// the registrant.
								if (sender == bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant) {
										stretchImage = bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
										stretchOverlay = stretchImage.Multiply(bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
								}
								if (stretchImage.IsEmpty)
										stretchImage = stretchOverlay.Divide(bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorRatioImageVsImageOverlay);
								// The reference image gets the overlay factor only when one was
								// set. The guard flag stops any echo event from re-entering.
								if (!stretchOverlay.IsEmpty)
										bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.StretchFactorOverlay = stretchOverlay;
						} catch (Exception exc) {
								ExceptionRequest ("BitmapPicketFenceRegistrationAndResultTabWinCtrl.this_StretchFactorChanged: Exception assigning image stretch factor.", exc);
						} finally {
								this_StretchFactorChanged_Active = false;
						}
				}

				void this_AxisUnitModeChanged (Object sender, EventArgs e) {
						if (this_AxisUnitModeChanged_Active)
								return;
						this_AxisUnitModeChanged_Active = true;
						try {
								// The mode from whichever control changed is copied to the
								// registrant and the result views.
								if (sender is IAxisUnitMode) {
										var axisUnitMode = (sender as IAxisUnitMode).AxisUnitMode;
										bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = axisUnitMode;
										pfla_LeafAnalysis.AxisUnitMode = axisUnitMode;
										pfmp_Profiles.AxisUnitMode = axisUnitMode;
										pfsp_Profile.AxisUnitMode = axisUnitMode;
								}
						} catch (Exception exc) {
								ExceptionRequest ("BitmapPicketFenceRegistrationAndResultTabWinCtrl.this_AxisUnitModeChanged: Exception assigning axis unit mode.", exc);
						} finally {
								this_AxisUnitModeChanged_Active = false;
						}
				}

				void this_ColorRangeChanged (Object sender, EventArgs e) {
						// Only changes from the registrant are mirrored to the reference image.
						if (sender != bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
								return;
						ColorRange colorRange = bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorRange;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorRange = colorRange;
				}

				void this_ColorMatrixBaseChanged (Object sender, EventArgs e) {
						// As with the color range, only the registrant's color matrix is copied to
						// the reference image.
						if (sender != bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant)
								return;
						ColorMatrix colorMatrix = bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase;
						bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Reference.ColorMatrixBase = colorMatrix;
				}

				void this_Disposed (Object sender, EventArgs e) {
						// Pausing first disables the synchronizer, so no tab update is fed while
						// the control is torn down. The report is then disposed explicitly.
						Pause = true;
						pfd_Report.Dispose();
				}

				void bpfr_Registrar_BitmapManagedRegistrantProjectedChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bpfr_Registrar_BitmapManagedReferenceSelectionFrameFrameChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bpfr_Registrar_BitmapManagedReferenceSelectionFrameChanged (Object sender, EventArgs e) {
						// Goes through the property, which moves the ShapeChanged subscription
						// from the old frame to the new one.
						BitmapManagedReferenceSelectionFrame = bpfr_Registrar.BitmapManagedRegistrationToCenterWinCtrl.BitmapManagedReferenceSelectionFrame;
				}

				void BitmapManagedReferenceSelectionFrame_ShapeChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bpfr_Registrar_BitmapManagedRegistrantProjectedUpdateModeChanged (Object sender, EventArgs e) {
						UpdateBitmapManagedRegistrantProjectedUpdateMode ();
				}

				void tc_Panel_SelectedIndexChanged (Object sender, EventArgs e) {
						// The cache is updated before invalidating, so the next UpdateTabData
						// feeds the newly selected tab.
						SelectedTabIndex = tc_Panel.SelectedIndex;
						eds_UpdateTabData.Invalidate ();
				}

				void eds_UpdateTabData_ValidationEvent (Object sender, EventArgs e) {
						UpdateTabData ();
				}

				void bpfr_Registrar_PicketFenceDataChanged (Object sender, EventArgs e) {
						eds_UpdateTabData.Invalidate ();
				}

				void bpfr_Registrar_ImageRegistrationWinCtrl_ToolStripRegistrant_ItemClicked (Object sender, ToolStripItemClickedEventArgs e) {
						// Only menu items have drop-downs that can be filled.
						if (!(e.ClickedItem is ToolStripMenuItem))
								return;
						var toolStripItemCollection = (e.ClickedItem as ToolStripMenuItem).DropDownItems;
						switch (e.ClickedItem.Tag as String) {
								case ToolStripItemConfigurationTag:
										// Rebuilt on every click, so the drop-down shows the
										// current configuration history. The entries built into a
										// temporary item are moved from its first sub-entry into
										// this drop-down.
										toolStripItemCollection.Clear ();
										var tsmi = new ToolStripMenuItem ();
										AddMenuItems_ConfigurationHistory (tsmi.DropDownItems);
										toolStripItemCollection.AddRange ((tsmi.DropDownItems[0] as ToolStripMenuItem).DropDownItems.RemoveAll ());
										break;
						}
				}
		}
}
