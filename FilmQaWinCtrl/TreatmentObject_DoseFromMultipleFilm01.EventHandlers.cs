/*
 * Event handlers for a treatment object that combines several film bitmaps. They react to changes
 * in bitmap selection, dependencies, fiducials, the film bitmap list, frames and registration
 * templates. Each handler either pushes state outward (the global registration template bitmap
 * type, a status message, a forwarded RegistrationTemplateChanged event) or rebuilds data through
 * UpdateFrameUnitId, UpdateData, UpdateFrames or by reassigning Film. Boolean *_Active flags are
 * set before the work and cleared in finally, so a nested call becomes a no-op. Two handlers share
 * the same selection flag. Exceptions are reported through ExceptionRequest except in
 * Film_FramesChanged, where they propagate.
 */
#region Using directives

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Security.Permissions;

using Basics;
using BasicsWinCtrl;
using Numerics;
using FilmQaWinCtrl;

using T = FilmQaWinCtrl.TreatmentObject_DoseFromMultipleFilm01;

#endregion

namespace FilmQaWinCtrl
{
  public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution
  {
    #region Construction

    #region  Bitmap selection changed

    private void this_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
    {
      // Only the treatment object currently selected in its parent case may change the global
      // registration template type, so every other object ignores the event.
      if (ReferenceEquals(ParentCase, null) || ParentCase.SelectedTreatmentObject != this)
        return;

      // The flag blocks re-entry if changing the template type raises selection events back here.
      // ParentCase_SelectedIndexChange sets the same flag, so while either handler runs the other
      // returns at once.
      if (this_BitmapManagedSelectedIndexChanged_Active)
        return;
      this_BitmapManagedSelectedIndexChanged_Active = true;

      try
      {   //  Set bitmap type and assign registration bitmap
        int ix = this.BitmapManagedSelectedIndex;
        // An index of -1 (no selection) or one past the end of the array is ignored.
        if (0 <= ix && ix < BitmapManagedArray.Length)
        {   //  Identify the registration template type and assign it to the registration template collection
          BitmapManaged bmxSelected = BitmapManagedArray[ix];

          // The lists are checked in the order Film_, Dose_, RelThickness_, Consistency_, so a
          // bitmap found in several lists takes the type of the first match. A null list counts as
          // not found through ?? -1. For example, a bitmap present only in Dose_ yields
          // BitmapTypes.Dose.
          BitmapTypes bmt = (Film_?.IndexOf(bmxSelected) ?? -1) >= 0 ? BitmapTypes.Scan
            : (Dose_?.IndexOf(bmxSelected) ?? -1) >= 0 ? BitmapTypes.Dose
            : (RelThickness_?.IndexOf(bmxSelected) ?? -1) >= 0 ? BitmapTypes.Thickness
            : (Consistency_?.IndexOf(bmxSelected) ?? -1) >= 0 ? BitmapTypes.Consistency
            : (BitmapTypes)(-1);

          // (BitmapTypes)(-1) marks a bitmap that is in none of the lists, and in that case the
          // current template type is left unchanged.
          if (bmt != (BitmapTypes)(-1))
            BasicsWinCtrl.RegistrationTemplateColl.CurrentRegistrationTemplateBitmapType = bmt;
        }
      }

      catch (Exception exc)
      {
        ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.", exc);
      }

      finally
      {   //  Always run these statements
        this_BitmapManagedSelectedIndexChanged_Active = false;
      }
    }

    #endregion
    #region Event handling

    private void this_DependenceChanged(object sender, EventArgs e)
    {
      try
      {
        // The frame unit id is refreshed before the data is rebuilt. If either call throws, the
        // exception is reported and the remaining step is skipped.
        UpdateFrameUnitId();

        UpdateData();
      }

      catch (Exception exc)
      {
        ExceptionRequest(GetType().Name + ".this_DependenceChanged: Exception updating dependencies", exc);
      }
    }

    private void ParentCase_SelectedIndexChange(object sender, EventArgs e)
    {
      if (ReferenceEquals(ParentCase, null) || ParentCase.SelectedTreatmentObject != this)
        return;

      if (this_BitmapManagedSelectedIndexChanged_Active)
        return;
      this_BitmapManagedSelectedIndexChanged_Active = true;

      try
      {
      }

      catch (Exception exc)
      {
        ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.", exc);
      }

      finally
      {   //  Always run these statements
        this_BitmapManagedSelectedIndexChanged_Active = false;
      }
    }
    #endregion
    #region Fiducial auto disable

    private void Film_FiducialsChanged(object sender, EventArgs e)
    {
      if (DeleteFiducialsActive || AssignFiducialsActive || DetectFiducialsActive || SetObjectDataActive)
        return;               //  don't disable fiducial detection if set automatically

      BitmapManaged bmx = sender as BitmapManaged;
      // FilmIx is -1 when the sender is not one of the film bitmaps, and that skips the assignment
      // below.
      int FilmIx = Film_.IndexOf(sender as BitmapManaged);

      // A hand edit that leaves no fiducials does not trigger any assignment.
      if (bmx.IsNotNullOrEmpty() && bmx.Fiducials.Length > 0 && FilmIx >= 0)
      {

        // Passes a copy (~) of the current fiducials to AssignFiducials, the call that records
        // them as assigned by hand, and then reports how many there are.
        AssignFiducials(FilmIx, ~bmx.Fiducials, BitmapTypes.Scan);
        // The noun is pluralised from the count, so 1 gives "1 fiducial" and 3 gives "3
        // fiducials".
        ProgressStatusRequest(Name + ": Fiducial auto detection disabled, " + bmx.Fiducials.Length.ToLongString() + " fiducial" + (bmx.Fiducials.Length == 1 ? "" : "s") + " assigned.");
      }
    }

    #endregion
    #region Update calibration when glass backgrounds change

    private void Film_BitmapChanged(object sender, EventArgs e)
    {
      // The flag turns any nested call into a no-op, for example one raised while Film is
      // reassigned below.
      if (Film_BitmapChangedActive)
        return;
      try
      {
        Film_BitmapChangedActive = true;

        //  Count the empty bitmaps, there should be either zero or one
        switch (Film_.Count(bmx => bmx.IsEmpty))
        {
          // If no empty bitmap remains, a new empty placeholder is appended when
          // AutoAddEmptyBitmap is set; otherwise the data is simply rebuilt.
          case 0:
            {   //  New bitmap replacing an empty or being added
              if (AutoAddEmptyBitmap)
              {
                BitmapManaged bmxEmptyGlass = BitmapManaged.New();
                if (sender is BitmapManaged)
                {
                  // The placeholder copies the sender's selected frame region, or its first frame
                  // if none is selected.
                  if ((sender as BitmapManaged).Frames.Length > 0)
                  {
                    // First (Basics) returns null when no frame is selected, so the Frames[0]
                    // fallback below is used in that case.
                    BitmapRegionSelector brsSenderEmptyGlass = (sender as BitmapManaged).Frames.First(brsx => brsx.IsSelected());
                    if (brsSenderEmptyGlass == null)
                      brsSenderEmptyGlass = (sender as BitmapManaged).Frames[0];
                    bmxEmptyGlass.Frames = new BitmapRegionSelector[] { brsSenderEmptyGlass };
                  }
                }
                BitmapManaged[] bmvArray = Film.Filter(bmx => bmx.IsNotNullOrEmpty());
                // A lone film whose name starts with txt_Film_Name is renamed "#1" first. The
                // placeholder is then numbered one past the film count, so two films give "#3".
                if (bmvArray.Length == 1 && bmvArray[0].Name.StartsWith(txt_Film_Name))
                  bmvArray[0].Name = txt_Film_Name + " #1";
                bmxEmptyGlass.Name = txt_Film_Name + " #" + (bmvArray.LengthSafe() + 1).ToString();

                // The empty placeholder always ends up last in the list.
                Film = bmvArray.Append(bmxEmptyGlass);
              }
              else
                UpdateData();
            }
            break;
          case 1:
            {   //  Normal "single empty background image" mode
            }
            break;
          default:
            {   //  Multiple empty backgrounds
              if (AutoAddEmptyBitmap)
              {
                // Only the first empty bitmap is kept and moved to the end, and the other empties
                // are dropped. Non-empty bitmaps keep their order.
                BitmapManaged bmx = Film_.First(bmx1 => bmx1.IsEmpty);
                Film = Film.Filter(bmx2 => bmx2.IsNotNullOrEmpty()).Append(bmx);
              }
            }
            break;
        }
      }
      catch (Exception exc)
      {
        ExceptionRequest("TreatmentObject_FilmCalibrationFromMultipleBitmap.Film_BitmapChanged: Exception managing bitmaps.", exc);
      }
      finally
      {
        Film_BitmapChangedActive = false;
      }

    }

    #endregion
    #region Frame unit identification

    //  Implements ITreatmentObject_DoseDistribution

    private void Film_FramesChanged(object sender, EventArgs e)
    {
      // The flag stops UpdateFrames from re-entering if its frame changes raise this event again.
      // There is no catch, so exceptions reach the code that raised the event.
      if (Film_FramesChanged_Active)
        return;
      Film_FramesChanged_Active = true;

      try
      {
        UpdateFrames();
      }
      finally
      {
        Film_FramesChanged_Active = false;
      }
    }

    #endregion
    #region RegistrationTemplateChanged

    //  Implements ITreatmentObject_DoseDistribution
    private void Film_RegistrationTemplateChanged(object sender, EventArgs e)
    {
      // The event is re-raised with this object as the sender, so subscribers see the treatment
      // object rather than the film bitmap.
      if (!ReferenceEquals(RegistrationTemplateChanged, null))
        RegistrationTemplateChanged(this, EventArgs.Empty);
    }

    #endregion
    #endregion
  }
}
