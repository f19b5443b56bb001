/*
 * Hosts a flatness and symmetry report view: a selected documentor renders pages into an in-memory
 * bitmap writer, the pages are shown in a horizontal image bar, and the current report can be
 * printed or saved through a writer picked by file extension. Changes to the bitmap, data or
 * documentor go through InvalidateData, which arms a debouncing synchronizer. Once its period
 * passes, a single worker event object runs UpdateData, and UpdateData hands the display refresh
 * back via InvokeSmart. That worker object exists only while the control is not paused, so Pause
 * must be cleared before reports regenerate or files can be saved. The documentor's parameter
 * panel is docked below the pages, and buttons copy serialized settings from linked chart controls
 * into the documentor.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FilmQaWinCtrl {
	/// <summary>
	/// WinForms control combining report generation, page preview, printing and saving. It also
	/// links optional registration, profile and 3D surface controls whose settings can be copied
	/// into the documentor. It implements recursive serialization, pausing and the linked-controls
	/// interface, and it refuses to construct unless the license check in the constructor passes.
	/// </summary>
	[LicenseProvider(typeof(BaseLicenseProvider))]
	public class FlatnessSymmetryDocumentorWinCtrl : BaseControl,IRecurSerializable,IPausable,IFlatnessSymmetryWinCtrlObjects{
		/// <summary>
		/// Float shows pages at varying sizes and is the only mode in which the image bar is not
		/// forced to evenly sized bitmaps. The other values are page-count view modes passed to
		/// ToNumberOfViewedPages.
		/// </summary>
		public enum PageViewModes{Float=-1,All=0,Pg1=1,Pg2=2,Pg3=3,Pg4=4}

		/// <summary>
		/// A new single-entry array is built on every get, so callers can convert it with ~ without
		/// sharing state.
		/// </summary>
		public static ArrayReadOnlyScalar<Type> FlatnessSymmetryDocumentorTypesDefault {
			get { return new Type[]{
				typeof(FlatnessSymmetryDocumentor)}; } }
		/// <summary>
		/// Built from the static FlatnessSymmetryDocumentorDataKnown list, projecting each holder
		/// to its Type.
		/// </summary>
		public static Type[] FlatnessSymmetryDocumentorTypesKnown {
			get { return FlatnessSymmetryDocumentorDataKnown.ToArray().Convert((ntwox) => ntwox.Type); } }

		/// <summary>
		/// Candidate writers for saving, in search order. bt_Save_Click picks the first one that
		/// declares the chosen file extension, and the constructor uses entry 0 as the initial
		/// output type.
		/// </summary>
		public static ArrayReadOnlyScalar<Type> DocumentWriterTypesDefault {
			get { return new Type[]{
				typeof(DocumentWriterPdf),
				typeof(DocumentWriterBmp)}; } }

		/// <summary>
		/// -1 means nothing is selected yet, so the first assignment through the index setter
		/// always passes its equality check and connects a documentor.
		/// </summary>
		private int FlatnessSymmetryDocumentorTypeSelectedIndex_ = -1;
		/// <summary>
		/// Types searched by file extension when saving. This starts as a copy of the defaults.
		/// </summary>
		private Type[] DocumentWriterTypes = ~DocumentWriterTypesDefault;

		public static PointF StretchFactorNeutral { get { return new PointF(1,1); } }

		private PointF StretchFactor_ = StretchFactorNeutral;

		/// <summary>
		/// Debounce period in milliseconds handed to es_UpdateData: invalidations arriving within
		/// it collapse into one report regeneration.
		/// </summary>
		private int UpdateData_ValidationPeriod_ms = 111;
		/// <summary>
		/// Starts at an undefined enum value so the constructor's assignment of Float differs from
		/// it and runs the full setter, applying visibility and even sizing to the image bar.
		/// </summary>
		private PageViewModes PageViewMode_ = (PageViewModes)(-2);

		private bool ShowParameter_ = true;
		private bool UpdateDataOnParameterModified_ = true;

		/// <summary>
		/// Page thumbnails of the rendered report. Its stretch factor and auto-fit mode back this
		/// control's StretchFactor properties.
		/// </summary>
		private ImageArrayWinCtrl ia_ImageBar;
		private BaseControlLabelled bcl_ImageBar;

		private ButtonWinCtrl bt_ImageBarOptions;
		private ButtonWinCtrl bt_Print;
		private ButtonWinCtrl bt_Save;
		private ButtonWinCtrl bt_Update;
		private ButtonWinCtrl bt_StretchFactor;

		/// <summary>
		/// Button strip shown in the image bar's label row, via LabelCounterControl, rather than as
		/// a child of this control.
		/// </summary>
		private ControlArrayWinCtrl ca_Buttons;
		private BaseControl bc_Parameters;

		/// <summary>
		/// Base text of the image bar label, to which UpdateLabels appends the current stretch
		/// factor.
		/// </summary>
		private const string txt_ImageBar_Prefix = "report pages";

		/// <summary>
		/// These two buttons are injected into the button bars of the linked profile and 3D surface
		/// controls by their property setters, not into this control's own strip.
		/// </summary>
		private ButtonWinCtrl bt_FlatnessSymmetryProfileWinCtrl;
		private ButtonWinCtrl bt_FlatnessSymmetrySurface3DWinCtrl;
		private ButtonWinCtrl bt_BitmapManagedComparerAllWinCtrl;

		/// <summary>
		/// Optional linked control, used only as a settings source when all chart settings are
		/// copied.
		/// </summary>
		private BitmapFlatnessSymmetryRegistrationWinCtrl BitmapFlatnessSymmetryRegistrationWinCtrl_;

		private FlatnessSymmetryProfileWinCtrl FlatnessSymmetryProfileWinCtrl_;

		private FlatnessSymmetrySurface3DWinCtrl FlatnessSymmetrySurface3DWinCtrl_;


		/// <summary>
		/// Order matters here. Buttons and the image bar are built first, then events are wired,
		/// then the synchronizer is created disabled, which leaves the control paused. The writers
		/// and documentor types are set only after that, and a documentor is selected last, since
		/// selecting one triggers UpdateButtons and InvalidateData, which rely on the fields
		/// created earlier.
		/// </summary>
		public FlatnessSymmetryDocumentorWinCtrl() {
			// The license is accepted only if its key equals this type's GUID string, otherwise
			// construction aborts with an exception.
			if (LicenseManager.Validate(typeof(FlatnessSymmetryDocumentorWinCtrl),this).LicenseKey.CompareTo(
				typeof(FlatnessSymmetryDocumentorWinCtrl).GUID.ToString()) != 0){throw(new Exception(
				"License for '" +GetType().FullName + "' was not granted."));}
			// This button copies settings from every linked control at once. It is the last entry
			// of the button strip.
			bt_BitmapManagedComparerAllWinCtrl = new ButtonWinCtrl(
				(Resources.Icons.PreDef.Settings2.ToBitmap(ComboBoxItemIconSize))
				.Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(ComboBoxItemIconSize)));
			bt_BitmapManagedComparerAllWinCtrl.PushButtonMode = true;
			bt_BitmapManagedComparerAllWinCtrl.Padding = BaseControl.ButtonImagePadding;
			bt_BitmapManagedComparerAllWinCtrl.ToolTip_Caption =
				"Copy current settings from all image generating controls,\n"+
				"including Isolines, Isomaps, Profile and Histogram.";

			// The profile and 3D surface copy buttons share the same overlay image and tooltip
			// instance.
			Image bt_FlatnessSymmetrySurface3DWinCtrl_Image = (Resources.Icons.PreDef.Settings2.ToBitmap(
				ComboBoxItemIconSize)).Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(ComboBoxItemIconSize));
			String bt_FlatnessSymmetrySurface3DWinCtrl_ToolTip = "Use current chart settings to generate reports.";
			bt_FlatnessSymmetryProfileWinCtrl = new ButtonWinCtrl(
				bt_FlatnessSymmetrySurface3DWinCtrl_Image);
			bt_FlatnessSymmetryProfileWinCtrl.PushButtonMode = true;
			bt_FlatnessSymmetryProfileWinCtrl.Padding = BaseControl.ButtonImagePadding;
			bt_FlatnessSymmetryProfileWinCtrl.ToolTip_Caption = bt_FlatnessSymmetrySurface3DWinCtrl_ToolTip;

			bt_FlatnessSymmetrySurface3DWinCtrl = new ButtonWinCtrl(
				bt_FlatnessSymmetrySurface3DWinCtrl_Image);
			bt_FlatnessSymmetrySurface3DWinCtrl.PushButtonMode = true;
			bt_FlatnessSymmetrySurface3DWinCtrl.Padding = BaseControl.ButtonImagePadding;
			bt_FlatnessSymmetrySurface3DWinCtrl.ToolTip_Caption = bt_FlatnessSymmetrySurface3DWinCtrl_ToolTip;

			bt_Print = new ButtonWinCtrl(Icons.PreDef.Printer1);
			bt_Print.ToolTip_Caption = "Print document";
			bt_Print.Padding = BaseControl.ButtonImagePadding;

			bt_Save = new ButtonWinCtrl(Icons.PreDef.DiskSave);
			bt_Save.ToolTip_Caption = "Save document to disk";
			bt_Save.Padding = BaseControl.ButtonImagePadding;

			bt_ImageBarOptions = new ButtonWinCtrl();
			bt_ImageBarOptions.Image = (Resources.Icons.PreDef.DocNew.ToBitmap(
				ComboBoxItemIconSize)).Overlay(Resources.Icons.PreDef.OverlaySettings.ToBitmap(ComboBoxItemIconSize));
			bt_ImageBarOptions.PushButtonMode = true;
			bt_ImageBarOptions.Padding = BaseControl.ButtonImagePadding;

			bt_StretchFactor = new ButtonWinCtrl();
			bt_StretchFactor.ImagePadding = BaseControl.ButtonImagePadding;
			bt_StretchFactor.PushButtonMode = true;
			// Left click opens the same context menu as right click, placed at the mouse position
			// plus the shared offset.
			bt_StretchFactor.Click += (ss,ee) => bt_StretchFactor.ContextMenuStrip.Show(
				Control.MousePosition.Add(ContextMenuStripOffset));
			// The menu is rebuilt on every opening by the handler, so the icons and checked states
			// reflect the current values.
			bt_StretchFactor.ContextMenuStrip = ContextMenuStripNew(bt_StretchFactor_ContextMenuStrip_Opening);

			bt_Update = new ButtonWinCtrl();
			bt_Update.PushButtonMode = true;
			bt_Update.Padding = BaseControl.ButtonImagePadding;

			// Strip order from left to right: update, magnifier, report options, print, save,
			// copy-all.
			ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[]{bt_Update,
				bt_StretchFactor, bt_ImageBarOptions, bt_Print, bt_Save,
				bt_BitmapManagedComparerAllWinCtrl});

			// Starts with no pages. UpdateData replaces the array with the rendered pages.
			ia_ImageBar = new ImageArrayWinCtrl(Orientation.Horizontal, Array.Empty<Bitmap>());
			ia_ImageBar.SizeAutoAdapt = false;
			ia_ImageBar.MarkerWinCtrl.MarkerFramePermanent = true;
			ia_ImageBar.MarkerWinCtrl.MarkerFrameWidth = 3;
			// The marker frame stays drawn but unmarked, and clicks do not toggle it, so the bar
			// shows pages without selecting them.
			ia_ImageBar.MarkerWinCtrl.IsMarked = false;
			ia_ImageBar.MarkUnmarkOnClick = false;

			bcl_ImageBar = new BaseControlLabelled(ia_ImageBar, txt_ImageBar_Prefix);
			bcl_ImageBar.LabelCounterWinCtrl_dY = 1;
			bcl_ImageBar.LabelCounterWinCtrl_AssignLabelHeight = false;
			// The button strip is placed in the label row next to the page count.
			bcl_ImageBar.LabelCounterControl = ca_Buttons;
			bcl_ImageBar.SizeAutoAdapt = true;
			Controls_Add(bcl_ImageBar);

			// Resizing relays out the parameter panel and image bar. Changing the back color
			// recolors the page marker.
			this.Load += this_Load;
			this.SizeChanged += UpdateControl;
			this.BackColorChanged += UpdateColor;
			this.Disposed += this_Disposed;
			StretchFactorAutoFitModeChanged += this_StretchFactorAutoFitModeChanged;
			StretchFactorChanged += this_StretchFactorChanged;
			bt_ImageBarOptions.Click += (ss,ee)=>bt_ImageBarOptions.ContextMenuStrip.Show(
				Control.MousePosition.Add(ContextMenuStripOffset));
			bt_Update.Click += (ss,ee)=>InvalidateData();
			bt_Save.Click += bt_Save_Click;
			bt_Print.Click += bt_Print_Click;
			bt_BitmapManagedComparerAllWinCtrl.Click += bt_BitmapManagedComparerAllWinCtrl_Click;
			bt_FlatnessSymmetryProfileWinCtrl.Click += bt_FlatnessSymmetryProfileWinCtrl_Click;
			bt_FlatnessSymmetrySurface3DWinCtrl.Click += bt_FlatnessSymmetrySurface3DWinCtrl_Click;

			// Debouncing synchronizer for report regeneration. Its Enabled flag is the inverse of
			// Pause, and starting it disabled means the control begins paused.
			es_UpdateData = new EventSynchronizer();
			es_UpdateData.Enabled = false;
			// Invalidating must not re-enable the synchronizer, otherwise InvalidateData would
			// silently unpause the control.
			es_UpdateData.EnableOnInvalidation = false;
			es_UpdateData.ValidationPeriod_ms = UpdateData_ValidationPeriod_ms;
			es_UpdateData.ValidationEvent += es_UpdateData_ValidationEvent;
			ExceptionInvoker_Add(es_UpdateData);

			ia_ImageBar.ContextMenuStrip_Image_Opening += ia_ImageBar_ContextMenuStrip_Image_Opening;
			bt_ImageBarOptions.ContextMenuStrip = ContextMenuStripNew(bt_ImageBarOptions_ContextMenuStrip_Opening);
			bt_Update.ContextMenuStrip = ContextMenuStripNew(bt_Update_ContextMenuStrip_Opening);
			bt_BitmapManagedComparerAllWinCtrl.ContextMenuStrip = 
				ContextMenuStripNew(bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening);

			// The display writer always renders bitmaps for the on-screen preview, whatever output
			// writer is chosen for saving.
			DocumentWriterDisplay = new DocumentWriterBmp();
			FlatnessSymmetryDocumentorTypes = FlatnessSymmetryDocumentorTypesDefault;
			DocumentWriterOutputType = DocumentWriterTypesDefault[0];
			UpdateEnable();
			UpdateButtons();
			// Selects the first default documentor type. Through the index setter this connects
			// its DataModified event, assigns its parameter panel and invalidates the data.
			FlatnessSymmetryDocumentorNew(FlatnessSymmetryDocumentorTypes[0]);
			PageViewMode = PageViewModes.Float;
		}
		/// <summary>
		/// Values are written under prefix plus "_" plus a fixed number. Keys 1 and 10 to 17 must
		/// match SetObjectData exactly, and key 1 is a sub-prefix handed to the image bar.
		/// </summary>
		public virtual void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context) {
			prefix+="_";
			ia_ImageBar.GetObjectData(prefix+1.ToString(),info, context);
			info.AddValue(prefix+10.ToString(),(Int32)PageViewMode_);
			info.AddValue(prefix+11.ToString(),ShowParameter_);
			info.AddValue(prefix+12.ToString(),UpdateDataOnParameterModified_);
			RecurSerializableDrawing.AddPointF(info,prefix+13.ToString(),StretchFactor_);
			info.AddValue(prefix+14.ToString(),(Int32)StretchFactorAutoFitMode);
			// The documentor type list is stored as a plain Type array, and the live documentor
			// object is stored separately under key 17.
			info.AddValue(prefix+15.ToString(), ~FlatnessSymmetryDocumentorTypes);
			info.AddValue(prefix+16.ToString(), FlatnessSymmetryDocumentorTypeSelectedIndex);
			info.AddValue(prefix+17.ToString(), FlatnessSymmetryDocumentor);
		}//method
		/// <summary>
		/// Restore order matters. The type list must be in place before the selected index is
		/// clamped against it, and the documentor object comes last so that its setter can select
		/// or insert its own type.
		/// </summary>
		public virtual void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context) {
			prefix+="_";
			ia_ImageBar.SetObjectData(prefix+1.ToString(),info, context);
			PageViewMode = (PageViewModes)info.GetInt32(prefix+10.ToString());
			ShowParameter = info.GetBoolean(prefix+11.ToString());
			UpdateDataOnParameterModified = info.GetBoolean(prefix+12.ToString());
			StretchFactor = RecurSerializableDrawing.GetPointF(info,prefix+13.ToString());
			StretchFactorAutoFitMode = (BitmapManagedTool_AutoFitModes)info.GetInt32(prefix+14.ToString());
			// A missing or wrong-typed value becomes null, which the types setter turns into an
			// empty list.
			FlatnessSymmetryDocumentorTypes = (info.GetValue(prefix+15.ToString(), typeof(
				Type[])) as Type[]);
			FlatnessSymmetryDocumentorTypeSelectedIndex = info.GetInt32(prefix+16.ToString());
			FlatnessSymmetryDocumentor = info.GetValue(prefix+17.ToString(),typeof(
				FlatnessSymmetryDocumentor)) as FlatnessSymmetryDocumentor;
		}//method

		/// <summary>
		/// Pause is derived from the synchronizer's Enabled state. Unpausing creates the worker
		/// event object before enabling the synchronizer, so no validation event fires without a
		/// worker. Pausing disables the synchronizer and then removes the worker. After unpausing,
		/// the layout is refreshed only once the control is loaded and has a window handle.
		/// </summary>
		public bool Pause {
			get { return !es_UpdateData.Enabled; }
			set {
				if (Pause == value) return;
				// Runs only when going from paused to unpaused, because Pause still reports the
				// old value here.
				if (Pause) emt_UpdateData_Install();
				es_UpdateData.Enabled = !value;
				// Here Pause already reports the new value, so this branch runs only when pausing.
				if (Pause) emt_UpdateData_Remove(); 
				else if (Loaded && IsHandleCreated) InvokeSmart(UpdateControl);
			}
		}
		/// <summary>
		/// Forwards to the synchronizer's EnabledChanged, so subscribers are notified for both
		/// pausing and unpausing.
		/// </summary>
		public event EventHandler PauseChanged {
			add { es_UpdateData.EnabledChanged += value; }
			remove { es_UpdateData.EnabledChanged -= value; }
		}

		public BitmapFlatnessSymmetryRegistrationWinCtrl BitmapFlatnessSymmetryRegistrationWinCtrl {
			get { return BitmapFlatnessSymmetryRegistrationWinCtrl_; }
			set {
				if (BitmapFlatnessSymmetryRegistrationWinCtrl_ == value) return;
				BitmapFlatnessSymmetryRegistrationWinCtrl_ = value;
			}
		}
		/// <summary>
		/// On assignment, this control's profile copy button is removed from the old control's
		/// chart button bar and appended to the new one. Assigning the same instance twice does
		/// nothing, so the button is never appended twice.
		/// </summary>
		public FlatnessSymmetryProfileWinCtrl FlatnessSymmetryProfileWinCtrl {
			get { return FlatnessSymmetryProfileWinCtrl_; }
			set {
				if (FlatnessSymmetryProfileWinCtrl_ == value) return;
				if (FlatnessSymmetryProfileWinCtrl_ != null) {
					FlatnessSymmetryProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls =
						FlatnessSymmetryProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls.
						Remove(bt_FlatnessSymmetryProfileWinCtrl);
				}
				FlatnessSymmetryProfileWinCtrl_ = value;
				if (FlatnessSymmetryProfileWinCtrl_ != null) {
					FlatnessSymmetryProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls =
						FlatnessSymmetryProfileWinCtrl_.UnitNumberChartWinCtrl.ButtonBarWinCtrl.ClientControls.
						Append(bt_FlatnessSymmetryProfileWinCtrl);
				}
			}
		}
		/// <summary>
		/// Same pattern as the profile control, but the button goes into the 3D surface control's
		/// bitmap button bar.
		/// </summary>
		public FlatnessSymmetrySurface3DWinCtrl FlatnessSymmetrySurface3DWinCtrl{
			get { return FlatnessSymmetrySurface3DWinCtrl_; }
			set {
				if (FlatnessSymmetrySurface3DWinCtrl_ == value) return;
				if (FlatnessSymmetrySurface3DWinCtrl_ != null) {
					FlatnessSymmetrySurface3DWinCtrl_.BitmapSurface3DWinCtrl.ButtonBarWinCtrl.ClientControls =
						FlatnessSymmetrySurface3DWinCtrl_.BitmapSurface3DWinCtrl.ButtonBarWinCtrl.ClientControls.
						Remove(bt_FlatnessSymmetrySurface3DWinCtrl);
				}
				FlatnessSymmetrySurface3DWinCtrl_ = value;
				if (FlatnessSymmetrySurface3DWinCtrl_ != null) {
					FlatnessSymmetrySurface3DWinCtrl_.BitmapSurface3DWinCtrl.ButtonBarWinCtrl.ClientControls =
						FlatnessSymmetrySurface3DWinCtrl_.BitmapSurface3DWinCtrl.ButtonBarWinCtrl.ClientControls.
						Append(bt_FlatnessSymmetrySurface3DWinCtrl);
				}
			}
		}

		/// <summary>
		/// Setting a different bitmap schedules a report regeneration before listeners are told.
		/// </summary>
		public BitmapManaged BitmapManaged {
			get { return BitmapManaged_; }
			set {
				if (BitmapManaged_ == value) return;
				BitmapManaged_ = value;
				InvalidateData();
				if (BitmapManagedChanged!=null) BitmapManagedChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler BitmapManagedChanged;
		private BitmapManaged BitmapManaged_;

		/// <summary>
		/// Setting different data schedules a regeneration, just as the bitmap does.
		/// </summary>
		public FlatnessSymmetryData FlatnessSymmetryData {
			get { return FlatnessSymmetryData_; }
			set {
				if (FlatnessSymmetryData_ == value) return;
				FlatnessSymmetryData_ = value;
				InvalidateData();
				if (FlatnessSymmetryDataChanged!=null) FlatnessSymmetryDataChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler FlatnessSymmetryDataChanged;
		private FlatnessSymmetryData FlatnessSymmetryData_;

		/// <summary>
		/// Reading gives the runtime type of the current output writer, or null. Setting a type
		/// that does not derive from DocumentWriter reports an error and leaves the writer
		/// unchanged. A valid type gets a fresh instance, and null clears the writer.
		/// </summary>
		public Type DocumentWriterOutputType {
			get { return DocumentWriterOutput_ != null ? DocumentWriterOutput_.GetType() : null; }
			set {
				if (value == DocumentWriterOutputType) return;
				if (value != null && !typeof(DocumentWriter).IsAssignableFrom(value)) {
					ExceptionRequest(GetType().Name+".DocumentWriterOutputType.set: Type '"+value.FullName+
						"' is not assignable to '"+typeof(DocumentWriter).FullName+"'.");
				} else DocumentWriterOutput = value != null ? value.New() as DocumentWriter : null;
			}
		}
		/// <summary>
		/// Only the type setter and this class can replace the writer. Listeners are notified only
		/// on an actual change.
		/// </summary>
		public DocumentWriter DocumentWriterOutput {
			get { return DocumentWriterOutput_; }
			private set {
				if (DocumentWriterOutput_ == value) return;
				DocumentWriterOutput_ = value;
				if (DocumentWriterOutputChanged!=null) DocumentWriterOutputChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler DocumentWriterOutputChanged;
		private DocumentWriter DocumentWriterOutput_;
		/// <summary>
		/// Bitmap writer that UpdateData clears and fills for the preview. Print and the enable
		/// checks read its pages.
		/// </summary>
		private DocumentWriterBmp DocumentWriterDisplay;

		/// <summary>
		/// When true, DataModified from the documentor and the copy-settings actions trigger
		/// regeneration. Changing it recolors the update button.
		/// </summary>
		public bool UpdateDataOnParameterModified {
			get { return UpdateDataOnParameterModified_; }
			set {
				if (UpdateDataOnParameterModified_ == value) return;
				UpdateDataOnParameterModified_ = value;
				UpdateButtons();
				if (UpdateDataOnParameterModifiedChanged!=null) UpdateDataOnParameterModifiedChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler UpdateDataOnParameterModifiedChanged;

		/// <summary>
		/// Each holder pairs a documentor type with a lazily used object slot. On first read the
		/// list is seeded from the defaults.
		/// </summary>
		public ArrayReadOnlyScalar<Type> FlatnessSymmetryDocumentorTypes {
			get {
				if (FlatnessSymmetryDocumentorTypes_ == null) FlatnessSymmetryDocumentorTypes_ =
					(~FlatnessSymmetryDocumentorTypesDefault).Convert((tx) => new TypeLoaderWinCtrl.NamedTypeWithObj(tx));
				return FlatnessSymmetryDocumentorTypes_.Convert((ntwox) => ntwox.Type);
			}
			set {
				// Null is treated as an empty list, and non-documentor types are dropped before
				// comparing.
				if (value == null) value = new ArrayReadOnlyScalar<Type>(Array.Empty<Type>());
				value = (~value).Filter((tx) => typeof(FlatnessSymmetryDocumentor).IsAssignableFrom(tx));
				// An identical list leaves existing holders, and any objects created in them,
				// untouched.
				if ((~FlatnessSymmetryDocumentorTypes).SameAs(~value)) return;
				//remove and add
				Type FlatnessSymmetryDocumentorType = FlatnessSymmetryDocumentorTypeSelected;
				// Collects requested types that have no holder yet. For each of these a fresh
				// holder is appended after the surviving ones.
				Type[] tl = (~value).Filter((tx) => FlatnessSymmetryDocumentorTypes_.First((ntwox)=>
					ntwox.Type == tx) == null);
				// The Remove predicate returns true for types that are no longer wanted and
				// disconnects those that were created. The result is then appended with the new
				// holders.
				FlatnessSymmetryDocumentorTypes_ = FlatnessSymmetryDocumentorTypes_.Remove((ntwox)=>{
					// True means this holder's type is no longer requested. Before the holder is
					// dropped, its object is disconnected, but only if one was ever created.
					bool b = (~value).First((tx)=>tx == ntwox.Type) == null;
					if (b && ntwox.ObjectCreated) FlatnessSymmetryDocumentorDisconnect(ntwox.Object as FlatnessSymmetryDocumentor);
					return b;}).Append(tl.Convert((tx) => new TypeLoaderWinCtrl.NamedTypeWithObj(tx)));
				// The index is recomputed against the rebuilt list and goes through the clamping
				// setter, which reconnects and refreshes when the value changes.
				FlatnessSymmetryDocumentorTypeSelectedIndex =
					FlatnessSymmetryDocumentorTypes_.IndexOfFirst((ntwox) => ntwox.Type == FlatnessSymmetryDocumentorTypeSelected);
				if (FlatnessSymmetryDocumentorTypesChanged!=null) FlatnessSymmetryDocumentorTypesChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler FlatnessSymmetryDocumentorTypesChanged;
		/// <summary>
		/// Static list shared by all instances, and the source of
		/// FlatnessSymmetryDocumentorTypesKnown.
		/// </summary>
		private static List<TypeLoaderWinCtrl.NamedTypeWithObj> FlatnessSymmetryDocumentorDataKnown = new List<TypeLoaderWinCtrl.NamedTypeWithObj>();
		private TypeLoaderWinCtrl.NamedTypeWithObj[] FlatnessSymmetryDocumentorTypes_;
		
		/// <summary>
		/// Reentrancy guard. Connecting a documentor or refreshing the panel and buttons may read
		/// or set the index again, and nested sets are ignored while one is in progress.
		/// </summary>
		private bool FlatnessSymmetryDocumentorTypeSelectedIndexActive = false;
		public int FlatnessSymmetryDocumentorTypeSelectedIndex{
			get { return FlatnessSymmetryDocumentorTypeSelectedIndex_; }
			set {
				if (FlatnessSymmetryDocumentorTypeSelectedIndexActive) return;
				FlatnessSymmetryDocumentorTypeSelectedIndexActive = true;
				try {
					// Clamps into the valid range. With 3 types, 5 becomes 2 and -4 becomes 0.
					// With an empty list, Max(0) then Min(-1) gives -1, meaning no selection.
					value = value.Max(0).Min(FlatnessSymmetryDocumentorTypes.LengthSafe()-1);
					// An unchanged index returns early. The finally block still clears the guard.
					if (value == FlatnessSymmetryDocumentorTypeSelectedIndex_) return;
						FlatnessSymmetryDocumentor ds0 = FlatnessSymmetryDocumentor;
					// The old documentor is disconnected before the index changes, so its
					// DataModified no longer triggers regeneration.
					FlatnessSymmetryDocumentorDisconnect(ds0);
					FlatnessSymmetryDocumentorTypeSelectedIndex_ = value;
						ds0 = FlatnessSymmetryDocumentor;
					if (ds0 != null) FlatnessSymmetryDocumentorConnect(ds0);
					// After switching, the parameter panel, button tooltips and preview all follow
					// the new documentor.
					bc_Parameters_Assign();
					UpdateButtons();
					InvalidateData();
					if (FlatnessSymmetryDocumentorTypeSelectedIndexChanged!=null) FlatnessSymmetryDocumentorTypeSelectedIndexChanged(this,EventArgs.Empty);
				} finally { FlatnessSymmetryDocumentorTypeSelectedIndexActive = false; }
			}
		}
		public event EventHandler FlatnessSymmetryDocumentorTypeSelectedIndexChanged;
		/// <summary>
		/// Reads the backing holder array directly and returns null when the index falls outside
		/// it.
		/// </summary>
		public Type FlatnessSymmetryDocumentorTypeSelected {
			get {
				if (FlatnessSymmetryDocumentorTypeSelectedIndex < 0 || FlatnessSymmetryDocumentorTypeSelectedIndex >= FlatnessSymmetryDocumentorTypes_.LengthSafe()) return null;
				return FlatnessSymmetryDocumentorTypes_[FlatnessSymmetryDocumentorTypeSelectedIndex].Type;
			}
		}
		/// <summary>
		/// The getter returns the object held in the selected holder, or null. Setting an object
		/// inserts its type at the front if the type is absent, stores the object in that holder
		/// and selects it.
		/// </summary>
		public FlatnessSymmetryDocumentor FlatnessSymmetryDocumentor{
			get {
				if (FlatnessSymmetryDocumentorTypeSelectedIndex < 0 || FlatnessSymmetryDocumentorTypeSelectedIndex >= FlatnessSymmetryDocumentorTypes.LengthSafe()) return null;
				return FlatnessSymmetryDocumentorTypes_[FlatnessSymmetryDocumentorTypeSelectedIndex].Object as FlatnessSymmetryDocumentor;
			}
			set {
				// Null is ignored, so there is no way to clear the documentor through this setter.
				if (value == null) return;
				int i = FlatnessSymmetryDocumentorTypes.IndexOf(value.GetType());
				if (i < 0) {
					FlatnessSymmetryDocumentorTypes = (~FlatnessSymmetryDocumentorTypes).Insert(0,value.GetType());
					i = 0;
				}
				FlatnessSymmetryDocumentorTypes_[i].Object = value;
				// Resetting the backing index defeats the equality check, so the selection logic
				// reruns and connects the new object even when its type was already selected.
				FlatnessSymmetryDocumentorTypeSelectedIndex_ = -1;
				FlatnessSymmetryDocumentorTypeSelectedIndex = i;
			}
		}
		/// <summary>
		/// Selects the holder for the given type, inserting the type at position 0 if absent.
		/// Nothing here assigns a new object to the holder.
		/// </summary>
		public void FlatnessSymmetryDocumentorNew(Type FlatnessSymmetryDocumentorType) {
			int i = FlatnessSymmetryDocumentorTypes.IndexOf(FlatnessSymmetryDocumentorType);
			if (i < 0) {
				FlatnessSymmetryDocumentorTypes = (~FlatnessSymmetryDocumentorTypes).Insert(0, FlatnessSymmetryDocumentorType);
				i = 0;
			}
			FlatnessSymmetryDocumentorTypeSelectedIndex = i;
		}

		/// <summary>
		/// Hooks DataModified so parameter edits in the documentor can schedule regeneration when
		/// auto update is on. Null is ignored.
		/// </summary>
		private void FlatnessSymmetryDocumentorConnect(FlatnessSymmetryDocumentor FlatnessSymmetryDocumentor) {
			if (FlatnessSymmetryDocumentor != null) FlatnessSymmetryDocumentor.DataModified += FlatnessSymmetryDocumentor_DataModified;
		}
		private void FlatnessSymmetryDocumentorDisconnect(FlatnessSymmetryDocumentor FlatnessSymmetryDocumentor) {
			if (FlatnessSymmetryDocumentor != null) FlatnessSymmetryDocumentor.DataModified -= FlatnessSymmetryDocumentor_DataModified;
		}

		public bool ShowParameter {
			get { return ShowParameter_; }
			set {
				if (ShowParameter_ == value) return;
				ShowParameter_ = value;
				UpdateControl();
				if (ShowParameterChanged!=null) ShowParameterChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler ShowParameterChanged;

		/// <summary>
		/// Uses the selected documentor's parameter panel, or null when nothing is selected.
		/// </summary>
		private void bc_Parameters_Assign() {
			bc_Parameters_Assign(FlatnessSymmetryDocumentor?.ParameterPanel);
		}
		/// <summary>
		/// Swaps the docked parameter panel. The old one is removed from this control, and the new
		/// one is widened by one pixel, set to auto-adapt and added. Layout is redone only when
		/// parameters are shown and the control is loaded and not paused.
		/// </summary>
		private void bc_Parameters_Assign(BaseControl Control) {
			if (bc_Parameters == Control) return;
			if (bc_Parameters != null) {
				Controls_Remove(bc_Parameters);
			}
			bc_Parameters = Control;
			if (bc_Parameters != null) {
				// Inflate(1, 0) is applied to the panel size before it is added here.
				bc_Parameters.Size = bc_Parameters.Size.Inflate(1, 0);
				bc_Parameters.SizeAutoAdapt = true;
				Controls_Add(bc_Parameters);
			}
			if (ShowParameter && Loaded && !Pause) InvokeSmart(UpdateControl);
		}

		/// <summary>
		/// Stored on the image bar, not in this control, so the change events below are the image
		/// bar's own events.
		/// </summary>
		public BitmapManagedTool_AutoFitModes StretchFactorAutoFitMode {
			get { return ia_ImageBar.BitmapAutoFitMode; }
			set { ia_ImageBar.BitmapAutoFitMode = value; }
		}
		public event EventHandler StretchFactorAutoFitModeChanged {
			add { ia_ImageBar.BitmapAutoFitModeChanged += value; }
			remove { ia_ImageBar.BitmapAutoFitModeChanged -= value; }
		}
		public PointF StretchFactor {
			get { return ia_ImageBar.BitmapStretchFactor; }
			set { ia_ImageBar.BitmapStretchFactor = value; }
		}
		public event EventHandler StretchFactorChanged {
			add { ia_ImageBar.BitmapStretchFactorChanged += value; }
			remove { ia_ImageBar.BitmapStretchFactorChanged -= value; }
		}

		/// <summary>
		/// Undefined values fall back to Pg2. On a change, the number of visible bitmaps is reset
		/// from the first visible page, and even sizing is turned on for every mode except Float.
		/// </summary>
		public PageViewModes PageViewMode{
			get{return PageViewMode_;}
			set{
				if (!Enum.IsDefined(typeof(PageViewModes),value)) value = PageViewModes.Pg2;
				if(PageViewMode_ == value) return;
				PageViewMode_=value;
				ia_ImageBar.BitmapsVisible(ia_ImageBar.BitmapFirstVisible,PageViewMode_.ToNumberOfViewedPages(int.MaxValue));
				ia_ImageBar.BitmapEvenlySized = PageViewMode_ != PageViewModes.Float;
				if(PageViewModeChanged!=null)PageViewModeChanged(this,EventArgs.Empty);
			}
		}
		public event EventHandler PageViewModeChanged;

		/// <summary>
		/// Builds a print job that puts one bitmap per page. The page counter lives in the closure
		/// and advances once per PrintPage call. IgnorePageMargins stretches each image over the
		/// full page bounds instead of the margin bounds.
		/// </summary>
		public static PrintDocument BitmapArrayPrintDocument(bool IgnorePageMargins, params Bitmap[] Bitmap) {
			PrintDocument pd = new PrintDocument();
			int PageNumber = 0;
			pd.PrintPage += (ss,ee) => {
				// A counter outside the array stops the job without drawing. With an empty array
				// the first page event draws nothing and ends printing.
				if (PageNumber >= 0 && PageNumber < Bitmap.Length) {
					ee.Graphics.DrawImage(Bitmap[PageNumber],IgnorePageMargins ? ee.PageBounds : ee.MarginBounds);
					PageNumber++;
					// Printing continues while bitmaps remain. With 3 bitmaps, the third call sets
					// the counter to 3 and HasMorePages to false.
					ee.HasMorePages = PageNumber < Bitmap.Length;
				} else ee.HasMorePages=false;
			};
			return pd;
		}

		/// <summary>
		/// Prevents nested layout passes when resizing children raises SizeChanged again.
		/// </summary>
		private bool UpdateControlActive = false;
		private void UpdateControl() {
			if (UpdateControlActive) return;
			UpdateControlActive = true;
			SuspendLayout();
			try {
				// The button strip is as wide as one padded icon button per client control, and as
				// tall as one button.
				Size bt_Size = ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);
				ca_Buttons.Size = new Size(bt_Size.Width*ca_Buttons.ClientControls.Length,bt_Size.Height);
				Int32 StartBottom = ClientRectangle.Bottom;
				if (bc_Parameters != null && ShowParameter) {
					// The parameter panel takes the bottom half of the client area. If the panel
					// is already exactly half the client height, it is made one pixel shorter.
					// With a client height of 400 that gives 200, or 199 when the panel already
					// measures 200.
					bc_Parameters.Size = new Size(ClientRectangle.Width,ClientRectangle.Height / 2 + (bc_Parameters.Height==ClientRectangle.Height/2?-1:0));
					bc_Parameters.Location=new Point(ClientRectangle.Left,StartBottom-bc_Parameters.Height);
					// The image bar ends dY pixels above the panel.
					StartBottom = bc_Parameters.Top - dY;
				}
				// Without a shown panel, the image bar fills the whole client area.
				bcl_ImageBar.Size = new Size(ClientRectangle.Width,StartBottom-ClientRectangle.Top);
				bcl_ImageBar.Location = ClientRectangle.TopLeft();
			} catch (Exception ee) { ExceptionRequest(
				"BitmapManagedComparerBaseWinCtrl.UpdateControl: Exception assigning controls size and locations.",ee);
			} finally { UpdateControlActive = false; ResumeLayout(); }
		}
		private void UpdateControl(object sender, EventArgs args) {UpdateControl();}
		/// <summary>
		/// Print and save are enabled only once the preview writer has a non-empty page size and at
		/// least one page.
		/// </summary>
		private void UpdateEnable() {
			bool dE = DocumentWriterDisplay!=null && DocumentWriterDisplay.PageSize != Size.Empty
				&& DocumentWriterDisplay.PageNumber > 0;
			bt_Print.Enabled = dE; bt_Save.Enabled = dE;
		}
		private void UpdateEnable(object sender, EventArgs args) {UpdateEnable();}
		/// <summary>
		/// Names are resolved before InvokeSmart, and all button images and tooltips are then set
		/// through it, so this may be called from any caller the control uses.
		/// </summary>
		private void UpdateButtons() {
			String FlatnessSymmetryDocumentorName = FlatnessSymmetryDocumentor != null ? FlatnessSymmetryDocumentor.GetType().DisplayName() : "none";
			String DocumentWriterOutputName = DocumentWriterOutput != null ? DocumentWriterOutput.GetType().DisplayName() : "N/A";
			InvokeSmart((ss,ee)=>{
				bt_StretchFactor.Image = Resources.Icons.PreDef.MagnifierRight.ToBitmap(ComboBoxItemIconSize);
				bt_StretchFactor.ToolTip_Caption = "Magnifier\n"+
					"Scales view of report pages\n\n"+
					"Selected: \n"+
					"  View: "+ImageToolBase.ToStringConverter_StretchFactor(StretchFactor)+"\n"+
					"  Pages: "+PageViewMode.DisplayName().CapitalizeFirst();
				// The update icon turns red while auto update is on and stays blue when updates
				// are manual.
				bt_Update.Image = (Resources.Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize))
					.TransformHue(Color.Blue,!UpdateDataOnParameterModified ? Color.Blue : Color.Red);
				bt_Update.ToolTip_Caption = "Update report";
				bt_Save.ToolTip_Caption = "Save report as file\n\nSelected: "+DocumentWriterOutputName;
				bt_Print.ToolTip_Caption = "Print report\nClick to open printer panel";
				bt_ImageBarOptions.ToolTip_Caption = "Report options\n\nSelected: "+FlatnessSymmetryDocumentorName;
			});
		}
		/// <summary>
		/// Only marks the data stale. Regeneration happens after the synchronizer's period, and
		/// only when not paused.
		/// </summary>
		private void InvalidateData() {
			es_UpdateData.Invalidate();
		}

		private bool UpdateDataActive = false;
		/// <summary>
		/// Regenerates the preview. It cancels any pending invalidation and feeds the selected
		/// documentor the current bitmap and data. It then clears the display writer and renders
		/// into it. Finally it pushes the pages to the image bar through InvokeSmart, because it is
		/// reached through the worker event rather than directly from UI code.
		/// </summary>
		private void UpdateData() {
			if (UpdateDataActive) return;
			UpdateDataActive = true;
			try {
				// Cancelling first means invalidations arriving during a long render schedule
				// another pass, while the one being served is dropped.
				es_UpdateData.CancelInvalidation();
				FlatnessSymmetryDocumentor d = FlatnessSymmetryDocumentor;
				DocumentWriterBmp DocumentWriterDisplay = this.DocumentWriterDisplay;
				if (d != null && DocumentWriterDisplay != null) {
					BitmapManaged b = BitmapManaged;
					// Without a non-empty bitmap or without data, the method returns before
					// touching the image bar, so the last shown pages stay visible.
					if (b.IsNotNullOrEmpty() && FlatnessSymmetryData != null) {
						d.BitmapManaged = b;
						d.FlatnessSymmetryData = FlatnessSymmetryData;
						ProgressStatusRequest("Generating report ("+d.GetType().DisplayName()+").");
						DocumentWriterDisplay.Clear();
						try {
							d.Create(DocumentWriterDisplay, null);
							ProgressStatusRequest("Report ("+d.GetType().DisplayName()+") generated.");
						} catch (Exception ee) {
							// A failed render is reported as a status message after a short pause,
							// and the display writer keeps whatever pages it got.
							Thread.Sleep(300);
							ProgressStatusRequest(ee.ToStringValue());
						}
					} else { return; }
				}
				// The image bar, button enable state and label are updated through InvokeSmart.
				// Failures there are reported separately from rendering failures.
				InvokeSmart((ss,ee)=>{
					try {
						ia_ImageBar.BitmapArray = ~DocumentWriterDisplay.Pages;
						UpdateEnable();
						UpdateLabels();
					} catch(Exception eee) { ExceptionRequest(
						"FlatnessSymmetryDocumentorWinCtrl.UpdateData.Invoke: Exception displaying report data.",eee);
					}
				});
			} catch (ThreadAbortException) { } catch (Exception ee) { ExceptionRequest(
				"FlatnessSymmetryDocumentorWinCtrl.UpdateData: Exception updating report data.",ee);
			} finally { UpdateDataActive = false; }
		}
		private void UpdateData(object sender, EventArgs args) {UpdateData();}

		/// <summary>
		/// Stores serialized snapshots of the linked controls in the documentor's memory slots. A
		/// null argument copies from every linked control present. A specific control copies only
		/// the slot whose control is that same instance. Nothing happens without a selected
		/// documentor.
		/// </summary>
		private void UpdateFlatnessSymmetryDocumentorMem(Control WinCtrl) {
			if (FlatnessSymmetryDocumentor != null) {
				IFlatnessSymmetryDocumentorMem fscm = FlatnessSymmetryDocumentor;
				if (BitmapFlatnessSymmetryRegistrationWinCtrl!=null && (
					WinCtrl==null ||
					BitmapFlatnessSymmetryRegistrationWinCtrl==WinCtrl
				)) fscm.BitmapFlatnessSymmetryRegistrationWinCtrlMem = RecurSerializable.SerializeToMem(BitmapFlatnessSymmetryRegistrationWinCtrl);
				if (FlatnessSymmetryProfileWinCtrl!=null && (
					WinCtrl==null ||
					FlatnessSymmetryProfileWinCtrl==WinCtrl
				)) fscm.FlatnessSymmetryProfileWinCtrlMem = RecurSerializable.SerializeToMem(FlatnessSymmetryProfileWinCtrl);
				if (FlatnessSymmetrySurface3DWinCtrl!=null && (
					WinCtrl==null ||
					FlatnessSymmetrySurface3DWinCtrl==WinCtrl
				)) fscm.FlatnessSymmetrySurface3DWinCtrlMem = RecurSerializable.SerializeToMem(FlatnessSymmetrySurface3DWinCtrl);
			}
		}

		private void UpdateColor() {
			Color c = ForeColor.GetBrightness() > BackColor.GetBrightness()
				? BackColor.Lighten(32)
				: BackColor.Darken(32);
			// The marker color is the back color blended with the fore color at factor 0.75.
			c = BackColor.Blend(ForeColor,0.75f);
			ia_ImageBar.MarkerWinCtrl.MarkerColor = c;
		}
		private void UpdateColor(object sender, EventArgs args) {UpdateColor();}
		private void UpdateStretchFactor() {
			UpdateStretchFactorAutoFitImage(StretchFactorAutoFitMode);
		}
		/// <summary>
		/// Applies a one-shot fit of the page images for the given mode, then refreshes the label
		/// so it shows the resulting stretch factor.
		/// </summary>
		public void UpdateStretchFactorAutoFitImage(BitmapManagedTool_AutoFitModes AutoFitMode) {
			ia_ImageBar.UpdateBitmapAutoFitImage(AutoFitMode);
			UpdateLabels();
		}

		/// <summary>
		/// Reads the stretch factor of the first visible page and appends it to the label only when
		/// it is a regular positive value, otherwise the label shows just the prefix.
		/// </summary>
		private void UpdateLabels() {
			PointF sf = ia_ImageBar.BitmapStretchFactorAt(ia_ImageBar.BitmapFirstVisible);
			bcl_ImageBar.Label.Text = txt_ImageBar_Prefix + (sf.IsRegularAndPositive() ? " - "+
				ImageToolBase.ToStringConverter_StretchFactor(sf) :
				String.Empty);
		}

		/// <summary>
		/// The synchronizer debounces invalidations. The mono-thread event below does the actual
		/// regeneration work and exists only while not paused.
		/// </summary>
		private EventSynchronizer es_UpdateData;
		private EventMonoThread emt_UpdateData;
		/// <summary>
		/// Creates the worker that runs UpdateData for each validation event and registers it for
		/// exception reporting.
		/// </summary>
		private void emt_UpdateData_Install() {
			emt_UpdateData = new EventMonoThread();
			emt_UpdateData.Owner = this;
			emt_UpdateData.EventAction += emt_UpdateData_ValidationEvent;
			ExceptionInvoker_Add(emt_UpdateData);
		}
		/// <summary>
		/// Disposes and clears the worker, which leaves save unavailable and regeneration idle
		/// until the control is unpaused.
		/// </summary>
		private void emt_UpdateData_Remove() {
			if (emt_UpdateData != null) {
				ExceptionInvoker_Add(emt_UpdateData);
				emt_UpdateData.Dispose();
				emt_UpdateData = null;
			}
		}


		/// <summary>
		/// Appends the report options menu. The type list appears only when more than one
		/// documentor type exists, with a check on the current one. After it come template load and
		/// save, the parameter panel toggle and a page view submenu. The return value is the number
		/// of items added.
		/// </summary>
		public Int32 AddMenuItem_Documentor(ToolStripItemCollection tsic, Int32 pos) {
			Int32 Count = tsic.Count;
			pos = Math.Max(0,Math.Min(Count,pos));
			Type[] dtl = ~FlatnessSymmetryDocumentorTypes;
			if (dtl.LengthSafe() > 1) {
				Type FlatnessSymmetryDocumentorType = FlatnessSymmetryDocumentor?.GetType();
				dtl.Convert((tx) => BaseControl.ToolStripMenuItemNew(
					tx.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize),tx.DisplayName(),
					(ss,ee) => FlatnessSymmetryDocumentorNew(tx),
					FlatnessSymmetryDocumentorType == tx)).AddTo(tsic);
				tsic.SeparatorAdd();
			}
			// Loading a template deserializes a documentor from the file and makes it current
			// through the FlatnessSymmetryDocumentor setter, adding its type if needed. A file
			// that is not a documentor is ignored.
			tsic.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "Open document template", (ss, ee) => {
				OpenFileDialog ofd = FileDialogs.DocumentorSsdFileSelectionDialog;
				if (ofd.ShowDialog() == DialogResult.OK) {
					try {
						FlatnessSymmetryDocumentor dss = RecurSerializable.DeserializeFromFile(ofd.FileName) as FlatnessSymmetryDocumentor;
						if (dss != null) {
							FlatnessSymmetryDocumentor = dss;
							ProgressStatusRequest("Document template '" + dss.GetType().DisplayName() + "' loaded from '" + ofd.FileName + "'.");
						}
					} catch (Exception ex) {
						ExceptionRequest("Exception writting document template '" + FlatnessSymmetryDocumentor.GetType().DisplayName() + "' to '" + ofd.FileName + "'.", ex);
					}
				}
			}));
			// Saving a template is enabled only when a documentor is selected.
			tsic.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save settings as document template", (ss, ee) => {
				SaveFileDialog sfd = FileDialogs.DocumentorSsdFileSaveDialog;
				if (sfd.ShowDialog() == DialogResult.OK) {
					try {
						RecurSerializable.SerializeToFile(sfd.FileName, FlatnessSymmetryDocumentor);
						ProgressStatusRequest("Document template '" + FlatnessSymmetryDocumentor.GetType().DisplayName() + "' written to '" + sfd.FileName + "'.");
					} catch (Exception ex) {
						ExceptionRequest("Exception writting document template '" + FlatnessSymmetryDocumentor.GetType().DisplayName() + "' to '" + sfd.FileName + "'.", ex);
					}
				}
			},false,FlatnessSymmetryDocumentor!=null));
			tsic.SeparatorAdd();
			tsic.Add(BaseControl.ToolStripMenuItemNew(ShowParameter ? Icons.PreDef.PanelAlignmentDirectionBottom.ToBitmap(ToolStripMenuItemIconSize) : Icons.PreDef.PanelBlank.ToBitmap(ToolStripMenuItemIconSize),
				"Show report parameters",(s, e) => ShowParameter = !ShowParameter,false,FlatnessSymmetryDocumentor!=null,"Shows or hides the parameters of the report."));
			// The submenu lists every PageViewModes value, including Float, and checks the current
			// one.
			tsic.Add(BaseControl.ToolStripMenuItemNew(PageViewMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
				"Number of viewed pages ("+PageViewMode.DisplayName().ToLower()+")",
				(Enum.GetValues(typeof(PageViewModes)) as PageViewModes[]).Convert((pvmx)=>BaseControl.ToolStripMenuItemNew(
				pvmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),pvmx.DisplayName(),(ss,ee)=>PageViewMode = pvmx,
				PageViewMode == pvmx,true,pvmx.Description()))));
			return tsic.Count - Count;
		}
		/// <summary>
		/// Builds the magnifier menu in three groups, each separated: an auto-fit mode submenu,
		/// one-shot fit actions for each mode except None, and preset stretch factors. The return
		/// value is the number of items added.
		/// </summary>
		public Int32 AddMenuItem_StretchFactor(ToolStripItemCollection tsic, Int32 pos) {
			Int32 Count = tsic.Count;
			pos = Math.Max(0,Math.Min(Count,pos));
			BitmapManagedTool_AutoFitModes[] afml = 
				Enum.GetValues(typeof(BitmapManagedTool_AutoFitModes)) as BitmapManagedTool_AutoFitModes[];
			// The Auto fit entry shows a check icon whenever any mode other than the zero value is
			// active.
			ToolStripMenuItem tsmi1 = BaseControl.ToolStripMenuItemNew((StretchFactorAutoFitMode!=0?ToolStripMenuItemCheckable.IconChecked:Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize), "Auto fit");
			afml.Convert((afmx) => BaseControl.ToolStripMenuItemNew(
				afmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), afmx.DisplayName(),
				(ss,ee) => StretchFactorAutoFitMode = afmx,
				StretchFactorAutoFitMode == afmx)).AddTo(tsmi1);
			tsic.Insert(pos++,tsmi1); tsic.SeparatorAdd(pos++);
			// None is dropped here because a one-shot fit with no mode would do nothing.
			afml = afml.Remove(BitmapManagedTool_AutoFitModes.None);
			tsic.InsertRange(pos,afml.Convert((afmx) => BaseControl.ToolStripMenuItemNew(
				afmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), afmx.DisplayName(),
				(ss,ee) => UpdateStretchFactorAutoFitImage(afmx))));
			pos+=afml.Length;
			tsic.SeparatorAdd(pos++);
			// Preset icons show whether a factor enlarges, shrinks or keeps the original size.
			Func<Single,Icon> StretchFactorToIcon = (sfx) => {
				if (sfx == 1) return Icons.PreDef.ImageOriginal;
				else if (sfx < 1) return Icons.PreDef.MagnifierRightMinusRed;
				else if (sfx > 1) return Icons.PreDef.MagnifierRightPlusGreen;
				else return Icons.PreDef.Empty;};
			Single StretchFactorPreDefMin = ImageWinCtrl.StretchFactorPreDef.Min();
			Single StretchFactorPreDefMax = ImageWinCtrl.StretchFactorPreDef.Max();
			// Icon saturation grows with distance from 1 relative to the extreme preset on that
			// side. For example, if the presets ran from 0.25 to 4, then 0.5 would give
			// (1-0.5)/(1-0.25) ≈ 0.67 and 2 would give (2-1)/(4-1) ≈ 0.33. An entry is checked
			// when the current factor is nearly equal to it on both axes.
			tsic.InsertRange(pos,(ImageWinCtrl.StretchFactorPreDef).Convert((sfx) => BaseControl.ToolStripMenuItemNew((StretchFactorToIcon.Invoke(sfx).ToBitmap(ToolStripMenuItemIconSize))
				.TransformSaturation(sfx==1 ? 1 : sfx <1 ? (1-sfx)/(1-StretchFactorPreDefMin) : (sfx-1)/(StretchFactorPreDefMax-1)),
				ImageToolBase.ToStringConverter_StretchFactor(sfx),(ss,ee) => StretchFactor = new PointF(sfx,sfx),
				StretchFactor.Subtract(new PointF(sfx,sfx)).IsNearEmpty())));
			pos+=ImageWinCtrl.StretchFactorPreDef.Length;
			return tsic.Count - Count;
		}
		/// <summary>
		/// Adds one toggle whose text and hue describe the mode the click switches to: red offers
		/// auto update and blue offers manual update.
		/// </summary>
		public Int32 AddMenuItem_Update(ToolStripItemCollection tsic, Int32 pos) {
			Int32 Count = tsic.Count;
			pos = Math.Max(0,Math.Min(Count,pos));
			tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize)
				.TransformHue(Color.Blue,UpdateDataOnParameterModified ? Color.Blue : Color.Red),
				UpdateDataOnParameterModified ? "Manually update document" : "Auto update document",
				(ss,ee)=>UpdateDataOnParameterModified=!UpdateDataOnParameterModified,
				false,true,"When enabled report document is automatically updated on any parameter change."));
			return tsic.Count - Count;
		}
		public event CancelEventHandler ContextMenuStrip_Image_Opening;
		/// <summary>
		/// Prepends copy and save entries for the page under the mouse, then raises this control's
		/// own event so outside code can add more items. With no page hit, the index is negative
		/// and both entries are disabled.
		/// </summary>
		private void ia_ImageBar_ContextMenuStrip_Image_Opening(object sender,CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
			// The hit test uses the mouse position at opening time. The lambdas capture this
			// index, so later clicks act on that page.
			Int32 pos = 0; Int32 ImageIndex = ia_ImageBar.HitTestImageIndex(
				ia_ImageBar.PointToClient(Control.MousePosition));
			tsic.Insert(pos++,BaseControl.ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ToolStripBarIconSize),
				"Copy report page"+(ImageIndex >= 0 ? " "+(ImageIndex+1).ToString() : String.Empty), (ss, ee) => Clipboard.SetImage(ia_ImageBar.BitmapArray[ImageIndex]),
				false, (ImageIndex >= 0)));
			tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripBarIconSize),
				"Save page" + (ImageIndex >= 0 ? " " + (ImageIndex + 1).ToString() : String.Empty)+" to file", (ss, ee) => {
					SaveFileDialog ofd = FileDialogs.BitmapFileSaveDialog;
					if (ofd.ShowDialog() == DialogResult.OK)
						ia_ImageBar.BitmapArray[ImageIndex].Save(ofd.FileName);
				},
				false, (ImageIndex >= 0)));
			tsic.SeparatorAdd(pos++);
			if (ContextMenuStrip_Image_Opening!=null) ContextMenuStrip_Image_Opening(sender,e);
		}
		private void bt_ImageBarOptions_ContextMenuStrip_Opening(object sender,CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items; tsic.Clear();
			AddMenuItem_Documentor(tsic,0);
			// The menu is suppressed when nothing was added.
			e.Cancel = tsic.Count == 0;
		}
		private void bt_Update_ContextMenuStrip_Opening(object sender,CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items; tsic.Clear();
			AddMenuItem_Update(tsic,0);
			e.Cancel = tsic.Count == 0;
		}
		/// <summary>
		/// Offers copy-all plus separate copies for the profile and 3D surface settings. The
		/// individual copies schedule regeneration themselves when auto update is on, because their
		/// button handlers do not.
		/// </summary>
		private void bt_BitmapManagedComparerAllWinCtrl_ContextMenuStrip_Opening(object sender,CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items; tsic.Clear();
			tsic.Add(ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize),
				"Copy all chart settings",(ss,ee)=>bt_BitmapManagedComparerAllWinCtrl_Click(null, EventArgs.Empty)));
			tsic.SeparatorAdd();
			tsic.Add(ToolStripMenuItemNew("Copy analysis path profile chart settings",(ss,ee)=>{
				bt_FlatnessSymmetryProfileWinCtrl_Click(null, EventArgs.Empty);
				if (UpdateDataOnParameterModified) InvalidateData();
			}));
			tsic.Add(ToolStripMenuItemNew("Copy 3D surface chart settings",(ss,ee)=>{
				bt_FlatnessSymmetrySurface3DWinCtrl_Click(null, EventArgs.Empty);
				if (UpdateDataOnParameterModified) InvalidateData();
			}));
			e.Cancel = tsic.Count == 0;
		}
		private void bt_StretchFactor_ContextMenuStrip_Opening(object sender,CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items; tsic.Clear();
			AddMenuItem_StretchFactor(tsic,0);
			e.Cancel = tsic.Count == 0;
		}
		/// <summary>
		/// The marker color depends on the final fore and back colors, which are set only once the
		/// control loads.
		/// </summary>
		private void this_Load(object sender, EventArgs e) {
			UpdateColor();
		}
		/// <summary>
		/// Disposes both update helpers and swallows any error so that disposal cannot throw.
		/// </summary>
		private void this_Disposed(object sender, EventArgs e) {
			try {
				if (es_UpdateData != null) es_UpdateData.Dispose(); es_UpdateData = null;
				if (emt_UpdateData != null) emt_UpdateData.Dispose(); emt_UpdateData = null;
			} catch {}
		}
		/// <summary>
		/// A mode change applies the fit at once and updates the magnifier tooltip.
		/// </summary>
		private void this_StretchFactorAutoFitModeChanged(object sender, EventArgs e) {
			UpdateStretchFactorAutoFitImage(StretchFactorAutoFitMode);
			UpdateButtons();
		}
		private void this_StretchFactorChanged(object sender,EventArgs e) {
			UpdateButtons();
			UpdateLabels();
		}
		/// <summary>
		/// Copies only the profile control's settings and does not schedule regeneration.
		/// </summary>
		private void bt_FlatnessSymmetryProfileWinCtrl_Click(object sender, EventArgs e) {
			UpdateFlatnessSymmetryDocumentorMem(FlatnessSymmetryProfileWinCtrl);
			ProgressStatusRequest("Settings of profile chart copied.");
		}
		private void bt_FlatnessSymmetrySurface3DWinCtrl_Click(object sender, EventArgs e) {
			UpdateFlatnessSymmetryDocumentorMem(FlatnessSymmetrySurface3DWinCtrl);
			ProgressStatusRequest("Settings of 3D surface chart copied.");
		}
		/// <summary>
		/// Copies from all linked controls, then schedules regeneration if auto update is on.
		/// </summary>
		private void bt_BitmapManagedComparerAllWinCtrl_Click(object sender, EventArgs e) {
			UpdateFlatnessSymmetryDocumentorMem(null);
			ProgressStatusRequest("Settings of all image generating controls copied.");
			if (UpdateDataOnParameterModified) InvalidateData();
		}
		/// <summary>
		/// Saves the report to a user-chosen file. The writer type is picked from the file
		/// extension, and the document is generated and written on the worker. The save button
		/// stays disabled until the job ends, and the action fails when paused, because the worker
		/// is absent then.
		/// </summary>
		private void bt_Save_Click(object sender, EventArgs e) {
			SaveFileDialog sfd = FileDialogs.DocumentFileSaveDialog;
			if (sfd.ShowDialog() == DialogResult.OK) {
				String FileName = sfd.FileName;
				// Normalizes the extension for matching, so "Report.PDF" becomes "pdf".
				String FileExt = Path.GetExtension(FileName).ToLower().Replace(".","");
				Type[] dwtl = DocumentWriterTypes;
				// Takes the first writer type declaring that extension. When none matches, null is
				// assigned, which clears the output writer and leads to the error branch below.
				DocumentWriterOutputType = dwtl.First((tx) => FileExtensionAttribute.GetExtensions(tx).First((sx) => sx.ToLower() == FileExt) != null);
				FlatnessSymmetryDocumentor FlatnessSymmetryDocumentor = this.FlatnessSymmetryDocumentor;
				// A save needs a non-empty bitmap.
				if (BitmapManaged.IsNullOrEmpty()) {
					ExceptionRequest("Unable to write document '"+Path.GetFileNameWithoutExtension(FileName)+"' bitmap not available.");
				} else {
					FlatnessSymmetryDocumentor.BitmapManaged = BitmapManaged;
					if (DocumentWriterOutputType != null) {
						bt_Save.Enabled = false;
						// A missing worker means the control is paused. The save button is
						// re-enabled by UpdateEnable.
						if (emt_UpdateData == null) {
							ExceptionRequest("Unable to write document '" + Path.GetFileNameWithoutExtension(FileName) + "' while paused.");
							UpdateEnable();
						} else emt_UpdateData.InvokeOnce((ss, ee) => {
							try {
								ProgressStatusRequest("Generating document '" + Path.GetFileNameWithoutExtension(FileName) + "' ...");
								// Each save renders into a fresh writer of the chosen type rather
								// than reusing DocumentWriterOutput.
								DocumentWriter dw = DocumentWriterOutputType.New() as DocumentWriter;
								FlatnessSymmetryDocumentor.Create(dw, null);
								ProgressStatusRequest("Writting document to '" + FileName + "' ...");
								// An existing file is deleted first, because FileMode.CreateNew
								// would otherwise fail.
								if (File.Exists(FileName)) File.Delete(FileName);
								Stream dss = new FileStream(FileName, FileMode.CreateNew);
								dw.Write(dss);
								dss.Close(); dss.Dispose();
								ProgressStatusRequest("Document written to '" + FileName + "'.");
							} catch (Exception eee) {
								ExceptionRequest("Document '" + Path.GetFileNameWithoutExtension(FileName) + "' exception", eee);
							} finally {
								// Re-enabling runs on the UI thread whether the write succeeded or
								// not.
								InvokeSmart(UpdateEnable);
							}
						});
					} else ExceptionRequest("Unable to detect document writer for file type '" + Path.GetFileNameWithoutExtension(FileName) + "'.");
				}
			}
		}
		/// <summary>
		/// Shows the print dialog for the currently displayed pages. Each bitmap fills the full
		/// page bounds, and progress is reported when printing begins and ends.
		/// </summary>
		private void bt_Print_Click(object sender, EventArgs e) {
			PrintDialog pdlg = new PrintDialog();
			pdlg.AllowPrintToFile = true;
			pdlg.AllowSelection = false;
			pdlg.AllowSomePages = true;
			pdlg.Document = BitmapArrayPrintDocument(
				true, (~DocumentWriterDisplay.Pages).CloneSmart());
			if (pdlg.ShowDialog() == DialogResult.OK) {
				pdlg.Document.BeginPrint += (ss,ee) => ProgressStatusRequest("Printing document ...");
				pdlg.Document.EndPrint += (ss,ee) => ProgressStatusRequest("Document sent to '"+
					pdlg.Document.PrinterSettings.PrinterName+"'.");
				pdlg.Document.Print();
			}
		}
		/// <summary>
		/// Worker callback. It regenerates only once the control has loaded and is not paused.
		/// </summary>
		private void emt_UpdateData_ValidationEvent(object sender, EventArgs e) {
			if (Loaded && !Pause) UpdateData();
		}
		/// <summary>
		/// Synchronizer callback. It forwards to the worker when one exists. While paused there is
		/// none, so the event is dropped.
		/// </summary>
		private void es_UpdateData_ValidationEvent(object sender, EventArgs e) {
			if (emt_UpdateData != null) emt_UpdateData.Invoke();
		}
		/// <summary>
		/// Parameter edits in the connected documentor regenerate the report only in auto update
		/// mode.
		/// </summary>
		private void FlatnessSymmetryDocumentor_DataModified(object sender, EventArgs e) {
			if (UpdateDataOnParameterModified) InvalidateData();
		}
	}//class
} //namespace
