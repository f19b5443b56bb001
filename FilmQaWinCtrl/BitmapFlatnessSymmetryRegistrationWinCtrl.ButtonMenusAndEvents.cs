/*
 * Builds the context menus for the analysis-path, synchronize, optimize-symmetry and splitter
 * controls, and handles the control's change, load and mouse events. Each menu-opening handler
 * clears its strip and rebuilds it from the current property values, so check marks and labels
 * always match the present state. Menu clicks only set properties or call the
 * AnalysisPathTypeArray_ Add/Remove/Invert helpers, and the matching change events then refresh
 * the display. Two handlers use a bool flag, reset in a finally block, so a nested call made while
 * the handler is still running returns at once. The mouse-move handler maps the cursor into image
 * coordinates to build a position and pixel-value tool tip.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

using DrawingFormsExtensions=BasicsWinCtrl.DrawingFormsExtensions;

namespace FilmQaWinCtrl
{
	public partial class BitmapFlatnessSymmetryRegistrationWinCtrl : BaseControl , IFlatnessSymmetryDataRef
	{

		// Button Context Menu Items

		private void bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var strip = sender as ContextMenuStrip;
			var items = strip.Items;
			// The items are rebuilt on every opening, so clearing first keeps entries from piling
			// up across openings.
			items.Clear();

			// Every enum value, used below by the Invert and All entries so they act on every path
			// type at once.
			var FlatnessSymmetryAnalysisPathTypesAll = System.Enum.GetValues(typeof(FlatnessSymmetryAnalysisPathTypes)) as FlatnessSymmetryAnalysisPathTypes[];
			var itemColorChannel =


				ToolStripMenuItemNew(
					icon: ColorChannel.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
					text: "Analysis color channel");

			itemColorChannel.ToolTipText = "Color used to analyse image data.\n\nSelected: " + ColorChannel.DisplayName()
				+ " channel";
			items.Add(itemColorChannel);

			// One sub-item per predefined channel; the current channel is checked and a click
			// makes that channel current.
			ColorChannelsPreDef.Convert( ccx =>
				   ToolStripMenuItemNew(
					icon: ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
					text: ccx.DisplayName().CapitalizeFirst(),
					onClick: (ss, ee) => ColorChannel = ccx,
					isChecked: ColorChannel == ccx)
					)
				.AddTo(itemColorChannel);


			// The icon is flipped vertically when exposures are darker, and carries a small badge
			// in the lower-left corner while auto detection is on, so the parent item shows both
			// settings.
			var itemUseDarkColor =

				ToolStripMenuItemNew(
					icon: Resources.Icons.PreDef.FlatnessSymmetry.ToBitmap(ToolStripBarIconSize, (UseDarkColor ? RotateFlipType.RotateNoneFlipY : RotateFlipType.RotateNoneFlipNone)).Overlay(
										(UseDarkColorAutodetect ? Resources.Icons.PreDef.New1 : Resources.Icons.PreDef.Empty).ToBitmap(ToolStripBarIconSize), 0.5f, ContentAlignment.BottomLeft),
					text: "Dose exposures are " + (UseDarkColor ? "darker" : "brighter") + " than background");
			items.Add(itemUseDarkColor);

			// Choosing darker or brighter by hand turns auto detection off first, so the manual
			// choice is not overruled.
			itemUseDarkColor.DropDownItems.Add(
				ToolStripMenuItemNew(
					icon: Resources.Icons.PreDef.FlatnessSymmetry.ToBitmap(ToolStripBarIconSize, (UseDarkColor ? RotateFlipType.RotateNoneFlipY : RotateFlipType.RotateNoneFlipNone)),
					text: "Dose exposures are " + (UseDarkColor ? "darker" : "brighter") + " than background",
					onClick: (ss, ee) => { UseDarkColorAutodetect = false; UseDarkColor = !UseDarkColor; }
					)
				);

			itemUseDarkColor.DropDownItems.Add(
				ToolStripMenuItemNew(
					text: "Auto detect whether dose exposures are darker or brighter than background",
					onClick: (ss, ee) => UseDarkColorAutodetect = !UseDarkColorAutodetect,
					isChecked: UseDarkColorAutodetect)
				);


			items.SeparatorAdd();


			// Path
			Image img_BitmapManagedAnalysisPath = Resources.Icons.PreDef.Empty.ToBitmap(ToolStripBarIconSize);
			// Stacks the icon of each active path type onto an empty bitmap, giving one combined
			// image of the current lines.
			AnalysisPathTypeArray_.ToArray().Iterate(
				aptx =>
					img_BitmapManagedAnalysisPath = img_BitmapManagedAnalysisPath.Overlay(aptx.ToImage(ToolStripBarIconSize))
				);

			var itemAnalysisPath = ToolStripMenuItemNew(
				text: "Analysis lines");
			// Analysis lines cannot be changed in the 90° double-scan source mode.
			itemAnalysisPath.Enabled = !(SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg);
			itemAnalysisPath.DropDownItems.Add(
				ToolStripMenuItemNew(
					icon: FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight.ToImage(ToolStripBarIconSize)
							.Overlay(FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter.ToImage(ToolStripBarIconSize)),
					text: "Center cross",
					onClick: (ss, ee) =>
					{
						// When both center lines are active, inverting them switches both off.
						// Otherwise both are added, so a state with only one of the two active
						// ends up with both on.
						if (AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter))
							AnalysisPathTypeArray_Invert(FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter);
						else
							AnalysisPathTypeArray_Add(FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter);
					},
					isChecked: AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter)
				)
			);

			itemAnalysisPath.DropDownItems.Add(
				ToolStripMenuItemNew(
					icon: FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight.ToImage(ToolStripBarIconSize)
							.Overlay(FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft.ToImage(ToolStripBarIconSize)),
					text: "Diagonals",
					onClick: (ss, ee) =>
					{
						// Same toggle as the center cross, applied to the two diagonals.
						if (AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight, FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft))
							AnalysisPathTypeArray_Invert(FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight, FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft);
						else
							AnalysisPathTypeArray_Add(FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight, FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft);
					},
					isChecked: AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight, FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft)
				)
			);
			// Toggles each path type on its own: active ones are removed and inactive ones are
			// added.
			itemAnalysisPath.DropDownItems.Add(
				ToolStripMenuItemNew(
					text: "Invert",
					onClick: (ss, ee) => AnalysisPathTypeArray_Invert(FlatnessSymmetryAnalysisPathTypesAll)
				)
				);

			itemAnalysisPath.DropDownItems.Add(
					ToolStripMenuItemNew(
						icon: Resources.Icons.PreDef.All.ToBitmap(ToolStripBarIconSize),
						text: "All",
						onClick: (ss, ee) =>
						{
							// When every type is active, all are removed; otherwise all are added.
							if (AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypesAll))
								AnalysisPathTypeArray_Remove(FlatnessSymmetryAnalysisPathTypesAll);
							else
								AnalysisPathTypeArray_Add(FlatnessSymmetryAnalysisPathTypesAll);
						},
						isChecked: AnalysisPathTypeArray_.ContainsAll(FlatnessSymmetryAnalysisPathTypesAll)
					));

			itemAnalysisPath.DropDownItems.SeparatorAdd();

			((FlatnessSymmetryAnalysisPathTypes[])System.Enum.GetValues(typeof(FlatnessSymmetryAnalysisPathTypes))).Convert(aptx =>
				ToolStripMenuItemNew(
					icon: aptx.ToImage(ToolStripBarIconSize),
					text: aptx.DisplayName().CapitalizeFirst(),
					onClick: (ss, ee) => AnalysisPathTypeArray_Invert(aptx),
					isChecked: AnalysisPathTypeArray_.Contains(aptx))
					)
				.AddTo(itemAnalysisPath.DropDownItems);

			items.Add(itemAnalysisPath);


			// Only widths up to the control's maximum are offered. For example, a maximum of 40
			// leaves 0, 1, 2, 3, 5, 10, 15 and 25.
			float[] PathRangeWidthPreDef = new float[] { 0f, 1f, 2f, 3f, 5f, 10f, 15f, 25f, 50f, 75f, 100f, 150f, 200f };
			var PathRangeWidthMax = this.PathRangeWidthMax();
			PathRangeWidthPreDef = PathRangeWidthPreDef.Filter(fx => fx <= PathRangeWidthMax);
			items.Add(
				ToolStripMenuItemNew(
					icon: Resources.Icons.PreDef.PathRangeWidth.ToBitmap(ToolStripBarIconSize),
					text: "Analysis path width",
					items: PathRangeWidthPreDef.Convert(
						fx => ToolStripMenuItemNew(
							text: fx.ToString(),
							onClick: (ss, ee) => PathRangeWidth = fx,
							isChecked: PathRangeWidth == fx
							)
					)
				)
			);

			items.SeparatorAdd();

			// Deceleration
			if (ShowMoveButtons)
				items.Add(
					ToolStripMenuItemNew(
						icon: (bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate ? Resources.Icons.PreDef.MoveSlow : Resources.Icons.PreDef.MoveFast).ToBitmap(ToolStripMenuItemIconSize),
						text: "Decelerate image movement",
						onClick: (ss, ee) => bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate = !bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate,
						isChecked: bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate
					)
				);
			items.SeparatorAdd();

			// Options
			AddMenuItem_Options(items, items.Count);
			// Raises the control's opening event with the same strip and arguments, so subscribers
			// can change the rebuilt menu.
			ButtonAnalysisPath_ContextMenuStrip_Opening?.Invoke(sender, e);
		}

		private void bt_Synchronize_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			var strip = sender as ContextMenuStrip;
			var items = strip.Items;
			items.Clear();

			AddMenuItem_BitmapManagedDoubleScan_RotateFlipType(items, items.Count);
			items.SeparatorAdd();

			AddMenuItem_Orientation(items, items.Count);

			// Raises the same event as the analysis-path button, so subscribers see this strip
			// too.
			ButtonAnalysisPath_ContextMenuStrip_Opening?.Invoke(sender, e);
		}
		private void bt_OptimizeSymmetry_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			
			var strip = sender as ContextMenuStrip;
			var items = strip.Items;
			items.Clear();

			var FlatnessSymmetryData = this.FlatnessSymmetryData;
			// An optimize entry is offered only for the path types of the current data; each entry
			// passes its index in that array to OptimizeSymmetry.
			if (FlatnessSymmetryData != null && !FlatnessSymmetryData.AnalysisPathTypeArray.IsNullOrEmpty())
			{
				FlatnessSymmetryData.AnalysisPathTypeArray.Convert( (aptx,ix) =>
				ToolStripMenuItemNew(
							icon: aptx.ToImage(ToolStripMenuItemIconSize),
							text: "Optimize " + aptx.DisplayName(),
							onClick: (ss, ee) => OptimizeSymmetry(ix)
						)
				).AddTo(items);
			}

			// The separator is added only when optimize entries were added above it.
			items.SeparatorAddIfNonEmpty();
			
			items.Add(
				ToolStripMenuItemNew(
					icon: Resources.Icons.PreDef.Iteration.ToBitmap(ToolStripMenuItemIconSize),
					text: "Maximum number of optimization steps (" + OptimizeSymmetryIterationMax.ToString() + ")",
					items: OptimizeSymmetryIterationPreDef.Convert(
						ix => ToolStripMenuItemNew(
							 text: ix.ToString(),
							 onClick: (ss, ee) => OptimizeSymmetryIterationMax = ix,
							 isChecked: OptimizeSymmetryIterationMax == ix
							)
						) ) );
			
			// Cancelling stops an empty strip from opening.
			if (items.Count == 0)
				e.Cancel = true;
		}

		private void sc_Registrants_ContextMenuStrip_Splitter_Opening(object sender, CancelEventArgs e)
		{
			var strip = sender as ContextMenuStrip;
			var items = strip.Items;
			// This strip is not cleared first; the separator and orientation entries are added
			// after any items it already holds.
			items.SeparatorAdd();
			AddMenuItem_Orientation(items, items.Count);

			if (items.Count == 0)
				e.Cancel = true;
		}


		void this_BitmapManagedFlatnessSymmetryChanged(object sender, EventArgs e)
		{
			// Any exception is passed to ExceptionRequest with the handler's name rather than
			// escaping from the event.
			try {
				// Bitmap Resolution
				BitmapManaged BitmapManaged = bmrc_Registrant.BitmapManagedRegistrant;
				if (BitmapManaged != null)
				{
					PointF Resolution;
					Resolution = BitmapManaged.Resolution;
					// The path-range control gets the bitmap's vertical resolution so that widths
					// are shown in the right length units.
					ds_PathRange.ResolutionDpi = Resolution.Y;

					UpdatePathEnvelope();


					// First() gives null if there is no flatness/symmetry frame; the registrant is
					// the first flatness/symmetry bitmap, so that bitmap is present here.
					var FSFrame = BitmapManagedFlatnessSymmetry.First().Frames.First(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.FlatnessSymmetry);
				}

				// The data is taken from the tag of the first flatness/symmetry bitmap. It is null
				// when there is no bitmap collection or no tag, and also when the tag holds some
				// other type, because of the as cast.
				FlatnessSymmetryData = BitmapManagedFlatnessSymmetry == null || BitmapManagedFlatnessSymmetry.First().Tags[BitmapManagedFlatnessSymmetry_TagID] == null ?
					null : BitmapManagedFlatnessSymmetry.First().Tags[BitmapManagedFlatnessSymmetry_TagID] as FlatnessSymmetryData;

				// Runs after FlatnessSymmetryData is set, so the invalidated view uses the new
				// data.
				InvalidateData();
			}
			catch (Exception exception) {ExceptionRequest(GetType().Name + ".this_BitmapManagedFlatnessSymmetryChanged: Exception updating bitmap data.", exception);}
		}

		void this_AnalysisPathTypeArrayChanged(object sender, EventArgs e)
		{
			InvalidateBitmapManagedAnalysisPath();
		}


		// AxisUnitMode and UnitsWatched
		void this_Load(object sender, EventArgs e)
		{
			UpdateControl();
			UpdateLabel();
		}

		void this_AxisUnitModeChanged(object sender, EventArgs e)
		{
			var mode = AxisUnitMode;
			// Both child controls get the same unit mode before the watched units are updated, so
			// all parts show the same units.
			ps_PathEnvelope.AxisUnitMode = mode;
			ds_PathRange.AxisUnitMode = mode;
			UpdateUnitsWatched();
		}

		void this_UnitsWatchedChanged(object sender, EventArgs e)
		{
			UpdateControl();
		}

		void this_PauseChanged(object sender, EventArgs e)
		{
		}




		void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged(object sender, EventArgs e)
		{
			var StretchFactor =bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
			// Each analysis-path overlay takes the image's stretch factor, so the lines scale
			// along with the zoomed image.
			BitmapManagedAnalysisPath.Iterate( bpsx => bpsx.StretchFactor = StretchFactor);
		}

		void bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged(object sender, EventArgs e)
		{
			// The flag ignores a nested call made while the overlays are being updated; the
			// finally block clears it even if an overlay throws.
			if (bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged_Active)
				return;
			else
				bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged_Active = true;

			try
			{
				var StretchFactor = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
				BitmapManagedAnalysisPath.Iterate(bpsx => bpsx.StretchFactor = StretchFactor);
			}
			finally
			{ bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged_Active = false; }
		}

		void bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked(object sender, EventArgs e)
		{
			UpdateData();
		}



		void bmrc_Registrant_BitmapManagedReferenceSelectionFrameChanged(object sender, EventArgs e)
		{
			// The frame is stored first, because the synchronization reads the stored frame.
			bmrc_Registrant_BitmapManagedReferenceSelectionFrame = bmrc_Registrant.BitmapManagedReferenceSelectionFrame;
			SynchronizeBitmapManagedReferenceSelectionFrame();
		}

		void bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrameChanged(object sender, EventArgs e)
		{
			bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame = bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame;
			// The frame from the 90° registrant is synchronised with ReverseFrom_Registrant_90deg
			// set, so its orientation is rotated relative to the main registrant.
			SynchronizeBitmapManagedReferenceSelectionFrame(ReverseFrom_Registrant_90deg: true);
		}




		void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove(object sender, MouseEventArgs e)
		{
			// Same reentrancy guard as the 90° stretch handler, so setting the tool tip cannot
			// retrigger this handler while it runs.
			if (bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active)
				return;
			else
				bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = true;

			try
			{
				var ClientControl = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl;

				// The tool tip is updated only while no mouse button is pressed and the tool tip
				// is active. It is rebuilt only when the cursor has moved, which skips repeated
				// events at the same spot.
				if (e.Button == MouseButtons.None && ClientControl.ToolTip_Active)
				{
					if (ToolTipMousePosition != e.Location)
					{
						ToolTipMousePosition = e.Location;

						var M0 = (PointF)e.Location;

						var BitmapManaged = bmrc_Registrant.BitmapManagedRegistrant;
						// Stays empty when there is no bitmap, which clears the tool tip text.
						string caption = string.Empty;
						if (BitmapManaged.IsNotNullOrEmpty())
						{
							var StretchFactor = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
							// Undoes the zoom stretch to get overlay coordinates (Mw); the
							// registration coordinate system then maps these to image coordinates
							// (Me), which are rounded to the pixel M.
							var Mw = M0.MapInv(PointF.Empty, StretchFactor);

							var cs = bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemRegistration;
							var Me = cs.FromOrg(Mw);
							var M = Me.ToPoint();

							var PxUnit = base.UnitSystem[UnitId.PixelSiOnly].Standard;
							var LnUnit = base.UnitSystem[UnitId.Length].Standard;
							var CcUnit = base.UnitSystem[UnitId.ColorChannel].Standard;
							var ReferenceFrame = bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame;

							// Isocross
							caption = "Position" + "\n  isocross [x,y] = " + Mw.Subtract(bmrc_Registrant.IsoCenterReference).ToStringConverter_Point(PxUnit)
                                          + " = " + Mw.Subtract(bmrc_Registrant.IsoCenterReference).ToLength(bmrc_Registrant.BitmapManagedReference.Resolution).ToStringConverter_Point(LnUnit)
											+ "\n  image    [x,y] = " + Me.ToStringConverter_Point(PxUnit) + " = " + Me.ToLength(bmrc_Registrant.BitmapManagedReference.Resolution).ToStringConverter_Point(LnUnit);


							// Image Value
							if (BitmapManaged.Size.ToRectangle().Contains(M))
							{
								// Reads a 1×1 region at M and takes its single pixel.
								var color64 = BitmapManaged.Bitmap64Get(M.ToRectangle(new Size(1, 1)))[0, 0];

								// The selected channel's filter turns the color into one value,
								// which is then formatted in the color-channel unit.
								var valueF = ColorChannel.ToColorFFilter().Invoke(ColorF.FromColor64(color64));
								caption += "\nImage value\n  " + ColorChannel.DisplayName() + " = " + Unit.UnitStringFromSI(valueF, CcUnit);
							}
						}

						ClientControl.ToolTip_Caption = caption;
					}
				}
			}

			catch (Exception exception) { ExceptionRequest(GetType().Name + ".bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove: Exception assigning tool tip.", exception); }
			finally
			{ bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = false; }
		}
	}
}
