/*
 * Turns a dose-to-plan comparison into report pages, shows them as thumbnails, and prints or saves
 * them. A selectable documentor object renders pages into a bitmap document writer, and those
 * pages feed the image bar. The documentor's settings can be filled by serializing sibling chart
 * controls into its memory slots. Rebuilds start with InvalidateData, pass through the
 * es_UpdateData synchronizer and the emt_UpdateData worker, and end in UpdateData. The
 * synchronizer starts disabled and the worker exists only while Pause is false, so nothing renders
 * until Pause is cleared.
 */
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl {
	/// <summary>
	/// The license provider attribute pairs with the check at the start of the constructor, which
	/// rejects construction unless the granted key matches this type's GUID.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(Basics.BaseLicenseProvider))]
	public class DoseToPlanComparisonDocumentorWinCtrl : BasicsWinCtrl.BaseControl, Basics.IRecurSerializable, BasicsWinCtrl.IPausable, BasicsWinCtrl.IBitmapManagedRegistrationWinCtrlObjects, ITreatmentObjectContainerClientWinCtrl, ITreatmentCaseRef {
		/// <summary>
		/// Written as a one-element int array under key 15. SetObjectData reads key 19 only when
		/// the stored value is at least 1 and key 20 only when it is at least 2, so a new key needs
		/// this raised and a matching version check on read.
		/// </summary>
		private const int ClassVersion = 2;
		/// <summary>
		/// Float is -1 and each page mode equals its own number. PageViewMode replaces any value
		/// outside these six with Pg2, and Float is the only mode in which pages are not sized
		/// evenly.
		/// </summary>
		public enum PageViewModes { Float = -1, All = 0, Pg1 = 1, Pg2 = 2, Pg3 = 3, Pg4 = 4, }
		/// <summary>
		/// Built afresh on every read. The type list getter uses it as its lazy starting list, and
		/// the constructor also assigns it explicitly.
		/// </summary>
		public static Basics.ArrayReadOnlyScalar<System.Type> DoseToPlanComparisonDocumentorTypesDefault { get { return ( new System.Type[] { typeof( DoseToPlanComparisonDocumentor ) } ); } }
		/// <summary>
		/// Index into DoseToPlanComparisonDocumentorTypes_; -1 means nothing is selected, which
		/// holds until the constructor selects a documentor.
		/// </summary>
		private int DoseToPlanComparisonDocumentorTypeSelectedIndex_ = -1;
		/// <summary>
		/// Static, so one list is shared by every instance; here it is only read, through
		/// DoseToPlanComparisonDocumentorTypesKnown.
		/// </summary>
		private static System.Collections.Generic.List<BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj> DoseToPlanComparisonDocumentorDataKnown = new System.Collections.Generic.List<BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj>();
		/// <summary>
		/// Projects each stored entry to its Type and builds a new array on every read.
		/// </summary>
		public static System.Type[] DoseToPlanComparisonDocumentorTypesKnown { get { return DoseToPlanComparisonDocumentorDataKnown.ToArray().Convert( ntwox => ntwox.Type ); } }
		/// <summary>
		/// The writers a save can pick from by file extension: bt_Save_Click takes the first type
		/// whose extension attribute lists the chosen file's extension.
		/// </summary>
		public static Basics.ArrayReadOnlyScalar<System.Type> DocumentWriterTypesDefault { get { return ( new System.Type[] { typeof( BasicsWinCtrl.DocumentWriterPdf ), typeof( BasicsWinCtrl.DocumentWriterBmp ) } ); } }
		/// <summary>
		/// Copied from the defaults once per instance and read only by bt_Save_Click.
		/// </summary>
		private System.Type[] DocumentWriterTypes = ~DocumentWriterTypesDefault;
		public static System.Drawing.PointF StretchFactorNeutral { get { return new System.Drawing.PointF( 1, 1 ); } }
		private System.Drawing.PointF StretchFactor_ = StretchFactorNeutral;
		/// <summary>
		/// Handed to es_UpdateData as ValidationPeriod_ms in the constructor. The synchronizer, not
		/// this control, decides when its ValidationEvent starts a rebuild.
		/// </summary>
		private int UpdateData_ValidationPeriod_ms = 111;
		/// <summary>
		/// Starting outside the enum keeps the equality check in the PageViewMode setter from
		/// skipping the constructor's first assignment, so the image bar's visible page count and
		/// even sizing are applied at least once.
		/// </summary>
		private PageViewModes PageViewMode_ = ( PageViewModes ) ( -2 ); // Set to illegal value
		/// <summary>
		/// Decides whether UpdateControl reserves the bottom of the control for the documentor's
		/// parameter panel.
		/// </summary>
		private bool ShowParameter_ = true;
		/// <summary>
		/// When true, a DataModified event from the documentor or any chart-settings copy requests
		/// a rebuild; when false, the user rebuilds with bt_Update.
		/// </summary>
		private bool UpdateDataOnParameterModified_ = false;
		/// <summary>
		/// These three flags make UpdateData refresh the documentor from live controls before each
		/// rebuild: the profile path, the comparison mapping, and all chart settings, in that
		/// order.
		/// </summary>
		private bool UpdateProfilePathAlways_ = false;
		private bool UpdateBitmapComparerMappingAlways_ = false;
		private bool UpdateControlsAlways_ = false;
		// private, internal, and protected Controls, Components
		private BasicsWinCtrl.ImageArrayWinCtrl ia_ImageBar;
		/// <summary>
		/// Wraps the image bar with a label. The label's counter area hosts the ca_Buttons strip,
		/// and UpdateLabels rewrites the label text.
		/// </summary>
		private BasicsWinCtrl.BaseControlLabelled bcl_ImageBar;
		private BasicsWinCtrl.ButtonWinCtrl bt_ImageBarOptions;
		private BasicsWinCtrl.ButtonWinCtrl bt_Print;
		private BasicsWinCtrl.ButtonWinCtrl bt_Save;
		private BasicsWinCtrl.ButtonWinCtrl bt_Update;
		private BasicsWinCtrl.ButtonWinCtrl bt_StretchFactor;
		/// <summary>
		/// Horizontal strip of toolbar buttons; UpdateControl sizes it as one button width per
		/// client control.
		/// </summary>
		private BasicsWinCtrl.ControlArrayWinCtrl ca_Buttons;
		/// <summary>
		/// The active documentor's parameter panel, moved in and out of Controls by
		/// Bc_Parameters_Assign; null when there is no documentor or no panel.
		/// </summary>
		private BasicsWinCtrl.BaseControl bc_Parameters;
		/// <summary>
		/// Each of these buttons is placed into its chart control's own button bar by the matching
		/// property setter, and clicking it copies that chart's settings into the documentor.
		/// </summary>
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerIsoLinesWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerHistogramWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerIsoMapWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerSurface3DWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerProfileWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerAreaHistogramWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerPassingRateVsParameterWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerNoiseWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerAutoSearchWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerSensitivityWinCtrl;
		private BasicsWinCtrl.ButtonWinCtrl bt_BitmapManagedComparerAllWinCtrl;
		/// <summary>
		/// Sibling controls set from outside. This control only reads them, serializing them into
		/// the documentor's memory slots in UpdateDoseToPlanComparisonDocumentorMem.
		/// </summary>
		private BasicsWinCtrl.BitmapManagedRegistrationWinCtrl BitmapManagedRegistrationWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerIsoLinesWinCtrl BitmapManagedComparerIsoLinesWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerHistogramWinCtrl BitmapManagedComparerHistogramWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerAreaHistogramWinCtrl BitmapManagedComparerAreaHistogramWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerPassingRateVsParameterWinCtrl BitmapManagedComparerPassingRateVsParameterWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerAutoSearchWinCtrl BitmapManagedComparerAutoSearchWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerSensitivityWinCtrl BitmapManagedComparerSensitivityWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerNoiseWinCtrl BitmapManagedComparerNoiseWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerIsoMapWinCtrl BitmapManagedComparerIsoMapWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerSurface3DWinCtrl BitmapManagedComparerSurface3DWinCtrl_;
		private BasicsWinCtrl.BitmapManagedComparerProfileWinCtrl BitmapManagedComparerProfileWinCtrl_;
		/// <summary>
		/// Preferred source for the profile path; when null, the profile chart control's own
		/// selector is used where the code offers that fallback.
		/// </summary>
		private BasicsWinCtrl.BitmapPathSelector BitmapPathSelector_;
		/// <summary>
		/// Full-size overlay shown while UpdateData runs. It is shown and hidden purely by z-order,
		/// through ShowLoading and HideLoading.
		/// </summary>
		private BasicsWinCtrl.LoadingDisplayWinCtrl LoadingDisplayWinCtrl_;
		// Variables, Properties and Events
		private const string txt_ImageBar_Prefix = "report pages";
		/// <summary>
		/// Stored through the BitmapComparerMappingsAvailable setter, which replaces null with an
		/// empty array.
		/// </summary>
		private BasicsWinCtrl.IBitmapComparerMapping[] BitmapComparerMappingsAvailable_;
		/// <summary>
		/// Set only by Assign, together with DoseMapRegistered_. Both feed the documentor and
		/// CoordinateSystem during a rebuild or a save.
		/// </summary>
		private TreatmentObject_DoseToPlanComparison TreatmentObject_DoseToPlanComparison_;
		private BasicsWinCtrl.BitmapManaged DoseMapRegistered_;
		/// <summary>
		/// Receives the preview pages. UpdateData clears and refills it, the image bar shows its
		/// Pages, UpdateEnable checks its page count, and printing uses its pages.
		/// </summary>
		private BasicsWinCtrl.DocumentWriterBmp DocumentWriterDisplay;
		/// <summary>
		/// Writer instance created when DocumentWriterOutputType is set. A save builds its own
		/// fresh instance of the same type rather than writing through this one.
		/// </summary>
		private BasicsWinCtrl.DocumentWriter DocumentWriterOutput_;
		/// <summary>
		/// Each entry pairs a documentor type with an object slot. ObjectCreated tells whether that
		/// slot holds an instance, which must be disconnected when the entry is removed.
		/// </summary>
		private BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj[] DoseToPlanComparisonDocumentorTypes_;
		/// <summary>
		/// Collects invalidations and raises ValidationEvent, which is forwarded to emt_UpdateData.
		/// It is created disabled, so Pause starts out true.
		/// </summary>
		private Basics.EventSynchronizer es_UpdateData;
		/// <summary>
		/// Worker that runs UpdateData and queued saves. It exists only while not paused:
		/// Emt_UpdateData_Install creates it and Emt_UpdateData_Remove disposes it.
		/// </summary>
		private Basics.EventMonoThread emt_UpdateData;
		/// <summary>
		/// Re-entry guards for the index setter, UpdateControl, UpdateData and the memory copy;
		/// each is cleared in a finally block.
		/// </summary>
		private bool DoseToPlanComparisonDocumentorTypeSelectedIndexActive = false;
		private bool UpdateControlActive = false;
		/// <summary>
		/// Backs Loading; only a change of value shows or hides the overlay.
		/// </summary>
		private bool Loading_ = false;
		private bool UpdateDataActive = false;
		/// <summary>
		/// Only ever set to true, never cleared, so the recovery step in UpdateData runs at most
		/// once per instance.
		/// </summary>
		private bool selfHealingActive = false;
		private bool UpdateDoseToPlanComparisonDocumentorMemActive = false;

		/// <summary>
		/// Builds the buttons, image bar and overlay, wires the events, sets up the update
		/// synchronizer, and then selects the first documentor. No rebuild can run during
		/// construction, because the worker that UpdateData needs is created only when Pause is
		/// cleared.
		/// </summary>
		public DoseToPlanComparisonDocumentorWinCtrl () {
			// Construction throws unless the license manager grants a key equal to this type's
			// GUID string.
			if ( System.ComponentModel.LicenseManager.Validate( typeof( DoseToPlanComparisonDocumentorWinCtrl ), this ).LicenseKey.CompareTo( typeof( DoseToPlanComparisonDocumentorWinCtrl ).GUID.ToString() ) != 0 )   // improves compatibility with 3rd party obfuscation tools like .NET Reactor
				throw new System.Exception( "License for '" + GetType().FullName + "' was not granted." );

			// The 'all' button has its own tooltip. The ten per-chart buttons below are all handed
			// the same image reference and the same caption.
			bt_BitmapManagedComparerAllWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( Resources.Icons.PreDef.Settings2.ToBitmap( ComboBoxItemIconSize ).Overlay( Resources.Icons.PreDef.OverlayDocDouble.ToBitmap( ComboBoxItemIconSize ) ) ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = "Copy current settings from all image generating controls,\nincluding Isolines, Isomaps, Profile and Histogram." };
			var ButtonImage = Resources.Icons.PreDef.Settings2.ToBitmap( ComboBoxItemIconSize ).Overlay( Resources.Icons.PreDef.OverlayDocDouble.ToBitmap( ComboBoxItemIconSize ) );
			var ToolTip_Caption = "Use current chart settings to generate reports.";
			bt_BitmapManagedComparerHistogramWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerAreaHistogramWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerPassingRateVsParameterWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerAutoSearchWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerSensitivityWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerNoiseWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerIsoLinesWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerIsoMapWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerSurface3DWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_BitmapManagedComparerProfileWinCtrl = new BasicsWinCtrl.ButtonWinCtrl( ButtonImage ) { PushButtonMode = true, Padding = ButtonImagePadding, ToolTip_Caption = ToolTip_Caption };
			bt_Print = new BasicsWinCtrl.ButtonWinCtrl( Resources.Icons.PreDef.Printer1 ) { ToolTip_Caption = "Print document", Padding = ButtonImagePadding };
			bt_Save = new BasicsWinCtrl.ButtonWinCtrl( Resources.Icons.PreDef.DiskSave ) { ToolTip_Caption = "Save document to disk", Padding = ButtonImagePadding };
			bt_ImageBarOptions = new BasicsWinCtrl.ButtonWinCtrl() { Image = ( Resources.Icons.PreDef.DocNew.ToBitmap( ComboBoxItemIconSize ) ).Overlay( Resources.Icons.PreDef.OverlaySettings.ToBitmap( ComboBoxItemIconSize ) ), PushButtonMode = true, Padding = ButtonImagePadding };
			// Its image and tooltip are filled by UpdateButtons. A click pops up a context menu
			// that Bt_StretchFactor_ContextMenuStrip_Opening rebuilds on every opening.
			bt_StretchFactor = new BasicsWinCtrl.ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
			bt_StretchFactor.Click += ( ss, ee ) => bt_StretchFactor.ContextMenuStrip.Show( System.Windows.Forms.Control.MousePosition.Add( ContextMenuStripOffset ) );
			bt_StretchFactor.ContextMenuStrip = ContextMenuStripNew( Bt_StretchFactor_ContextMenuStrip_Opening );
			bt_Update = new BasicsWinCtrl.ButtonWinCtrl() { PushButtonMode = true, Padding = ButtonImagePadding };
			// The order in this array is the left-to-right order of the toolbar.
			ca_Buttons = new BasicsWinCtrl.ControlArrayWinCtrl( System.Windows.Forms.Orientation.Horizontal, new System.Windows.Forms.Control[] { bt_Update, bt_StretchFactor, bt_ImageBarOptions, bt_Print, bt_Save, bt_BitmapManagedComparerAllWinCtrl } );
			ia_ImageBar = new BasicsWinCtrl.ImageArrayWinCtrl( System.Windows.Forms.Orientation.Horizontal ) { SizeAutoAdapt = false };
			// A permanent three-pixel frame that clicking never toggles; its color comes from
			// UpdateColor.
			ia_ImageBar.MarkerWinCtrl.MarkerFramePermanent = true;
			ia_ImageBar.MarkerWinCtrl.MarkerFrameWidth = 3;
			ia_ImageBar.MarkerWinCtrl.IsMarked = false;
			ia_ImageBar.MarkUnmarkOnClick = false;
			bcl_ImageBar = new BasicsWinCtrl.BaseControlLabelled( ia_ImageBar, txt_ImageBar_Prefix ) { LabelCounterWinCtrl_dY = 1, LabelCounterWinCtrl_AssignLabelHeight = false, LabelCounterControl = ca_Buttons, SizeAutoAdapt = true };
			// remaining window settings
			LoadingDisplayWinCtrl_ = new BasicsWinCtrl.LoadingDisplayWinCtrl() { Dock = System.Windows.Forms.DockStyle.Fill, Visible = true };
			// Starts behind the image bar, so it stays hidden until Loading is set.
			LoadingDisplayWinCtrl_.SendToBack();

			Controls_Add( bcl_ImageBar ); // Register child controls, Bg first
			Controls.Add( LoadingDisplayWinCtrl_ );

			// add event handlers
			Load += This_Load;
			// Any resize reruns the layout in UpdateControl.
			SizeChanged += UpdateControl;
			BackColorChanged += UpdateColor;
			Disposed += This_Disposed;
			// Both events are forwarded to the image bar, so these handlers also react to changes
			// made directly on the image bar.
			StretchFactorAutoFitModeChanged += This_StretchFactorAutoFitModeChanged;
			StretchFactorChanged += This_StretchFactorChanged;
			bt_ImageBarOptions.Click += ( ss, ee ) => bt_ImageBarOptions.ContextMenuStrip.Show( System.Windows.Forms.Control.MousePosition.Add( ContextMenuStripOffset ) );
			// The update button only requests a rebuild. The rebuild runs later on the worker, and
			// only while the control is not paused.
			bt_Update.Click += ( ss, ee ) => InvalidateData();
			bt_Save.Click += bt_Save_Click;
			bt_Print.Click += bt_Print_Click;
			bt_BitmapManagedComparerAllWinCtrl.Click += bt_BitmapManagedComparerAllWinCtrl_Click;
			bt_BitmapManagedComparerHistogramWinCtrl.Click += bt_BitmapManagedComparerHistogramWinCtrl_Click;
			bt_BitmapManagedComparerAreaHistogramWinCtrl.Click += bt_BitmapManagedComparerAreaHistogramWinCtrl_Click;
			bt_BitmapManagedComparerPassingRateVsParameterWinCtrl.Click += bt_BitmapManagedComparerPassingRateVsParameterWinCtrl_Click;
			bt_BitmapManagedComparerAutoSearchWinCtrl.Click += bt_BitmapManagedComparerAutoSearchWinCtrl_Click;
			bt_BitmapManagedComparerSensitivityWinCtrl.Click += bt_BitmapManagedComparerSensitivityWinCtrl_Click;
			bt_BitmapManagedComparerNoiseWinCtrl.Click += bt_BitmapManagedComparerNoiseWinCtrl_Click;
			bt_BitmapManagedComparerIsoLinesWinCtrl.Click += bt_BitmapManagedComparerIsoLinesWinCtrl_Click;
			bt_BitmapManagedComparerIsoMapWinCtrl.Click += bt_BitmapManagedComparerIsoMapWinCtrl_Click;
			bt_BitmapManagedComparerSurface3DWinCtrl.Click += bt_BitmapManagedComparerSurface3DWinCtrl_Click;
			bt_BitmapManagedComparerProfileWinCtrl.Click += bt_BitmapManagedComparerProfileWinCtrl_Click;

			// asynchronously wait for content change event
			es_UpdateData = new Basics.EventSynchronizer() { Enabled = false, EnableOnInvalidation = false, ValidationPeriod_ms = UpdateData_ValidationPeriod_ms };
			// The validation handler forwards to emt_UpdateData, which is null while paused, so
			// rebuild requests made during a pause are dropped. Unpausing calls InvalidateData
			// again to catch up.
			es_UpdateData.ValidationEvent += Es_UpdateData_ValidationEvent;
			ExceptionInvoker_Add( es_UpdateData );

			ia_ImageBar.ContextMenuStrip_Image_Opening += Ia_ImageBar_ContextMenuStrip_Image_Opening;
			bt_ImageBarOptions.ContextMenuStrip = BasicsWinCtrl.BaseControl.ContextMenuStripNew( Bt_ImageBarOptions_ContextMenuStrip_Opening );
			bt_Update.ContextMenuStrip = BasicsWinCtrl.BaseControl.ContextMenuStripNew( Bt_Update_ContextMenuStrip_Opening );
			bt_BitmapManagedComparerAllWinCtrl.ContextMenuStrip = BasicsWinCtrl.BaseControl.ContextMenuStripNew( Bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening );
			// Created before UpdateEnable reads its page size and page count a few lines below.
			DocumentWriterDisplay = new BasicsWinCtrl.DocumentWriterBmp();
			// The getter has already filled the list lazily from these same defaults, so this call
			// only merges. The active documentor is settled by the auto-load or the fallback
			// below.
			DoseToPlanComparisonDocumentorTypes = DoseToPlanComparisonDocumentorTypesDefault;
			// Creates an instance of the first default writer type through the
			// DocumentWriterOutputType setter.
			DocumentWriterOutputType = DocumentWriterTypesDefault[0];
			UpdateEnable();
			UpdateButtons();
			// At run time three pages start visible; in the designer the mode is Float.
			if ( StartupMode == BasicsWinCtrl.StartupMode.Run ) PageViewMode = PageViewModes.Pg3;
			else PageViewMode = PageViewModes.Float;
			// Prefers a documentor saved at FileNameAutoLoad and otherwise selects the first
			// registered type, which connects its DataModified event and attaches its parameter
			// panel.
			if ( !DoseToPlanComparisonDocumentorAutoLoad( false ) ) // false: boot in silent mode
				DoseToPlanComparisonDocumentorNew( DoseToPlanComparisonDocumentorTypes[0] );
		}
		/// <summary>
		/// Writes each setting under a prefix_N key. The version array sits under key 15 and the
		/// type list under '15a'; SetObjectData relies on this split to tell the two layouts apart.
		/// </summary>
		public virtual void GetObjectData ( string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context ) {
			prefix += "_";
			// The image bar stores its own state under the sub-prefix prefix_1.
			ia_ImageBar.GetObjectData( prefix + 1.ToString(), info, context );
			info.AddValue( prefix + 10.ToString(), ( int ) PageViewMode_ );
			info.AddValue( prefix + 11.ToString(), ShowParameter_ );
			info.AddValue( prefix + 12.ToString(), UpdateDataOnParameterModified_ );
			info.AddPointF( prefix + 13.ToString(), StretchFactor_ );
			info.AddValue( prefix + 14.ToString(), ( int ) StretchFactorAutoFitMode );
			info.AddValue( prefix + 15.ToString(), new int[] { ClassVersion } );
			// String concatenation yields a key such as 'X_15a' for the prefix 'X'.
			info.AddValue( prefix + 15 + "a", ~DoseToPlanComparisonDocumentorTypes );
			info.AddValue( prefix + 16.ToString(), DoseToPlanComparisonDocumentorTypeSelectedIndex );
			info.AddValue( prefix + 17.ToString(), DoseToPlanComparisonDocumentor );
			info.AddValue( prefix + 18.ToString(), UpdateProfilePathAlways_ );
			info.AddValue( prefix + 19.ToString(), UpdateBitmapComparerMappingAlways_ );
			info.AddValue( prefix + 20.ToString(), UpdateControlsAlways_ );
		}
		/// <summary>
		/// Reads the same keys back through the public setters, so each restored value triggers
		/// that setter's usual side effects.
		/// </summary>
		public virtual void SetObjectData ( string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context ) {
			prefix += "_";
			ia_ImageBar.SetObjectData( prefix + 1.ToString(), info, context );
			// An out-of-range number is turned into Pg2 by the setter.
			PageViewMode = ( PageViewModes ) info.GetInt32( prefix + 10.ToString() );
			ShowParameter = info.GetBoolean( prefix + 11.ToString() );
			UpdateDataOnParameterModified = info.GetBoolean( prefix + 12.ToString() );
			StretchFactor = info.GetPointF( prefix + 13.ToString() );
			StretchFactorAutoFitMode = ( BasicsWinCtrl.BitmapManagedTool_AutoFitModes ) info.GetInt32( prefix + 14.ToString() );
			// Key 15 holds either the int[] version or, in the layout without a version, the
			// Type[] itself. In the second case version stays 0 and no '15a' key is read.
			object o = info.GetValue( prefix + 15.ToString(), typeof( object ) );
			int version = 0;
			if ( o is int[]) {
				version = ( o as int[] )[ 0 ];
				DoseToPlanComparisonDocumentorTypes = info.GetValue( prefix + 15 + "a", typeof( System.Type[] ) ) as System.Type[];
			} else DoseToPlanComparisonDocumentorTypes = o as System.Type[];
			// Restored after the type list so the index is clamped against the restored list. The
			// documentor that follows is then placed into the entry matching its type.
			DoseToPlanComparisonDocumentorTypeSelectedIndex = info.GetInt32( prefix + 16.ToString() );
			DoseToPlanComparisonDocumentor = info.GetValue( prefix + 17.ToString(), typeof( DoseToPlanComparisonDocumentor )) as DoseToPlanComparisonDocumentor;
			UpdateProfilePathAlways = info.GetBoolean( prefix + 18.ToString() );
				// Example: data written with version 1 restores key 19 but sets
				// UpdateControlsAlways to false without reading key 20.
				UpdateBitmapComparerMappingAlways = version >= 1 ? info.GetBoolean( prefix + 19.ToString() ) : false;
				UpdateControlsAlways = version >= 2 ? info.GetBoolean( prefix + 20.ToString() ) : false;
		}

		#region IPausable

		/// <summary>Pausable</summary>
		public bool Pause {
			// True while the synchronizer is disabled. The constructor creates it disabled, so a
			// new control starts paused.
			get { return !es_UpdateData.Enabled; }
			set {
				// Order matters. When unpausing, the worker is created before the synchronizer is
				// enabled, so the first validation has somewhere to go. When pausing, the worker
				// is removed only after the synchronizer is off.
				if ( Pause == value ) return;
				if ( Pause ) Emt_UpdateData_Install();
				es_UpdateData.Enabled = !value;
				if ( Pause ) Emt_UpdateData_Remove();
				else if ( Loaded && IsHandleCreated ) {
					// On resume the chart settings are copied again, the layout is redone on the
					// UI thread, and a rebuild is requested to catch up with changes made while
					// paused.
					UpdateComparisonMappingMem();
					this.InvokeSmart( UpdateControl );
					InvalidateData();
				}
			}
		}
		/// <summary>Pausable_State</summary>
		public event System.EventHandler PauseChanged { add { es_UpdateData.EnabledChanged += value; } remove { es_UpdateData.EnabledChanged -= value; } }

		#endregion IPausable

		#region Inter-related objects

		/// <summary>
		/// Plain storage, read only when settings are copied into the documentor.
		/// </summary>
		public BasicsWinCtrl.BitmapManagedRegistrationWinCtrl BitmapManagedRegistrationWinCtrl { get { return BitmapManagedRegistrationWinCtrl_; } set { if ( BitmapManagedRegistrationWinCtrl_ == value ) return; BitmapManagedRegistrationWinCtrl_ = value; } }
		/// <summary>
		/// Each chart-control setter below appends this control's copy button to the new control's
		/// button bar, so that chart's settings can be copied from the chart itself.
		/// </summary>
		public BasicsWinCtrl.BitmapManagedComparerHistogramWinCtrl BitmapManagedComparerHistogramWinCtrl {
			get { return BitmapManagedComparerHistogramWinCtrl_; }
			set {
				if ( BitmapManagedComparerHistogramWinCtrl_ == value ) return;
				BitmapManagedComparerHistogramWinCtrl_ = value;
				if ( BitmapManagedComparerHistogramWinCtrl_ != null ) {
					BitmapManagedComparerHistogramWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerHistogramWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerHistogramWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerAreaHistogramWinCtrl BitmapManagedComparerAreaHistogramWinCtrl {
			get { return BitmapManagedComparerAreaHistogramWinCtrl_; }
			set {
				if ( BitmapManagedComparerAreaHistogramWinCtrl_ == value ) return;
				BitmapManagedComparerAreaHistogramWinCtrl_ = value;
				if ( BitmapManagedComparerAreaHistogramWinCtrl_ != null ) {
					BitmapManagedComparerAreaHistogramWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerAreaHistogramWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerAreaHistogramWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerPassingRateVsParameterWinCtrl BitmapManagedComparerPassingRateVsParameterWinCtrl {
			get { return BitmapManagedComparerPassingRateVsParameterWinCtrl_; }
			set {
				if ( BitmapManagedComparerPassingRateVsParameterWinCtrl_ == value ) return;
				BitmapManagedComparerPassingRateVsParameterWinCtrl_ = value;
				if ( BitmapManagedComparerPassingRateVsParameterWinCtrl_ != null ) {
					BitmapManagedComparerPassingRateVsParameterWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerPassingRateVsParameterWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerPassingRateVsParameterWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerAutoSearchWinCtrl BitmapManagedComparerAutoSearchWinCtrl {
			get { return BitmapManagedComparerAutoSearchWinCtrl_; }
			set {
				if ( BitmapManagedComparerAutoSearchWinCtrl_ == value ) return;
				BitmapManagedComparerAutoSearchWinCtrl_ = value;
				if ( BitmapManagedComparerAutoSearchWinCtrl_ != null ) {
					BitmapManagedComparerAutoSearchWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerAutoSearchWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerAutoSearchWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerSensitivityWinCtrl BitmapManagedComparerSensitivityWinCtrl {
			get { return BitmapManagedComparerSensitivityWinCtrl_; }
			set {
				if ( BitmapManagedComparerSensitivityWinCtrl_ == value ) return;
				BitmapManagedComparerSensitivityWinCtrl_ = value;
				if ( BitmapManagedComparerSensitivityWinCtrl_ != null ) {
					BitmapManagedComparerSensitivityWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerSensitivityWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerSensitivityWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerNoiseWinCtrl BitmapManagedComparerNoiseWinCtrl {
			get { return BitmapManagedComparerNoiseWinCtrl_; }
			set {
				if ( BitmapManagedComparerNoiseWinCtrl_ == value ) return;
				BitmapManagedComparerNoiseWinCtrl_ = value;
				if ( BitmapManagedComparerNoiseWinCtrl_ != null ) {
					// The noise control receives the button in its
					// ButtonBarChartFctVsParameterWinCtrl bar instead of a ButtonBarWinCtrl.
					BitmapManagedComparerNoiseWinCtrl_.ButtonBarChartFctVsParameterWinCtrl.ClientControls = BitmapManagedComparerNoiseWinCtrl_.ButtonBarChartFctVsParameterWinCtrl.ClientControls.Append( bt_BitmapManagedComparerNoiseWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerIsoLinesWinCtrl BitmapManagedComparerIsoLinesWinCtrl {
			get { return BitmapManagedComparerIsoLinesWinCtrl_; }
			set {
				if ( BitmapManagedComparerIsoLinesWinCtrl_ == value ) return;
				BitmapManagedComparerIsoLinesWinCtrl_ = value;
				if ( BitmapManagedComparerIsoLinesWinCtrl_ != null ) {
					BitmapManagedComparerIsoLinesWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerIsoLinesWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerIsoLinesWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerIsoMapWinCtrl BitmapManagedComparerIsoMapWinCtrl {
			get { return BitmapManagedComparerIsoMapWinCtrl_; }
			set {
				if ( BitmapManagedComparerIsoMapWinCtrl_ == value ) return;
				BitmapManagedComparerIsoMapWinCtrl_ = value;
				if ( BitmapManagedComparerIsoMapWinCtrl_ != null ) {
					BitmapManagedComparerIsoMapWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerIsoMapWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerIsoMapWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerSurface3DWinCtrl BitmapManagedComparerSurface3DWinCtrl {
			get { return BitmapManagedComparerSurface3DWinCtrl_; }
			set {
				if ( BitmapManagedComparerSurface3DWinCtrl_ == value ) return;
				BitmapManagedComparerSurface3DWinCtrl_ = value;
				if ( BitmapManagedComparerSurface3DWinCtrl_ != null ) {
					BitmapManagedComparerSurface3DWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerSurface3DWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerSurface3DWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapManagedComparerProfileWinCtrl BitmapManagedComparerProfileWinCtrl {
			get { return BitmapManagedComparerProfileWinCtrl_; }
			set {
				if ( BitmapManagedComparerProfileWinCtrl_ == value ) return;
				// This setter first takes the button off the previous profile control's bar, so
				// reassigning moves the button to the new control.
				if ( BitmapManagedComparerProfileWinCtrl_ != null ) {
					BitmapManagedComparerProfileWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerProfileWinCtrl_.ButtonBarWinCtrl.ClientControls.Remove( bt_BitmapManagedComparerProfileWinCtrl );
				}
				BitmapManagedComparerProfileWinCtrl_ = value;
				if ( BitmapManagedComparerProfileWinCtrl_ != null ) {
					BitmapManagedComparerProfileWinCtrl_.ButtonBarWinCtrl.ClientControls = BitmapManagedComparerProfileWinCtrl_.ButtonBarWinCtrl.ClientControls.Append( bt_BitmapManagedComparerProfileWinCtrl );
				}
			}
		}
		public BasicsWinCtrl.BitmapPathSelector BitmapPathSelector { get { return BitmapPathSelector_; } set { if ( BitmapPathSelector_ == value ) return; BitmapPathSelector_ = value; } }
		public TreatmentObject_DoseToPlanComparison TreatmentObject_DoseToPlanComparison { get { return TreatmentObject_DoseToPlanComparison_; } }
		public BasicsWinCtrl.BitmapManaged DoseMapRegistered { get { return DoseMapRegistered_; } }
		public event System.EventHandler TreatmentObject_DoseToPlanComparison_Changed;
		/// <summary>
		/// Returns early only when both arguments equal the stored ones. Any change requests a
		/// rebuild and raises TreatmentObject_DoseToPlanComparison_Changed. Passing two nulls
		/// clears the comparison, and the next rebuild then empties the preview.
		/// </summary>
		public void Assign ( TreatmentObject_DoseToPlanComparison treatmentObjectDoseToPlanComparison, BasicsWinCtrl.BitmapManaged doseMapRegistered ) {
			if ( TreatmentObject_DoseToPlanComparison_ == treatmentObjectDoseToPlanComparison && DoseMapRegistered_ == doseMapRegistered ) return;
			TreatmentObject_DoseToPlanComparison_ = treatmentObjectDoseToPlanComparison;
			DoseMapRegistered_ = doseMapRegistered;
			InvalidateData();
			TreatmentObject_DoseToPlanComparison_Changed?.Invoke( this, System.EventArgs.Empty );
		}

		#endregion

		/// <summary>
		/// Null unless both the comparison and the registered dose map are set; otherwise it is
		/// derived from the reference and the dose map by the registration control's static helper.
		/// </summary>
		public BasicsWinCtrl.CoordinateSystemF CoordinateSystem { get { if ( ( TreatmentObject_DoseToPlanComparison_ == null ) || ( DoseMapRegistered_ == null ) ) return null; else return BasicsWinCtrl.BitmapManagedRegistrationWinCtrl.CoordinateSystemFromBitmap( TreatmentObject_DoseToPlanComparison_.Reference, DoseMapRegistered_ ); } }

		/// <summary>
		/// Assigning content equal to the stored array raises no event.
		/// </summary>
		public Basics.ArrayReadOnlyScalar<BasicsWinCtrl.IBitmapComparerMapping> BitmapComparerMappingsAvailable {
			get { return BitmapComparerMappingsAvailable_; }
			set {
				if ( value == null ) value = new Basics.ArrayReadOnlyScalar<BasicsWinCtrl.IBitmapComparerMapping>( new BasicsWinCtrl.IBitmapComparerMapping[ 0 ] );
				if ( ( ~value ).SameAs( BitmapComparerMappingsAvailable_ ) ) return;
				BitmapComparerMappingsAvailable_ = ~value;
				BitmapComparerMappingsAvailableChanged?.Invoke( this, System.EventArgs.Empty );
			}
		}
		public event System.EventHandler BitmapComparerMappingsAvailableChanged;

		/// <summary>
		/// Reflects the type of DocumentWriterOutput, or null when no writer is set.
		/// </summary>
		public System.Type DocumentWriterOutputType { // Convenience method
			get { return DocumentWriterOutput_?.GetType(); }
			set {
				if ( value == DocumentWriterOutputType ) return;
				// A type that is not a DocumentWriter is reported and leaves the current writer
				// unchanged; null clears the writer.
				if ( ( value != null ) && !typeof( BasicsWinCtrl.DocumentWriter ).IsAssignableFrom( value ) ) {
					ExceptionRequest( GetType().Name + ".DocumentWriterOutputType.set: Type '" + value.FullName + "' is not assignable to '" + typeof( BasicsWinCtrl.DocumentWriter ).FullName + "'." );
				} else DocumentWriterOutput = ( value != null ) ? value.New() as BasicsWinCtrl.DocumentWriter : null;
			}
		}
		/// <summary>
		/// The setter is private, so the writer changes only through DocumentWriterOutputType.
		/// </summary>
		public BasicsWinCtrl.DocumentWriter DocumentWriterOutput { get { return DocumentWriterOutput_; } private set { if ( DocumentWriterOutput_ == value ) return; DocumentWriterOutput_ = value; DocumentWriterOutputChanged?.Invoke( this, System.EventArgs.Empty ); } }
		public event System.EventHandler DocumentWriterOutputChanged;

		/// <summary>
		/// The setter also recolors the update button through UpdateButtons: red while automatic
		/// updates are on, blue otherwise.
		/// </summary>
		public bool UpdateDataOnParameterModified { get { return UpdateDataOnParameterModified_; } set { if ( UpdateDataOnParameterModified_ == value ) return; UpdateDataOnParameterModified_ = value; UpdateButtons(); UpdateDataOnParameterModifiedChanged?.Invoke( this, System.EventArgs.Empty ); } }
		public event System.EventHandler UpdateDataOnParameterModifiedChanged;

		/// <summary>
		/// Switching this on requests a rebuild so the current path is applied at once; switching
		/// it off changes nothing until the next rebuild.
		/// </summary>
		public bool UpdateProfilePathAlways { get { return UpdateProfilePathAlways_; } set { if ( UpdateProfilePathAlways_ == value ) return; UpdateProfilePathAlways_ = value; if ( UpdateProfilePathAlways_ ) InvalidateData(); UpdateProfilePathAlwaysChanged?.Invoke( this, System.EventArgs.Empty ); } }
		public event System.EventHandler UpdateProfilePathAlwaysChanged;

		/// <summary>
		/// Same pattern as UpdateProfilePathAlways: only switching on requests a rebuild, in which
		/// UpdateData copies the live comparison mapping.
		/// </summary>
		public bool UpdateBitmapComparerMappingAlways { get { return UpdateBitmapComparerMappingAlways_; } set { if ( UpdateBitmapComparerMappingAlways_ == value ) return; UpdateBitmapComparerMappingAlways_ = value; if ( UpdateBitmapComparerMappingAlways_ ) InvalidateData(); UpdateBitmapComparerMappingAlwaysChanged?.Invoke( this, System.EventArgs.Empty ); } }
		public event System.EventHandler UpdateBitmapComparerMappingAlwaysChanged;

		/// <summary>
		/// When on, UpdateData copies all chart settings into the documentor before every rebuild.
		/// </summary>
		public bool UpdateControlsAlways { get { return UpdateControlsAlways_; } set { if ( UpdateControlsAlways_ == value ) return; UpdateControlsAlways_ = value; if ( UpdateControlsAlways_ ) InvalidateData(); UpdateControlsAlwaysChanged?.Invoke( this, System.EventArgs.Empty ); } }
		public event System.EventHandler UpdateControlsAlwaysChanged;

		/// <summary>
		/// Exposes only the types of the entries in DoseToPlanComparisonDocumentorTypes_; the
		/// entries also keep each documentor instance next to its type.
		/// </summary>
		public Basics.ArrayReadOnlyScalar<System.Type> DoseToPlanComparisonDocumentorTypes {
			get {
				// Filled lazily from the defaults on first read, so the backing array is never
				// null after any access through this property.
				if ( DoseToPlanComparisonDocumentorTypes_ == null ) DoseToPlanComparisonDocumentorTypes_ = ( ~DoseToPlanComparisonDocumentorTypesDefault ).Convert( tx => new BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj( tx ) );
				return ( Basics.ArrayReadOnlyScalar<System.Type> ) DoseToPlanComparisonDocumentorTypes_.Convert( ntwox => ntwox.Type );
			}
			// Merges rather than replaces. Surviving entries keep their position and their object,
			// removed entries are disconnected, and new types are appended at the end. Example:
			// current entries [A, B] and a value of [C, A] give [A, C], not [C, A].
			set {
				if ( value == null ) value = new Basics.ArrayReadOnlyScalar<System.Type>( new System.Type[] { } );
				// Types that are neither DoseToPlanComparisonDocumentor nor a subclass of it are
				// dropped before comparing.
				value = ( Basics.ArrayReadOnlyScalar<System.Type> ) ( ~value ).Filter( tx => typeof( DoseToPlanComparisonDocumentor ).IsAssignableFrom( tx ) );
				if ( ( ~DoseToPlanComparisonDocumentorTypes ).SameAs( ~value ) ) return;
				// Remembered so the same type can be selected again after the merge, even if its
				// index has moved.
				var DoseToPlanComparisonDocumentorTypeSelected_ = DoseToPlanComparisonDocumentorTypeSelected;
				var NewTypes = ( ~value ).Filter( tx => ( DoseToPlanComparisonDocumentorTypes_.First( ntwox => ntwox.Type == tx ) ) == null );
				DoseToPlanComparisonDocumentorTypes_ = DoseToPlanComparisonDocumentorTypes_.Remove( ntwox => { bool IsRemoved = ( ~value ).First( tx => tx == ntwox.Type ) == null; if ( IsRemoved && ntwox.ObjectCreated ) DoseToPlanComparisonDocumentorDisconnect( ntwox.Object as DoseToPlanComparisonDocumentor ); return IsRemoved; } ).Append( NewTypes.Convert( tx => new BasicsWinCtrl.TypeLoaderWinCtrl.NamedTypeWithObj( tx ) ) );
				// Re-selects the remembered type at its new position; the index setter clamps a
				// not-found result into range.
				DoseToPlanComparisonDocumentorTypeSelectedIndex = DoseToPlanComparisonDocumentorTypes_.IndexOfFirst( ntwox => ( ntwox.Type == DoseToPlanComparisonDocumentorTypeSelected_ ) );
				DoseToPlanComparisonDocumentorTypesChanged?.Invoke( this, System.EventArgs.Empty );
			}
		}
		public event System.EventHandler DoseToPlanComparisonDocumentorTypesChanged;
		/// <summary>
		/// Changing the index swaps the active documentor. The old one loses its DataModified
		/// handler, the new one gains it, its parameter panel replaces the old one, and a rebuild
		/// is requested.
		/// </summary>
		public int DoseToPlanComparisonDocumentorTypeSelectedIndex {
			get { return DoseToPlanComparisonDocumentorTypeSelectedIndex_; }
			set {
				// A re-entrant set, such as one made from an event raised during the switch, is
				// ignored.
				if ( DoseToPlanComparisonDocumentorTypeSelectedIndexActive ) return;
				DoseToPlanComparisonDocumentorTypeSelectedIndexActive = true;
				try {
					// Clamps the value into 0 .. count-1. Example: with three types, 5 becomes 2
					// and -4 becomes 0; with an empty list the result is -1.
					value = value.Max( new int[] { 0 } ).Min( new int[] { DoseToPlanComparisonDocumentorTypes.LengthSafe() - 1 } );
					// The finally block below still clears the guard flag on this early return.
					if ( value == DoseToPlanComparisonDocumentorTypeSelectedIndex_ ) return;
					// The previous documentor is read before the index changes, because the getter
					// follows the index.
					var DoseToPlanComparisonDocumentor_ = DoseToPlanComparisonDocumentor;
					DoseToPlanComparisonDocumentorDisconnect( DoseToPlanComparisonDocumentor_ );
					DoseToPlanComparisonDocumentorTypeSelectedIndex_ = value;
					DoseToPlanComparisonDocumentor_ = DoseToPlanComparisonDocumentor;
					if ( DoseToPlanComparisonDocumentor_ != null ) DoseToPlanComparisonDocumentorConnect( DoseToPlanComparisonDocumentor_ );
					Bc_Parameters_Assign();
					UpdateButtons();
					InvalidateData();
					DoseToPlanComparisonDocumentorTypeSelectedIndexChanged?.Invoke( this, System.EventArgs.Empty );
				} finally {
					DoseToPlanComparisonDocumentorTypeSelectedIndexActive = false;
				}
			}
		}
		public event System.EventHandler DoseToPlanComparisonDocumentorTypeSelectedIndexChanged;
		/// <summary>
		/// Null when the index lies outside the backing array, including the initial -1.
		/// </summary>
		public System.Type DoseToPlanComparisonDocumentorTypeSelected { get { return ( DoseToPlanComparisonDocumentorTypeSelectedIndex >= 0 && DoseToPlanComparisonDocumentorTypeSelectedIndex < DoseToPlanComparisonDocumentorTypes_.LengthSafe() ) ? DoseToPlanComparisonDocumentorTypes_[ DoseToPlanComparisonDocumentorTypeSelectedIndex ].Type : null; } }

		public DoseToPlanComparisonDocumentor DoseToPlanComparisonDocumentor {
			// Returns the object in the selected entry's slot; null when nothing is selected or
			// the slot holds no documentor.
			get { return ( DoseToPlanComparisonDocumentorTypeSelectedIndex >= 0 && DoseToPlanComparisonDocumentorTypeSelectedIndex < DoseToPlanComparisonDocumentorTypes.LengthSafe() ) ? DoseToPlanComparisonDocumentorTypes_[ DoseToPlanComparisonDocumentorTypeSelectedIndex ].Object as DoseToPlanComparisonDocumentor : null; }
			set {
				// Null is ignored, so the selection cannot be cleared through this setter.
				if ( value == null ) return;
				var index = DoseToPlanComparisonDocumentorTypes.IndexOf( value.GetType() );
				if ( index < 0 ) {
					DoseToPlanComparisonDocumentorTypes = ( ~DoseToPlanComparisonDocumentorTypes ).Insert( 0, value.GetType() );
					index = 0;
				}
				// The given instance replaces whatever object the entry held before.
				DoseToPlanComparisonDocumentorTypes_[ index ].Object = value;
				// Writing -1 straight to the field makes the index setter see a change even when
				// this type was already selected, so it still reconnects events and reattaches the
				// parameter panel.
				DoseToPlanComparisonDocumentorTypeSelectedIndex_ = -1;
				DoseToPlanComparisonDocumentorTypeSelectedIndex = index;
			}
		}
		/// <summary>
		/// Selects the given type, adding it to the list first when it is unknown. The documentor
		/// used is whatever object that type's entry yields.
		/// </summary>
		public void DoseToPlanComparisonDocumentorNew ( System.Type DoseToPlanComparisonDocumentorType ) {
			var index = DoseToPlanComparisonDocumentorTypes.IndexOf( DoseToPlanComparisonDocumentorType );
			if ( index < 0 ) {
				DoseToPlanComparisonDocumentorTypes = ( ~DoseToPlanComparisonDocumentorTypes ).Insert( 0, DoseToPlanComparisonDocumentorType );
				index = 0;
			}
			DoseToPlanComparisonDocumentorTypeSelectedIndex = index;
		}

		/// <summary>
		/// Connect and Disconnect stay paired around every change of the active documentor, so only
		/// the selected one can request rebuilds through DataModified.
		/// </summary>
		private void DoseToPlanComparisonDocumentorConnect ( DoseToPlanComparisonDocumentor DoseToPlanComparisonDocumentor ) {
			if ( DoseToPlanComparisonDocumentor != null ) DoseToPlanComparisonDocumentor.DataModified += DoseToPlanComparisonDocumentor_DataModified;
		}
		private void DoseToPlanComparisonDocumentorDisconnect ( DoseToPlanComparisonDocumentor DoseToPlanComparisonDocumentor ) {
			if ( DoseToPlanComparisonDocumentor != null ) DoseToPlanComparisonDocumentor.DataModified -= DoseToPlanComparisonDocumentor_DataModified;
		}

		public bool ShowParameter {
			get { return ShowParameter_; }
			// Changing visibility redoes the layout immediately and then raises
			// ShowParameterChanged.
			set { if ( ShowParameter_ == value ) return; ShowParameter_ = value; UpdateControl(); ShowParameterChanged?.Invoke( this, System.EventArgs.Empty ); }
		}
		public event System.EventHandler ShowParameterChanged;
		/// <summary>
		/// Attaches the active documentor's parameter panel, or none when there is no documentor.
		/// </summary>
		private void Bc_Parameters_Assign () { Bc_Parameters_Assign( DoseToPlanComparisonDocumentor?.ParameterPanel ); }
		/// <summary>
		/// The layout is redone here only when the panel is shown, the control is loaded and
		/// updates are not paused; otherwise the next resize or resume does it.
		/// </summary>
		private void Bc_Parameters_Assign ( BasicsWinCtrl.BaseControl Control ) {
			if ( bc_Parameters == Control ) return;
			if ( bc_Parameters != null ) { // remove it from controls
				Controls_Remove( bc_Parameters );
			}
			bc_Parameters = Control;
			if ( bc_Parameters != null ) { // and insert the current one
				Controls_Add( bc_Parameters );
			}
			if ( ShowParameter && Loaded && !Pause ) this.InvokeSmart( UpdateControl );
		}

		/// <summary>
		/// Both stretch properties and their events live on the image bar; this control only
		/// forwards them.
		/// </summary>
		public BasicsWinCtrl.BitmapManagedTool_AutoFitModes StretchFactorAutoFitMode { get { return ia_ImageBar.BitmapAutoFitMode; } set { ia_ImageBar.BitmapAutoFitMode = value; } }
		public event System.EventHandler StretchFactorAutoFitModeChanged { add { ia_ImageBar.BitmapAutoFitModeChanged += value; } remove { ia_ImageBar.BitmapAutoFitModeChanged -= value; } }

		public System.Drawing.PointF StretchFactor { get { return ia_ImageBar.BitmapStretchFactor; } set { ia_ImageBar.BitmapStretchFactor = value; } }
		public event System.EventHandler StretchFactorChanged { add { ia_ImageBar.BitmapStretchFactorChanged += value; } remove { ia_ImageBar.BitmapStretchFactorChanged -= value; } }

		public PageViewModes PageViewMode {
			get { return PageViewMode_; }
			set {
				// Any value outside the enum, such as the initial -2, becomes Pg2.
				if ( !System.Enum.IsDefined( typeof( PageViewModes ), value ) ) value = PageViewModes.Pg2;
				if ( PageViewMode_ == value ) return;
				PageViewMode_ = value;
				// Keeps the current first visible page and changes only how many pages are shown,
				// a count computed from the mode.
				ia_ImageBar.BitmapsVisible( ia_ImageBar.BitmapFirstVisible, PageViewMode_.ToNumberOfViewedPages( int.MaxValue ) );
				ia_ImageBar.BitmapEvenlySized = PageViewMode_ != PageViewModes.Float;
				PageViewModeChanged?.Invoke( this, System.EventArgs.Empty );
			}
		}
		public event System.EventHandler PageViewModeChanged;
		/// <summary>
		/// Returns true only when the file exists and deserializes to a documentor, which then
		/// becomes active. With ReportProgress false every message and exception is suppressed,
		/// which the constructor uses for a silent start.
		/// </summary>
		public bool DoseToPlanComparisonDocumentorAutoLoad ( bool ReportProgress ) {
			var FileNameAutoLoad_ = FileNameAutoLoad;
			try {
				if ( System.IO.File.Exists( FileNameAutoLoad_ ) ) {
					var Documentor = Basics.RecurSerializable.DeserializeFromFile( FileNameAutoLoad_ ) as DoseToPlanComparisonDocumentor;
					if ( Documentor != null ) {
						DoseToPlanComparisonDocumentor = Documentor;
						if ( ReportProgress ) ProgressStatusRequest( "Default settings loaded from " + FileNameAutoLoad_ + "." );
						return true;
					} else
						if ( ReportProgress ) ProgressStatusRequest( "Unable to load default settings from " + FileNameAutoLoad_ + "." );
				} else if ( ReportProgress ) ProgressStatusRequest( "Default settings not loaded, missing " + FileNameAutoLoad_ + "." );
			} catch ( System.Exception exc ) {
				if ( ReportProgress ) ExceptionRequest( GetType().Name + ".DoseToPlanComparisonDocumentorAutoLoad: Exception loading default settings from " + FileNameAutoLoad_ + ".", exc );
			}
			return false;
		}

		/// <summary>
		/// Lays out the controls from the bottom up. The parameter panel, when present and shown,
		/// takes the bottom, and the labelled image bar fills the space above it.
		/// </summary>
		private void UpdateControl () {
			if ( UpdateControlActive ) return;
			UpdateControlActive = true;
			{
				SuspendLayout();
				try {
					var buttonSize = ( ComboBoxItemIconSize.ToSize() ).Inflate( ButtonImagePadding );
					// Example: six client controls with 20 by 20 pixel buttons give a 120 by 20
					// pixel strip.
					ca_Buttons.Size = new System.Drawing.Size( buttonSize.Width * ca_Buttons.ClientControls.Length, buttonSize.Height );
					var bottom = ClientRectangle.Bottom;
					if ( ( bc_Parameters != null ) && ShowParameter ) {
						// The panel is offered the whole client size, inflated by -1 in height
						// when its height already equals the client height. The height it ends up
						// with then decides where it is placed.
						bc_Parameters.Size = ClientRectangle.Size.Inflate( 0, ( bc_Parameters.Height == ClientRectangle.Height ) ? -1 : 0 );
						bc_Parameters.Location = new System.Drawing.Point( ClientRectangle.Left, bottom - bc_Parameters.Height );
						// Example: a client height of 600 and a panel ending up 200 pixels high
						// put the panel top at 400 and the image bar bottom at 400 minus dY.
						bottom = bc_Parameters.Top - dY;
					}
					bcl_ImageBar.Size = new System.Drawing.Size( ClientRectangle.Width, bottom - ClientRectangle.Top );
					bcl_ImageBar.Location = ClientRectangle.TopLeft();
				} catch ( System.Exception exc ) {
					ExceptionRequest( "BitmapManagedComparerBaseWinCtrl.UpdateControl: Exception assigning controls size and locations.", exc );
				} finally {
					UpdateControlActive = false;
					ResumeLayout();
				}
			}
		}
		private void UpdateControl ( object sender, System.EventArgs args ) { UpdateControl(); }

		/// <summary>
		/// Both go through InvokeSmart because Loading is also set from UpdateData on the worker
		/// thread.
		/// </summary>
		public void ShowLoading () { this.InvokeSmart( ( ss, ee ) => LoadingDisplayWinCtrl_.BringToFront() ); }
		public void HideLoading () { this.InvokeSmart( ( ss, ee ) => LoadingDisplayWinCtrl_.SendToBack() ); }
		/// <summary>
		/// Only a change of value shows or hides the overlay.
		/// </summary>
		public bool Loading {
			get { return Loading_; }
			set {
				if ( value == Loading_ ) return;
				Loading_ = value;
				if ( value ) {
					ShowLoading();
				} else {
					HideLoading();
				}
			}
		}
		/// <summary>
		/// Print and save need a rendered preview: the display writer must exist, have a non-empty
		/// page size, and hold at least one page.
		/// </summary>
		private void UpdateEnable () {
			var Offline = DocumentWriterDisplay != null && DocumentWriterDisplay.PageSize != System.Drawing.Size.Empty && DocumentWriterDisplay.PageNumber > 0;
			bt_Print.Enabled = Offline;
			bt_Save.Enabled = Offline;
		}
		private void UpdateEnable ( object sender, System.EventArgs args ) { UpdateEnable(); }

		/// <summary>
		/// The names are read on the calling thread; the button images and captions are then set on
		/// the UI thread.
		/// </summary>
		private void UpdateButtons () {
			var DoseToPlanComparisonDocumentorName = DoseToPlanComparisonDocumentor != null ? DoseToPlanComparisonDocumentor.GetType().DisplayName() : "none";
			var DocumentWriterOutputName = DocumentWriterOutput != null ? DocumentWriterOutput.GetType().DisplayName() : "N/A";
			this.InvokeSmart( ( ss, ee ) => {
				bt_StretchFactor.Image = Resources.Icons.PreDef.MagnifierRight.ToBitmap( BasicsWinCtrl.BaseControl.ComboBoxItemIconSize );
				bt_StretchFactor.ToolTip_Caption = "Magnifier\nScales view of report pages\n\nSelected: \n  View: " + StretchFactor.ToStringConverter_StretchFactor() + "\n  Pages: " + PageViewMode.DisplayName().CapitalizeFirst();
				// Hue-shifts the blue icon to red while automatic updates are on.
				bt_Update.Image = Resources.Icons.PreDef.New1Blue.ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ).TransformHue( System.Drawing.Color.Blue, UpdateDataOnParameterModified ? System.Drawing.Color.Red : System.Drawing.Color.Blue );
				bt_Update.ToolTip_Caption = "Update report";
				bt_Save.ToolTip_Caption = "Save report as file\n\nSelected: " + DocumentWriterOutputName;
				bt_Print.ToolTip_Caption = "Print report\nClick to open printer panel";
				bt_ImageBarOptions.ToolTip_Caption = "Report options\n\nSelected: " + DoseToPlanComparisonDocumentorName;
			} );
		}

		/// <summary>
		/// The only entry point for rebuilds. It marks the synchronizer stale, and UpdateData
		/// follows on the worker once validation fires, provided the control is loaded and not
		/// paused.
		/// </summary>
		public void InvalidateData () { es_UpdateData.Invalidate(); }
		/// <summary>
		/// Runs on the worker. It refreshes the documentor's settings as the flags require, renders
		/// into DocumentWriterDisplay, and then hands the pages to the image bar on the UI thread.
		/// </summary>
		private void UpdateData () {
		#region UpdateData

			// Loading is set before the re-entry check, so a nested call returns at once and the
			// outer call's finally clears the flag.
			Loading = true;
			if ( UpdateDataActive ) return; // *** EXIT ***
			UpdateDataActive = true;
			try {
				es_UpdateData.CancelInvalidation();
				// With UpdateControlsAlways the full copy runs first, so the report reflects the
				// charts' current settings before rendering.
				if ( UpdateControlsAlways ) {
					UpdateDoseToPlanComparisonDocumentorMem ( null ); // Always replicate mem setup to parameter control
				}
				if ( UpdateBitmapComparerMappingAlways ) {
					UpdateComparisonMappingMem(); // Always replicate comparison mapping
				}
				// Read once, so a change of selection during the pass cannot switch documentors
				// midway.
				var DoseToPlanComparisonDocumentor_ = DoseToPlanComparisonDocumentor;
				if ( ( DoseToPlanComparisonDocumentor_ != null ) && ( DocumentWriterDisplay != null ) ) {
					var TreatmentObject = TreatmentObject_DoseToPlanComparison;
					if ( TreatmentObject != null ) {
						// With UpdateProfilePathAlways only this control's own path selector is
						// copied here; the profile chart's selector is not used as a fallback in
						// this step.
						if ( UpdateProfilePathAlways && (BitmapPathSelector != null) ) {
							( ( IDoseToPlanComparisonDocumentorMem ) DoseToPlanComparisonDocumentor_ ).BitmapPathSelectorMem = Basics.RecurSerializable.SerializeToMem ( BitmapPathSelector ); // Replicate machine settings
						}
						// The documentor receives the case, reference, registered dose map, client
						// and coordinate system right before rendering, so each rebuild uses the
						// latest Assign.
						DoseToPlanComparisonDocumentor_.TreatmentCase = TreatmentObject.ParentCase;
						DoseToPlanComparisonDocumentor_.Assign( TreatmentObject.Reference, DoseMapRegistered, TreatmentObject.Client, CoordinateSystem );
						ProgressStatusRequest( "Generating report (" + DoseToPlanComparisonDocumentor_.GetType().DisplayName() + ")." );
						// Emptied before Create renders into it; the same writer is reused on
						// every pass.
						DocumentWriterDisplay.Clear();
						// The documentor is registered with the exception invoker only while
						// Create runs, and it is removed again in the finally block.
						ExceptionInvoker_Add( DoseToPlanComparisonDocumentor_ );
						try {
							DoseToPlanComparisonDocumentor_.Create( DocumentWriterDisplay, null );
							ProgressStatusRequest( "Report (" + DoseToPlanComparisonDocumentor_.GetType().DisplayName() + ") generated.");
						} catch ( System.Exception exc ) {
							// On failure the code waits 300 ms, reports the exception text, and
							// then attempts a single recovery: it refreshes the parameter panel,
							// requests another rebuild when automatic updates are off, and
							// repaints.
							System.Threading.Thread.Sleep( 300 );
							ProgressStatusRequest( exc.ToStringValue() );
							if ( !selfHealingActive ) {
								selfHealingActive = true;
								( bc_Parameters as DoseToPlanComparisonDocumentorParameterWinCtrl ).HealingRefresh();
								if ( !UpdateDataOnParameterModified_ )
									InvalidateData();
								Update();
							}
						} finally {
							ExceptionInvoker_Remove( DoseToPlanComparisonDocumentor_ );
						}
					} else {
						// Without a comparison the preview is emptied, which is what follows an
						// Assign(null, null).
						DocumentWriterDisplay.Clear();
					}
				}
				// Runs even when no documentor is selected; in that case the image bar gets
				// whatever pages the display writer still holds.
				this.InvokeSmart( ( a, b ) => {
					ia_ImageBar.BitmapArray = ~DocumentWriterDisplay.Pages;
					UpdateEnable();
					UpdateLabels();
				} );
			} catch ( System.Threading.ThreadAbortException ) {
			} catch ( System.Exception exc ) {
				// A ThreadAbortException from a stopping worker is swallowed by the catch above;
				// any other failure is reported here.
				ExceptionRequest( "DoseToPlanComparisonDocumentorWinCtrl.UpdateData: Exception updating report data.", exc );
			} finally {
				// Both flags are reset whatever happened, so the overlay is hidden and the next
				// pass can run.
				UpdateDataActive = false;
				Loading = false;
			}
		#endregion
		}
		private void UpdateData ( object sender, System.EventArgs args ) { UpdateData(); }
		/// <summary>
		/// Serializes sibling controls into the documentor's memory slots. A null argument copies
		/// every assigned control; a control argument copies only the slot whose control is that
		/// same instance. Unassigned controls are always skipped.
		/// </summary>
		private void UpdateDoseToPlanComparisonDocumentorMem ( System.Windows.Forms.Control WinCtrl ) {
			if ( UpdateDoseToPlanComparisonDocumentorMemActive ) return;
			UpdateDoseToPlanComparisonDocumentorMemActive = true;
			try {
				var DoseToPlanComparisonDocumentor_ = DoseToPlanComparisonDocumentor;
				if ( DoseToPlanComparisonDocumentor_ != null ) {
					var imo = DoseToPlanComparisonDocumentor_ as IDoseToPlanComparisonDocumentorMem;
					// Example: passing the isomap control matches only the isomap check below, so
					// among the chart slots only BitmapManagedComparerIsoMapWinCtrlMem changes.
					if ( ( BitmapManagedRegistrationWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedRegistrationWinCtrl == WinCtrl ) ) ) imo.BitmapManagedRegistrationWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedRegistrationWinCtrl );
					if ( ( BitmapManagedComparerHistogramWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerHistogramWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerHistogramWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerHistogramWinCtrl );
					if ( ( BitmapManagedComparerAreaHistogramWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerAreaHistogramWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerAreaHistogramWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerAreaHistogramWinCtrl );
					if ( ( BitmapManagedComparerPassingRateVsParameterWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerPassingRateVsParameterWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerPassingRateVsParameterWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerPassingRateVsParameterWinCtrl );
					if ( ( BitmapManagedComparerNoiseWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerNoiseWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerNoiseWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerNoiseWinCtrl );
					if ( ( BitmapManagedComparerIsoLinesWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerIsoLinesWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerIsoLinesWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerIsoLinesWinCtrl );
					if ( ( BitmapManagedComparerIsoMapWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerIsoMapWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerIsoMapWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerIsoMapWinCtrl );
					if ( ( BitmapManagedComparerSurface3DWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerSurface3DWinCtrl == WinCtrl ) ) ) imo.BitmapManagedComparerSurface3DWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerSurface3DWinCtrl );
					// Copying the profile chart also copies a path: this control's own selector
					// when it is set, otherwise the profile control's selector, and no path when
					// both are null.
					if ( ( BitmapManagedComparerProfileWinCtrl != null ) && ( ( WinCtrl == null ) || ( BitmapManagedComparerProfileWinCtrl == WinCtrl ) ) ) {
						imo.BitmapManagedComparerProfileWinCtrlMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerProfileWinCtrl );
						if ( BitmapPathSelector != null )
							imo.BitmapPathSelectorMem = Basics.RecurSerializable.SerializeToMem( BitmapPathSelector );
						else if ( BitmapManagedComparerProfileWinCtrl.BitmapPathSelector != null )
							imo.BitmapPathSelectorMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerProfileWinCtrl.BitmapPathSelector );
					}
					// BitmapComparerMapping
					var Object = TreatmentObject_DoseToPlanComparison as ITreatmentObject_ImageComparison;
					// The comparison mapping is copied on every call, whichever control was
					// passed, as long as the treatment object carries one.
					if ( Object != null && Object.BitmapComparerMapping != null )
						DoseToPlanComparisonDocumentor_.BitmapComparerMapping = Object.BitmapComparerMapping;
				}
			} catch ( System.Exception exc ) {
				// Failures are reported rather than thrown, and the guard is cleared in the
				// finally block.
				ExceptionRequest( this.GetType().Name + ".UpdateDoseToPlanComparisonDocumentorMem: Exception copying parmater settings from memory.", exc );
			} finally {
				UpdateDoseToPlanComparisonDocumentorMemActive = false;
			}
		}

		private void UpdateColor () {
			var col = ( ForeColor.GetBrightness() > BackColor.GetBrightness() ) ? BackColor.Lighten( 32 ) : BackColor.Darken( 32 );  // determine color as brighter or darker version of background color
			// The marker color is a blend of the background and foreground colors with weight 3/4.
			col = BackColor.Blend( ForeColor, 3 / 4f );
			ia_ImageBar.MarkerWinCtrl.MarkerColor = col;
		}
		private void UpdateColor ( object sender, System.EventArgs args ) { UpdateColor();; }

		/// <summary>
		/// The label shows the prefix plus the first visible page's stretch factor, or only the
		/// prefix when that factor is not a regular positive value.
		/// </summary>
		private void UpdateLabels () {   // IBC for images
			var StretchFactor_ = ia_ImageBar.BitmapStretchFactorAt( ia_ImageBar.BitmapFirstVisible );
			bcl_ImageBar.Label.Text = txt_ImageBar_Prefix + ( StretchFactor_.IsRegularAndPositive() ? " - " + StretchFactor_.ToStringConverter_StretchFactor() : string.Empty );
		}
		private void UpdateStretchFactor () { UpdateStretchFactorAutoFitImage( StretchFactorAutoFitMode ); } // IBC for images
		/// <summary>
		/// Refits the pages with the given mode without storing it as StretchFactorAutoFitMode; the
		/// menu's one-shot fit items rely on this.
		/// </summary>
		public void UpdateStretchFactorAutoFitImage ( BasicsWinCtrl.BitmapManagedTool_AutoFitModes AutoFitMode ) {
			ia_ImageBar.UpdateBitmapAutoFitImage( AutoFitMode );
			UpdateLabels();
		}
		/// <summary>
		/// Copies all chart settings, which also brings over the treatment object's comparison
		/// mapping, and then requests a rebuild when automatic updates are on.
		/// </summary>
		private void UpdateComparisonMappingMem () {
			UpdateDoseToPlanComparisonDocumentorMem ( null ); // Always replicate mem setup to parameter controls
			ProgressStatusRequest( "Comparison mapping copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		/// <summary>
		/// Paired with Emt_UpdateData_Remove: the Pause setter calls this one on resume and the
		/// other on pause. The worker's Owner is this control.
		/// </summary>
		private void Emt_UpdateData_Install () {
			emt_UpdateData = new Basics.EventMonoThread();
			emt_UpdateData.Owner = this;
			emt_UpdateData.EventAction += Emt_UpdateData_ValidationEvent;
			ExceptionInvoker_Add( emt_UpdateData );
		}
		/// <summary>
		/// A second call finds the field null and does nothing.
		/// </summary>
		private void Emt_UpdateData_Remove () {
			if ( emt_UpdateData != null ) {
				ExceptionInvoker_Remove( emt_UpdateData );
				emt_UpdateData.Dispose();
				emt_UpdateData = null;
			}
		}

		/// <summary>
		/// Appends documentor choices, template load and save, view options and report toggles to
		/// tsic, and returns how many items were added.
		/// </summary>
		public int AddMenuItem_Documentor ( System.Windows.Forms.ToolStripItemCollection tsic, int pos ) {
			var orgCount = tsic.Count;
			pos = System.Math.Max( 0, System.Math.Min( orgCount, pos ) );
			// Used to check the menu entry of the active type. Each entry selects its type through
			// DoseToPlanComparisonDocumentorNew.
			var DoseToPlanComparisonDocumentorType = DoseToPlanComparisonDocumentor != null ? DoseToPlanComparisonDocumentor.GetType() : null;
			// Documentor
			( ~DoseToPlanComparisonDocumentorTypes ).Convert( ( System.Type tx ) => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( tx.DisplayIcon().ToBitmap( ToolStripMenuItemIconSize ), tx.DisplayName(), ( ss, ee ) => DoseToPlanComparisonDocumentorNew( tx ), DoseToPlanComparisonDocumentorType == tx ) ).AddTo( tsic );
			tsic.SeparatorAdd();
			// Only a file that deserializes to a documentor is applied; it replaces the object in
			// its type's entry and becomes the selection.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.FolderOpen.ToBitmap( ToolStripMenuItemIconSize ), "Open document template", ( ss, ee ) => {
				var openFileDialog = BasicsWinCtrl.FileDialogs.DocumentorCmpFileSelectionDialog;
				if ( openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ) {
					try {
						var Documentor = Basics.RecurSerializable.DeserializeFromFile( openFileDialog.FileName ) as DoseToPlanComparisonDocumentor;
						if ( Documentor != null ) {
							DoseToPlanComparisonDocumentor = Documentor;
							ProgressStatusRequest( "Document template '" + Documentor.GetType().DisplayName() + "' loaded from '" + openFileDialog.FileName + "'." );
						}
					} catch ( System.Exception exc ) {
						ExceptionRequest( "Exception writting document template '" + DoseToPlanComparisonDocumentor.GetType().DisplayName() + "' to '" + openFileDialog.FileName + "'.", exc );
					}
				}
			} ) );
			// Writes the active documentor to the chosen file. The item is disabled when no
			// documentor exists.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DiskSave.ToBitmap( ToolStripMenuItemIconSize ), "Save settings as document template", ( ss, ee ) => {
				var saveFileDialog = BasicsWinCtrl.FileDialogs.DocumentorCmpFileSaveDialog;
				if ( saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ) {
					try {
						Basics.RecurSerializable.SerializeToFile( saveFileDialog.FileName, DoseToPlanComparisonDocumentor );
						ProgressStatusRequest( "Document template '" + DoseToPlanComparisonDocumentor.GetType().DisplayName() + "' written to '" + saveFileDialog.FileName + "'." );
					} catch ( System.Exception exc ) {
						ExceptionRequest( "Exception writting document template '" + DoseToPlanComparisonDocumentor.GetType().DisplayName() + "' to '" + saveFileDialog.FileName + "'.", exc );
					}
				}
			}, false, DoseToPlanComparisonDocumentor != null ) );
			// Unlike the silent start, this passes true, so a success, a missing file or an
			// exception is reported.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.Undo.ToBitmap( ToolStripMenuItemIconSize ), "Load default document template", ( ss, ee ) => DoseToPlanComparisonDocumentorAutoLoad( true ), enabled: true,  toolTipText: "Loads default report settings from\n'" + FileNameAutoLoad + "'\n(if file exists)." ) );
			// Overwrites the file that the constructor and the item above load from.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Save current settings as default parameters", ( ss, ee ) => { Basics.RecurSerializable.SerializeToFile( FileNameAutoLoad, DoseToPlanComparisonDocumentor ); ProgressStatusRequest( "Document template '" + DoseToPlanComparisonDocumentor.GetType().DisplayName() + "' written to '" + FileNameAutoLoad + "' (default template)." ); }, false, DoseToPlanComparisonDocumentor != null, "Saves current parameters as default report settings to\n'" + FileNameAutoLoad + "'." ) );
			tsic.SeparatorAdd();
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( ( ShowParameter ? Resources.Icons.PreDef.PanelAlignmentDirectionBottom : Resources.Icons.PreDef.PanelBlank ).ToBitmap( ToolStripMenuItemIconSize ), "Show report parameters", ( ss, ee ) => ShowParameter = !ShowParameter, enabled: ( DoseToPlanComparisonDocumentor != null ) ) );
			// A submenu with one entry per PageViewModes value, six in all, where the current mode
			// is checked.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( PageViewMode.ToIcon().ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), "Number of viewed pages (" + PageViewMode.DisplayName().ToLower() + ")", ( System.Enum.GetValues( typeof( PageViewModes ) ) as PageViewModes[] ).Convert( pvmx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( pvmx.ToIcon().ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), pvmx.DisplayName(), ( ss, ee ) => PageViewMode = pvmx, PageViewMode == pvmx ) ) ) );
			tsic.SeparatorAdd();
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.PathShapeMultiLine.ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), "Always use current profile path", ( ss, ee ) => UpdateProfilePathAlways = !UpdateProfilePathAlways, UpdateProfilePathAlways ) );
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.ComparisonImages.ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), "Always copy comparison mapping from controls", ( ss, ee ) => UpdateBitmapComparerMappingAlways = !UpdateBitmapComparerMappingAlways, UpdateBitmapComparerMappingAlways ) );
			tsic.SeparatorAdd();
			// These toggles write straight to the documentor's flags; no rebuild is requested
			// here.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Suppress chart title", ( ss, ee ) => DoseToPlanComparisonDocumentor.SuppressChartTitle = !DoseToPlanComparisonDocumentor.SuppressChartTitle, DoseToPlanComparisonDocumentor.SuppressChartTitle ) );
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Suppress chart axis title", ( ss, ee ) => DoseToPlanComparisonDocumentor.SuppressChartAxisTitle = !DoseToPlanComparisonDocumentor.SuppressChartAxisTitle, DoseToPlanComparisonDocumentor.SuppressChartAxisTitle ) );
			return tsic.Count - orgCount;
		}

		/// <summary>
		/// Inserts the magnifier menu at pos: an auto-fit submenu that changes the stored mode,
		/// one-shot fit items, and the preset stretch factors. pos advances past each inserted
		/// item.
		/// </summary>
		public int AddMenuItem_StretchFactor ( System.Windows.Forms.ToolStripItemCollection tsic, int pos ) {
			var orgCount = tsic.Count;
			pos = System.Math.Max( 0, System.Math.Min( orgCount, pos ) );
			// auto fit mode
			var afmList = ( BasicsWinCtrl.BitmapManagedTool_AutoFitModes[] ) System.Enum.GetValues( typeof( BasicsWinCtrl.BitmapManagedTool_AutoFitModes ) );
			// The submenu's own icon is checked whenever any mode other than NoScaling is active.
			var afmMenu = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( ( StretchFactorAutoFitMode != BasicsWinCtrl.BitmapManagedTool_AutoFitModes.NoScaling ? BasicsWinCtrl.ToolStripMenuItemCheckable.IconChecked : Resources.Icons.PreDef.Empty ).ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), "Auto fit" );
			afmList.Convert( afmx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( afmx.ToIcon().ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), afmx.DisplayName(), ( ss, ee ) => StretchFactorAutoFitMode = afmx, StretchFactorAutoFitMode == afmx ) ).AddTo( afmMenu );
			tsic.Insert( pos++, afmMenu );
			tsic.SeparatorAdd( pos++ );
			// NoScaling is left out of the one-shot refit items that follow.
			afmList = ( BasicsWinCtrl.BitmapManagedTool_AutoFitModes[] ) afmList.Remove( BasicsWinCtrl.BitmapManagedTool_AutoFitModes.NoScaling );
			tsic.InsertRange( pos, afmList.Convert( afmx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( afmx.ToIcon().ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ), afmx.DisplayName(), ( ss, ee ) => UpdateStretchFactorAutoFitImage( afmx ) ) ) );
			pos += afmList.Length;
			tsic.SeparatorAdd( pos++ );
			// stretch factor
			System.Func<float, System.Drawing.Icon> StretchFactorToIcon = ( sfx => {
				if ( sfx == 1f ) return Resources.Icons.PreDef.ImageOriginal;
				else if ( sfx < 1 ) return Resources.Icons.PreDef.MagnifierRightMinusRed;
				else if ( sfx > 1 ) return Resources.Icons.PreDef.MagnifierRightPlusGreen;
				else return Resources.Icons.PreDef.Empty;
			} );
			var StretchFactorPreDefMin = BasicsWinCtrl.ImageWinCtrl.StretchFactorPreDef.Min();
			var StretchFactorPreDefMax = BasicsWinCtrl.ImageWinCtrl.StretchFactorPreDef.Max();
			// Icon saturation grows with distance from 1 and is scaled separately on each side.
			// Example: with presets from 0.25 to 4, factor 0.5 gives 0.5/0.75 ≈ 0.67 and factor 2
			// gives 1/3 ≈ 0.33. An item is checked when the current stretch matches its factor on
			// both axes within IsNearEmpty's tolerance.
			tsic.InsertRange( pos, BasicsWinCtrl.ImageWinCtrl.StretchFactorPreDef.Convert( sfx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( ( StretchFactorToIcon( sfx ).ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ).TransformSaturation( sfx == 1 ? 1f : ( sfx < 1 ? ( 1f - sfx ) / ( 1f - StretchFactorPreDefMin ) : ( sfx - 1 ) / ( StretchFactorPreDefMax - 1f ) ) ) ), sfx.ToStringConverter_StretchFactor(), ( ss, ee ) => StretchFactor = new System.Drawing.PointF( sfx, sfx ), ( StretchFactor - new System.Drawing.SizeF( sfx, sfx ) ).IsNearEmpty() ) ) );
			pos += BasicsWinCtrl.ImageWinCtrl.StretchFactorPreDef.Length;
			return tsic.Count - orgCount;
		}

		public int AddMenuItem_Update ( System.Windows.Forms.ToolStripItemCollection tsic, int pos ) {
			var orgCount = tsic.Count;
			pos = System.Math.Max( 0, System.Math.Min( orgCount, pos ) );
			// The menu item shows the state a click switches to. With automatic updates on, it is
			// blue and reads 'Manually update document', the reverse of the toolbar button's
			// coloring.
			tsic.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.New1Blue.ToBitmap( BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize ).TransformHue( System.Drawing.Color.Blue, UpdateDataOnParameterModified ? System.Drawing.Color.Blue : System.Drawing.Color.Red ), UpdateDataOnParameterModified ? "Manually update document" : "Auto update document", ( ss, ee ) => UpdateDataOnParameterModified = !UpdateDataOnParameterModified, false, true, "When enabled report document is automatically updated on any parameter change." ) );
			return tsic.Count - orgCount;
		}

		public event System.ComponentModel.CancelEventHandler ContextMenuStrip_Image_Opening;
		/// <summary>
		/// Puts page-specific Copy and Save items at the top of the image context menu, then
		/// forwards the event to this control's own subscribers so they can add more.
		/// </summary>
		private void Ia_ImageBar_ContextMenuStrip_Image_Opening ( object sender, System.ComponentModel.CancelEventArgs e ) {
			var menuItems = ( sender as System.Windows.Forms.ContextMenuStrip ).Items;
			var pos = 0;
			// -1 when the mouse is over no page, and both items are then disabled. Labels are
			// 1-based, so index 0 reads 'page 1'.
			var ImageIndex = ia_ImageBar.HitTestImageIndex( ia_ImageBar.PointToClient( System.Windows.Forms.Control.MousePosition ) );
			// ImageBar
			menuItems.Insert( pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DocDouble.ToBitmap( ToolStripBarIconSize ), "Copy report page" + ( ImageIndex >= 0 ? " " + ( ImageIndex + 1 ).ToString() : string.Empty ), ( ss, ee ) => System.Windows.Forms.Clipboard.SetImage( ia_ImageBar.BitmapArray[ ImageIndex ] ), enabled: ( ImageIndex >= 0 ) ) );
			menuItems.Insert( pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DiskSave.ToBitmap( ToolStripBarIconSize ), "Save page" + ( ImageIndex >= 0 ? " " + ( ImageIndex + 1 ).ToString() : string.Empty ) + " to file", ( ss, ee ) => {
				var saveFileDialog = BasicsWinCtrl.FileDialogs.BitmapFileSaveDialog;
				if ( saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK )
					ia_ImageBar.BitmapArray[ ImageIndex ].Save( saveFileDialog.FileName );
			}, enabled: ( ImageIndex >= 0 ) ) );
			menuItems.SeparatorAdd( pos++ );
			if ( ContextMenuStrip_Image_Opening != null ) ContextMenuStrip_Image_Opening( sender, e );
		}
		/// <summary>
		/// Each opening handler clears and rebuilds its menu, so checks and enabled states reflect
		/// the current state; an empty menu cancels the opening.
		/// </summary>
		private void Bt_ImageBarOptions_ContextMenuStrip_Opening ( object sender, System.ComponentModel.CancelEventArgs e ) {
			var Items = ( sender as System.Windows.Forms.ContextMenuStrip ).Items;
			Items.Clear();
			int pos = 0;
			AddMenuItem_Documentor( Items, pos );
			e.Cancel = Items.Count == 0;
		}
		private void Bt_Update_ContextMenuStrip_Opening ( object sender, System.ComponentModel.CancelEventArgs e ) {
			var Items = ( sender as System.Windows.Forms.ContextMenuStrip ).Items;
			Items.Clear();
			int pos = 0;
			AddMenuItem_Update( Items, pos );
			e.Cancel = Items.Count == 0;
		}
		private void Bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening ( object sender, System.ComponentModel.CancelEventArgs e ) {
			var Items = ( sender as System.Windows.Forms.ContextMenuStrip ).Items;
			Items.Clear();
			// Read only to choose the icon of the mapping entry at the bottom.
			ITreatmentObject_ImageComparison ImageComparison_ = TreatmentObject_DoseToPlanComparison;
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DocDouble.ToBitmap( ToolStripMenuItemIconSize ), "Copy all chart settings", ( ss, ee ) => bt_BitmapManagedComparerAllWinCtrl_Click( null, System.EventArgs.Empty ) ) );
			Items.SeparatorAdd();
			// Each entry runs the matching button handler, which already requests a rebuild when
			// automatic updates are on, and then checks the same flag again.
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy profile chart settings", ( ss, ee ) => { bt_BitmapManagedComparerProfileWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy isomap chart settings", ( ss, ee ) => { bt_BitmapManagedComparerIsoMapWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy 3D surface chart settings", ( ss, ee ) => { bt_BitmapManagedComparerSurface3DWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy isoline chart settings", ( ss, ee ) => { bt_BitmapManagedComparerIsoLinesWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy histogram chart settings", ( ss, ee ) => { bt_BitmapManagedComparerHistogramWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy distribution chart settings", ( ss, ee ) => { bt_BitmapManagedComparerAreaHistogramWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy passing rate chart settings", ( ss, ee ) => { bt_BitmapManagedreComparerPassingRateVsParameterWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copynoise analysis chart settings", ( ss, ee ) => { bt_BitmapManagedComparerNoiseWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.SeparatorAdd();
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( "Copy registration chart settings", ( ss, ee ) => { bt_BitmapManagedRegistrationWinCtrl_Click( null, System.EventArgs.Empty ); if ( UpdateDataOnParameterModified ) InvalidateData(); } ) );
			Items.SeparatorAdd();
			// Copies only the path, preferring this control's selector over the profile chart's.
			// When neither exists it reports that and leaves the documentor unchanged.
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DocDouble.ToBitmap( ToolStripMenuItemIconSize ).Overlay( Resources.Icons.PreDef.PathShapeMultiLine.ToBitmap( ToolStripMenuItemIconSize ), 0.8f, System.Drawing.ContentAlignment.BottomLeft ), "Copy profile path", ( ss, ee ) => {
				var imo = DoseToPlanComparisonDocumentor as IDoseToPlanComparisonDocumentorMem;
				if ( BitmapPathSelector != null )
					imo.BitmapPathSelectorMem = Basics.RecurSerializable.SerializeToMem( BitmapPathSelector );
				else if ( BitmapManagedComparerProfileWinCtrl != null && BitmapManagedComparerProfileWinCtrl.BitmapPathSelector != null )
					imo.BitmapPathSelectorMem = Basics.RecurSerializable.SerializeToMem( BitmapManagedComparerProfileWinCtrl.BitmapPathSelector );
				else {
					ProgressStatusRequest( "Profile path not available." );
					return;
				}
				ProgressStatusRequest( "Profile path copied." );
				if ( UpdateDataOnParameterModified ) InvalidateData();
			} ) );
			// Copies all chart settings together with the mapping, through
			// UpdateComparisonMappingMem.
			Items.Add( BasicsWinCtrl.BaseControl.ToolStripMenuItemNew( Resources.Icons.PreDef.DocDouble.ToBitmap( ToolStripMenuItemIconSize ).Overlay( ( ImageComparison_ != null && ImageComparison_.BitmapComparerMapping != null ) ? ImageComparison_.BitmapComparerMapping.GetType().DisplayIcon().ToBitmap( ToolStripBarIconSize ) : Resources.Icons.PreDef.Empty.ToBitmap( ToolStripBarIconSize ), 0.7f, System.Drawing.ContentAlignment.BottomLeft ), "Copy comparison mapping", ( ss, ee ) => UpdateComparisonMappingMem() ) );
			e.Cancel = Items.Count == 0;
		}
		private void Bt_StretchFactor_ContextMenuStrip_Opening ( object sender, System.ComponentModel.CancelEventArgs e ) {
			var Items = ( sender as System.Windows.Forms.ContextMenuStrip ).Items;
			Items.Clear();
			int pos = 0;
			AddMenuItem_StretchFactor( Items, pos );
			e.Cancel = Items.Count == 0;
		}
		private void This_Load ( object sender, System.EventArgs e ) {
			// Color is applied on Load; later background changes reach UpdateColor through
			// BackColorChanged.
			UpdateColor();
		}
		/// <summary>
		/// Disposes both the synchronizer and the worker; any exception from disposal is swallowed.
		/// </summary>
		private void This_Disposed ( object sender, System.EventArgs e ) {
			try {
				if ( es_UpdateData != null ) es_UpdateData.Dispose(); es_UpdateData = null;
				if ( emt_UpdateData != null ) emt_UpdateData.Dispose(); emt_UpdateData = null;
			} catch { }
		}
		/// <summary>
		/// Refits the pages with the new mode and refreshes the magnifier tooltip.
		/// </summary>
		private void This_StretchFactorAutoFitModeChanged ( object sender, System.EventArgs e ) {
			UpdateStretchFactorAutoFitImage( StretchFactorAutoFitMode );
			UpdateButtons();
		}
		/// <summary>
		/// Refreshes the tooltip and the label after any stretch change, including changes made on
		/// the image bar.
		/// </summary>
		private void This_StretchFactorChanged ( object sender, System.EventArgs e ) {
			UpdateButtons();
			UpdateLabels();
		}
		/// <summary>
		/// Every chart button handler follows this pattern: copy one control's settings, report it,
		/// and request a rebuild only when automatic updates are on.
		/// </summary>
		private void bt_BitmapManagedComparerProfileWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerProfileWinCtrl );
			ProgressStatusRequest( "Settings of profile chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerIsoMapWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerIsoMapWinCtrl );
			ProgressStatusRequest( "Settings of isomap chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerSurface3DWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerSurface3DWinCtrl );
			ProgressStatusRequest( "Settings of 3D surface chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerIsoLinesWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerIsoLinesWinCtrl );
			ProgressStatusRequest( "Settings of isoline chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerHistogramWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerHistogramWinCtrl );
			ProgressStatusRequest( "Settings of histogram chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerAreaHistogramWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerAreaHistogramWinCtrl );
			ProgressStatusRequest( "Settings of distribution (area histogram) chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerPassingRateVsParameterWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerPassingRateVsParameterWinCtrl );
			ProgressStatusRequest( "Settings of passing rate dependency chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerAutoSearchWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerAutoSearchWinCtrl );
			ProgressStatusRequest( "Settings of optimizer chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerSensitivityWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerSensitivityWinCtrl );
			ProgressStatusRequest( "Settings of sensitivity chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_BitmapManagedComparerNoiseWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerNoiseWinCtrl );
			ProgressStatusRequest( "Settings of noise analysis chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		/// <summary>
		/// Copies all controls at once by passing null.
		/// </summary>
		private void bt_BitmapManagedComparerAllWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( null );
			ProgressStatusRequest( "Settings of all image generating controls copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		/// <summary>
		/// Performs the same copy as the passing-rate button handler with a different message; the
		/// 'all' menu uses this one.
		/// </summary>
		private void bt_BitmapManagedreComparerPassingRateVsParameterWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedComparerPassingRateVsParameterWinCtrl );
			ProgressStatusRequest( "Settings of passing rate chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		/// <summary>
		/// Reached from the 'Copy registration chart settings' entry of the 'all' menu.
		/// </summary>
		private void bt_BitmapManagedRegistrationWinCtrl_Click ( object sender, System.EventArgs e ) {
			UpdateDoseToPlanComparisonDocumentorMem( BitmapManagedRegistrationWinCtrl );
			ProgressStatusRequest( "Settings of registration chart copied." );
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}
		private void bt_Save_Click ( object sender, System.EventArgs e ) {
			var saveFileDialog = BasicsWinCtrl.FileDialogs.DocumentFileSaveDialog;
			try {
				// Proposes a name in the dialog's current directory, built from the case file
				// name, ' - Comparison ', a date-time stamp and the document extension. Any
				// failure, such as no comparison being assigned, keeps the dialog's previous name.
				var Documentfilename = System.IO.Path.GetFileNameWithoutExtension( TreatmentObject_DoseToPlanComparison.ParentCase.Header.LastKnownFileName );
				if ( !Documentfilename.IsNullOrTrimmedEmpty() ) saveFileDialog.FileName = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( saveFileDialog.FileName ) ), Documentfilename + " - Comparison " + BasicsWinCtrl.FileDialogs.DateTimeFileName + BasicsWinCtrl.FileDialogs.PathManagerDocument.Ext );
			} catch { }
			if ( saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ) {
				string FileName = saveFileDialog.FileName;
				string FileExt = System.IO.Path.GetExtension( FileName ).ToLower().Replace( ".", "" );
				// Chooses the writer by extension: for 'Report.PDF' the extension becomes 'pdf',
				// and the first writer type listing it is taken. No match sets the type to null,
				// which also clears DocumentWriterOutput and leads to the error branch below.
				DocumentWriterOutputType = DocumentWriterTypes.First<System.Type>( tx => Basics.FileExtensionAttribute.GetExtensions( tx ).First<string>( sx => sx.ToLower() == FileExt ) != null );
				var DoseToPlanComparisonDocumentor_ = DoseToPlanComparisonDocumentor;
				// Saving needs the comparison and its case; the documentor is then refreshed the
				// same way UpdateData refreshes it before rendering.
				if ( TreatmentObject_DoseToPlanComparison == null || TreatmentObject_DoseToPlanComparison.ParentCase == null ) {
					ExceptionRequest( "Unable to write document '" + System.IO.Path.GetFileNameWithoutExtension( FileName ) + "' treatment case data not available." );
				} else {
					DoseToPlanComparisonDocumentor_.TreatmentCase = TreatmentObject_DoseToPlanComparison.ParentCase;
					DoseToPlanComparisonDocumentor_.Assign( TreatmentObject_DoseToPlanComparison.Reference, DoseMapRegistered, TreatmentObject_DoseToPlanComparison.Client, CoordinateSystem );
					if ( DocumentWriterOutputType != null ) {
						// Stays disabled until UpdateEnable, run from the save's finally block,
						// re-enables it, which happens only if the preview still holds pages.
						bt_Save.Enabled = false;
						// Runs on the same worker as the preview rebuild, so a save and a rebuild
						// do not use the documentor at the same time. While paused there is no
						// worker, and the save runs directly.
						System.EventHandler SaveDocument = ( ss, ee ) => {
							try {
								ProgressStatusRequest( "Generating document '" + System.IO.Path.GetFileNameWithoutExtension( FileName ) + "' ..." );
								// A fresh writer per save keeps the saved document apart from both
								// the preview writer and DocumentWriterOutput.
								var DocumentWriter_ = DocumentWriterOutputType.New() as BasicsWinCtrl.DocumentWriter;
								DoseToPlanComparisonDocumentor_.Create( DocumentWriter_, null );
								ProgressStatusRequest( "Writting document to '" + FileName + "' ..." );
								// An existing file is deleted first because FileMode.CreateNew
								// throws on an existing path.
								if ( System.IO.File.Exists( FileName ) ) System.IO.File.Delete( FileName );
								System.IO.Stream FileStream = new System.IO.FileStream( FileName, System.IO.FileMode.CreateNew );
								DocumentWriter_.Write( FileStream );
								FileStream.Close();
								FileStream.Dispose();
								ProgressStatusRequest( "Document written to '" + FileName + "'." );
							} catch ( System.Exception exc ) {
								ExceptionRequest( "Document '" + System.IO.Path.GetFileNameWithoutExtension( FileName ) + "' exception", exc );
							} finally {
								this.InvokeSmart( UpdateEnable );
							}
						};
						// Queued to run once on the worker when one exists.
						if ( emt_UpdateData != null ) emt_UpdateData.InvokeOnce( ( ss, ee ) => SaveDocument( ss, ee ) );
						else SaveDocument( this, System.EventArgs.Empty );
					} else ExceptionRequest( "Unable to detect document writer for file type '" + System.IO.Path.GetFileNameWithoutExtension( FileName ) + "'." );
				}
			}
		}
		private void bt_Print_Click ( object sender, System.EventArgs e ) {
			// The print job is built from CloneSmart of the preview pages, with page margins
			// ignored; progress is reported at the start and end of printing.
			var pdlg = new System.Windows.Forms.PrintDialog();
			pdlg.AllowPrintToFile = true;
			pdlg.AllowSelection = false;
			pdlg.AllowSomePages = true;
			pdlg.Document = BitmapArrayPrintDocument( true, ( ~DocumentWriterDisplay.Pages ).CloneSmart() );
			if ( pdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ) {
				pdlg.Document.BeginPrint += ( ss, ee ) => ProgressStatusRequest( "Printing document ..." );
				pdlg.Document.EndPrint += ( ss, ee ) => ProgressStatusRequest( "Document sent to '" + pdlg.Document.PrinterSettings.PrinterName + "'." );
				pdlg.Document.Print();
			}
		}
		/// <summary>
		/// Creates a PrintDocument that prints one bitmap per page in array order, using a counter
		/// kept in the closure that advances on each PrintPage call. Example: three bitmaps set
		/// HasMorePages to true, true, false. Each image is stretched to the full page bounds when
		/// IgnorePageMargins is true, and to the margin bounds otherwise.
		/// </summary>
		public static System.Drawing.Printing.PrintDocument BitmapArrayPrintDocument ( bool IgnorePageMargins, params System.Drawing.Bitmap[] Bitmap ) {
			var pd = new System.Drawing.Printing.PrintDocument();
			int PageNumber = 0;
			pd.PrintPage += ( System.Object ss, System.Drawing.Printing.PrintPageEventArgs ee ) => {
				if ( ( PageNumber >= 0) && ( PageNumber < Bitmap.Length) ) {
					ee.Graphics.DrawImage( Bitmap[ PageNumber ], IgnorePageMargins ? ee.PageBounds : ee.MarginBounds );
					PageNumber++;
					ee.HasMorePages = PageNumber < Bitmap.Length;
				} else
					ee.HasMorePages = false;
			};
			return pd;
		}

		/// <summary>
		/// Runs on the worker. The Loaded and Pause check drops rebuilds that arrive before load or
		/// after pausing.
		/// </summary>
		private void Emt_UpdateData_ValidationEvent ( object sender, System.EventArgs e ) { if ( Loaded && !Pause ) UpdateData(); }
		/// <summary>
		/// Forwards validation to the worker; while paused there is no worker, so nothing happens.
		/// </summary>
		private void Es_UpdateData_ValidationEvent ( object sender, System.EventArgs e ) { emt_UpdateData?.Invoke(); }

		/// <summary>
		/// Hooked only to the selected documentor, by DoseToPlanComparisonDocumentorConnect.
		/// </summary>
		private void DoseToPlanComparisonDocumentor_DataModified ( object sender, System.EventArgs e ) {
			if ( UpdateDataOnParameterModified ) InvalidateData();
		}

		/// <summary>
		/// Combined from the template path manager's default directory, the shared auto-load base
		/// name and its extension. Both auto-load and the template menu use it.
		/// </summary>
		public static string FileNameAutoLoad { get { var pm = BasicsWinCtrl.FileDialogs.PathManagerDocumentorCmp; return System.IO.Path.Combine( pm.DirectoryDefault, BasicsWinCtrl.FileDialogs.AutoLoadFileNameWithoutExtension + pm.Ext ); } }

		#region ITreatmentCaseRef
		/// <summary>
		/// The getter always returns null. Setting a non-null case only clears the comparison, when
		/// its TObj[2] entry is not a dose-to-plan comparison or has an empty client; it never
		/// assigns a new one.
		/// </summary>
		public ITreatmentCase TreatmentCase {
			get { return null; }
			set {
				if ( value == null ) return;
				var TreatmentObject_TReferenceComparison_ = value.TObj[ 2 ] as TreatmentObject_DoseToPlanComparison;
				if ( TreatmentObject_TReferenceComparison_ == null || TreatmentObject_TReferenceComparison_.ClientIsEmpty )
					Assign( null, null );
			}
		}
		public event System.EventHandler TreatmentCaseChange;
		#endregion
	}
}
