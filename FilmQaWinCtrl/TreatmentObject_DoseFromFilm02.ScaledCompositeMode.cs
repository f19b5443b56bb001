/*
 * Stores the calibration equation's scaled-composite mode. Setting it coerces the value, saves it
 * as the default, refreshes region types and frames, recomputes data when valid, then raises a
 * change event.
 */
using System;

using Basics;

namespace FilmQaWinCtrl
{
    public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution
    {
        #region Event Handling

        public event EventHandler CalibrationEquationScaledCompositeModeChanged;
        #endregion

        #region Dynamic properties

        public CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode
        {
            set
            {
                // A true license check or an undefined enum value both become None, so the steps
                // below only see defined modes.
                if (WorkerLicense.Valid<CalibrationEquation_LicenseBlock>() || !Enum.IsDefined(typeof(CalibrationEquationScaledCompositeModes), value)) value = CalibrationEquationScaledCompositeModes.None;

                // An unchanged value returns here, skipping the refreshes and the event.
                if (CalibrationEquationScaledCompositeMode_ == value) return;

                CalibrationEquationScaledCompositeMode_ = value;
                CalibrationEquationScaledCompositeModeDefault = value;

                UpdateFilmFramesRegionTypesAvailable();

                UpdateFrames();

                // Data is recomputed only when IsValid holds, but frames are updated either way.
                if (IsValid) UpdateData();

                if (CalibrationEquationScaledCompositeModeChanged != null) CalibrationEquationScaledCompositeModeChanged(this, EventArgs.Empty);
            }
            get
            {
                return CalibrationEquationScaledCompositeMode_;
            }
        }
        #endregion
    }
}
