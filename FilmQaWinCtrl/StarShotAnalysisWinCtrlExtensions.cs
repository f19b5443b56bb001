/*
 * Static extension methods turn the drawing-center and beam-zero-angle options of
 * StarShotAnalysisWinCtrl into menu text, tooltips, icons and a numeric angle offset. Each method
 * is a pure switch over the enum, with no shared state and no required call order. Any value
 * outside the listed cases falls back to a default: ToString() for display names and the
 * orientation description, an empty string for the drawing-center description, the Empty icon, or
 * NaN for the angle.
 */
using System.Windows;
using System.Windows.Forms;

using System.Drawing;
using System.Drawing.Drawing2D;

using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    public static class StarShotAnalysisWinCtrlExtensions
    {
        public static string DisplayName(this StarShotAnalysisWinCtrl.DrawingCenterModes mode)
        {
            switch (mode)
            {
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine: return "Machine isocenter";
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return "Detected star shot isocenter";
                case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return "Center of star shot image";
            };
            // Unlisted values show their enum identifier, so a new mode still gets a label instead
            // of a blank entry.
            return mode.ToString();
        }

        public static string Description(this StarShotAnalysisWinCtrl.DrawingCenterModes mode)
        {
            switch (mode)
            {
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine: return "Use isocenter of radiation machine as drawing center.";
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return "Use detected isocenter of the star shot data (center of line intersections).";
                case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return "Use center of star shot image as center of drawing.";
            };
            // Unlike DisplayName, an unlisted mode yields an empty description rather than its
            // identifier.
            return string.Empty;
        }

        public static System.Drawing.Icon ToIcon(this StarShotAnalysisWinCtrl.DrawingCenterModes mode)
        {
            switch (mode)
            {
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterMachine: return Resources.Icons.PreDef.CenterIsoCenterMachine;
                case StarShotAnalysisWinCtrl.DrawingCenterModes.IsoCenterStarShot: return Resources.Icons.PreDef.CenterIsoCenterDetected;
                case StarShotAnalysisWinCtrl.DrawingCenterModes.StarShotImageCenter: return Resources.Icons.PreDef.StarShot;
            };
            // The Empty resource keeps callers from receiving null for an unlisted mode.
            return Resources.Icons.PreDef.Empty;
        }

        public static string DisplayName(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations Orientation)
        {
            switch (Orientation)
            {
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03: return "at 3 o'clock";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06: return "at 6 o'clock";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09: return "at 9 o'clock";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12: return "at 12 o'clock";
            };
            return Orientation.ToString();
        }
        /// <summary>
        /// Converts the clock position of zero beam angle into a degree offset that counts
        /// counterclockwise from 3 o'clock with y pointing up. For example, At_12 returns 90 and
        /// At_09 returns -180, not +180. Callers that add this offset to a beam angle must expect
        /// NaN for unknown orientations, because NaN spreads through any arithmetic it takes part
        /// in.
        /// </summary>
        public static float AngleOffsetDeg(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations Orientation)
        {
            switch (Orientation)
            {
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12: return 90;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03: return 0;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06: return -90;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09: return -180;
            };
            // NaN rather than 0 stops an unknown orientation from silently acting like 3 o'clock.
            return float.NaN;
        }

        /// <summary>
        /// Unlisted orientations fall back to the identifier, as DisplayName does.
        /// </summary>
        public static string Description(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations Orientation)
        {
            switch (Orientation)
            {
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03: return "Zero beam angle at 3 o'clock.";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06: return "Zero beam angle at 6 o'clock.";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09: return "Zero beam angle at 9 o'clock.";
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12: return "Zero beam angle at 12 o'clock.";
            };
            return Orientation.ToString();
        }

        /// <summary>
        /// Builds the orientation icon from three layers: a directional arrow as the base, an angle
        /// symbol laid over its bottom-right corner, and a digit zero over its bottom-left corner.
        /// All three are rendered at the requested Size.
        /// </summary>
        public static Bitmap ToIconBitmap(this StarShotAnalysisWinCtrl.BeamZeroAngleOrientations Orientation, IconSize Size)
        {
            // Both fractions are 0.4 and are passed as the third Overlay argument for the zero
            // digit and the angle symbol, so the two overlays match in scale.
            float fAngle = 0.4f;
            float fIsocenter = 0.4f;
            // corner is assigned inside each Overlay argument list; it only carries the alignment
            // into the call and is not read again.
            ContentAlignment corner;
            switch (Orientation)
            {
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_03:
                    // The inner Overlay places the angle symbol on the arrow, and the outer
                    // Overlay adds the zero digit. The result is cast with as, so a non-Bitmap
                    // image would come back as null. The cases below differ only in the arrow
                    // icon.
                    return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveRight.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_06:
                    return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveDown.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_09:
                    return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveLeft.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
                case StarShotAnalysisWinCtrl.BeamZeroAngleOrientations.At_12:
                    return DrawingFormsExtensions.Overlay(DrawingFormsExtensions.Overlay(Resources.Icons.PreDef.MoveUp.ToBitmap(Size), Resources.Icons.PreDef.AngleSymbol.ToBitmap(Size), fIsocenter, corner = ContentAlignment.BottomRight), Resources.Icons.PreDef.Num0.ToBitmap(Size), fAngle, corner = ContentAlignment.BottomLeft) as Bitmap;
            };
            // Unlisted orientations get a blank bitmap at the requested size, so callers always
            // receive an image.
            return Resources.Icons.PreDef.Empty.ToBitmap(Size);
        }
    }
}
