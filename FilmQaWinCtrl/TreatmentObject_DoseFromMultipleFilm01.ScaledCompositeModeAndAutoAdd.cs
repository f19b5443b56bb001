namespace FilmQaWinCtrl
{
    using Basics;
    using BasicsWinCtrl;
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// T implementation to govern the treatment of external data as it relates to the application.
    /// </summary>
    public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution, IBitmapManagedArrayRef
    {
        /// <summary>
        /// How is scaled composite equation variables other than X applied to adjust raw scan data.
        /// </summary>
        public CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode
        {
            get
            {
                return CalibrationEquationScaledCompositeMode_;
            }
            set
            {
                if (WorkerLicense.Valid<CalibrationEquation_LicenseBlock>() ||
                    !Enum.IsDefined(typeof(CalibrationEquationScaledCompositeModes), value)) value = CalibrationEquationScaledCompositeModes.None;
                // Returning early on an unchanged value keeps the rebuild below and the change
                // event from running when the current mode is assigned again.
                if (CalibrationEquationScaledCompositeMode_ == value) return;
                CalibrationEquationScaledCompositeMode_ = value;
                // The default is kept in step with the mode just applied.
                CalibrationEquationScaledCompositeModeDefault = value;
                // Available region types are refreshed before the frames are rebuilt, and data is
                // recomputed only while the object is valid.
                UpdateFilmFramesRegionTypesAvailable();
                UpdateFrames();
                if (IsValid) UpdateData();
                // Listeners are told last, so they see the fully updated state.
                CalibrationEquationScaledCompositeModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Someone wants to be informed when the CalibrationEquationScaledCompositeMode changes.
        /// </summary>
        public event EventHandler CalibrationEquationScaledCompositeModeChanged;

        /// <summary>
        /// If adding a new set of Film_ argument values, then automatically modify Film_Length.
        /// </summary>
        public bool AutoAddEmptyBitmap
        {
            get
            {
                return AutoAddEmptyBitmap_;
            }
            set
            {
                if (AutoAddEmptyBitmap_ == value) return;
                AutoAddEmptyBitmap_ = value;
                // One slot is added only when no empty bitmap exists, so repeated toggling never
                // adds a second empty slot. Switching off removes nothing.
                if (AutoAddEmptyBitmap_ && Film_.CountEmptyBitmaps() == 0)++Film_Length;
                AutoAddEmptyBitmapChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Someone wants to be informed when the AutoAddEmptyBitmap property changes.
        /// </summary>
        public event EventHandler AutoAddEmptyBitmapChanged;
    }
}
