/*
 * Builds the context menu of a hyper scan dose object as a list of top-level items, most of them
 * submenus, in the order they are shown: rebuild, dose mapping, uniformity, consistency, filtering
 * and fiducials. Each entry comes from BaseControl.ToolStripMenuItemNew with a click handler and,
 * where given, a flag taken from the object's current settings, so the menu mirrors the object's
 * state each time it is built. Lists of choices are generated from enum values or type lists and
 * appended with Convert and AddTo.
 */
using Basics;
using BasicsWinCtrl;
using Resources;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  public partial class TreatmentObject_DoseFromFilmHyperScan
  {
    #region IContextMenuStripItemsRef

    /// <summary>
    /// The object's menu, built from the reference menu items: rebuild, dose mapping with the
    /// recalibration modes, uniformity and consistency maps, filtering and fiducial detection. An
    /// exception while building is reported and the items added so far are returned.
    /// </summary>
    public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
    {
      // Declared outside the try block, so the items added before an exception are still returned.
      var L = new List<ToolStripItem>();
      try
      {
        // The rebuild item stands alone above a separator, apart from the mapping submenus.
        L.Add(BaseControl.ToolStripMenuItemNew(IconRebuilt.ToBitmap(ToolStripMenuItemIconSize), "Rebuilt data", CompleteData_Click));
        L.Add(new ToolStripSeparator());

        // Dose mapping; the recalibration modes are offered under the same condition as in the
        // single scan dose map.
        var mi_Dose = BaseControl.ToolStripMenuItemNew(Icons.PreDef.OverlayRadiation.ToBitmap(ToolStripMenuItemIconSize), "Dose mapping");
        var mi_Recalibration = BaseControl.ToolStripMenuItemNew(CalibrationEquationScaledCompositeMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Recalibration using reference regions");
        // The recalibration submenu is enabled only when the license check for
        // CalibrationEquation_LicenseBlock returns false.
        mi_Recalibration.Enabled = !WorkerLicense.Valid<CalibrationEquation_LicenseBlock>();
        // Mode items are created only when the submenu is enabled; otherwise it appears as an
        // empty, greyed entry.
        if (mi_Recalibration.Enabled)
          (Enum.GetValues(typeof(CalibrationEquationScaledCompositeModes)) as CalibrationEquationScaledCompositeModes[]).Convert(cmx => CalibrationEquationScaledCompositeMode_Item(cmx)).AddTo(mi_Recalibration);
        mi_Dose.DropDownItems.Add(mi_Recalibration);
        mi_Dose.DropDownItems.SeparatorAdd();
        // The third argument is the current setting, here AutoRangeDose; the next item uses
        // EnforceSameDoseRangeRGB the same way.
        mi_Dose.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale dose range", AutoRangeDose_Click, AutoRangeDose));
        mi_Dose.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Enforce same dose range for RGB", Dose_EnforceRGBEqu_Click, EnforceSameDoseRangeRGB));
        L.Add(mi_Dose);

        // Uniformity map
        var mi_RelThickness = BaseControl.ToolStripMenuItemNew((AssignRelThicknessBitmap ? Icons.PreDef.FilmRelThicknessVariable : Icons.PreDef.FilmRelThicknessConst).ToBitmap(ToolStripMenuItemIconSize), "Uniformity map");
        mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Calculate uniformity map (relative thickness)", BitmapRelativeThickness_Click, AssignRelThicknessBitmap));
        mi_RelThickness.DropDownItems.SeparatorAdd();
        // These two items get AutoRangeRelThickness and its negation, so exactly one of them
        // carries the flag.
        mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range", BitmapRelativeThickness_AutoRange_Click, AutoRangeRelThickness));
        mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("User defined relative thickness range", BitmapRelativeThickness_RangeUserDef_Click, !AutoRangeRelThickness));
        L.Add(mi_RelThickness);

        // Consistency map
        var mi_Consistency = BaseControl.ToolStripMenuItemNew("Consistency map");
        // "None" is flagged when AssignConsistencyBitmap is false; one item per entry of
        // BitmapColorMapTypes_Consistency follows it.
        mi_Consistency.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("None", BitmapConsistency_Click, !AssignConsistencyBitmap));
        BitmapColorMapTypes_Consistency.Convert(bcmtx => BitmapConsistencyType_Item(bcmtx)).AddTo(mi_Consistency);
        mi_Consistency.DropDownItems.SeparatorAdd();
        mi_Consistency.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale consistency range", BitmapConsistency_AutoRange_Click, AutoRangeConsistency));
        L.Add(mi_Consistency);

        // Filtering of the scanned image, the uniformity map and the dose map
        var mi_Filtering = BaseControl.ToolStripMenuItemNew("Filtering");
        var mi_Pre = BaseControl.ToolStripMenuItemNew("Scanned image");
        // "None" is flagged when no filter is set for the scanned image (BitmapFilterPreMap is
        // null); the filter list after the separator comes from
        // BitmapManagedTool_BitmapFilter.BitmapFilters.
        mi_Pre.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("None", BitmapFilter_Pre_None_Click, BitmapFilterPreMap == null));
        mi_Pre.DropDownItems.SeparatorAdd();
        (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BitmapFilter_Pre_Item(bfx)).AddTo(mi_Pre);
        mi_Filtering.DropDownItems.Add(mi_Pre);
        var mi_RelThicknessFilter = BaseControl.ToolStripMenuItemNew("Uniformity map");
        // Same pattern as the scanned image submenu, keyed on BitmapFilterRelThickness.
        mi_RelThicknessFilter.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("None", BitmapFilter_RelThickness_None_Click, BitmapFilterRelThickness == null));
        mi_RelThicknessFilter.DropDownItems.SeparatorAdd();
        (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BitmapFilter_RelThickness_Item(bfx)).AddTo(mi_RelThicknessFilter);
        mi_Filtering.DropDownItems.Add(mi_RelThicknessFilter);
        var mi_Post = BaseControl.ToolStripMenuItemNew("Dose map");
        // Same pattern again, keyed on BitmapFilterPostMap.
        mi_Post.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("None", BitmapFilter_Post_None_Click, BitmapFilterPostMap == null));
        mi_Post.DropDownItems.SeparatorAdd();
        (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BitmapFilter_Post_Item(bfx)).AddTo(mi_Post);
        mi_Filtering.DropDownItems.Add(mi_Post);
        mi_Filtering.DropDownItems.SeparatorAdd();
        mi_Filtering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("No filtering", BitmapFilter_None_Click));
        L.Add(mi_Filtering);

        // Fiducial detection and registration templates
        var mi_Fiducials = BaseControl.ToolStripMenuItemNew(Icons.PreDef.RegistrationTemplate.ToBitmap(ToolStripMenuItemIconSize), "Fiducial detection");
        mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Detect fiducials now", DetectFiducialsNow_Click));
        mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Detect fiducials automatically", DetectFiducials_Click, AutoDetectFiducials));
        mi_Fiducials.DropDownItems.SeparatorAdd();
        // One detection item per entry of BitmapTypeValues.
        BitmapTypeValues.Convert(btx => DetectFiducials_BitmapType_Item(btx)).AddTo(mi_Fiducials);
        mi_Fiducials.DropDownItems.SeparatorAdd();
        // Each submenu item's lambda captures its own btx, so clicking it passes that bitmap type
        // to ApplyRegistrationTemplate; the text is its display name with the first letter
        // capitalized.
        mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Apply registration template of the collection",
          BitmapTypeValues.Convert(btx => (ToolStripItem)BaseControl.ToolStripMenuItemNew(btx.DisplayName().CapitalizeFirst(), (ss, ee) => ApplyRegistrationTemplate(btx)))));
        mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Use registration templates as defaults", CopyRegistrationTemplates_Click));
        mi_Fiducials.DropDownItems.SeparatorAdd();
        // The delete item comes last, behind its own separator.
        mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Delete fiducials in all images", DeleteFiducials_Click));
        L.Add(mi_Fiducials);
      }
      catch (Exception ex)
      {
        // The exception is reported with the type name as context and not rethrown, so a partial
        // menu is still shown.
        ExceptionRequest(GetType().Name + ".ContextMenuStripItems: Exception generating tool strip menu items.", ex);
      }
      return L.ToArray();
    }

    #endregion IContextMenuStripItemsRef
  }
}
