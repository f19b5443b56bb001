/*
 * Builds the right-click menu for this dose-from-film object. The menu's items choose how film
 * scans become dose maps: colour mapping, dose range, uniformity and consistency maps, filtering,
 * noise, fiducial detection and the value used outside content regions. One calibration function
 * is read up front from the dependent film calibrations, and it decides the dose unit and which
 * actions can run. Each item's click handler only sets properties or opens a dialog on this
 * object, so the menu holds no state once it closes. In the basic user interface mode the build
 * stops early with a short menu. Any exception during the build is reported through
 * ExceptionRequest, and the items built so far are still returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution, BasicsWinCtrl.IContextMenuStripItemsRef
    {
        /// <summary>
        /// Called each time the menu is opened, so every checked state, enabled state, icon and
        /// label reflects the object's properties at that moment.
        /// </summary>
        public System.Windows.Forms.ToolStripItem[] ContextMenuStripItems(System.Windows.Forms.ToolStripItem sender)
        {
            // Collects the top-level items in display order. It is returned after the catch as
            // well, so a failure part-way gives a shortened menu instead of an empty one.
            var L = new List<ToolStripItem>();

            try
            {
                // Searches the dependencies for film calibration objects. Only when exactly one is
                // found is its CalibrationFunction used, through the Clone() result. With zero or
                // several matches FilmCalibrationFunction stays null, which later disables or
                // short-circuits most dose actions.
                var DependentFilmCalibrations = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
                var FilmCalibrationFunction = (DependentFilmCalibrations.Length == 1) ? (DependentFilmCalibrations[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction : null;
                // Without a calibration the unit falls back to absorbed dose, so the default dose
                // value label can still be formatted.
                var UnitIdForDoseValue = (FilmCalibrationFunction != null) ? FilmCalibrationFunction.UnitId : Basics.UnitId.RadiationAbsorbedDose;
                var unitDose = Basics.UnitSystem.Default[UnitIdForDoseValue];
                // Keeps only frames whose region type is ContentRegion. The array is used only to
                // decide whether the default dose value item is offered.
                var FilmBrsArray = (~Film_.Frames).Filter(brsx => brsx.RegionType == BasicsWinCtrl.BitmapRegionSelector.RegionTypes.ContentRegion);

                // The rebuild item and its separator come first in both interface modes.
                L.Add(RebuiltDoseMapMenuItem());
                L.Add(new ToolStripSeparator());

                // Basic mode returns here. It adds the basic items only when a calibration
                // function exists, so without one the menu holds just the rebuild item and a
                // separator.
                if (BasicsWinCtrl.BaseControl.StartupMode == BasicsWinCtrl.StartupMode.BasicUserInterface)
                {
                    if (FilmCalibrationFunction != null)
                    {
                        L.AddRange(BasicModeContextMenu());
                        L.Add(new ToolStripSeparator());
                    };

                    return L.ToArray();
                }

                // All RGB colour channels. They become a per-channel submenu under colour map
                // types that implement IBitmapColorDoseMapExtension.
                var cc = BasicsWinCtrl.ColorsRGB.All.ToColorChannels();

                // mi dose calculation mode

                var miDoseCalculationMode = DoseMappingMethodMenuItem();
                // One item per available colour map type. Each type is instantiated only to get
                // its icon. The icon keeps full saturation (1) for the current BitmapColorMapType
                // and is faded to 0.1 for the others, so the active choice stands out.
                BitmapColorMapTypes.Convert<System.Type, ToolStripMenuItem>(
                    bcmtx =>
                    {
                        var IconBitmap = (BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap((bcmtx.New() as BasicsWinCtrl.BitmapColorMap).Icon, TreatmentObject.ToolStripMenuItemIconSize),
                            (BitmapColorMapType == bcmtx) ? 1 : 0.1f));

                        // Ordinary colour map types are picked with a single click. Dose map
                        // extension types instead get a submenu with one entry per colour channel.
                        if (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(bcmtx) == false)
                        {
                            return BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconBitmap, bcmtx.DisplayName(), (ss, ee) => BitmapColorMapType = bcmtx, BitmapColorMapType == bcmtx);
                        }
                        else
                        {
                            // The parent item has no click action of its own. Its children set
                            // ColorChannel_CalibrationReference first and then BitmapColorMapType,
                            // so the chosen channel is already in place when the map type changes.
                            // The same 1 versus 0.1 saturation marks the current channel.
                            var mi = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconBitmap, bcmtx.DisplayName());
                            cc.Convert<BasicsWinCtrl.ColorChannel, ToolStripMenuItem>(
                                 ccx =>
                                 BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
                                     BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(ccx.ToIcon(), TreatmentObject.ToolStripMenuItemIconSize),
                                     (ccx== ColorChannel_CalibrationReference) ? 1 : 0.1f), ccx.DisplayName(), (a, b) => { ColorChannel_CalibrationReference = ccx; BitmapColorMapType = bcmtx; })
                                     ).Iterate(tsmix => mi.DropDownItems.Add(tsmix));
                            return mi;
                        }
                    }).Iterate(tsmix => miDoseCalculationMode.DropDownItems.Add(tsmix)); // mi color mapping
                // Separates the colour map choices from the recalibration submenu that follows.
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(miDoseCalculationMode.DropDownItems);

                // mi dose map composite
                var mi0 = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(CalibrationEquationScaledCompositeMode.ToIcon(), TreatmentObject.ToolStripMenuItemIconSize), "Recalibration using reference regions");
                // Enabled only when Valid<CalibrationEquation_LicenseBlock>() returns false. Its
                // submenu of modes is built only in that case, so a disabled item has no children.
                mi0.Enabled = !Basics.WorkerLicense.Valid<CalibrationEquation_LicenseBlock>();
                mi0.ToolTipText = CalibrationEquationScaledCompositeModeToolTipText();
                miDoseCalculationMode.DropDownItems.Add(mi0);
                if (mi0.Enabled == true)
                {
                    CalibrationEquationScaledCompositeModes[] bm = System.Enum.GetValues(typeof(CalibrationEquationScaledCompositeModes)) as CalibrationEquationScaledCompositeModes[];
                    // Lists every enum value whose ToCalibrationEquationType() is non-null and
                    // puts None in front of them. The separator added at index 1 then splits None
                    // from the modes that follow it.
                    bm.Filter(cmx => cmx.ToCalibrationEquationType() != null).Insert(0, CalibrationEquationScaledCompositeModes.None).Convert<CalibrationEquationScaledCompositeModes, ToolStripMenuItem>(cmx => CreateToolStripMenuItem(cmx)).AddTo(mi0);
                    BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi0.DropDownItems,1);                    
                }
                // Closes the recalibration group before the dose range options.
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(miDoseCalculationMode.DropDownItems);

                // mi dose map option
                miDoseCalculationMode.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Auto scale dose range", (ss, ee) => AutoRangeDose = true, AutoRangeDose));
                // rs is captured by the handler below. Changes the handler makes to it, such as
                // the fallbacks, persist across clicks on this menu instance but are not written
                // back unless the dialog is confirmed.
                Basics.IRangeScalar rs = (FilmCalibrationFunction != null) ? RangeDose_UserDef[FilmCalibrationFunction.UnitId.Name] : null;
                miDoseCalculationMode.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("User defined dose range ", (ss, ee) =>
                {
                    // Chooses the dialog's starting range in three steps: the stored range for
                    // this unit, then the largest range given by ToColorRange, then Zero2One. A
                    // null or non-finite value at each step moves on to the next.
                    if (FilmCalibrationFunction != null)
                    {
                        if ((rs == null) || (rs.IsFinite() == false))
                            rs = FilmCalibrationFunction.ToColorRange.ToObjectArray().Max();
                        if ((rs == null) || (rs.IsFinite() == false))
                            rs = Basics.RangeScalar.Zero2One;
                        var dlg = RangeInputDialog(rs, FilmCalibrationFunction.UnitId);

                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            // The range is stored under the unit's Name, so each dose unit keeps
                            // its own user-defined range.
                            if (FilmCalibrationFunction.UnitId != null)
                            {
                                RangeDose_UserDef_[FilmCalibrationFunction.UnitId.Name] = ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.RangeScalarWinCtrl).Value;
                                // Writes go to the RangeDose_UserDef_ field first. The property is
                                // then assigned a Clone of it, so the change passes through the
                                // property's setter and not just the field.
                                RangeDose_UserDef = RangeDose_UserDef_.Clone() as Basics.ArrayOfAnyType<string, Basics.IRangeScalar>;
                            }
                            else 
                            ExceptionRequest(Name + ": " + "Calibration function has no valid unit.");
                        };
                    }
                    else
                       ExceptionRequest(Name + ": " + "Calibration function is not valid.");
                }, !AutoRangeDose));

                // mi dose map option dose from frame
                BasicsWinCtrl.BitmapRegionSelector SelectedFrame = null;
                // With exactly one frame, that frame is used whether or not it is selected.
                // Otherwise the first selected frame is used. If none results, the item below
                // stays disabled.
                if (Film_.IsNotNullOrEmpty())
                        SelectedFrame = (Film_.Frames.LengthSafe() == 1) ? Film_.Frames[0] : (~Film_.Frames).First(brsx => brsx.IsSelected());

                // The icon is the selected frame's shape, or a rectangle when there is none, with
                // a radiation overlay on top.
                var miAutoRangeFrame = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.Overlay(
                    BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(((SelectedFrame != null) ? SelectedFrame.Shape : BasicsWinCtrl.BitmapRegionSelector.Shapes.Rectangle).ToIcon(), TreatmentObject.ToolStripMenuItemIconSize),
                    BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayRadiation, TreatmentObject.ToolStripMenuItemIconSize)),
                    "Scale dose using range of selected frame");

                miAutoRangeFrame.Enabled = (SelectedFrame != null);
                miDoseCalculationMode.DropDownItems.Add(miAutoRangeFrame);
                {
                    // DoseRange is shared by asg and the three handlers below. asg assigns it only
                    // when the calculation succeeds, and each handler checks it for null before
                    // storing anything.
                    Basics.IRangeScalar DoseRange = null;
                    // Computes the dose range of SelectedFrame. Every failure, from an invalid
                    // calibration to a null colour range or an exception, goes to ExceptionRequest
                    // and returns without assigning DoseRange.
                    var asg = new Action(() =>
                    {
                        if (FilmCalibrationFunction.IsNotNullAndValid() == false) { ExceptionRequest("Calibration not valid, unable to calculate dose range."); return; }

                        try
                        {
                            var rx = Film_.RangeColorOf(SelectedFrame);
                            if (rx == null) { ExceptionRequest("Calculation of color range failed."); return; }
                            // Each channel's colour range is mapped through that channel's
                            // calibration function (FromRed, FromGreen, FromBlue). The three dose
                            // ranges are then merged with Max.
                            DoseRange = rx[BasicsWinCtrl.ColorChannel.Red]
                                                    .Map(FilmCalibrationFunction.FromRed.Fct)
                                                    .Max(rx[BasicsWinCtrl.ColorChannel.Green]
                                                    .Map(FilmCalibrationFunction.FromGreen.Fct)
                                                    .Max(rx[BasicsWinCtrl.ColorChannel.Blue]
                                                    .Map(FilmCalibrationFunction.FromBlue.Fct)));
                            // The widening is applied only for positive values. At the default of
                            // 0 the frame's dose range is kept as calculated.
                            if (RangeDose_ScalFromFrameExtensionRelative > 0)
                                DoseRange = DoseRange.WidenRelative(RangeDose_ScalFromFrameExtensionRelative);
                        }
                        catch (System.Exception ec) { ExceptionRequest("Exception calculating color range.", ec); }
                    });

                    // Keeps only the frame's maximum and forces the minimum to 0. For example, a
                    // frame range of 0.4 to 2.1 is stored as 0 to 2.1.
                    miAutoRangeFrame.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RangeMaxOnlyRight, TreatmentObject.ToolStripMenuItemIconSize), "Dose maximum only",
                        (ss, ee) =>
                        {
                            asg();
                            if (DoseRange != null)
                            {
                                DoseRange = new Basics.RangeScalar(0, DoseRange.Max);
                                RangeDose_UserDef_[FilmCalibrationFunction.UnitId.Name] = DoseRange;
                                // CloneSmart is used here where the dialog path above uses Clone.
                                // Both assign a copy through the property so its setter runs.
                                RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
                            };
                        }, false, SelectedFrame != null));
                    // Stores the frame's calculated range unchanged, including any widening.
                    miAutoRangeFrame.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RangeMaximize, TreatmentObject.ToolStripMenuItemIconSize), "Entire dose range",
                        (ss, ee) =>
                        {
                            asg();
                            if (DoseRange != null)
                            {
                                RangeDose_UserDef_[FilmCalibrationFunction.UnitId.Name] = DoseRange;
                                RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
                            };
                        }, false, SelectedFrame != null));
                    // Takes the minimum from the frame and keeps the maximum of the range already
                    // stored for this unit. For example, a frame range of 0.4 to 2.1 with a stored
                    // range of 0 to 3 becomes 0.4 to 3.
                    miAutoRangeFrame.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RangeMinOnlyLeft, TreatmentObject.ToolStripMenuItemIconSize), "Dose minimum only",
                        (ss, ee) =>
                        {
                            asg();
                            if (DoseRange != null)
                            {
                                DoseRange = new Basics.RangeScalar(DoseRange.Min, RangeDose_UserDef_[FilmCalibrationFunction.UnitId.Name].Max);
                                RangeDose_UserDef_[FilmCalibrationFunction.UnitId.Name] = DoseRange;
                                RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
                            };
                        }, false, SelectedFrame != null));
                    BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(miAutoRangeFrame.DropDownItems);
                    // The icon is fully saturated when a positive extension is active and grey
                    // (saturation 0) otherwise. The "0 %" format shows 0.05 as "5 %".
                    var miAdd = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
                        BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RangeInner, TreatmentObject.ToolStripMenuItemIconSize),
                        (float)((RangeDose_ScalFromFrameExtensionRelative > 0) ? 1 : 0)),
                        "Dose range extension (" + RangeDose_ScalFromFrameExtensionRelative.ToString("0 %") + ")");
                    miAdd.ToolTipText = "Calculated dose range across frame is widened by the selected relative amount.";
                    miAutoRangeFrame.DropDownItems.Add(miAdd);
                    // One item per preset fraction. An item is checked only on exact equality with
                    // the current RangeDose_ScalFromFrameExtensionRelative.
                    RangeDose_ScalFromFrameExtensionRelative_PreDef.Convert<double, ToolStripMenuItem>(dx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(dx.ToString("0 %"), (ss, ee) => RangeDose_ScalFromFrameExtensionRelative = dx, RangeDose_ScalFromFrameExtensionRelative == dx)).AddTo(miAdd);
                }
                // Toggles EnforceSameDoseRangeRGB. The item is checked while it is on.
                miDoseCalculationMode.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Enforce same dose range for RGB", (ss, ee) => EnforceSameDoseRangeRGB = !EnforceSameDoseRangeRGB, EnforceSameDoseRangeRGB));

                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(miDoseCalculationMode.DropDownItems);
                // Recomputes the region types that are offered for the film frames.
                miDoseCalculationMode.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Update available region types", (ss, ee) => UpdateFilmFramesRegionTypesAvailable()));

                // The dose calculation submenu is added only after all its children are built.
                L.Add(miDoseCalculationMode);

                // mi uniformity map
                var mi_RelThickness = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap((AssignRelThicknessBitmap) ? Resources.Icons.PreDef.FilmRelThicknessVariable : Resources.Icons.PreDef.FilmRelThicknessConst, TreatmentObject.ToolStripMenuItemIconSize), "Uniformity map");
                // Toggles AssignRelThicknessBitmap. The same flag sets the parent icon the next
                // time the menu opens.
                mi_RelThickness.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Calculate uniformity map (relative thickness)", (ss, ee) => AssignRelThicknessBitmap = !AssignRelThicknessBitmap, AssignRelThicknessBitmap));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_RelThickness.DropDownItems);
                mi_RelThickness.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range", (ss, ee) => AutoRangeRelThickness = true, AutoRangeRelThickness));
                // Enabled only while auto scaling is off. Unlike the dose range, this dialog does
                // not need a calibration function because it works in relative length.
                mi_RelThickness.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("User defined relative thickness range ", (ss, ee) =>
                {
                    var dlg = RangeInputDialog(RangeRelThickness_UserDef, Basics.UnitId.RelativeLength);
                    if (dlg.ShowDialog() == DialogResult.OK)
                        RangeRelThickness_UserDef = ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.RangeScalarWinCtrl).Value;
                }, !AutoRangeRelThickness));
                L.Add(mi_RelThickness);

                // mi consistency map
                var mi_ConsistencyMap = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap((AssignConsistencyBitmap && (BitmapColorMapType_Consistency != null)) ?
                    (BitmapColorMapType_Consistency.New() as BasicsWinCtrl.BitmapColorMap).Icon : Resources.Icons.PreDef.Empty, TreatmentObject.ToolStripMenuItemIconSize), "Consistency map");
                mi_ConsistencyMap.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("None", (ss, ee) => AssignConsistencyBitmap = false, !AssignConsistencyBitmap));
                // Picking a map type also turns the consistency map on. An item is checked only
                // when the map is on and its type is the current one.
                BitmapColorMapTypes_Consistency.Convert<System.Type, ToolStripMenuItem>(bcmtx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap((bcmtx.New() as BasicsWinCtrl.BitmapColorMap).Icon, TreatmentObject.ToolStripMenuItemIconSize), bcmtx.DisplayName(), (ss, ee) =>
                {
                    BitmapColorMapType_Consistency = bcmtx;
                    AssignConsistencyBitmap = true;
                }, (AssignConsistencyBitmap == true) && (BitmapColorMapType_Consistency == bcmtx))).Iterate(tsmix => mi_ConsistencyMap.DropDownItems.Add(tsmix));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_ConsistencyMap.DropDownItems);
                // Decides whether the range dialog below uses relative error or the calibration's
                // dose unit, and which stored range it writes.
                mi_ConsistencyMap.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Relative consistency", (ss, ee) => BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency = !BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency, BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_ConsistencyMap.DropDownItems);
                mi_ConsistencyMap.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Auto scale relative consistency range", (ss, ee) => AutoRangeConsistency = true, AutoRangeConsistency));
                mi_ConsistencyMap.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("User defined relative consistency range ", (ss, ee) =>
                {
                    // The item is enabled only when a calibration function exists, so
                    // FilmCalibrationFunction.UnitId is read only in that case. The result goes to
                    // RangeConsistencyRelative_UserDef or RangeConsistency_UserDef depending on
                    // RelativeConsistency.
                    var dlg = RangeInputDialog(RangeConsistency_UserDef, (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency) ? Basics.UnitId.RelativeError : FilmCalibrationFunction.UnitId);
                    if (dlg.ShowDialog() == DialogResult.OK)
                        if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency == true)
                            RangeConsistencyRelative_UserDef = ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.RangeScalarWinCtrl).Value;
                        else
                            RangeConsistency_UserDef = ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.RangeScalarWinCtrl).Value;
                }, (AutoRangeConsistency == false) && (FilmCalibrationFunction != null)));
                L.Add(mi_ConsistencyMap);

                // mi noise and filter
                var IconRGBYW = BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.ColorBlocksRGBYW, TreatmentObject.ToolStripMenuItemIconSize), 0);

                // A single list of available filters is shared by the pre-map, uniformity map and
                // dose map submenus.
                var FiltersAvailable = BitmapConvolutionsAvailable();
                // bit0 is the pre-map filter actually in effect. When
                // BitmapFConvolutionPreMapSameAsCalibration is set, it is the first dependency's
                // filter if that dependency implements IBitmapFConvolutionRef, and null otherwise.
                // Here the first dependency is used even when several were found.
                BasicsWinCtrl.IBitmapFConvolution bit0 = BitmapFConvolutionPreMap;
                if (BitmapFConvolutionPreMapSameAsCalibration == true) 
                    bit0 = (DependentFilmCalibrations.LengthSafe() > 0) && (DependentFilmCalibrations[0].Obj is BasicsWinCtrl.IBitmapFConvolutionRef) ?
                            (DependentFilmCalibrations[0].Obj as BasicsWinCtrl.IBitmapFConvolutionRef).BitmapFConvolution : null;
                Image FilterIconComposite = null;
                // Counts the active filter stages, 0 to 3: pre-map, relative thickness and
                // post-map. The count selects how the Filtering icon is composed.
                var PotentialUnits = ((bit0 != null) ? 1 : 0) + (BitmapFConvolutionRelThickness != null ? 1 : 0) + (BitmapFConvolutionPostMap != null ? 1 : 0);
                switch (PotentialUnits)
                {
                    // No stage active: the grey colour-block icon.
                    case 0:
                        FilterIconComposite = IconRGBYW;
                        break;
                    // Exactly one stage active: that filter's icon with an arrow overlay marking
                    // its stage. Prior marks pre-map, middle blue marks relative thickness and
                    // after marks post-map.
                    case 1:
                        if (bit0 != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(bit0.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                                                                                                BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowPrior, TreatmentObject.ToolStripMenuItemIconSize));
                        else if (BitmapFConvolutionRelThickness != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(BitmapFConvolutionRelThickness.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                                                                                                BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowMiddleBlue, TreatmentObject.ToolStripMenuItemIconSize));
                        else if (BitmapFConvolutionPostMap != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(BitmapFConvolutionPostMap.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                                                                                                BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowAfter, TreatmentObject.ToolStripMenuItemIconSize));
                        break;
                    // Two or three stages: a half-saturated colour-block icon with one arrow
                    // overlay per active stage. For example, pre-map plus post-map stacks the
                    // after arrow and then the prior arrow.
                    default:

                        FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.ColorBlocksRGBYW, TreatmentObject.ToolStripMenuItemIconSize), 0.5f);
                        if (BitmapFConvolutionPostMap != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(FilterIconComposite, BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowAfter, TreatmentObject.ToolStripMenuItemIconSize));
                        if (BitmapFConvolutionRelThickness != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(FilterIconComposite, BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowMiddleBlue, TreatmentObject.ToolStripMenuItemIconSize));
                        if (bit0 != null)
                            FilterIconComposite = BasicsWinCtrl.DrawingFormsExtensions.Overlay(FilterIconComposite, BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.OverlayArrowPrior, TreatmentObject.ToolStripMenuItemIconSize));
                        break;
                }
                var mi_Filtering = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(FilterIconComposite, "Filtering");

                // pre map
                var FilterIconPreMap = (BitmapFConvolutionPreMapSameAsCalibration == true) ? BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.CalibrationEquationWithPoints, TreatmentObject.ToolStripMenuItemIconSize) :
                    ((BitmapFConvolutionPreMap != null) ? BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(BitmapFConvolutionPreMap.Icon, TreatmentObject.ToolStripMenuItemIconSize) : IconRGBYW);
                // The icon shows the calibration icon when the calibration filter is used, the
                // chosen filter's icon when one is set, and the grey blocks otherwise.
                var mi_PreFiltering = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(FilterIconPreMap, "Scanned image");
                // None clears both the explicit filter and the use-calibration flag, and is
                // checked only when both are off.
                mi_PreFiltering.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconRGBYW, "None", (ss, ee) => { BitmapFConvolutionPreMap = null; BitmapFConvolutionPreMapSameAsCalibration = false; }, (BitmapFConvolutionPreMap == null) && (BitmapFConvolutionPreMapSameAsCalibration == false)));
                // Toggles reuse of the calibration's filter. Choosing a specific filter below
                // clears this flag again.
                mi_PreFiltering.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.CalibrationEquationWithPoints, TreatmentObject.ToolStripMenuItemIconSize),
                                    "Use calibration filter", (ss, ee) => BitmapFConvolutionPreMapSameAsCalibration = !BitmapFConvolutionPreMapSameAsCalibration, BitmapFConvolutionPreMapSameAsCalibration));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_PreFiltering.DropDownItems);
                // Checked marks compare against bit0, the filter in effect, so while the
                // calibration filter is in use an equal entry in the list is marked too.
                FiltersAvailable.Convert<BasicsWinCtrl.IBitmapFConvolution, ToolStripMenuItem>(bcx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(bcx.Icon, TreatmentObject.ToolStripMenuItemIconSize), bcx.Name,
                    (ss, ee) =>
                    {
                        BitmapFConvolutionPreMap = bcx;
                        BitmapFConvolutionPreMapSameAsCalibration = false;
                    }, bcx.CompareTo(bit0) == 0)).AddTo(mi_PreFiltering);
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_PreFiltering.DropDownItems);
                mi_Filtering.DropDownItems.Add(mi_PreFiltering);


                // rel thickness
                var mi_RelThicknessFiltering = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew((BitmapFConvolutionRelThickness != null) ? BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(BitmapFConvolutionRelThickness.Icon, TreatmentObject.ToolStripMenuItemIconSize) : IconRGBYW, "Uniformity map");
                // None removes the uniformity map filter.
                mi_RelThicknessFiltering.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconRGBYW, "None", (ss, ee) => BitmapFConvolutionRelThickness = null, BitmapFConvolutionRelThickness == null));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_RelThicknessFiltering.DropDownItems);
                // Selecting a filter assigns that IBitmapFConvolution object to
                // BitmapFConvolutionRelThickness. An item is checked when it compares equal to the
                // current filter.
                FiltersAvailable.Convert<BasicsWinCtrl.IBitmapFConvolution, ToolStripMenuItem>(bcx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(bcx.Icon, TreatmentObject.ToolStripMenuItemIconSize), bcx.Name,
                    (ss, ee) => BitmapFConvolutionRelThickness = bcx, bcx.CompareTo(BitmapFConvolutionRelThickness) == 0)).AddTo(mi_RelThicknessFiltering);
                mi_Filtering.DropDownItems.Add(mi_RelThicknessFiltering);

                // post map
                var mi_PostFiltering = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew((BitmapFConvolutionPostMap != null) ? BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(BitmapFConvolutionPostMap.Icon, TreatmentObject.ToolStripMenuItemIconSize) : IconRGBYW, "Dose map");
                // None removes the dose map filter.
                mi_PostFiltering.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconRGBYW, "None", (ss, ee) => BitmapFConvolutionPostMap = null, BitmapFConvolutionPostMap == null));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_PostFiltering.DropDownItems);
                // The same list and CompareTo check, applied to the post-map stage.
                FiltersAvailable.Convert<BasicsWinCtrl.IBitmapFConvolution, ToolStripMenuItem>(bcx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(bcx.Icon, TreatmentObject.ToolStripMenuItemIconSize), bcx.Name,
                    (ss, ee) => BitmapFConvolutionPostMap = bcx, bcx.CompareTo(BitmapFConvolutionPostMap) == 0)).AddTo(mi_PostFiltering);
                mi_Filtering.DropDownItems.Add(mi_PostFiltering);

                // "No filtering" is offered only when at least one stage is active. It resets all
                // three stages and the use-calibration flag in one click.
                if (!((bit0 == null)
                    && (BitmapFConvolutionRelThickness == null)
                    && (BitmapFConvolutionPostMap == null)))
                {
                    BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_Filtering.DropDownItems);
                    mi_Filtering.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("No filtering", (ss, ee) => { BitmapFConvolutionPreMap = null; BitmapFConvolutionPreMapSameAsCalibration = false; BitmapFConvolutionPostMap = null; BitmapFConvolutionRelThickness = null; }));
                }

                L.Add(mi_Filtering);


                // mi lateral correction
                L.Add(LateralCorrectionMenuItem());

                // mi noise control button to be shown
                if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
                {
                    // mi noise and filter
                    var IconBitmapNoNoise = BasicsWinCtrl.DrawingFormsExtensions.Overlay(BasicsWinCtrl.DrawingFormsExtensions.TransformSaturation(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.Noise2, TreatmentObject.ToolStripMenuItemIconSize), 0),
                    BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.No, TreatmentObject.ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft);
                    // This submenu exists only when Control alone was held as the menu opened. The
                    // exact comparison means Ctrl+Shift does not show it.
                    var mi_Noise = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew((BitmapNoisePreMap != null) ? BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(BitmapNoisePreMap.Icon, TreatmentObject.ToolStripMenuItemIconSize) : IconBitmapNoNoise, "Noise");
                    mi_Noise.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(IconBitmapNoNoise, "None", (ss, ee) => BitmapNoisePreMap = null, BitmapNoisePreMap == null));
                    BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_Noise.DropDownItems);
                    // One item per predefined Gaussian noise setting. An item is checked when it
                    // compares equal to the current BitmapNoisePreMap.
                    BitmapNoise_PreDef.Convert<BasicsWinCtrl.BitmapColorMapGaussianNoise, ToolStripMenuItem>(bnx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(bnx.Icon, TreatmentObject.ToolStripMenuItemIconSize), bnx.Name,
                        (ss, ee) => BitmapNoisePreMap = bnx,
                        (bnx.CompareTo(BitmapNoisePreMap) == 0), true, "Noise applied prior to dose mapping.\nSetting is not save with object.")).AddTo(mi_Noise);
                    L.Add(mi_Noise);
                }

                // mi point detection
                var mi_PointDetection = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.Overlay(
                    BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RegistrationTemplate, TreatmentObject.ToolStripMenuItemIconSize),
                    BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.New1Blue, TreatmentObject.ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft), "Fiducial detection");
                // Added to the list before its children are filled. Items added afterwards still
                // appear because the list holds the item itself.
                L.Add(mi_PointDetection);
                // The label names the template's bitmap type only when a registration template is
                // assigned.
                mi_PointDetection.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.Overlay(
                     BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.RegistrationTemplate, TreatmentObject.ToolStripMenuItemIconSize),
                     BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.New1Blue, TreatmentObject.ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft), "Detect fiducials" + ((BitmapRegistrationTemplate != null) ? " at '" + BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName() + "' now" : ""),
                     (ss, ee) =>
                     {
                         // With no template assigned, the default template for the content bitmap
                         // is assigned and reported before detection runs. The item is enabled
                         // only if a template or that default exists.
                         if (BitmapRegistrationTemplate == null)
                         {
                             BitmapRegistrationTemplate = BitmapRegistrationTemplate_Default[BasicsWinCtrl.BitmapTypes.ContentBitmap];
                             ProgressStatusRequest("Default registration template '" + BitmapRegistrationTemplate_Default[BasicsWinCtrl.BitmapTypes.ContentBitmap]?.ToString() + "' assigned.");
                         }

                         DetectFiducials();
                     }, false, BitmapRegistrationTemplate != null || BitmapRegistrationTemplate_Default[BasicsWinCtrl.BitmapTypes.ContentBitmap]!=null, (BitmapRegistrationTemplate != null) ? "Detects fiducials using '" + BitmapRegistrationTemplate.Name + "' at '"+BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName()+"' image."
                        : ((BitmapRegistrationTemplate_Default[BasicsWinCtrl.BitmapTypes.ContentBitmap] != null) ? "Detects fiducials using '" + BitmapRegistrationTemplate_Default[BasicsWinCtrl.BitmapTypes.ContentBitmap].Name + "' (default) at '"+ BasicsWinCtrl.BitmapTypes.ContentBitmap.DisplayName() + "' image."
                        : "Detects fiducials (no registration template assigned)")
                        + "\nTo edit registration template use '" + typeof(BasicsWinCtrl.BitmapManagedTool_BitmapPointSelector).DisplayName() + "' of Image viewer and editor tool."));
                // Known templates are offered only when at least one exists. Picking one assigns a
                // CloneSmart copy and immediately runs fiducial detection.
                if (BasicsWinCtrl.RegistrationTemplate.KnownTemplates.Length > 0)
                {
                    BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_PointDetection.DropDownItems);

                    BasicsWinCtrl.RegistrationTemplate.KnownTemplates.Objects.Convert<BasicsWinCtrl.RegistrationTemplate, ToolStripMenuItem>(
                        rtx => BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(rtx.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), rtx.Name,
                            (ss, ee) =>
                            {
                                // The check mark uses SameAs against the current template, so it
                                // appears even though a copy was stored.
                                BitmapRegistrationTemplate = rtx.CloneSmart();
                                DetectFiducials();
                            }
                            , BitmapRegistrationTemplate != null && rtx.SameAs(BitmapRegistrationTemplate))).AddTo(mi_PointDetection);
                }

                BasicsWinCtrl.DrawingFormsExtensions.SeparatorAdd(mi_PointDetection.DropDownItems);
                // Always enabled. It removes fiducials in every image the object holds.
                mi_PointDetection.DropDownItems.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.DrawingFormsExtensions.ToBitmap(Resources.Icons.PreDef.DeleteRed, TreatmentObject.ToolStripMenuItemIconSize), "Delete fiducials in all images",
                     (ss, ee) => DeleteFiducials(true), false, true, "Deletes all fiducials in all imnages - film, dose, uniformity and consistency map."));
                BasicsWinCtrl.DrawingFormsExtensions.SeparatorRemoveAllOdds(mi_PointDetection.DropDownItems);

                // The default dose value item is offered only when at least one content-region
                // frame exists.
                if (FilmBrsArray.LengthSafe() > 0)
                {
                    // ValueDoseOutOfRegion is kept in SI and shown in unitDose, which is the
                    // calibration's unit or absorbed dose when there is no calibration.
                    var miBackgroundValue = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(BasicsWinCtrl.BitmapRegionSelectorExtensions.ToIconBitmap(BasicsWinCtrl.BitmapRegionSelector.RegionTypes.ContentRegion, TreatmentObject.ToolStripMenuItemIconSize),
                        "Default dose value (" + Basics.Unit.UnitStringFromSI(ValueDoseOutOfRegion, unitDose) + ")", (ss, ee) =>
                        {
                            if (FilmCalibrationFunction != null)
                            {
                                // The dialog is seeded with the stored dose range for the
                                // calibration unit and with the current default value.
                                var dlg = ValueDoseOutOfRegionInputDialog(RangeDose_UserDef[FilmCalibrationFunction.UnitId.Name], FilmCalibrationFunction.UnitId);
                                dlg.Text = Basics.ClassExtensions.CapitalizeFirst(BasicsWinCtrl.BitmapRegionSelectorExtensions.DisplayName(BasicsWinCtrl.BitmapRegionSelector.RegionTypes.ContentRegion)) + " default value";
                                ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.UnitNumberWinCtrl).Value = ValueDoseOutOfRegion;

                                // The new value is assigned and UpdateData runs only when it
                                // differs. Otherwise only an "unchanged" status is reported.
                                if (dlg.ShowDialog() == DialogResult.OK)
                                    if (ValueDoseOutOfRegion != ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.UnitNumberWinCtrl).Value)
                                    {
                                        ValueDoseOutOfRegion = ((dlg.ClientControl as BasicsWinCtrl.InputWinCtrl).ClientControl as BasicsWinCtrl.UnitNumberWinCtrl).Value;
                                        ProgressStatusRequest("Default dose value = " + Basics.Unit.UnitStringFromSI(ValueDoseOutOfRegion, unitDose) + " assigned.");
                                        UpdateData();// effect of the new content value to dose map immediatelly visible
                                    }
                                    else
                                        ProgressStatusRequest("Default dose value = " + Basics.Unit.UnitStringFromSI(ValueDoseOutOfRegion, unitDose) + " unchanged.");
                            }
                            else
                                 ExceptionRequest(Name + ": " + "Calibration function is not valid.");
                        });
                    L.Add(miBackgroundValue);
                }
            }
            catch (System.Exception ec)
            {
                // Reports the failure with the runtime type name. Execution then falls through to
                // return whatever items were added before the exception.
                ExceptionRequest(GetType().Name + ".ContextMenuStripItems: Exception generating tool strip menu items.", ec);
            }

            return L.ToArray();
        }

    }
}
