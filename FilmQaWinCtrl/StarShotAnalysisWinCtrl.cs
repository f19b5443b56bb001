/*
 * Hosts a star shot view that pairs an image panel with a results text box in one split container.
 * Property setters, menu items and buttons mostly store a value and call InvalidateData, which
 * invalidates es_Update; its ValidationEvent handler runs UpdateData. UpdateData crops a frame of
 * the managed bitmap around the chosen drawing center and renders the optional image, beam lines,
 * intersection points, circles and centroid crosses into a new 600 by 600 bitmap. It then
 * refreshes the text results and hands the bitmap to iwa_FitLocal through InvokeSmart.
 * GetObjectData and SetObjectData round-trip the settings under numbered keys with a version, and
 * static extensions supply names, icons and angle offsets for the two nested enums.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using Numerics;
using Drawing = System.Drawing;

using Resources;

namespace FilmQaWinCtrl
{
	/// <summary>Provides a user interface for bitmap management</summary>
	public class StarShotAnalysisWinCtrl : BaseControl, IBitmapManagedRef, IStarShotDataRef, IRecurSerializable, IPausable, IAxisUnitMode, IGraphicsContentControl, IGraphicsContent
	{
		#region Construction

		/// <summary>Default constructor setting up internal objects</summary>
		public StarShotAnalysisWinCtrl() : base()
		{
			#region Fit

			// The image control that shows the rendered frame. Its center cross is labelled as the
			// machine isocenter, and UpdateData later places it at that isocenter's position in
			// output pixels.
			this.iwa_FitLocal = new ImageWithAxisWinCtrl();
			{
				this.iwa_FitLocal.AutoFitMode = BitmapManagedTool_AutoFitModes.Fit;
				this.iwa_FitLocal.AxisUnitMode = AxisUnitModes.Length;
				this.iwa_FitLocal.CenterCrossName = "machine isocenter";
				this.iwa_FitLocal.CenterCrossEnabled = true;
				this.iwa_FitLocal.CenterCrossVisible = true;
			}

			// Puts a caption above the image control. UpdateLabelText later appends the current
			// stretch factor to this caption.
			this.bcl_FitLocal = new BaseControlLabelled(this.iwa_FitLocal, txt_StarShotAnalysis);
			{
				this.bcl_FitLocal.SizeAutoAdapt = true;
			}

			// The options button opens its context menu on click through the handler wired below.
			// That menu is rebuilt on each opening by bt_Options_ContextMenuStrip_Opening.
			this.bt_Options = new ButtonWinCtrl(Icons.PreDef.Settings1);
			{
				this.bt_Options.ImagePadding = ButtonImagePadding;
				this.bt_Options.PushButtonMode = false;
			}

			// A click resets the drawing center offset and applies the auto size length once.
			// UpdateButtons swaps this icon to show whether SizeLocalLengthAutoSize is on or off.
			this.bt_SizeLocalLengthAuto = new ButtonWinCtrl(Icons.PreDef.RangeAuto);
			{
				this.bt_SizeLocalLengthAuto.ImagePadding = ButtonImagePadding;
				this.bt_SizeLocalLengthAuto.PushButtonMode = true;
			}

			// Each click multiplies the displayed length by 1 + SizeLocalLengthStepFactorRelative.
			this.bt_SizeLocalLengthInc = new ButtonWinCtrl(Icons.PreDef.RangeMaxOnlyRight);
			{
				this.bt_SizeLocalLengthInc.ImagePadding = ButtonImagePadding;
				this.bt_SizeLocalLengthInc.PushButtonMode = true;
			}

			// Uses the mirrored range icon, recoloured by TransformHue between red and blue, so
			// that it can be told apart from the increase button.
			this.bt_SizeLocalLengthDec = new ButtonWinCtrl(Icons.PreDef.RangeMaxOnlyLeft.ToBitmap(ComboBoxItemIconSize).TransformHue(Color.Red, Color.Blue));
			{
				this.bt_SizeLocalLengthDec.ImagePadding = ButtonImagePadding;
				this.bt_SizeLocalLengthDec.PushButtonMode = true;
			}

			// The four move buttons shift DrawingCenterOffsetLength by
			// DrawingCenterOffsetStepFactorRelative, which is 5 % of the displayed length per
			// click.
			this.bt_MoveLeft = new ButtonWinCtrl(Icons.PreDef.MoveLeft);
			{
				this.bt_MoveLeft.ImagePadding = ButtonImagePadding;
				this.bt_MoveLeft.PushButtonMode = true;
			}

			this.bt_MoveRight = new ButtonWinCtrl(Icons.PreDef.MoveRight);
			{
				this.bt_MoveRight.ImagePadding = ButtonImagePadding;
				this.bt_MoveRight.PushButtonMode = true;
			}

			this.bt_MoveUp = new ButtonWinCtrl(Icons.PreDef.MoveUp);
			{
				this.bt_MoveUp.ImagePadding = ButtonImagePadding;
				this.bt_MoveUp.PushButtonMode = true;
			}

			this.bt_MoveDown = new ButtonWinCtrl(Icons.PreDef.MoveDown);
			{
				this.bt_MoveDown.ImagePadding = ButtonImagePadding;
				this.bt_MoveDown.PushButtonMode = true;
			}

			// The button order is move left, up, down and right, then size decrease, auto and
			// increase, then the image control's own stretch factor button, then options.
			// UpdateControl sizes this bar to one padded icon width per client control.
			this.ca_ButtonsFitLocal = new ControlArrayWinCtrl(Orientation.Horizontal,
										this.bt_MoveLeft, this.bt_MoveUp, this.bt_MoveDown, this.bt_MoveRight,
										this.bt_SizeLocalLengthDec, this.bt_SizeLocalLengthAuto, this.bt_SizeLocalLengthInc, 
										this.iwa_FitLocal.ButtonStretchFactor,
										this.bt_Options);
			{
				// Installs the bar as the label's counter control, so the buttons share the
				// caption row of the image panel. The label height is not assigned to the bar.
				this.bcl_FitLocal.LabelCounterControl = this.ca_ButtonsFitLocal;
				this.bcl_FitLocal.LabelCounterWinCtrl_AssignLabelHeight = false;
				this.ca_ButtonsFitLocal.SizeAutoAdapt = true;
			}

			#endregion Fit
			#region TextResults

			// Receives the report lines from UpdateTextResults. Word wrap is off and both scroll
			// bars are shown, so the long, tab-indented rows stay on one line each.
			this.tb_TextResults = new TextBox();
			{
				this.tb_TextResults.Multiline = true;
				this.tb_TextResults.ScrollBars = ScrollBars.Both;
                this.tb_TextResults.WordWrap = false;
            }

			// Caption wrapper for the results text box, sized automatically like the image panel.
			this.bcl_TextResults = new BaseControlLabelled(this.tb_TextResults, "start shot results");
			{
				this.bcl_TextResults.SizeAutoAdapt = true;
			}

			// The copy button's icon is built from the same two icons that the "Copy all" item in
			// the text box menu uses.
			this.bt_CopyTextResults = new ButtonWinCtrl(Icons.PreDef.DocDouble.ToBitmap(ComboBoxItemIconSize)
														.Overlay(Icons.PreDef.OverlayAll.ToBitmap(ComboBoxItemIconSize)));
			{
				this.bt_CopyTextResults.ImagePadding = ButtonImagePadding;
				this.bt_CopyTextResults.PushButtonMode = true;
			}

			// A one-button bar that holds the copy button, placed in the caption row of the text
			// panel.
			this.ca_ButtonsTextResults = new ControlArrayWinCtrl(Orientation.Horizontal, this.bt_CopyTextResults);
			{
				this.bcl_TextResults.LabelCounterControl = this.ca_ButtonsTextResults;
				this.bcl_TextResults.LabelCounterWinCtrl_AssignLabelHeight = false;
			}

			#endregion TextResults
			#region Aggregation

			// Splits the area between the image panel and the text panel, with a split ratio of
			// 0.49 for the first panel. UpdateControl sizes this container to the whole client
			// area.
			this.sc_FitLocalAndTextResults = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Vertical, this.bcl_FitLocal, this.bcl_TextResults)
			{
				SplitRatio = 0.49f
			};

			// The split container is the only control added directly to this control, so all other
			// controls are reached through it.
			this.Controls_Add(this.sc_FitLocalAndTextResults);

			#endregion Aggregation
			#region Menu items

			// Every context menu here is created with an Opening handler that clears and refills
			// its items. The menus therefore show the current settings each time they open.
			this.bt_Options.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_Options_ContextMenuStrip_Opening);
			// The increase, auto and decrease buttons share one opening handler, which lists the
			// drawing center modes and the size presets.
			this.bt_SizeLocalLengthInc.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_SizeLocalLengthIncDec_ContextMenuStrip_Opening);
			this.bt_SizeLocalLengthAuto.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_SizeLocalLengthIncDec_ContextMenuStrip_Opening);
			this.bt_SizeLocalLengthDec.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_SizeLocalLengthIncDec_ContextMenuStrip_Opening);

			this.tb_TextResults.ContextMenuStrip = BaseControl.ContextMenuStripNew(tb_TextResults_ContextMenuStrip_Opening);
			// The image control builds its own menu. This handler only inserts the two copy items
			// into it.
			this.iwa_FitLocal.ContextMenuStrip_Opening += iwa_FitLocal_ContextMenuStrip_Opening;

			#endregion Menu items
			#region Event Handlers

			// Sequence of event invokations is expected to be 
			// - Load
			// - SizeChanged

			this.Load += this_Load;
			// Any resize lays the child controls out again through UpdateControl.
			this.SizeChanged += UpdateControl;
			this.Disposed += this_Disposed;
			// Changes to the watched units or their standards only regenerate the text, because
			// the rendered image does not depend on them.
			this.UnitsWatchedChanged += this_UnitsWatchedChanged;
			this.UnitsWatchedStandardChanged += this_UnitsWatchedChanged;
			// Keeps the stretch factor shown in the image caption current.
			this.iwa_FitLocal.StretchFactorChanged += (ss, ee) => UpdateLabelText();
			// Axis unit changes made inside the image control are copied back into this control's
			// AxisUnitMode.
			this.iwa_FitLocal.AxisUnitModeChanged += xxx_AxisUnitModeChanged;
			// Adds intersection and beam details near the cursor to the image tooltip.
			this.iwa_FitLocal.ToolTipTextAtImageChanging += iwa_FitLocal_ToolTipTextAtImageChanging;

			// Shows the options menu at the mouse position plus ContextMenuStripOffset, so a plain
			// left click opens it.
			this.bt_Options.Click += (ss, ee) => this.bt_Options.ContextMenuStrip.Show(Control.MousePosition + ContextMenuStripOffset);
			this.bt_SizeLocalLengthInc.Click += bt_SizeLocalLengthInc_Click;
			this.bt_SizeLocalLengthDec.Click += bt_SizeLocalLengthDec_Click;
			this.bt_SizeLocalLengthAuto.Click += bt_SizeLocalLengthAuto_Click;
			this.bt_CopyTextResults.Click += bt_CopyTextResults_Click;
			this.bt_MoveLeft.Click += bt_MoveLeft_Click;
			this.bt_MoveRight.Click += bt_MoveRight_Click;
			this.bt_MoveUp.Click += bt_MoveUp_Click;
			this.bt_MoveDown.Click += bt_MoveDown_Click;

			#endregion Event Handlers
			#region Invocation

			// Debounces redraws. InvalidateData calls es_Update.Invalidate, and
			// es_Update_ValidationEvent performs the actual UpdateData. The Pause property toggles
			// Enabled on this object.
			this.es_Update = new EventSynchronizer();
			{
				this.es_Update.Enabled = this.Enabled;
				this.es_Update.EnableOnInvalidation = false;
				// Update_ValidationPeriod_ms is 133, used as the synchronizer's validation period.
				this.es_Update.ValidationPeriod_ms = this.Update_ValidationPeriod_ms;
				// No requester, there is code in the callback
				this.es_Update.ValidationEvent += es_Update_ValidationEvent;
				// Registering the synchronizer with ExceptionInvoker_Add connects it to the base
				// control's exception handling.
				this.es_Update.Owner = this;
				this.ExceptionInvoker_Add(this.es_Update);
			}

			#endregion Invocation

			// Colors are set before any other update runs. BackColorBlank_ is written straight to
			// the field, so this call queues no redraw.
			this.UpdateColorsToDefault();
			// The watched units are length, pixel, the unit of the current axis mode, and angle.
			// These are the units that the text results and the menus format with.
			this.UpdateUnitsWatched();
			// The caption needs the current stretch factor before the first redraw happens.
			this.UpdateLabelText();
			// Sets the initial button icons and tooltips from the default settings.
			this.UpdateButtons();
			// No data or bitmap exists yet, so only the fixed clip from 0.0002 to 0.5 applies, and
			// the length becomes 0.05 by 0.05.
			this.SizeLocalLength = SizeLocalLengthDefault;
		}

		#endregion Construction
		#region Serialization

		/// <summary>Write all settings into streaming info for serialization</summary>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Version 5 is written at key 10. SetObjectData uses it to skip keys that older data
			// do not contain.
			const int Version = ClassVersion;

			// Keys have the form prefix + "_" + number. The image control nests its own settings
			// under key 0, so all of its keys start with prefix_0.
			prefix += "_";

			this.iwa_FitLocal.GetObjectData(prefix + (0).ToString(), info, context);
			info.AddValue(prefix + (10).ToString(), Version);
			info.AddSizeF(prefix + (11).ToString(), this.SizeLocalLength_);
			info.AddValue(prefix + (12).ToString(), this.SizeLocalLengthStepFactorRelative);
			// Enum values are stored as integers and cast back on reading. The setters then
			// replace undefined values.
			info.AddValue(prefix + (14).ToString(), (int)this.DrawingCenterMode_);
			info.AddValue(prefix + (15).ToString(), this.SizeLocalLengthAutoSize_);
			info.AddValue(prefix + (16).ToString(), this.PointerSize_);
			info.AddValue(prefix + (17).ToString(), this.LineWidth_);
			info.AddValue(prefix + (18).ToString(), this.ShowStarShotImage_);
			info.AddValue(prefix + (19).ToString(), this.ShowAngles);
			info.AddColor(prefix + (20).ToString(), this.BackColorBlank_);
			info.AddColor(prefix + (21).ToString(), this.LineColor);
			// Key "21a" holds the disabled line color. SetObjectData reads it only for versions 5
			// and above, and uses the default otherwise.
			info.AddColor(prefix + (21).ToString() + "a", this.LineDisabledColor);
			info.AddColor(prefix + (22).ToString(), this.PointColor);
			info.AddColor(prefix + (23).ToString(), this.CircleColor);
			info.AddPointF(prefix + (24).ToString(), this.DrawingCenterOffsetLength);
			info.AddColor(prefix + (25).ToString(), this.CentroidColor);
			info.AddValue(prefix + (26).ToString(), this.LineIntersectionMinAngleDeg);
			info.AddValue(prefix + (27).ToString(), this.ShowAllAngleData_);
			info.AddValue(prefix + (28).ToString(), this.ShowAngleRestrictedData_);
			info.AddColor(prefix + (29).ToString(), this.AngleRestrictedCircleColor);
			info.AddValue(prefix + (30).ToString(), (int)this.BeamZeroAngleOrientation_);
		}

		/// <summary>Reads all settings from streaming info for deserialization and assigns it.</summary>
		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Guards against reentry. Assigning the properties below raises change events, and
			// their handlers may call back into this method.
			if (this.SetObjectDataActive) return;
			this.SetObjectDataActive = true;
			try
			{
				prefix += "_";

				// Restores the image control first, under the same key 0 that GetObjectData used.
				this.iwa_FitLocal.SetObjectData(prefix + (0).ToString(), info, context);
				// Read before any optional key, because the version decides which keys exist.
				int Version = info.GetInt32(prefix + (10).ToString());
				// Goes through the property setter, so the stored size is clipped again to the
				// current data or bitmap and to the fixed range.
				this.SizeLocalLength = info.GetSizeF(prefix + (11).ToString());
				this.SizeLocalLengthStepFactorRelative = info.GetSingle(prefix + (12).ToString());
				// Data below version 3 hold a boolean at key 13. It is read and discarded so that
				// the following keys still load.
				if (Version < 3) info.GetBoolean(prefix + (13).ToString());
				// Out-of-range integers become StarShotImageCenter in the DrawingCenterMode
				// setter.
				this.DrawingCenterMode = (DrawingCenterModes)info.GetInt32(prefix + (14).ToString());
				this.SizeLocalLengthAutoSize = info.GetBoolean(prefix + (15).ToString());
				this.PointerSize = info.GetSingle(prefix + (16).ToString());
				this.LineWidth = info.GetSingle(prefix + (17).ToString());
				this.ShowStarShotImage = info.GetBoolean(prefix + (18).ToString());
				this.ShowAngles = info.GetBoolean(prefix + (19).ToString());
				this.BackColorBlank = info.GetColor(prefix + (20).ToString());
				this.LineColor = info.GetColor(prefix + (21).ToString());
				// The disabled line color is only read for version 5 or higher. Older data fall
				// back to the Goldenrod default.
				this.LineDisabledColor = (Version >= 5) ? info.GetColor(prefix + (21).ToString() + "a") : LineDisabledColorDefault;
				this.PointColor = info.GetColor(prefix + (22).ToString());
				this.CircleColor = info.GetColor(prefix + (23).ToString());
				this.DrawingCenterOffsetLength = info.GetPointF(prefix + (24).ToString());
				// The centroid color exists from version 2 on. Older data keep the current
				// centroid color.
				if (Version >= 2) this.CentroidColor = info.GetColor(prefix + (25).ToString());
				// Version 3 added the angle restriction keys 26 to 29.
				if (Version >= 3)
				{
					this.LineIntersectionMinAngleDeg = info.GetSingle(prefix + (26).ToString());
					this.ShowAllAngleData = info.GetBoolean(prefix + (27).ToString());
					this.ShowAngleRestrictedData = info.GetBoolean(prefix + (28).ToString());
					this.AngleRestrictedCircleColor = info.GetColor(prefix + (29).ToString());
				}
				else
				{
					// Older data get a minimum angle of 0, which turns the angle restriction off
					// in drawing and text.
					this.LineIntersectionMinAngleDeg = 0;
				}
				// The zero angle orientation exists from version 4 on. Older data get
				// BeamZeroAngleOrientationDefault, which is At_03.
				this.BeamZeroAngleOrientation = (Version >= 4) ? (BeamZeroAngleOrientations)info.GetInt32(prefix + (30).ToString()) : StarShotAnalysisWinCtrl.BeamZeroAngleOrientationDefault;

				// A redraw is only queued once the control has loaded. Before that, the first
				// rendering is left to later invalidations.
				if (this.Loaded) this.InvalidateData();
			}
			finally
			{
				this.SetObjectDataActive = false;
			}

			if (this.Loaded)
			{
				this.InvalidateData();
			}
		}

		#endregion Serialization
		#region ImageContentToolControl

		/// <summary>Draws image with current settings and given size to bitmap with given resolution</summary>
		public void DrawContentToBitmap(Drawing.Bitmap Bitmap, Drawing.Rectangle BitmapTargetBound)
		{
			// Rendering is delegated to the image control, so exports contain only the image panel
			// and not the text results.
			this.iwa_FitLocal.DrawContentToBitmap(Bitmap, BitmapTargetBound);
		}

		/// <summary>Provides the size of the content (or size the whole control in scale 1)</summary>
		public Size ContentSize
		{
			// The content size is that of the image control alone.
			get { return this.iwa_FitLocal.ContentSize; }
		}

		/// <summary>Scales a content size to the control's size</summary>
		public Size SizeFromContentSize(Size ContentSize)
		{
			// Grows the image control's scaled size in height by the current height of the second
			// panel, so the result covers both panels.
			return this.iwa_FitLocal.SizeFromContentSize(ContentSize).Inflate(0, this.sc_FitLocalAndTextResults.Panel2.Height);
		}

		#endregion ImageContentToolControl
		#region IBitmapManagedRef

		/// <summary>Holds the managed bitmap</summary>
		public BitmapManaged BitmapManaged
		{
			get { return this.BitmapManaged_; }
			// Moves the BitmapChanged subscription from the old bitmap to the new one, so redraws
			// follow only the bitmap currently assigned. Setting null queues a redraw directly,
			// and the UpdateData that follows leaves the image unchanged when no bitmap is
			// present.
			set
			{
				// Unhooking earlier event
				if (this.BitmapManaged_ != null) this.BitmapManaged_.BitmapChanged -= BitmapManaged_BitmapChanged;

				// Setting reference 
				this.BitmapManaged_ = value;

				// Hooking new event
				if (this.BitmapManaged_ != null)
				{
					this.BitmapManaged_.BitmapChanged += BitmapManaged_BitmapChanged;
					// Calls the handler directly, so a redraw is queued for the new bitmap without
					// waiting for its first change.
					this.BitmapManaged_BitmapChanged(this, EventArgs.Empty);
				}
				else this.InvalidateData();

				// Event at target
				if (this.BitmapManagedChanged != null)
					this.BitmapManagedChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler BitmapManagedChanged;

		#endregion IBitmapManagedRef
		#region IStarShotDataRef

		/// <summary>Holds the object with star shot data</summary>
		public StarShotData StarShotData
		{
			get { return this.StarShotData_; }
			set
			{
				// Checking and converting input
				if (this.StarShotData_ == value) return;
				// Assigning the same reference again returns early and raises nothing. With auto
				// size on, a new object first recomputes the displayed length for the current
				// drawing center mode, and then queues the redraw.
				this.StarShotData_ = value;

				// Steps depending on new setting
				if (this.SizeLocalLengthAutoSize)
					this.SizeLocalLength = this.SizeLocalLengthAutoSizeLength(this.DrawingCenterMode);
				this.InvalidateData();

				// Event at target
				if (this.StarShotDataChanged != null)
					this.StarShotDataChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler StarShotDataChanged;

		#endregion IStarShotDataRef
		#region IPausable

		/// <summary>Indicator of active pause, i. e. no invalidation will cause any event</summary>
		public bool Pause
		{
			// Pause is the inverse of es_Update.Enabled. While paused, invalidations do not lead
			// to a redraw through the synchronizer, but UpdateDataNow still renders.
			get { return !this.es_Update.Enabled; }
			set
			{
				bool Enable = !value;
				this.es_Update.Enabled = Enable;
			}
		}
		/// <summary>Invoked if basic property of the control PropertyName is changed</summary>
		public event EventHandler PauseChanged
		{
			// PauseChanged forwards subscriptions to the synchronizer's EnabledChanged event.
			add { this.es_Update.EnabledChanged += value; }
			remove { this.es_Update.EnabledChanged -= value; }
		}

		#endregion IPausable
		#region IAxisUnitMode

		/// <summary>Holds the axis unit mode, i. e. pixels or distance units</summary>
		public AxisUnitModes AxisUnitMode
		{
			// The value is stored in iwa_FitLocal. The change event below is that control's event,
			// forwarded.
			get { return this.iwa_FitLocal.AxisUnitMode; }
			set
			{
				if (this.AxisUnitModeActive) return;
				this.AxisUnitModeActive = false;
				try
				{
					this.iwa_FitLocal.AxisUnitMode = value;
				}
				finally
				{
					this.AxisUnitModeActive = false;
				}
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler AxisUnitModeChanged
		{
			// Subscribers attach directly to the image control's event, so the sender they receive
			// is that control.
			add { this.iwa_FitLocal.AxisUnitModeChanged += value; }
			remove { this.iwa_FitLocal.AxisUnitModeChanged -= value; }
		}

		#endregion IAxisUnitMode
		#region IImageFitControl

		/// <summary>Provides item to add to application level context menus to extend fit logic</summary>
		public ImageWithAxisWinCtrl ImageWithAxisWinCtrl
		{
			// Exposed so that host code can extend the image control's menus.
			get { return this.iwa_FitLocal; }
		}

		/// <summary>Allows to add additional controls by embedding</summary>
		public ControlArrayWinCtrl ButtonBarWinCtrl
		{
			// Exposed so that hosts can add their own controls to the image panel's button bar.
			get { return this.ca_ButtonsFitLocal; }
		}

		/// <summary>Holds the auto fit mode setting</summary>
		public BitmapManagedTool_AutoFitModes StretchFactorAutoFitMode
		{
			// Passes straight through to the image control's auto fit mode.
			get { return this.iwa_FitLocal.AutoFitMode; }
			set { this.iwa_FitLocal.AutoFitMode = value; }
		}

		/// <summary>Invoked if basic property of the control PropertyName is changed</summary>
		public event EventHandler StretchFactorAutoFitModeChanged
		{
			add { this.iwa_FitLocal.AutoFitModeChanged += value; }
			remove { this.iwa_FitLocal.AutoFitModeChanged -= value; }
		}

		/// <summary>Holds the image stretching relative x and y size of displayed image against natural image dimensions</summary>
		public PointF StretchFactor
		{
			// The stretch factor also lives in the image control. Its change event updates this
			// control's caption.
			get { return this.iwa_FitLocal.StretchFactor; }
			set { this.iwa_FitLocal.StretchFactor = value; }
		}

		/// <summary>Invoked if basic property of the control PropertyName is changed</summary>
		public event EventHandler StretchFactorChanged
		{
			add { this.iwa_FitLocal.StretchFactorChanged += value; }
			remove { this.iwa_FitLocal.StretchFactorChanged -= value; }
		}

		#endregion IImageFitControl
		#region Main Properties

		/// <summary>Displayed length of bitmap in each x and y direction</summary>
		public SizeF SizeLocalLength
		{
			// Lengths are in the length unit used with the bitmap resolutions. Example: requesting
			// 0.8 by 0.02 with a 0.1 by 0.1 image gives 0.1 by 0.02 after the image clip, and the
			// fixed range 0.0002 to 0.5 keeps that value.
			get { return this.SizeLocalLength_; }
			set
			{
				#region Validation

				// Guards against reentry from SizeLocalLengthChanged handlers. The fixed clip runs
				// last, so an image smaller than 0.0002 still gives a length of 0.0002.
				if (this.SizeLocalLengthActive) return;
				this.SizeLocalLengthActive = true;
				try
				{
					// Clipping against available size
					if (this.StarShotData != null)
						value = value.Min(this.StarShotData.BitmapManagedSize.
							ToLength(this.StarShotData.BitmapManagedResolutionDpi));
					else if (this.BitmapManaged.IsNotNullOrEmpty())
						value = value.Min(this.BitmapManaged.Size.ToLength(this.BitmapManaged.Resolution));

					// Total Clipping
					value = value.Max(new SizeF(SizeLocalLengthMin, SizeLocalLengthMin)).
						Min(new SizeF(SizeLocalLengthMax, SizeLocalLengthMax));

					// No effect
					if (this.SizeLocalLength_ == value) return;

					// Assigning new value
					this.SizeLocalLength_ = value;

					// Steps depending on new setting
					this.InvalidateData();

					// Event at target
					if (this.SizeLocalLengthChanged != null)
						this.SizeLocalLengthChanged(this, EventArgs.Empty);
				}
				finally
				{
					// The guard flag is cleared in finally, so an exception in a handler cannot
					// leave the setter blocked.
					this.SizeLocalLengthActive = false;
				}

				#endregion Validation
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler SizeLocalLengthChanged;

		/// <summary>Determines the displayed length fitting the star shot data for the given drawing center mode</summary>
		public SizeF SizeLocalLengthAutoSizeLength(DrawingCenterModes DrawingCenterMode)
		{
			// Without star shot data this returns the 0.05 default.
			var ssd = this.StarShotData;
			if (ssd == null) return SizeLocalLengthDefault;

			// The result is enlarged by 10 % so that the outer elements keep a margin.
			float MarginRelative = 1.1f;
			IUnitCast uc_AxisUnit = Unit.Length["in"];

			// Length corresponding to the max radius of the beam intersections
			PointF RadiusLength = new PointF(ssd.RadiusMax, ssd.RadiusMax).ToLength(ssd.BitmapManagedResolutionDpi);

			// Distance between machine isocenter and star shot isocenter
			PointF IsoCentersDistanceLength = ssd.IsoCenterMachine.Subtract(ssd.IsoCenter).ToLength(ssd.BitmapManagedResolutionDpi);

			// Each case computes 2 × (k·R + ||d| − R|) × 1.1 per axis and makes the result square.
			// Here R is the radius length, d is the distance from the drawing center to the star
			// shot isocenter, and k is 2 or 1.
			switch (DrawingCenterMode)
			{
				case DrawingCenterModes.StarShotImageCenter:
					{
						// Without a bitmap there is no image center, so the method falls through
						// to the default length.
						if (this.BitmapManaged.IsNullOrEmpty()) break;

						// Distance between image center and star shot isocenter
						PointF ImageCenterDistanceLength = this.BitmapManaged.Size.ToSizeF().ToRectangleF().MiddleCenter().
							Subtract(ssd.IsoCenter).ToLength(ssd.BitmapManagedResolutionDpi);

						// Example: with R = 0.01 and d = (0.03, 0.005), ||d| − R| is (0.02,
						// 0.005). Adding 2R = 0.02 gives (0.04, 0.025), ×2 gives (0.08, 0.05), and
						// ×1.1 gives (0.088, 0.055) before ToSquareEnclosed.
						return RadiusLength.Multiply(2).
							Add(ImageCenterDistanceLength.Abs().Subtract(RadiusLength).Abs()).
							Multiply(2).
							ToSize().
							Stretch(MarginRelative).
							ToSquareEnclosed();
					}
				case DrawingCenterModes.IsoCenterMachine:
					{
						// Same formula as for the image center, but d is the distance between the
						// machine isocenter and the star shot isocenter.
						return RadiusLength.Multiply(2).
							Add(IsoCentersDistanceLength.Abs().Subtract(RadiusLength).Abs()).
							Multiply(2).
							ToSize().
							Stretch(MarginRelative).
							ToSquareEnclosed();
					}
				case DrawingCenterModes.IsoCenterStarShot:
					{
						// Centered on the star shot isocenter, only one R enters. Example: R =
						// 0.01 and d = (0, 0) give 0.01 + 0.01 = 0.02, ×2 = 0.04, and ×1.1 =
						// 0.044.
						return RadiusLength.
							Add(IsoCentersDistanceLength.Abs().Subtract(RadiusLength).Abs()).
							Multiply(2).
							ToSize().
							Stretch(MarginRelative).
							ToSquareEnclosed();
					}
			}
			// Reached only from a break, which here means a missing bitmap in image center mode.
			return StarShotAnalysisWinCtrl.SizeLocalLengthDefault;
		}
		/// <summary>Flag indicating whether the image is resized whenever data are changed</summary>
		public bool SizeLocalLengthAutoSize
		{
			get { return this.SizeLocalLengthAutoSize_; }
			set
			{
				// Turning auto size on recomputes the length at once if data exist. Turning it off
				// keeps the current length. UpdateButtons swaps the auto icon in either case.
				if (this.SizeLocalLengthAutoSize_ == value) return;
				this.SizeLocalLengthAutoSize_ = value;
				if (this.SizeLocalLengthAutoSize_ && this.StarShotData != null)
					this.SizeLocalLength = this.SizeLocalLengthAutoSizeLength(this.DrawingCenterMode);
				this.UpdateButtons();

				// Event at target
				if (this.SizeLocalLengthAutoSizeChanged != null)
					this.SizeLocalLengthAutoSizeChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler SizeLocalLengthAutoSizeChanged;

		/// <summary>Controls the location of the center of the drawing</summary>
		public DrawingCenterModes DrawingCenterMode
		{
			get { return this.DrawingCenterMode_; }
			set
			{
				// Undefined values become StarShotImageCenter instead of being rejected.
				if (!Enum.IsDefined(typeof(DrawingCenterModes), value)) value = DrawingCenterModes.StarShotImageCenter;
				if (this.DrawingCenterMode_ == value) return;
				this.DrawingCenterMode_ = value;
				// The options tooltip shows the drawing center, so the buttons are refreshed
				// before the redraw.
				this.UpdateButtons();
				this.InvalidateData();
				// Resets the user offset so that the new center starts unshifted. The offset
				// setter queues its own redraw only when the offset was not already zero.
				this.DrawingCenterOffsetLength = PointF.Empty;

				// Event at target
				if (this.DrawingCenterModeChanged != null)
					this.DrawingCenterModeChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler DrawingCenterModeChanged;

		/// <summary>Optional displaying of star shot image behind starshot lines</summary>
		public bool ShowStarShotImage
		{
			get { return this.ShowStarShotImage_; }
			set
			{
				if (this.ShowStarShotImage_ == value) return;
				// Switching the image on or off changes whether UpdateData draws the bitmap or
				// clears to BackColorBlank.
				this.ShowStarShotImage_ = value;
				this.InvalidateData();

				// Event at target
				if (this.ShowStarShotImageChanged != null)
					this.ShowStarShotImageChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler ShowStarShotImageChanged;

		/// <summary>Optional displaying of data including all intersection points of beam lines</summary>
		public bool ShowAllAngleData
		{
			get { return this.ShowAllAngleData_; }
			set
			{
				if (this.ShowAllAngleData_ == value) return;
				this.ShowAllAngleData_ = value;
				// With a minimum angle near zero, all data are drawn anyway. Toggling this flag
				// then changes nothing on screen and queues no redraw.
				if (!this.LineIntersectionMinAngleDeg.IsNearZero()) // Only if angle restriction is being used
					this.InvalidateData();

				// Event at target
				if (this.ShowAllAngleDataChanged != null)
					this.ShowAllAngleDataChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler ShowAllAngleDataChanged;

		/// <summary>Optional displaying of data including all intersection points of beam lines</summary>
		public bool ShowAngleRestrictedData
		{
			get { return this.ShowAngleRestrictedData_; }
			set
			{
				if (this.ShowAngleRestrictedData_ == value) return;
				this.ShowAngleRestrictedData_ = value;
				// This flag only matters when an angle restriction is active, for the same reason
				// as ShowAllAngleData.
				if (!this.LineIntersectionMinAngleDeg.IsNearZero()) // Only if angle restriction is being used
					this.InvalidateData();

				// Event at target
				if (this.ShowAngleRestrictedDataChanged != null)
					this.ShowAngleRestrictedDataChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler ShowAngleRestrictedDataChanged;

		/// <summary>Background image color for parts of the starshot bitmap disabled to overlaping images</summary>
		public Color BackColorBlank
		{
			get { return this.BackColorBlank_; }
			set
			{
				if (this.BackColorBlank_ == value) return;
				this.BackColorBlank_ = value;

				// The blank color is only visible when the star shot image is not drawn. Otherwise
				// no redraw is needed.
				if (!this.ShowStarShotImage) // Effect only if star shot image is transparent / not drawn)
					this.InvalidateData();

				// Event at target
				if (this.BackColorBlankChanged != null)
					this.BackColorBlankChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler BackColorBlankChanged;

		/// <summary>Defines at which epoch zero angle appears to the user for presentation of timed values</summary>
		public BeamZeroAngleOrientations BeamZeroAngleOrientation
		{
			get { return this.BeamZeroAngleOrientation_; }
			set
			{
				// Undefined values become At_03. The orientation only affects the angle list in
				// the text results, which UpdateData refreshes.
				if (!Enum.IsDefined(typeof(BeamZeroAngleOrientations), value)) value = BeamZeroAngleOrientationDefault;
				if (this.BeamZeroAngleOrientation == value) return;
				this.BeamZeroAngleOrientation_ = value;

				// Effect checking
				if (this.StarShotData != null) this.InvalidateData();

				// Event at target
				if (this.BeamZeroAngleOrientationChanged != null)
					this.BeamZeroAngleOrientationChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler BeamZeroAngleOrientationChanged;

		/// <summary>Minimum angle between beams to include line intersection point in starshot characterization</summary>
		public float LineIntersectionMinAngleDeg
		{
			get { return this.LineIntersectionMinAngleDeg_; }
			set
			{
				// Input validation
				value = (Math.Abs(value) % 360); // Enforcing abs and max being valid total angle

				if (this.LineIntersectionMinAngleDeg_ == value) return;
				this.LineIntersectionMinAngleDeg_ = value;
				// The options tooltip shows the minimum angle, so the buttons are refreshed.
				this.UpdateButtons();

				// Optional steps
				if (this.StarShotData != null) this.InvalidateData();

				// Event at target
				if (this.LineIntersectionMinAngleDegChanged != null)
					this.LineIntersectionMinAngleDegChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler LineIntersectionMinAngleDegChanged;

		/// <summary>Applied offset in each x and y direction from star shot data isocenter</summary>
		public PointF DrawingCenterOffsetLength
		{
			// The offset is added to the drawing center chosen by DrawingCenterMode and is
			// converted to pixels in UpdateData.
			get { return this.DrawingCenterOffsetLength_; }
			set
			{
				#region Validation

				// Guards against reentry. The image-size clip bounds only the positive side, at
				// half the image length per axis. Both sides are then limited to the fixed range
				// of ±0.45, which is 0.9 × 0.5.
				if (this.DrawingCenterOffsetLengthActive) return;
				this.DrawingCenterOffsetLengthActive = true;
				try
				{
					// Clipping against available size
					if (this.StarShotData != null)
						value = value.Min(this.StarShotData.BitmapManagedSize.ToLength(this.StarShotData.BitmapManagedResolutionDpi).
							ToPointF().Multiply(0.5f));
					else if (this.BitmapManaged.IsNotNullOrEmpty())
						value = value.Min(this.BitmapManaged.Size.ToLength(this.BitmapManaged.Resolution).
							ToPointF().Multiply(0.5f));

					// Total Clipping
					value = value.Max(new PointF(DrawingCenterOffsetLengthMin, DrawingCenterOffsetLengthMin)).
						Min(new PointF(DrawingCenterOffsetLengthMax, DrawingCenterOffsetLengthMax));

					// No effect
					if (this.DrawingCenterOffsetLength_ == value) return;

					// Assigning new value
					this.DrawingCenterOffsetLength_ = value;

					// Steps depending on new setting
					this.InvalidateData();

					// Event at target
					if (this.DrawingCenterOffsetLengthChanged != null)
						this.DrawingCenterOffsetLengthChanged(this, EventArgs.Empty);
				}
				finally
				{
					// The flag is cleared in finally so that an exception from a handler cannot
					// block later assignments.
					this.DrawingCenterOffsetLengthActive = false;
				}

				#endregion Validation
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler DrawingCenterOffsetLengthChanged;

		/// <summary>Size of the point indicating an intersection of two beamlines</summary>
		public float PointerSize
		{
			get { return this.PointerSize_; }
			set
			{
				if (this.PointerSize_ == value) return;
				this.PointerSize_ = value;
				// Without data no markers are drawn, so no redraw is queued.
				if (this.StarShotData != null) this.InvalidateData();

				// Event at target
				if (this.PointerSizeChanged != null)
					this.PointerSizeChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler PointerSizeChanged;

		/// <summary>Pixel width for lines and point markers drawn to image</summary>
		public float LineWidth
		{
			get { return this.LineWidth_; }
			set
			{
				if (this.LineWidth_ == value) return;
				this.LineWidth_ = value;
				// The width is used for the beam line pens and the point marker pen in UpdateData.
				if (this.StarShotData != null) this.InvalidateData();

				// Event at target
				if (this.LineWidthChanged != null)
					this.LineWidthChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>Invoked at change of item set setting</summary>
		public event EventHandler LineWidthChanged;

		#endregion Properties
		#region Methods

		private void UpdateControl()
		{
			int YBottom = this.ClientRectangle.Bottom;
			Point LocationLastTopRight = new Point(this.Right + 10, 0);
			// One button slot is the icon size inflated by the button padding.
			Size SizeIcon = ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);

            // Width = slot width × number of client controls. For example, a 24 pixel slot and the
            // nine buttons of this bar give 216 by 24.
            this.ca_ButtonsFitLocal.Size = new Size(SizeIcon.Width * this.ca_ButtonsFitLocal.ClientControls.Length, SizeIcon.Height);
			this.ca_ButtonsTextResults.Size = new Size(SizeIcon.Width * this.ca_ButtonsTextResults.ClientControls.Length, SizeIcon.Height);
            // The split container fills the client area. Everything else lays itself out within
            // it.
            this.sc_FitLocalAndTextResults.Size = this.ClientRectangle.Size;
        }
		/// <summary>
		/// Event-handler form of UpdateControl, used for SizeChanged.
		/// </summary>
		private void UpdateControl(object s, EventArgs e)
		{
			this.UpdateControl();
		}

		/// <summary>
		/// Every setting change goes through here. The synchronizer decides when UpdateData
		/// actually runs.
		/// </summary>
		private void InvalidateData()
		{
			this.es_Update.Invalidate();
		}

		private void UpdateData()
		{
			// Guards against a nested UpdateData, for instance from UpdateDataNow during a
			// synchronized update.
			if (this.UpdateDataActive) return;
			this.UpdateDataActive = true;
			try
			{
				try
				{
					// StarShotData is read once, so the whole rendering works on one object even
					// if the property is reassigned meanwhile.
					var ssd = this.StarShotData;
					// Without a non-empty bitmap nothing is rendered, and the image control keeps
					// its previous image.
					if (this.BitmapManaged.IsNotNullOrEmpty())
					{
						#region Main Extensions

						// The smaller bitmap side in pixels. Circles with radii above it are not
						// drawn, and it sets the minimum length of the centroid cross.
						int Dim = this.BitmapManaged.Size.DimMin();
						// The machine isocenter is the first fiducial of that type. The code
						// treats a null result as "no such fiducial" and then uses the bitmap
						// center.
						var bp = this.BitmapManaged.Fiducials.First(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.IsoCenterMachine);
						PointF IsoCenterMachine = bp != null ? bp.Point : this.BitmapManaged.Size.ToSizeF().ToRectangleF().MiddleCenter();

						PointF OffsetFixed = PointF.Empty;
						// IsoCenterStarShot falls back to the image center when there are no data.
						// Machine isocenter, and any other value, prefers the fiducial, then the
						// data's machine isocenter, then the image center.
						switch (this.DrawingCenterMode)
						{
							case DrawingCenterModes.IsoCenterStarShot:
								if (ssd == null) goto case DrawingCenterModes.StarShotImageCenter;
								OffsetFixed = ssd.IsoCenter;
								break;
							case DrawingCenterModes.StarShotImageCenter:
								OffsetFixed = this.BitmapManaged.Size.ToSizeF().ToRectangleF().MiddleCenter();
								break;
							case DrawingCenterModes.IsoCenterMachine:
							default:
								if (bp != null)	OffsetFixed = bp.Point; 
								else if (ssd != null) OffsetFixed = ssd.IsoCenterMachine;
								else goto case DrawingCenterModes.StarShotImageCenter;
								break;
						}

						// The frame center is the fixed point plus the offset converted to pixels,
						// and the frame has the displayed length in pixels. Example: a center of
						// (500, 400) with a length of 100 pixels gives a 100 by 100 frame at (450,
						// 350).
						this.FrameLocal = OffsetFixed.Add((PointF)this.DrawingCenterOffsetLength.ToPixelFromLength(this.BitmapManaged.Resolution))
							.ToRectangle(this.SizeLocalLength.ToPixelFromLength(this.BitmapManaged.Resolution),
								ContentAlignment.MiddleCenter).ToRectangle();

						// Subtracting the frame's top-left converts bitmap pixels into frame
						// pixels. All later overlay positions are shifted by OffsetFrameLocal in
						// the same way.
						var TopLeftFrameLocal = this.FrameLocal.TopLeft();
						var OffsetFrameLocal = TopLeftFrameLocal.Negative();
						var IsoCenterFrameLocal = IsoCenterMachine.Add((PointF)OffsetFrameLocal);

						// The output bitmap is always 600 by 600 pixels, whatever the size of the
						// frame.
						var BitmapSize = new Size(600, 600);
						var bmp = new Bitmap(BitmapSize.Width, BitmapSize.Height);
						// Inside this branch the bitmap is non-empty, so the managed resolution
						// and the frame size are the values used.
						var ResolutionTarget = this.BitmapManaged.IsNotNullOrEmpty() ? this.BitmapManaged.Resolution : bmp.Resolution();
						var SizeSource = this.BitmapManaged.IsNotNullOrEmpty() ? this.FrameLocal.Size : bmp.Size;
						// The resolution is scaled so that 600 output pixels cover the same
						// physical length as the frame. Example: a 100 pixel frame at 300 dpi
						// gives 300 × 600 / 100 = 1800 dpi.
						bmp.SetResolution((ResolutionTarget.X * bmp.Width) / SizeSource.Width, (ResolutionTarget.Y * bmp.Height) / SizeSource.Height);
						var RectFrameLocalLength = this.FrameLocal.ToRectangleF().ToLength(bmp.Resolution());
						var BitmapTargetSizeLength = BitmapSize.ToSizeF().ToLength(bmp.Resolution());
						// Converts frame pixels to output pixels. The example above gives 1800 /
						// 300 = 6, and every overlay coordinate is multiplied by it.
						var ResolutionRatio = bmp.Resolution().Divide(ResolutionTarget);
						var ResolutionEnclosingCorrection = new PointF(RectFrameLocalLength.Width / BitmapTargetSizeLength.Width, RectFrameLocalLength.Height / BitmapTargetSizeLength.Height);

						var gr_bmp = Graphics.FromImage(bmp);

						#endregion Main Extensions
						#region Image Componentes

						// The star shot image is drawn only when it is enabled and data exist.
						// Otherwise the canvas is cleared to BackColorBlank.
						if (this.ShowStarShotImage && ssd != null)
						{
							// Preparation
							var LocationIsoCenterTopLeftOrg = ssd.CoordinateSystem.ToOrg((PointF)TopLeftFrameLocal);
							var CoordinateSystem = ssd.CoordinateSystem.CloneSmart();
							{
								CoordinateSystem.StretchSystem(ResolutionRatio, PointF.Empty);
								CoordinateSystem.ShiftSystem(CoordinateSystem.FromOrg(LocationIsoCenterTopLeftOrg).Subtract((PointF)TopLeftFrameLocal));
							}

							// A default ColorMatrix is the identity, so the image colors pass
							// through unchanged.
							var Attributes = new System.Drawing.Imaging.ImageAttributes();
							Attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(), System.Drawing.Imaging.ColorMatrixFlag.Default,
								System.Drawing.Imaging.ColorAdjustType.Default);

							// Adding image to bitmap
							{
								var AxisSystemImage = this.BitmapManaged.Bitmap;
								// If the system is not regular, no transform is set and the bitmap
								// is drawn at its own pixel scale.
								if (CoordinateSystem.IsRegular) gr_bmp.Transform = CoordinateSystem.Matrix;
								// source bitmap that maps into destination rectangle cannot be rotated or sheared, thus regular test applied. If enabled the
								// down sized rectangle is mapped into the whole destrination.
								var DestinationRectangle = AxisSystemImage.Size.ToRectangle();
                                // The full source bitmap is drawn into a rectangle of its own
                                // size, so the Graphics transform alone does the placement and
                                // scaling.
                                gr_bmp.DrawImage(AxisSystemImage, DestinationRectangle, 0, 0, AxisSystemImage.Width, AxisSystemImage.Height,
                                    GraphicsUnit.Pixel, Attributes);
							}

							// Reset previous image transformations
							gr_bmp.ResetTransform();
						}
						else
						{
							gr_bmp.Clear(this.BackColorBlank);
						}

						#endregion Image Componentes
						#region Starshot data presentation

						// The overlays need star shot data. Without data only the image or the
						// blank background appears.
						if (ssd != null)
						{
							float PenLineWidth = this.LineWidth;
							var PenLine = new Pen(this.LineColor, PenLineWidth);
							var PenLineDisabled = new Pen(this.LineDisabledColor, PenLineWidth);
							var SizePoint = new SizeF(this.PointerSize, this.PointerSize);
							var PenPoint = new Pen(this.PointColor, PenLineWidth);
							var BrushPoint = new SolidBrush(this.PointColor);
							// Circles use a fixed 2 pixel pen. Only lines and point markers follow
							// LineWidth.
							float PenCircleWidth = 2;
							var PenCircle = new Pen(this.CircleColor, PenCircleWidth);
							var PenCircleDottedCenter = new Pen(this.CircleColor, PenCircleWidth) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };

							// The isocenter and centroid are converted from bitmap pixels into
							// frame pixels.
							var IsoCenterOffset = ssd.IsoCenter.Add((PointF)OffsetFrameLocal);
							var LineIntersectionsCentroidOffset = ssd.LineIntersectionsCentroid.Add((PointF)OffsetFrameLocal);

							// The lines are cut to a circle around the isocenter whose radius is
							// the larger of 3 × RadiusMax and 0.75 × the frame's longer side.
							// Example: a 100 pixel frame and RadiusMax 10 give max(30, 75) = 75.
							float MarginClippingBitmap = 0.75f * this.FrameLocal.Size.DimMax();  // star shot center can be outside of the image 
							var earc_IsoCenter = new EllipticalArcF(IsoCenterOffset,
								(3 * ssd.RadiusMax).Max(MarginClippingBitmap));

							// Each beam line is shifted into the frame, cut to that circle and
							// scaled to output pixels. Lines whose Enable is false use the
							// disabled color.
							ssd.Lines.Iterate(lx => gr_bmp.DrawLine(lx.Enable ? PenLine : PenLineDisabled, lx.ShiftBy(OffsetFrameLocal).LineAcross(earc_IsoCenter).Multiply(ResolutionRatio)));

							// The restricted block runs only with a non-zero minimum angle and
							// ShowAngleRestrictedData. The block below runs for no restriction or
							// ShowAllAngleData, so both can be drawn together.
							if (!this.LineIntersectionMinAngleDeg.IsNearZero() && this.ShowAngleRestrictedData)
							{
								// The restricted values are recomputed for the current threshold
								// before any of them are read.
								ssd.UpdateAngleRestrictedData(this.LineIntersectionMinAngleDeg);

								var IsoCenterOffsetRestricted = ssd.AngleRestrictedIsoCenter.Add((PointF)OffsetFrameLocal);
								var LineIntersectionsCentroidOffsetRestricted = ssd.AngleRestrictedLineIntersectionsCentroid.Add((PointF)OffsetFrameLocal);

								// Displaying all intersection points
								ssd.AngleRestrictedLineIntersections.Iterate(px => gr_bmp.DrawEllipse(PenPoint,
									px.Add((PointF)OffsetFrameLocal).Multiply(ResolutionRatio).
									ToRectangle(SizePoint, ContentAlignment.MiddleCenter)));

								// Displaying enclosing circle
								if (ssd.AngleRestrictedRadiusMax <= Dim)
								{
									// A square of side 2r centered on the isocenter is an ellipse
									// of radius r. Map with an empty origin scales it by
									// ResolutionRatio.
									var Radius = 2 * ssd.AngleRestrictedRadiusMax;
									// The shared circle pen is recoloured here. The block for all
									// data sets it back to CircleColor before drawing.
									PenCircle.Color = this.AngleRestrictedCircleColor;
									gr_bmp.DrawEllipse(PenCircle,
										IsoCenterOffsetRestricted.ToRectangle(new SizeF(Radius, Radius),
										ContentAlignment.MiddleCenter).Map(PointF.Empty, ResolutionRatio));
									// The second circle uses the average distance of the
									// restricted intersections.
									Radius = 2 * ssd.AngleRestrictedRadiusAve;
									gr_bmp.DrawEllipse(PenCircle,
										IsoCenterOffsetRestricted.ToRectangle(new SizeF(Radius, Radius),
										ContentAlignment.MiddleCenter).Map(PointF.Empty, ResolutionRatio));
								}
								// Marks the circle center with two dotted diagonals, each reaching
								// 1.1 × the average radius from the center.
								if (this.ShowCircleCenter && ssd.AngleRestrictedRadiusAve <= Dim)
								{
									var Pad = 1.1f * ssd.AngleRestrictedRadiusAve;
									PenCircleDottedCenter.Color = this.AngleRestrictedCircleColor;
									gr_bmp.DrawLine(PenCircleDottedCenter,
										IsoCenterOffsetRestricted.Add(+Pad, +Pad).Multiply(ResolutionRatio),
										IsoCenterOffsetRestricted.Add(-Pad, -Pad).Multiply(ResolutionRatio));
									gr_bmp.DrawLine(PenCircleDottedCenter,
										IsoCenterOffsetRestricted.Add(+Pad, -Pad).Multiply(ResolutionRatio),
										IsoCenterOffsetRestricted.Add(-Pad, +Pad).Multiply(ResolutionRatio));
								}

								// Displaying centroid of intersection points 
								var PadCentroid = 1.1f * ssd.AngleRestrictedRadiusAve.Max(Dim);
								// The centroid cross is axis-aligned with a half-length of 1.1 ×
								// max(RadiusAve, Dim). Example: Dim 800 and RadiusAve 5 give 880
								// frame pixels before scaling.
								PenCircleDottedCenter.Color = this.CentroidColor;
								gr_bmp.DrawLine(PenCircleDottedCenter,
									LineIntersectionsCentroidOffsetRestricted.Add(+PadCentroid, +0).Multiply(ResolutionRatio),
									LineIntersectionsCentroidOffsetRestricted.Add(-PadCentroid, -0).Multiply(ResolutionRatio));
								gr_bmp.DrawLine(PenCircleDottedCenter,
									LineIntersectionsCentroidOffsetRestricted.Add(+0, -PadCentroid).Multiply(ResolutionRatio),
									LineIntersectionsCentroidOffsetRestricted.Add(-0, +PadCentroid).Multiply(ResolutionRatio));

								// Displaying proportion of included intersections
								var uc_Angle = this.UnitSystem[UnitId.Angle].Standard;
								{
									// The label states the minimum angle in the angle unit,
									// followed by used/total intersections.
									var str_AngleMin = "|\u03B1|>" + Unit.UnitStringFromSI((double)this.LineIntersectionMinAngleDeg, uc_Angle).Replace(" ", "") +
										", " + ssd.AngleRestrictedLineIntersections.LengthSafe().ToString()
										+ "/" + ssd.LineIntersections.LengthSafe();
									// Scales the font so that the label takes half the bitmap
									// width. Example: size 9 measuring 200 pixels gives 9 × 0.5 ×
									// 600 / 200 = 13.5.
									var Font_AngleMin = new Font(this.FontLabel.FontFamily,
										this.FontLabel.Size * 0.5f * bmp.Size.Width / (gr_bmp.MeasureString(str_AngleMin, this.FontLabel).Width));
									// Drawn at the bottom-left corner, inset by 3 pixels.
									gr_bmp.DrawString(str_AngleMin, Font_AngleMin, BrushPoint, (PointF)bmp.Size.ToRectangle().BottomLeft().Add(3, -3),
										0, ContentAlignment.BottomLeft);
								}
							}
							
							// The unrestricted overlay uses the full intersection list, radii and
							// centroid.
							if (this.LineIntersectionMinAngleDeg.IsNearZero() || this.ShowAllAngleData)
							{
								// Displaying all intersection points
								ssd.LineIntersections.Iterate(px => gr_bmp.DrawEllipse(PenPoint, px.Add(
									(PointF)OffsetFrameLocal).Multiply(ResolutionRatio).
									ToRectangle(SizePoint, ContentAlignment.MiddleCenter)));

								// Displaying enclosing circle
								if (ssd.RadiusMax <= Dim)
								{
									var Radius = 2 * ssd.RadiusMax;
									// Restores the circle color in case the restricted block
									// changed the shared pen.
									PenCircle.Color = this.CircleColor;
									gr_bmp.DrawEllipse(PenCircle, IsoCenterOffset.ToRectangle(new SizeF(Radius, Radius),
										ContentAlignment.MiddleCenter).Map(PointF.Empty, ResolutionRatio));
									Radius = 2 * ssd.RadiusAve;
									gr_bmp.DrawEllipse(PenCircle, IsoCenterOffset.ToRectangle(new SizeF(Radius, Radius),
										ContentAlignment.MiddleCenter).Map(PointF.Empty, ResolutionRatio));
								}
								// Same center marker as in the restricted block, sized by the
								// unrestricted average radius.
								if (this.ShowCircleCenter && ssd.RadiusAve <= Dim)
								{
									var Pad = 1.1f * ssd.RadiusAve;
									PenCircleDottedCenter.Color = this.CircleColor;
									gr_bmp.DrawLine(PenCircleDottedCenter, IsoCenterOffset.Add(+Pad, +Pad).Multiply(ResolutionRatio),
										IsoCenterOffset.Add(-Pad, -Pad).Multiply(ResolutionRatio));
									gr_bmp.DrawLine(PenCircleDottedCenter, IsoCenterOffset.Add(+Pad, -Pad).Multiply(ResolutionRatio),
										IsoCenterOffset.Add(-Pad, +Pad).Multiply(ResolutionRatio));
								}

								// Displaying centroid of intersection points 
								var PadCentroid = 1.1f * ssd.RadiusAve.Max(Dim);
								// Uses the same axis-aligned cross as the restricted block, around
								// the unrestricted centroid.
								PenCircleDottedCenter.Color = this.CentroidColor;
								gr_bmp.DrawLine(PenCircleDottedCenter, LineIntersectionsCentroidOffset.Add(+PadCentroid, +0).Multiply(ResolutionRatio),
									LineIntersectionsCentroidOffset.Add(-PadCentroid, -0).Multiply(ResolutionRatio));
								gr_bmp.DrawLine(PenCircleDottedCenter, LineIntersectionsCentroidOffset.Add(+0, -PadCentroid).Multiply(ResolutionRatio),
									LineIntersectionsCentroidOffset.Add(-0, +PadCentroid).Multiply(ResolutionRatio));
							}

							// The pens are disposed only inside the data branch, where they were
							// created.
							PenLine.Dispose();
							PenLineDisabled.Dispose();
							PenCircle.Dispose();
							PenPoint.Dispose();
							PenCircleDottedCenter.Dispose();
						}

						#endregion starshot data beam line drawing
						#region Assignment

						// The text is rebuilt in the same pass, so image and numbers come from the
						// same data snapshot.
						UpdateTextResults();

						// Hands the image over on the UI thread. The axis offset and the center
						// cross are set to the machine isocenter in output pixels; for example,
						// (50, 50) in frame pixels × 6 gives (300, 300). The Graphics is disposed
						// only after that hand-over.
						this.InvokeSmart((ss, ee) =>
						{
							this.iwa_FitLocal.AxisOffset = IsoCenterFrameLocal.Multiply(ResolutionRatio);
							this.iwa_FitLocal.Image = bmp;
							this.iwa_FitLocal.CenterCrossLocation = IsoCenterFrameLocal.Multiply(ResolutionRatio);
							gr_bmp.Dispose();
						});

						#endregion Assignment
					}
				}
				catch (Exception ex)
				{
					// On any failure the image is cleared and the exception is reported with this
					// method's name.
					this.InvokeSmart((ss, ee) => this.iwa_FitLocal.Image = null);
					this.ExceptionRequest(this.GetType()?.ToString() + ".UpdateData: Exception assigning star shot data.", ex);
				}
			}
			finally
			{
				// Cleared in finally so that a failed render does not block later updates.
				this.UpdateDataActive = false;
			}
		}

		/// <summary>Performs all delayed updates activities now</summary>
		public void UpdateDataNow()
		{
			if (this.UpdateDataNowActive) return;
			this.UpdateDataNowActive = true;
			try
			{
				// Cancels the pending invalidation and renders synchronously, so a queued update
				// does not repeat the work right after.
				this.es_Update.CancelInvalidation();
				this.UpdateData();
			}
			finally
			{
				this.UpdateDataNowActive = false;
			}
		}

		private void UpdateTextResults()
		{
			// Without data the text box shows "N/A".
			var ssd = this.StarShotData;
			if (ssd != null)
			{
				var txt = new List<string>();
				try
				{
					// Reqeested standards
					IUnitCast uc_Pixel = this.UnitSystem[UnitId.PixelSiOnly].Standard;
					IUnitCast uc_Length = this.UnitSystem[UnitId.Length].Standard;
					IUnitCast uc_Angle = this.UnitSystem[UnitId.Angle].Standard;

					// 0 angle zero orientation defined by user
					var AngleOffsetDeg = this.BeamZeroAngleOrientation.AngleOffsetDeg();

					// Calculating restricted data
					bool RestrictedDataData = false;
					// The same condition as in the drawing, so the text matches what is shown.
					if (!this.LineIntersectionMinAngleDeg.IsNearZero() && this.ShowAngleRestrictedData)
					{
						RestrictedDataData = true;
						// Recomputes the restricted values for the current threshold before
						// reading them.
						ssd.UpdateAngleRestrictedData(this.LineIntersectionMinAngleDeg);

						// Centroid point of intersections
						var CentroidAngleRestricted = ssd.AngleRestrictedLineIntersectionsCentroid;
						// Positions are reported relative to the machine isocenter.
						var CentroidAngleRestrictedShifted = CentroidAngleRestricted.Subtract(ssd.IsoCenterMachine);
						var CentroidAngleRestrictedShiftedLength = CentroidAngleRestrictedShifted.
							ToLength(ssd.BitmapManagedResolutionDpi);

						// Star shot isocenter
						var IsoCenterAngleRestricted = ssd.AngleRestrictedIsoCenter;
						var IsoCenterAngleRestrictedLength = IsoCenterAngleRestricted.
							ToLength(ssd.BitmapManagedResolutionDpi);
						var IsoCenterAngleRestrictedShifted = IsoCenterAngleRestricted.
							Subtract(ssd.IsoCenterMachine);
						var IsoCenterAngleRestrictedShiftedLength = IsoCenterAngleRestrictedShifted.
							ToLength(ssd.BitmapManagedResolutionDpi);

						// Text 
						txt.Add("Angle restricted data - minimum intersection angle " + Unit.UnitStringFromSI(this.LineIntersectionMinAngleDeg, uc_Angle));
						txt.Add("Number of beam intersections used: " + ssd.AngleRestrictedLineIntersections.LengthSafe() + " of " + ssd.LineIntersections.LengthSafe());
						txt.Add("Detected isocenter (centroid): "
							+ CentroidAngleRestrictedShiftedLength.ToStringConverter_Point(uc_Length) + "  (" + CentroidAngleRestrictedShifted.ToStringConverter_Point(uc_Pixel)
							+ ")");
						txt.Add("Centroids distance from machine isocenter: "
							+ Unit.UnitStringFromSI(CentroidAngleRestrictedShiftedLength.NormSqr(), uc_Length) + "  (" + Unit.UnitStringFromSI(CentroidAngleRestrictedShifted.NormSqr(), uc_Pixel)
							+ ")");
						txt.Add("Minimum circle encompassing beam intersections: ");
						// A scalar radius is converted by building a point with the radius on both
						// axes, converting it to length and taking the smaller component.
						txt.Add("\tradius: "
							+ Unit.UnitStringFromSI(new PointF(ssd.AngleRestrictedRadiusMax, ssd.AngleRestrictedRadiusMax).ToLength(ssd.BitmapManagedResolutionDpi).DimMin(), uc_Length)
							+ "  (" + Unit.UnitStringFromSI(ssd.AngleRestrictedRadiusMax, uc_Pixel) + ")");
						txt.Add("\taverage distance of beam intersections from isocenter: "
							+ Unit.UnitStringFromSI(new PointF(ssd.AngleRestrictedRadiusAve, ssd.AngleRestrictedRadiusAve).ToLength(ssd.BitmapManagedResolutionDpi).DimMin(), uc_Length)
							+ "  (" + Unit.UnitStringFromSI(ssd.AngleRestrictedRadiusAve, uc_Pixel) + ")");
						txt.Add("\tcenter: " + IsoCenterAngleRestrictedLength.ToStringConverter_Point(uc_Length) + "  (" + IsoCenterAngleRestricted.ToStringConverter_Point(uc_Pixel) + ")");
						txt.Add("\toffset from machine isocenter: "
							+ Unit.UnitStringFromSI(IsoCenterAngleRestrictedShiftedLength.NormSqr(), uc_Length) + "  (" + Unit.UnitStringFromSI(IsoCenterAngleRestrictedShifted.NormSqr(), uc_Pixel)
							+ ")");
					}

					// Calculating all data
					if (this.LineIntersectionMinAngleDeg.IsNearZero() || this.ShowAllAngleData)
					{
						// Centroid point of intersections
						var Centroid = ssd.LineIntersectionsCentroid;
						var CentroidShifted = Centroid.Subtract(ssd.IsoCenterMachine);
						var CentroidShiftedLength = CentroidShifted.
							ToLength(ssd.BitmapManagedResolutionDpi);

						// Star shot isocenter
						var IsoCenter = ssd.IsoCenter;
						var IsoCenterLength = IsoCenter.
							ToLength(ssd.BitmapManagedResolutionDpi);
						var IsoCenterShifted = IsoCenter.
							Subtract(ssd.IsoCenterMachine);
						var IsoCenterShiftedLength = IsoCenterShifted.
							ToLength(ssd.BitmapManagedResolutionDpi);

						// Text
						if (RestrictedDataData)
						{
							txt.Add(string.Empty);
							txt.Add("Full data - without angle restrictions");
							// Without a restriction all intersections are used, so the count reads
							// n of n.
							txt.Add("Number of beam intersections used: " + ssd.LineIntersections.LengthSafe() + " of " + ssd.LineIntersections.LengthSafe());
						}
						txt.Add("Detected isocenter (centroid): "
							+ CentroidShiftedLength.ToStringConverter_Point(uc_Length) + "  (" + CentroidShifted.ToStringConverter_Point(uc_Pixel)
							+ ")");
						txt.Add("Centroids distance from machine isocenter: "
							+ Unit.UnitStringFromSI(CentroidShiftedLength.NormSqr(), uc_Length) + "  (" + Unit.UnitStringFromSI(CentroidShifted.NormSqr(), uc_Pixel)
							+ ")");
						txt.Add("Minimum circle encompassing beam intersections: ");
						txt.Add("\tradius: "
							+ Unit.UnitStringFromSI(new PointF(ssd.RadiusMax, ssd.RadiusMax).ToLength(ssd.BitmapManagedResolutionDpi).DimMin(), uc_Length)
							+ "  (" + Unit.UnitStringFromSI(ssd.RadiusMax, uc_Pixel) + ")");
						txt.Add("\taverage distance of beam intersections from isocenter: "
							+ Unit.UnitStringFromSI(new PointF(ssd.RadiusAve, ssd.RadiusAve).ToLength(ssd.BitmapManagedResolutionDpi).DimMin(), uc_Length)
							+ "  (" + Unit.UnitStringFromSI(ssd.RadiusAve, uc_Pixel) + ")");
						txt.Add("\tcenter: " + IsoCenterLength.ToStringConverter_Point(uc_Length) + "  (" + IsoCenter.ToStringConverter_Point(uc_Pixel) + ")");
						txt.Add("\toffset from machine isocenter: "
							+ Unit.UnitStringFromSI(IsoCenterShiftedLength.NormSqr(), uc_Length) + "  (" + Unit.UnitStringFromSI(IsoCenterShifted.NormSqr(), uc_Pixel) + ")");
					}

					// Listing beam line angles
					txt.Add(string.Empty);
					// The beam list is printed in any mode, even when neither data block applied.
					txt.Add("Number of beams: " + ssd.Lines.LengthSafe());
					if (ssd.Lines.LengthSafe() > 0)
					{
						txt.Add("Beam angles (0 angle " + this.BeamZeroAngleOrientation.DisplayName() + ") :");

						// Wraps the angles into the range 0 to 360.
						IRangeScalar RangeAngles = new RangeScalar(0, 360);
						// The angle is the polar angle of p2 − p1 plus the orientation offset,
						// wrapped. Example: 350 + 90 = 440 becomes 80.
						var Angles = ssd.Lines.Convert(lx => RangeAngles.PeriodicValueInRange(lx.p2.Subtract(lx.p1).ToPointPolarF().AlphaDeg + AngleOffsetDeg));
						// Indices that sort the angles in ascending order. They keep the link from
						// each row back to the original beam number.
						int[] IndexAngle = Angles.SortIndex(Angles.Length, (dx1, dx2) => dx1.CompareTo(dx2));
						// Each row holds the rank, the angle, the opposite direction (dx + 180) %
						// 360 and the 1-based beam number. For example, 80 is paired with 260, and
						// disabled beams are tagged.
						txt.AddRange(Angles.SortFromIndex(IndexAngle).Convert((dx, ix) =>
							// Angle ranges are shown as lines are mathematically equivalent by intersection calculation
							(ix + 1).ToString() + " - " + Unit.UnitStringFromSI(dx, uc_Angle) + " ~ "
							+ Unit.UnitStringFromSI((dx + 180) % 360, uc_Angle)
							+ "  beam " + (IndexAngle[ix] + 1).ToString() + 
                            (ssd.Lines[IndexAngle[ix]].Enable ? string.Empty : " (disabled)") ));

					}
				}
				catch (Exception ex)
				{
					// Because of the catch, the lines collected before an exception are still
					// shown by the assignment below.
					this.ExceptionRequest(this.GetType()?.ToString() + ".UpdateTextResults: Exception assigning star shot data.", ex);
				}
				// The text box is assigned on the UI thread, because UpdateData runs from the
				// synchronizer.
				this.InvokeSmart((ss, ee) => this.tb_TextResults.Lines = txt.ToArray());
			}
			else
			{
				// Lines are cleared before the text is set, so only "N/A" remains.
				this.InvokeSmart((ss, ee) =>
				{
					this.tb_TextResults.Lines = null;
					this.tb_TextResults.Text = "N/A";
				});
			}
		}

		private void UpdateLabelText()
		{
			// The caption is the fixed title plus the formatted stretch factor of the image
			// control.
			this.bcl_FitLocal.Label.Text = txt_StarShotAnalysis + " - " + this.iwa_FitLocal.StretchFactor.ToStringConverter_StretchFactor();
		}

		private void UpdateButtons()
		{
			var uc_Angle = this.UnitSystem[UnitId.Angle].Standard;
			// The auto button icon and tooltip reflect SizeLocalLengthAutoSize.
			this.bt_SizeLocalLengthAuto.Image = (this.SizeLocalLengthAutoSize ? Icons.PreDef.RangeAuto : Icons.PreDef.RangeAutoOff).ToBitmap(ComboBoxItemIconSize);
			this.bt_SizeLocalLengthAuto.ToolTip_Caption = "Auto size image to fit in all essentials" + "\n" + string.Empty +
				"\nSelected: Auto size mode is " + (this.SizeLocalLengthAutoSize ? "on" : "off");
			// The options tooltip summarises the drawing center and the minimum angle. The setters
			// of both call this method.
			this.bt_Options.ToolTip_Caption = "Drawing options" + "\n" + string.Empty +
				"\nDrawing center location: " + this.DrawingCenterMode.DisplayName() +
				"\nMinimum angle: " + Unit.UnitStringFromSI(this.LineIntersectionMinAngleDeg, uc_Angle);
			this.bt_MoveDown.ToolTip_Caption = "Move isocenter down in drawing";
			this.bt_MoveUp.ToolTip_Caption = "Move isocenter up in drawing";
			this.bt_MoveLeft.ToolTip_Caption = "Move isocenter to the left in drawing";
			this.bt_MoveRight.ToolTip_Caption = "Move isocenter to the right in drawing";
		}

		private void UpdateUnitsWatched()
		{
			// The unit of the axis mode is included so that menus offer formats for the unit shown
			// on the image axes.
			this.UnitsWatched = new IUnitId[] { UnitId.Length, UnitId.PixelSiOnly, this.AxisUnitMode.ToUnitId(), UnitId.Angle };
		}

		private void UpdateColorsToDefault()
		{
			// BackColorBlank_ is set through the field, and the other colors are plain fields. No
			// call here queues a redraw.
			this.BackColorBlank_ = BackColorBlankDefault;
			this.LineColor = LineColorDefault;
			this.LineDisabledColor = LineDisabledColorDefault;
			this.PointColor = PointColorDefault;
			this.CircleColor = CircleColorDefault;
			this.CentroidColor = CentroidColorDefault;
			this.AngleRestrictedCircleColor = AngleRestrictedCircleColorDefault;
		}

		/// <summary>Adds drawing center mode input element</summary>
		int AddMenuItem_DrawingCenterMode(ToolStripItemCollection tsic, int pos)
		{
			// Returns the number of items added. The callers use the item count to decide whether
			// the menu opens.
			int ItemsInitial = tsic.Count;

			// Negative position supported for interactive appending
			if (pos < 0) pos = tsic.Count;

			{
				var Bitmap = this.DrawingCenterMode.ToIcon().ToBitmap(ToolStripBarIconSize);
				var Caption = "Drawing center location";
				// One entry per enum value. The current mode is checked, and a click sets the mode
				// and posts a status message.
				var Items = (Enum.GetValues(typeof(DrawingCenterModes)) as DrawingCenterModes[]).Convert(dcmx =>
					ToolStripMenuItemNew(dcmx.ToIcon().ToBitmap(ToolStripBarIconSize), dcmx.DisplayName(),
						(ss, ee) =>
						{
							this.DrawingCenterMode = dcmx;
							this.ProgressStatusRequest("Drawing center changed to '" + dcmx.DisplayName() + "'.");
						}
						, isChecked: this.DrawingCenterMode == dcmx, enabled: true, toolTipText: dcmx.Description())
					);
				// The parent item uses the icon of the current mode, so the closed menu already
				// shows the selection.
				tsic.Insert(pos++, ToolStripMenuItemNew(Bitmap, Caption, Items));
			}

			return tsic.Count - ItemsInitial;
		}

		/// <summary>Adds options setting creating menu items</summary>
		int AddMenuItem_Options(ToolStripItemCollection tsic, int pos)
		{
			// Inserts the options at pos. The drawing center submenu is placed first, followed by
			// the angle, data, orientation, color, width and reset items.
			int ItemsInitial = tsic.Count;

			// Negative position supported for interactive appending
			if (pos < 0) pos = tsic.Count;

			// Reqeested standards
			var uc_Angle = this.UnitSystem[UnitId.Angle].Standard;

			// Drawing center mode
			this.AddMenuItem_DrawingCenterMode(tsic, pos++);

			// Starshot angles restrictio
			{
				// A delete mark is overlaid on the angle icon while the minimum angle is near
				// zero, meaning that no restriction is active.
				var Bitmap = Icons.PreDef.Angle_045p.
					ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					Overlay(((this.LineIntersectionMinAngleDeg.IsNearZero()) ? Icons.PreDef.DeleteRed : Icons.PreDef.Empty).
					ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize), 0.5f, ContentAlignment.BottomLeft);
				var Caption = "Minimum angle between beams to include line intersection point";
				// The presets run from 0 to 45 degrees in steps of 5. The entry equal to the
				// current value is checked.
				var Items = StarShotAnalysisWinCtrl.LineIntersectionMinAngleDegPreDef.Convert(fx =>
					ToolStripMenuItemNew(
						Unit.UnitStringFromSI(fx, uc_Angle),
						(ss, ee) =>
						{
							this.LineIntersectionMinAngleDeg = fx;
						}
						, isChecked: this.LineIntersectionMinAngleDeg == fx, enabled: true,
						toolTipText: "All beam line intersection of line combination where the intersection angle is below " +
						Unit.UnitStringFromSI(fx, uc_Angle) + " are ignored for the anlyis")
						);
				tsic.Insert(pos++, ToolStripMenuItemNew(Bitmap, Caption, Items));
			}

			// Show all data including line intersections rejectedby LineIntersectionMinAngleDeg
			{
				var Caption = "Allways shows data including all beam intersections";
				// Toggles ShowAllAngleData. The checkmark shows its current state.
				var Item = ToolStripMenuItemNew(Caption, (ss, ee) => this.ShowAllAngleData = !this.ShowAllAngleData,
					isChecked: this.ShowAllAngleData, enabled: true, 
					toolTipText: "Flag indicating whether star shot analysis data are shown" + 
                    "\n" + "that include all intersections points of the beam lines.");
				tsic.Insert(pos++, Item);
			}

            // Beam zero angle orientation
            {
				// The parent icon shows the current zero orientation. Each child sets its
				// orientation, with the enum description as tooltip.
				var Bitmap = this.BeamZeroAngleOrientation.ToIconBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize);
                var Caption = "Zero angle orientation";
				var Items = (Enum.GetValues(typeof(BeamZeroAngleOrientations)) as BeamZeroAngleOrientations[]).
                    Convert(aox =>
                        ToolStripMenuItemNew(aox.ToIconBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize), 
						aox.DisplayName().CapitalizeAllFirst(),
                        (ss, ee) =>
                        {
                            this.BeamZeroAngleOrientation = aox;
                        }
                        , isChecked: this.BeamZeroAngleOrientation == aox, enabled: true, toolTipText: aox.Description())
                        );
                tsic.Insert(pos++, ToolStripMenuItemNew(Bitmap, Caption, Items));
            }

			// Colors and width

			tsic.SeparatorAdd(pos++);
			// The color selectors are collected under one "Colors" submenu instead of the top
			// level.
			var tsmi_Colors = StarShotAnalysisWinCtrl.ToolStripMenuItemNew(Icons.PreDef.Colors.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize),
				"Colors");
			tsic.Insert(pos++, tsmi_Colors);

			var ColorLowLight = Color.FromArgb(10, 255, 255);

			// ...for background color
			{
				// Sets the blank color, appends it to the shared preset list, capped at 16, and
				// turns the star shot image off so that the color becomes visible.
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					this.BackColorBlank = ColorNew;
					StarShotAnalysisWinCtrl.BackColorPreDef = StarShotAnalysisWinCtrl.BackColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.ShowStarShotImage = false;
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.BackColorBlank, ColorLowLight),
					"Image background color",
					StarShotAnalysisWinCtrl.BackColorPreDef, this.BackColorBlank,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				// Uses the control's own BackColor. It is checked when the blank color already
				// equals it.
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew("Use background color", (ss, ee) => AssignColor(this.BackColor, true), this.BackColorBlank == this.BackColor));
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.BackColorPreDef, this.BackColorBlank,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for beam line color
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					// LineColor is a plain field, so the redraw has to be queued explicitly.
					this.LineColor = ColorNew;
					StarShotAnalysisWinCtrl.LineColorPreDef = StarShotAnalysisWinCtrl.LineColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.LineColor, ColorLowLight),
					"Beam color",
					StarShotAnalysisWinCtrl.LineColorPreDef, this.LineColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.LineColorPreDef, this.LineColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for beam line disabled color
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					this.LineDisabledColor = ColorNew;
					// The disabled beam color shares the beam color preset list.
					StarShotAnalysisWinCtrl.LineColorPreDef = StarShotAnalysisWinCtrl.LineColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.LineDisabledColor, ColorLowLight),
					"Disabled beam color",
					StarShotAnalysisWinCtrl.LineColorPreDef, this.LineDisabledColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.LineColorPreDef, this.LineDisabledColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for beam intersection point color
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					this.PointColor = ColorNew;
					StarShotAnalysisWinCtrl.PointColorPreDef = StarShotAnalysisWinCtrl.PointColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.PointColor, ColorLowLight),
					"Point color",
					StarShotAnalysisWinCtrl.PointColorPreDef, this.PointColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.PointColorPreDef, this.PointColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for circle / dotted circle line color
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					// CircleColorPreDef is shared by the circle, restricted circle and centroid
					// selectors.
					this.CircleColor = ColorNew;
					StarShotAnalysisWinCtrl.CircleColorPreDef = StarShotAnalysisWinCtrl.CircleColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.CircleColor, ColorLowLight),
					"Circle color",
					StarShotAnalysisWinCtrl.CircleColorPreDef, this.CircleColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.CircleColorPreDef, this.CircleColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for optional circle / dotted circle of restricted data
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					this.AngleRestrictedCircleColor = ColorNew;
					StarShotAnalysisWinCtrl.CircleColorPreDef = StarShotAnalysisWinCtrl.CircleColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.AngleRestrictedCircleColor, ColorLowLight),
					"Angle restricted circle color",
					StarShotAnalysisWinCtrl.CircleColorPreDef, this.AngleRestrictedCircleColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.CircleColorPreDef, this.AngleRestrictedCircleColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...for centroid / dotted line color
			{
				Action<Color, bool> AssignColor = (ColorNew, AddColor) =>
				{
					this.CentroidColor = ColorNew;
					StarShotAnalysisWinCtrl.CircleColorPreDef = StarShotAnalysisWinCtrl.CircleColorPreDef.Add(ColorNew, StarShotAnalysisWinCtrl.ColorPreDefLengthMax);
					this.InvalidateData();
				};
				var tsmi = ToolStripMenuItemNew_ColorSelector(
					Icons.PreDef.BackBoxRedPlain.ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize).
					ReplaceColor(Color.Red, this.CentroidColor, ColorLowLight),
					"Centroid color",
					StarShotAnalysisWinCtrl.CircleColorPreDef, this.CentroidColor,
					(ss, ee) => AssignColor((ss as ColorToolStripMenuItem).Color, false));
				tsmi.DropDownItems.SeparatorAdd();
				tsmi.DropDownItems.Add(StarShotAnalysisWinCtrl.ToolStripMenuItemNew_ColorDialog("Pick new color", StarShotAnalysisWinCtrl.CircleColorPreDef, this.CentroidColor,
					(ss, ee) => AssignColor(ee.Color, false)));
				tsmi_Colors.DropDownItems.Add(tsmi);
			}

			// ...line width
			var idx_LineWidth = UnitNumberChartWinCtrl.LineWidth_PreDefIndex(this.LineWidth, true);
			// Each preset sets LineWidth directly. The matching preset, if any, is checked.
			tsic.Insert(pos++, ToolStripMenuItemNew(
				idx_LineWidth >= 0 ? UnitNumberChartWinCtrl.LineWidth_PreDefImage(idx_LineWidth, ToolStripBarIconSize) :
				Icons.PreDef.LineWidth.ToBitmap(ToolStripBarIconSize), "Line width",
				UnitNumberChartWinCtrl.LineWidth_PreDef.Convert((fx, ix) => ToolStripMenuItemNew(UnitNumberChartWinCtrl.LineWidth_PreDefImage(ix, ToolStripBarIconSize),
					fx.ToString(), (ss, ee) => this.LineWidth = fx, idx_LineWidth == ix))	));
			// ...point intersection size
			tsic.Insert(pos++, ToolStripMenuItemNew("Intersection point size", UnitNumberChartWinCtrl.PointerSize_PreDef.Convert(ix =>
				ToolStripMenuItemNew(ix.ToString(), (ss, ee) => this.PointerSize = ix, this.PointerSize == ix))));

			// Reset to defaults
			tsic.SeparatorAdd(pos++);
			// Resets colors, pointer size and line width only. Angles, sizes and modes keep their
			// values.
			tsic.Insert(pos++, ToolStripMenuItemNew(Icons.PreDef.Undo.ToBitmap(ToolStripBarIconSize), "Reset to defaults",
				(ss, ee) => {
					this.UpdateColorsToDefault();
					this.PointerSize = PointerSizeDefault;
					this.LineWidth = LineWidthDefault;
				}
				));

			return tsic.Count - ItemsInitial;
		}

		/// <summary>Adds predefined accelerated settings of length inc/ dec to context menu items list</summary>
		public void AddMenuItem_SizeLocalLengthIncDec(ToolStripItemCollection tsic)
		{
			var uc_Length = this.UnitSystem[UnitId.Length].Standard;

			// Presets are converted to the current length unit, rounded by RoundSmart to the
			// listed steps, and converted back to SI. Doublets produced by the rounding are
			// removed.
			double[] PreDef = SizeLocalLength_PreDef.Convert(fx => uc_Length.ToSI(Numerics.ClassExtensions.RoundSmart(uc_Length.FromSI(fx), 0, 0.2, 0.3, 0.5, 0.7, 1, 1.5, 2, 3, 4, 5, 7)))
				.RemoveDoublets();
			// Choosing a preset size also turns auto size off, so that the next data change does
			// not overwrite it.
			tsic.Add(ToolStripMenuItemNew("Predefined image sizes", PreDef.Convert(dx => ToolStripMenuItemNew(Unit.UnitStringFromSI(dx, uc_Length), (ss, ee) =>
			{ this.SizeLocalLength = new SizeF(dx.ToFloat(), dx.ToFloat()); this.SizeLocalLengthAutoSize = false; }, this.SizeLocalLength == new SizeF(dx.ToFloat(), dx.ToFloat()))
				)));

			// Toggles auto size. The checkmark and icon follow the current state.
			tsic.Add(ToolStripMenuItemNew((this.SizeLocalLengthAutoSize ? Icons.PreDef.RangeAuto : Icons.PreDef.RangeAutoOff).ToBitmap(StarShotAnalysisWinCtrl.ToolStripBarIconSize), "Auto size image",
				(ss, ee) => this.SizeLocalLengthAutoSize = !this.SizeLocalLengthAutoSize, this.SizeLocalLengthAutoSize));

			// Step factors are formatted as percentages, for example 0.05 as "5%". Choosing one
			// also turns auto size off.
			tsic.Add(ToolStripMenuItemNew("Relative change of image size per step", StarShotAnalysisWinCtrl.SizeLocalLengthStepFactorRelative_PreDef.Convert(fx => ToolStripMenuItemNew(fx.ToString("0.#%"),
				(ss, ee) => { this.SizeLocalLengthStepFactorRelative = fx; this.SizeLocalLengthAutoSize = false; }, this.SizeLocalLengthStepFactorRelative == fx))));
		}

		private void bt_Options_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var tsic = (sender as ContextMenuStrip).Items;
			tsic.Clear();
			this.AddMenuItem_Options(tsic, tsic.Count);
			// Cancelling on an empty list keeps an empty menu from opening.
			e.Cancel = (tsic.Count == 0);
		}

		private void bt_SizeLocalLengthIncDec_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var tsic = (sender as ContextMenuStrip).Items;
			tsic.Clear();
			// The size buttons also offer the drawing center, since both decide what the frame
			// shows.
			this.AddMenuItem_DrawingCenterMode(tsic, tsic.Count);
			tsic.SeparatorAdd();
			this.AddMenuItem_SizeLocalLengthIncDec(tsic);
			e.Cancel = (tsic.Count == 0);
		}

		private void tb_TextResults_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var tsic = (sender as ContextMenuStrip).Items;
			tsic.Clear();

			// Unit selection and format items come from the base control's watched-unit support.
			this.AddMenuItems_UnitsWatched(tsic);
			this.AddMenuItems_UnitsWatchedFormat(tsic);
			tsic.SeparatorAdd();
			tsic.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ComboBoxItemIconSize)
							.Overlay(Icons.PreDef.OverlayAll.ToBitmap(ComboBoxItemIconSize)),
							"Copy all", (ss, ee) => Clipboard.SetDataObject(this.tb_TextResults.Text, true)));

			e.Cancel = (tsic.Count == 0);
		}

		private void iwa_FitLocal_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var tsic = (sender as ContextMenuStrip).Items;

			// Inserting points before ImageWithAxisWinCtrl 5 lines from end - 1 line from end = 4 below
			int idx = tsic.SeparatorIndexFromBottom(2);

			// List of intersection points
			tsic.Insert(idx++, ToolStripMenuItemNew(
				Icons.PreDef.DocDouble.ToBitmap(ToolStripBarIconSize).
				Overlay(Icons.PreDef.ChartSymbols.ToBitmap(ToolStripBarIconSize), 0.5f, ContentAlignment.MiddleLeft)
				, "Copy intersection points", (ss, ee) =>
				{
					// In pixel mode each point is written as CSV with "\tpix". Otherwise points
					// are converted to the axis unit with the data's resolution and bitmap
					// envelope.
					var AxisUnitMode = this.AxisUnitMode;
					var ResolutionDpi = this.StarShotData.BitmapManagedResolutionDpi;
					RectangleF Envelope = this.StarShotData.BitmapManagedSize.ToRectangle();
					var uc_AxisUnit = this.UnitSystem[AxisUnitMode.ToUnitId()].Standard;

					string str;
					if (AxisUnitMode == AxisUnitModes.Pixel)
						str = this.StarShotData.LineIntersections.Convert(px => px.ToCSV() + "\tpix").Concat("\n");
					else
						str = this.StarShotData.LineIntersections.Convert(px => px.ToAxisUnit(AxisUnitMode, ResolutionDpi, Envelope).ToCSV(uc_AxisUnit)).Concat("\n");

					Clipboard.SetDataObject(str, true);
				},
				enabled: ((this.StarShotData != null) && (this.StarShotData.LineIntersections.LengthSafe() > 0))
				));

			// List of beamlines
			tsic.Insert(idx++, ToolStripMenuItemNew(
				Icons.PreDef.DocDouble.ToBitmap(ToolStripBarIconSize).
				Overlay(Icons.PreDef.StarShot.ToBitmap(ToolStripBarIconSize), 0.5f, ContentAlignment.MiddleLeft)
				, "Copy beam lines", (ss, ee) =>
				{
					var AxisUnitMode = this.AxisUnitMode;
					var ResolutionDpi = this.StarShotData.BitmapManagedResolutionDpi;
					RectangleF Envelope = this.StarShotData.BitmapManagedSize.ToRectangle();
					var uc_AxisUnit = this.UnitSystem[AxisUnitMode.ToUnitId()].Standard;

					string str;
					// Beam lines are exported like the points. This item is also gated on the
					// number of intersections.
					if (AxisUnitMode == AxisUnitModes.Pixel)
						str = this.StarShotData.Lines.Convert(lx =>
							lx.ToCSV() + "\tpix").Concat("\n");
					else
						str = this.StarShotData.Lines.Convert(lx =>
							lx.ToAxisUnit(AxisUnitMode, ResolutionDpi, Envelope).ToCSV(uc_AxisUnit)).Concat("\n");

					Clipboard.SetDataObject(str, true);
				},
				enabled: ((this.StarShotData != null) && (this.StarShotData.LineIntersections.LengthSafe() > 0))
				));

			e.Cancel = (tsic.Count == 0);
		}

		private void this_Load(object sender, EventArgs e)
		{
			// The first layout is done on Load, before the first SizeChanged.
			this.UpdateControl();
		}

		private void this_Disposed(object sender, EventArgs e)
		{
			// Invoker to be disposed with control
			if (this.es_Update != null)
			{
				// The synchronizer is disposed with the control and then dropped.
				if (!this.es_Update.Disposed)
					this.es_Update.Dispose();
				this.es_Update = null;
			}
		}

		private void this_UnitsWatchedChanged(object sender, EventArgs e)
		{
			// A change of unit only needs new text, not a new image.
			this.UpdateTextResults();
		}

		private void bt_SizeLocalLengthInc_Click(object sender, EventArgs e)
		{
			// Example: with a step of 0.3, a length of 0.05 becomes 0.065, and the setter then
			// clips it.
			this.SizeLocalLength = this.SizeLocalLength.Stretch(1 + this.SizeLocalLengthStepFactorRelative);
		}

		private void bt_SizeLocalLengthDec_Click(object sender, EventArgs e)
		{
			// Dividing by the same factor undoes one increase, so 0.065 returns to 0.05 when no
			// clipping took place.
			this.SizeLocalLength = this.SizeLocalLength.Stretch(1 / (1 + this.SizeLocalLengthStepFactorRelative));
		}

		private void bt_SizeLocalLengthAuto_Click(object sender, EventArgs e)
		{
			// The offset is reset first, so the auto length is computed for an unshifted center.
			// The auto flag itself stays unchanged.
			this.DrawingCenterOffsetLength = PointF.Empty;
			this.SizeLocalLength = this.SizeLocalLengthAutoSizeLength(this.DrawingCenterMode);
		}

		private void bt_CopyTextResults_Click(object sender, EventArgs e)
		{
			Clipboard.SetDataObject(tb_TextResults.Text, true);
		}

		private void bt_MoveDown_Click(object sender, EventArgs e)
		{
			// The frame center's Y rises in pixel coordinates, so the content appears lower.
			// Example: a height of 0.05 × 0.05 gives a step of 0.0025.
			this.DrawingCenterOffsetLength = this.DrawingCenterOffsetLength.Add(0, -this.SizeLocalLength.Height * this.DrawingCenterOffsetStepFactorRelative);
		}

		private void bt_MoveUp_Click(object sender, EventArgs e)
		{
			// Moving the frame center up makes the content appear higher, which matches this
			// button's tooltip.
			this.DrawingCenterOffsetLength = this.DrawingCenterOffsetLength.Add(0, +this.SizeLocalLength.Height * this.DrawingCenterOffsetStepFactorRelative);
		}

		private void bt_MoveRight_Click(object sender, EventArgs e)
		{
			// Decreasing X moves the frame center left, so the content appears further right.
			this.DrawingCenterOffsetLength = this.DrawingCenterOffsetLength.Add(-this.SizeLocalLength.Width * this.DrawingCenterOffsetStepFactorRelative, 0);
		}

		private void bt_MoveLeft_Click(object sender, EventArgs e)
		{
			// Increasing X moves the frame center right, so the content appears further left.
			this.DrawingCenterOffsetLength = this.DrawingCenterOffsetLength.Add(+this.SizeLocalLength.Width * this.DrawingCenterOffsetStepFactorRelative, 0);
		}

		private void BitmapManaged_BitmapChanged(object sender, EventArgs args)
		{
			// Any change of the bitmap's content only queues a redraw.
			this.InvalidateData();
		}

		private void es_Update_ValidationEvent(object sender, EventArgs e)
		{
			try
			{
				// Waits until parent or self has finished its work (e. g. being dispose)
				System.Threading.Thread.Sleep(10);
				// Exceptions are swallowed here. UpdateData reports its own failures through
				// ExceptionRequest.
				this.UpdateData();
			}
			catch
			{
			}
		}

		private void xxx_AxisUnitModeChanged(object sender, EventArgs e)
		{
			// Only senders that implement IAxisUnitMode are mirrored.
			if (sender is IAxisUnitMode)
				this.AxisUnitMode = (sender as IAxisUnitMode).AxisUnitMode;
		}

		private void iwa_FitLocal_ToolTipTextAtImageChanging(object sender, ImageToolTipEventArgs e)
		{
			var ssd = this.StarShotData;
			if (ssd != null)
			{
				var FrameLocal_ = this.FrameLocal;
				var Image = this.iwa_FitLocal.Image;
				var uc_Angle = this.UnitSystem[UnitId.Angle].Standard;
				IRangeScalar RangeAngles = new RangeScalar(0, 360);
				var Tolerance = StarShotAnalysisWinCtrl.SizeLocalLengthStepFactorRelative_Default;
				// The mouse position is converted from display pixels to a length and then to
				// managed-bitmap pixels, then shifted by the frame's top-left.
				var pt = e.Location.ToPointF().ToLength(Image.Resolution()).ToPixelFromLength(BitmapManaged.Resolution).Add(FrameLocal_.TopLeft().ToPointF());
				// The tolerance is the constant 0.3 in managed pixels. Intersections within that
				// max-norm distance are listed.
				var Indices_Intersection = ssd.LineIntersections.FilterToIndices(px => px.Subtract(pt).NormMax() < Tolerance);
				// Lines are listed when the NormSqr of their distance to the point is below the
				// same tolerance.
				var Indices_Lines = ssd.Lines.FilterToIndices(lnx => lnx.Distance(pt).NormSqr() < Tolerance);

				e.ToolTipText += "\n" + Indices_Intersection.Convert(ix => "\nPoint " + (ix + 1).ToString() + " = " + ssd.LineIntersections[ix].ToString()).Concat() +
					"\n" + Indices_Lines.Convert(ix =>
					{
						// Beam angles in the tooltip are wrapped to 0–360 without the zero
						// orientation offset, and shown with their opposite direction.
						var ang = RangeAngles.PeriodicValueInRange((double)ssd.Lines[ix].AngleDeg);
						return "\nBeam " + (ix + 1).ToString() + " @ " + Unit.UnitStringFromSI(ang, uc_Angle) + "  ~ " + Unit.UnitStringFromSI((ang + 180) % 360, uc_Angle);
					}).Concat();
			}
		}

		#endregion Instance Methods
		#region Class Members

		/// <summary>
		/// SetObjectData checks this number against versions 2 to 5 to skip keys that older data
		/// lack.
		/// </summary>
		const int ClassVersion = 5;
		const string txt_Angles = "angles";
		const string txt_StarShotAnalysis = "starshot analysis";
		const float SizeLocalLengthStepFactorRelative_Default = 0.3f;
		const float DrawingCenterOffsetStepFactorRelative_Default = 0.05f;

		/// <summary>Defines at which epoch zero angle appears to the user for presentation of timed values</summary>
		public static BeamZeroAngleOrientations BeamZeroAngleOrientationDefault = BeamZeroAngleOrientations.At_03;

		/// <summary>
		/// The starting and fallback displayed length, used by the constructor and by auto size
		/// without data.
		/// </summary>
		static readonly SizeF SizeLocalLengthDefault = new SizeF(0.05f, 0.05f);  // in or m if SI
		static float SizeLocalLengthMin = 0.0002f; // range is determined by drawing performance and available memory (one pixel width loses center alignment and rounding imprecision)
		static float SizeLocalLengthMax = 0.5f; // e. g. contstrained by chart label sizes
		/// <summary>
		/// The offset range is ±0.9 × 0.5 = ±0.45, which keeps a 10 % margin to the size maximum.
		/// </summary>
		static float DrawingCenterOffsetLengthMin = -SizeLocalLengthMax * 0.9f;  // reduced range to allow 10 % margin
		static float DrawingCenterOffsetLengthMax = +SizeLocalLengthMax * 0.9f;  // reduced range to allow 10 % margin

		/// <summary>
		/// Source values for the size presets menu before unit rounding.
		/// </summary>
		static float[] SizeLocalLength_PreDef = new float[]	// in inch or m if SI
		{
			0.0005f, 0.001f, 0.002f, 0.003f, 0.005f, 0.010f, 0.020f, 0.030f, 0.050f, 0.075f, 0.100f, 0.200f	/* m or inch */};

		static float PointerSizeDefault = 7;
		static float LineWidthDefault = 2;
		static Color BackColorBlankDefault = Color.White;
		static Color PointColorDefault = Color.Green;
		static Color LineColorDefault = Color.Green;
		static Color LineDisabledColorDefault = Color.Goldenrod;
		static Color CircleColorDefault = Color.Orange;
		static Color AngleRestrictedCircleColorDefault = Color.Purple;
		static Color CentroidColorDefault = Color.Red;

		/// <summary>
		/// These lists are static and grow at run time through the color menus, up to
		/// ColorPreDefLengthMax entries, shared by all instances.
		/// </summary>
		static Color[] BackColorPreDef = new Color[] { Color.White, Color.Black, Color.Gray, Color.Blue, Color.PapayaWhip};
		static Color[] PointColorPreDef = new Color[] { Color.Red, Color.Blue, Color.Green, Color.Yellow, Color.Orange, Color.Purple};
		static Color[] LineColorPreDef = new Color[] { Color.Red, Color.Blue, Color.Green, Color.Yellow, Color.Orange, Color.Purple };
		static Color[] CircleColorPreDef = new Color[] { Color.Red, Color.Blue, Color.Green, Color.Yellow, Color.Orange, Color.Purple };
		static int ColorPreDefLengthMax = 16;

		/// <summary>
		/// Step presets from 1 % to 300 %.
		/// </summary>
		static float[] SizeLocalLengthStepFactorRelative_PreDef = new float[]
		{ 0.010f, 0.020f, 0.050f, 0.100f, 0.200f, 0.500f, 1.000f, 2.000f, 3.000f };

		/// <summary>
		/// Offered minimum angles. 0 turns the angle restriction off.
		/// </summary>
		static float[] LineIntersectionMinAngleDegPreDef = new float[]
		{ 0f, 5f, 10f, 15f, 20f, 25f, 30f, 35f, 40f, 45f };

		#endregion Class Members		
		#region Attributes

		// Design

		ImageWithAxisWinCtrl iwa_FitLocal;
		/// <summary>
		/// Child controls built once in the constructor.
		/// </summary>
		BaseControlLabelled bcl_FitLocal;
		ControlArrayWinCtrl ca_ButtonsFitLocal;
		ButtonWinCtrl bt_Options;
		ButtonWinCtrl bt_SizeLocalLengthDec;
		ButtonWinCtrl bt_SizeLocalLengthInc;
		ButtonWinCtrl bt_SizeLocalLengthAuto;
		ButtonWinCtrl bt_MoveLeft;
		ButtonWinCtrl bt_MoveRight;
		ButtonWinCtrl bt_MoveUp;
		ButtonWinCtrl bt_MoveDown;
		TextBox tb_TextResults;
		BaseControlLabelled bcl_TextResults;
		ButtonWinCtrl bt_CopyTextResults;
		ControlArrayWinCtrl ca_ButtonsTextResults;
		SplitContainerWinCtrl sc_FitLocalAndTextResults;

		/// <summary>Holds an object with a managed bitmap</summary>
		BitmapManaged BitmapManaged_;
		/// <summary>Holds an object with star shot data</summary>
		StarShotData StarShotData_;
		/// <summary>Holds the color used as background of the canvas instead of star shot image, if optional star shot image is not shown</summary>
		Color BackColorBlank_;
		/// <summary>Holds the color of beamlines</summary>
		Color LineColor;
		Color LineDisabledColor;	// Starshot analysis ignores the line, e. g. because of insufficient quality
		/// <summary>Holds the collor of the point indicating an intersection of two beamlines</summary>
		Color PointColor;
		/// <summary>Holds the collor of the circle and dotted lines drawn for star shot analysis quality indication</summary>
		Color CircleColor;
		/// <summary>Holds the collor of the isocenter point indication</summary>
		Color CentroidColor;
		/// <summary>Holds the collor of the circle representing angle restricted data indication in compound circle drawing</summary>
		Color AngleRestrictedCircleColor;

		// Behaviour

		/// <summary>Holds the engine to synchronize events</summary>
		EventSynchronizer es_Update;

		// Local settings

		/// <summary>Holds the section of the managed bitmap currently drawn, in pixels</summary>
		Rectangle FrameLocal;
		/// <summary>Holds the value for SizeLocalLengthY, see there</summary>
		SizeF SizeLocalLength_ = SizeF.Empty;
		/// <summary>Default value for SizeLocalLengthXY</summary>
		float SizeLocalLengthStepFactorRelative = SizeLocalLengthStepFactorRelative_Default;
		/// <summary>Relative step of the drawing center offset used in clicks on move buttons</summary>
		float DrawingCenterOffsetStepFactorRelative = DrawingCenterOffsetStepFactorRelative_Default;

		/// <summary>Holds the value for LineIntersectionMinAngleDeg, see there</summary>
		float LineIntersectionMinAngleDeg_ = 0;

		/// <summary>Holds the value for BeamZeroAngleOrientation, see there</summary>
		BeamZeroAngleOrientations BeamZeroAngleOrientation_ = BeamZeroAngleOrientationDefault;

		/// <summary>Holds the value for SizeLocalLengthAutoSize, see there</summary>
		bool SizeLocalLengthAutoSize_ = true;
		/// <summary>Holds the value for DrawingCenterModeIsStarShot, see there</summary>
		DrawingCenterModes DrawingCenterMode_ = DrawingCenterModes.IsoCenterStarShot;
		/// <summary>Holds the additional drawing offset away from the position of DrawingCenterMode_, see there</summary>
		PointF DrawingCenterOffsetLength_ = PointF.Empty;
		/// <summary>Holds the value for PointerSize, see there</summary>
		float PointerSize_ = PointerSizeDefault;
		/// <summary>Holds the value for LineWidth, see there</summary>
		float LineWidth_ = LineWidthDefault;
		/// <summary>Flag indicating whehter star shot image is shown in the canvas</summary>
		bool ShowStarShotImage_ = false;
		/// <summary>Flag indicating whehter star shot analysis lines are shown in the canvas</summary>
		bool ShowAngles = true;
		/// <summary>flag indicating whether the circle center indicator is drawn</summary>
		bool ShowCircleCenter = true;
		/// <summary>Data view filter: If not all data are shown angle restricted data are displayed (shown / hidden together)</summary>
		bool ShowAngleRestrictedData_ = true;
		/// <summary>Data view filter: If not all data are shown connected data are displayed (shown / hidden together)</summary>
		bool ShowAllAngleData_ = false;

		// Update behaviour
		int Update_ValidationPeriod_ms = 133;
		/// <summary>
		/// Reentrancy flags for SetObjectData, AxisUnitMode, SizeLocalLength,
		/// DrawingCenterOffsetLength, UpdateData and UpdateDataNow.
		/// </summary>
		bool SetObjectDataActive = false;
		bool AxisUnitModeActive = false;
		bool SizeLocalLengthActive = false;
		bool DrawingCenterOffsetLengthActive = false;
		bool UpdateDataActive = false;
		bool UpdateDataNowActive = false;

		#endregion Attributes
		#region Types

		/// <summary>Available zero angle orientations in starshot data view</summary>
		public enum BeamZeroAngleOrientations
		{
			/// <summary>
			/// AngleOffsetDeg maps At_12 to 90, At_03 to 0, At_06 to 270 and At_09 to 180.
			/// </summary>
			At_12,
			At_03,
			At_06,
			At_09
		}

		/// <summary>Available drawing center modes</summary>
		public enum DrawingCenterModes
		{
			IsoCenterMachine,   // Isocenter of film analysis beam angles
			IsoCenterStarShot,  // isocenter as star shot image analysis is attempting to determine
			StarShotImageCenter	// center of the star shot image
		}

		#endregion Types
	}

	#region Extensions
	/// <summary>
	/// Names, descriptions, icons and angle offsets for the two nested enums, used by the menus,
	/// tooltips and text results.
	/// </summary>
	public static class StarShotAnalysisWinCtrlExtensions
	{
		/// <summary>
		/// Unknown values are named like the machine isocenter.
		/// </summary>
		public static string DisplayName(this StarShotAnalysisWinCtrl.DrawingCenterModes DrawingCenterMode)
		{
			switch (DrawingCenterMode)
			{
				case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return "image";
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return "star shot isocenter";
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine:
				default: return "machine isocenter";
			}
		}

		/// <summary>
		/// Descriptions begin with the enum member name. Unknown values fall back to the machine
		/// isocenter text.
		/// </summary>
		public static string Description(this StarShotAnalysisWinCtrl.DrawingCenterModes DrawingCenterMode)
		{
			switch (DrawingCenterMode)
			{
				case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return nameof(StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter) + ": Center of the star shot image, e. g. for observing the impact of the image margins";
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return nameof(StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot) + ": Star shot isocenter, e. g. for observing shift of the starshot metal ball between radiation acticication";
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine:
				default: return nameof(StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine) + ": Machine isocenter, e. g. for observing changes of the measured beam line intersections against the machine defined center";
			}
		}

		/// <summary>Provides icon corresponding to the drawing center mode value</summary>
		public static Icon ToIcon(this StarShotAnalysisWinCtrl.DrawingCenterModes DrawingCenterMode)
		{
			// Unknown values get the machine isocenter icon.
			switch (DrawingCenterMode)
			{
				case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return Icons.PreDef.StarShotImageCenter;
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return Icons.PreDef.IsocenterStarShot;
				case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine:
				default: return Icons.PreDef.IsoCenter;
			}
		}

		/// <summary>Converts from beam 0 angle orientation to starshot plot angle offset</summary>
		public static float AngleOffsetDeg(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations ZeroAngleOrientation)
		{
			// Added to the polar beam angle in UpdateTextResults. Example: At_06 turns 30 into
			// 300.
			switch (ZeroAngleOrientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return 90;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return 0;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return 270;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return 180;
				default:
					{
						return 0;
					}
			}
		}

		/// <summary>Provides icon corresponding to the 0 angle orientation value</summary>
		public static Icon ToIcon(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations ZeroAngleOrientation)
		{
			// Throws for undefined orientations instead of returning a fallback icon.
			switch (ZeroAngleOrientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return Icons.PreDef.clockFace_12;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return Icons.PreDef.clockFace_03;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return Icons.PreDef.clockFace_06;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return Icons.PreDef.clockFace_09;
				default: throw new Exception("Exception converting zero angle orientation (" + ZeroAngleOrientation.ToString() + ") to icon.");
			}
		}

		/// <summary>
		/// Returns the prepared clock face bitmaps and throws for undefined values.
		/// </summary>
		public static Bitmap ToIconBitmap(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations ZeroAngleOrientation, Size IconSize)
		{
			switch (ZeroAngleOrientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return Icons.PreDef.clockFace_12_Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return Icons.PreDef.clockFace_03_Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return Icons.PreDef.clockFace_06_Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return Icons.PreDef.clockFace_09_Bitmap;
				default: throw new Exception("Exception converting zero angle orientation (" + ZeroAngleOrientation.ToString() + ") to icon bitmap.");
			}
		}

		/// <summary>
		/// Builds the icon from a direction arrow, an angle symbol overlaid bottom-right at 0.4,
		/// and a zero digit bottom-left at 0.4. Undefined values get an empty bitmap.
		/// </summary>
		public static Bitmap ToIconBitmap(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations Orientation, IconSize Size)
		{
			float fAngle = 0.4f;
			float fIsocenter = 0.4f;
			ContentAlignment corner;
			switch (Orientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveRight.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveDown.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveLeft.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveUp.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
			};
			return Resources.Icons.PreDef.Empty.ToBitmap(Size);
		}

		/// <summary>
		/// Each name gives the clock position together with the gantry angle it corresponds to.
		/// Undefined values throw.
		/// </summary>
		public static string DisplayName(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations ZeroAngleOrientation)
		{
			switch (ZeroAngleOrientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return "12 o'clock, gantry 90";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return "3 o'clock, gantry 0";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return "6 o'clock, gantry 270";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return "9 o'clock, gantry 180";
				default:
					throw new Exception("Exception converting zero angle orientation (" + ZeroAngleOrientation.ToString() + ") to display name.");
			}
		}

		/// <summary>
		/// Tooltip text for the orientation menu. Undefined values throw.
		/// </summary>
		public static string Description(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations ZeroAngleOrientation)
		{
			switch (ZeroAngleOrientation)
			{
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
					return "A gantry angle 0 indicates that the gantry collimator points to 12 o'clock.";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
					return "A gantry angle 0 indicates that the gantry collimator points to 3 o'clock.";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
					return "A gantry angle 0 indicates that the gantry collimator points to 6 o'clock.";
				case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
					return "A gantry angle 0 indicates that the gantry collimator points to 9 o'clock.";
				default:
					throw new Exception("Exception converting zero angle orientation (" + ZeroAngleOrientation.ToString() + ") to description.");
			}
		}
	}
	#endregion Extensions
}
