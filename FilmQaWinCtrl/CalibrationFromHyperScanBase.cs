/*
 * Calibrates radiochromic film from hyperspectral scan data. Calibration bitmaps, each paired with
 * a known dose, are cropped out of a scan by region selectors, and consistency bitmaps can be
 * supplied alongside them. After Assign, CorrelateBase averages each bitmap's R, G and B values
 * and fits a single-channel calibration equation of the configured type to the dose/mean pairs.
 * That fit is CalibrationFunction0. It then uses X2D_TripleChannelDensity to find, for every
 * masked pixel, one density scale factor Δd and a channel disagreement ϰ2, for both image sets.
 * Alpha/R/G/B splits, dose maps and rescaled maps are built lazily into private caches, and Clear
 * or BitmapCalibrationConsistency_X_Clear resets them. State is persisted through
 * GetObjectData/SetObjectData under numbered keys.
 */
using System;
using System.Drawing;
using System.Linq;
using Resources;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    ///<summary>
    ///<para>Radiochromic dosimetry film calibration. This class extends CalibrationFromScan telling that it has been
    ///calculated from a hyperspectral scan, hence single channel calibration (e.g., density at the calibration
    ///wavelength) combination to form the RGB channels is not possible and consistency check images must also be produced
    ///to check the accuracy of multi channel combination. Besides that, the actual algorithm to perform the calibration is free
    ///and must be implemented by its derived classes.The analysis must at least return:</para>
    ///<list type="table">
    ///<listheader><term>Results</term><description>Description</description></listheader>
    ///<item><term>Δd_Ch[x,y]</term><description>Differential pixel value for channel Ch (R, G, or B) and pixel [x,y].</description></item>
    ///<item><term>ϰ2Rel[x,y]</term><description>Relative deviation pixel value between the RGB channels, i.e., effective
    ///calibration function consitency.</description></item>
    ///<item><term>ϰ2Rel[x,y]</term><description>Relative deviation after calibration application to the rgb calibration images, i.e., spatial and intensity
    ///consistency upon calibration continuity.</description></item>
    ///</list>
    ///<list type="table">
    ///<listheader><term>Serialization</term><description>Description</description></listheader>
    ///<item><term>Version 0</term><description>First implementation.</description></item>
    ///</list>
    ///</summary>
    [DisplayName("Hyper scan calibration")]
    [DisplayIconAttribute("CalibrationFromHyperScan")]
    public abstract class CalibrationFromHyperScanBase : ObjectBaseChangeableModifiableExceptionRequester, IRecurSerializable, ICloneable
    {
        #region static info
        /// <summary>
        /// Each derived class supplies its own copy; the copy constructor below copies the base
        /// state and leaves the image caches to be rebuilt on demand.
        /// </summary>
        public abstract object Clone();
        /// <summary>
        /// Static icon taken from the predefined icon resources; it is shared by every instance and
        /// derived class.
        /// </summary>
        public static System.Drawing.Icon Icon
        {
            get { return Icons.PreDef.CalibrationFromHyperScan; }
        }
        /// <summary>
        /// Public static and writable. CalibrationDataAreValid fails while it is null.
        /// Assign(IBitmapF, BitmapRegionSelector[]) uses it as the unit when no selector carries
        /// one.
        /// </summary>
        public static IUnitId UnitIdTarget = Basics.UnitId.RadiationAbsorbedDose;
        #endregion
        #region static bitmapping
        /// <summary>
        /// Crops the selector's frame out of the bitmap as a BitmapFloatARGB and returns null when
        /// nothing is left. For non-rectangular shapes the alpha channel is rewritten into a 0/1
        /// mask, and every Update_ method tests that mask with "&gt; 0" to skip pixels.
        /// </summary>
        public static IBitmapF BitmapToFrameCrop(IBitmapF Bitmap, BitmapRegionSelector brs)
        {
            //extract bitmap region
            System.Drawing.Rectangle bmR = Bitmap.Size.ToRectangle();
            // The frame is clipped to the bitmap bounds first, so a partly outside frame yields a
            // smaller crop. Example: for a 100x80 bitmap, the frame (90,70,20,20) becomes
            // (90,70,10,10).
            Rectangle rect = brs.Frame.Restrict((System.Drawing.RectangleF)bmR).ToRectangle();
            // A frame lying wholly outside the bitmap clips to zero area. Callers filter these
            // null entries out with IsNotNullOrEmpty.
            if (rect.Size.Area() == 0) return null;
            IBitmapF result = Bitmap.Crop(rect, typeof(BitmapFloatARGB));
            //non rectangular selections are then added to a layer depending on the selection type
            if (brs.Shape.IsRectangular() == false)
            {
                // The crop's own rectangle, starting at 0,0, is the reference frame handed to
                // InSelector, so the selector is tested in crop-local pixel coordinates.
                Size sz = result.Size;
                RectangleF brsFrm = sz.ToRectangle();
                // Only the alpha of each pixel is replaced, with 1 inside the selector and 0
                // outside; the colour channels from the crop are passed through to FromArgb.
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        result[x, y] = ColorF.FromArgb(brs.InSelector((float)x, (float)y, brsFrm) ? 1f : 0f, result[x, y]);
            }
            // The returned bitmap is a fresh crop, so rewriting its alpha does not touch the
            // source bitmap's pixels.
            return result;
        }
        /// <summary>
        /// Makes one crop per selector, in the same order, so entries may be null where a selector
        /// lies outside the bitmap.
        /// </summary>
        public static IBitmapF[] BitmapToFrameCrop(IBitmapF Bitmap, params BitmapRegionSelector[] brs) => brs.Convert(brsx => BitmapToFrameCrop(Bitmap, brsx));
        #endregion
        #region static calculation for derived classes
        // Update Δd and K2
        public static void Update_Δd_ϰ2(X2D X2D, IBitmapDblGray[] bm_A, IBitmapDblGray[] bm_R, IBitmapDblGray[] bm_G, IBitmapDblGray[] bm_B, IBitmapDblGray[] bm_Δd, IBitmapDblGray[] bm_ϰ2)
        {
            // The count comes from the red array. Every other array is indexed with the same n, so
            // all of them must be at least this long and must hold bitmaps of equal size for each
            // n.
            int n_bm = bm_R.LengthSafe();
            for (int n = 0; n < n_bm; n++)
            {
                // A null alpha entry means every pixel is processed. Otherwise only pixels with
                // alpha > 0 are, and skipped pixels keep whatever the output bitmaps held; callers
                // create those bitmaps filled with 1.
                IBitmapDblGray bm_Asx = bm_A[n], bm_Rx = bm_R[n], bm_Gx = bm_G[n], bm_Bx = bm_B[n], bm_Δdx = bm_Δd[n], bm_ϰ2x = bm_ϰ2[n];
                // Red bitmap size drives both loops; alpha, green, blue and output bitmaps of
                // index n must be at least this size.
                Size sz = bm_Rx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            // X2D keeps the result of the last call in its properties, so the call
                            // must come before reading Δd and ϰ2. One instance also cannot serve
                            // two loops at once.
                            X2D.Calculate_RGB(bm_Rx[x, y], bm_Gx[x, y], bm_Bx[x, y]);
                            bm_Δdx[x, y] = X2D.Δd;
                            bm_ϰ2x[x, y] = X2D.ϰ2;
                        }
            }
        }
        // X and X_Δd for given Δd_RGB
        public static void Update_X_Δd(IBitmapDblGray[] bm_A, IBitmapDblGray[] bm_R, IBitmapDblGray[] bm_G, IBitmapDblGray[] bm_B, IBitmapDblGray[] bm_R_Δd, IBitmapDblGray[] bm_G_Δd, IBitmapDblGray[] bm_B_Δd, IBitmapDblGray[] bm_Δd)
        {
            // Rescales each channel of each masked pixel by that pixel's Δd in density space:
            // value → X2d → × Δd → d2X. Results go to the three _Δd output arrays. With Δd = 1 the
            // density is unchanged; with Δd = 1.25, a density of 0.4 becomes 0.5 before being
            // turned back into a channel value.
            int n_bm = bm_R_Δd.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapDblGray bm_R_Δdx = bm_R_Δd[n], bm_G_Δdx = bm_G_Δd[n], bm_B_Δdx = bm_B_Δd[n], bm_Asx = bm_A[n], bm_Rx = bm_R[n], bm_Gx = bm_G[n], bm_Bx = bm_B[n], bm_Δdx = bm_Δd[n];
                Size sz = bm_Rx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            // The same Δd multiplies all three channels, matching how
                            // X2D_TripleChannelDensity applies one teta to dR, dG and dB.
                            double Δ_RGBx = bm_Δdx[x, y];
                            // The inputs are the raw per-channel gray maps; the outputs are
                            // separate gray maps, so the inputs stay unchanged.
                            bm_R_Δdx[x, y] = BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(bm_Rx[x, y]) * Δ_RGBx);
                            bm_G_Δdx[x, y] = BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(bm_Gx[x, y]) * Δ_RGBx);
                            bm_B_Δdx[x, y] = BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(bm_Bx[x, y]) * Δ_RGBx);
                        }
            }
        }
        // X_Δd for given X
        public static void Update_X_Δd(IBitmapDblGray[] bm_A, IBitmapF[] bm_X, IBitmapDbl[] bm_X_Δd, IBitmapDblGray[] bm_Δd)
        {
            // Colour-bitmap form of the rescaling above. The count comes from the output array,
            // and each output pixel is a ColorDbl built from the three rescaled channels of the
            // source pixel.
            int n_bm = bm_X_Δd.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapF bm_Xx = bm_X[n];
                IBitmapDbl bm_X_Δdx = bm_X_Δd[n];
                IBitmapDblGray bm_Asx = bm_A[n], bm_Δdx = bm_Δd[n];
                Size sz = bm_Xx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            // Δd is read from the gray map of the same index and position, so the
                            // Δd maps must match the colour bitmaps in size.
                            double Δ_RGBx = bm_Δdx[x, y];
                            ColorF cx = bm_Xx[x, y];
                            // The rescaled channels go into a new ColorDbl. The alpha of the
                            // source colour is not passed to this FromArgb call.
                            bm_X_Δdx[x, y] = ColorDbl.FromArgb(false, false,
                                BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(cx.R) * Δ_RGBx),
                                BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(cx.G) * Δ_RGBx),
                                BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(cx.B) * Δ_RGBx));
                        }
            }
        }
        // D for given Δd_RGB
        public static void Update_X_D(CalibrationFunction cf, IBitmapDblGray[] bm_A, IBitmapDblGray[] bm_R_Δd, IBitmapDblGray[] bm_G_Δd, IBitmapDblGray[] bm_B_Δd, IBitmapDbl[] bm_D)
        {
            // The three channel delegates are fetched once, outside the loops, instead of once per
            // pixel. Each turns an already rescaled channel value into a dose.
            Func<double, double> redFct = cf.FromRed.Fct, greenFct = cf.FromGreen.Fct, blueFct = cf.FromBlue.Fct;
            // The count comes from the red input array; alpha, green, blue and output arrays are
            // indexed with the same n.
            int n_bm = bm_R_Δd.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapDbl bm_Dx = bm_D[n];
                IBitmapDblGray bm_Asx = bm_A[n], bm_R_Δdx = bm_R_Δd[n], bm_G_Δdx = bm_G_Δd[n], bm_B_Δdx = bm_B_Δd[n];
                Size sz = bm_R_Δdx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            // The mask value itself becomes the alpha of the dose pixel, and each
                            // channel gets its own calibration function's dose.
                            bm_Dx[x, y] = ColorDbl.FromArgb(bm_Asx[x, y],
                                redFct(bm_R_Δdx[x, y]),
                                greenFct(bm_G_Δdx[x, y]),
                                blueFct(bm_B_Δdx[x, y]),
                                false, false);
                        }
            }
        }
        // D for given X with Δd_RGB
        public static void Update_X_D(CalibrationFunction cf, IBitmapDblGray[] bm_A, IBitmapF[] bm_X, IBitmapDblGray[] bm_Δd, IBitmapDbl[] bm_D)
        {
            // Rescales the channels by Δd and converts them to dose in one pass, without
            // intermediate images. The result equals Update_X_Δd followed by the per-channel
            // Update_X_D.
            Func<double, double> redFct = cf.FromRed.Fct, greenFct = cf.FromGreen.Fct, blueFct = cf.FromBlue.Fct;
            int n_bm = bm_X.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapDbl bm_Dx = bm_D[n];
                IBitmapF bm_Xx = bm_X[n];
                IBitmapDblGray bm_Asx = bm_A[n], bm_Δdx = bm_Δd[n];
                Size sz = bm_Xx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            // Alpha here comes from the source colour, which after
                            // BitmapToFrameCrop holds the 0/1 selector mask.
                            ColorF c_x = bm_Xx[x, y];
                            double Δ_RGBx = bm_Δdx[x, y];
                            // Order per channel: value to density, times Δd, back to value, then
                            // through that channel's calibration function.
                            bm_Dx[x, y] = ColorDbl.FromArgb(c_x.A,
                                redFct(BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(c_x.R) * Δ_RGBx)),
                                greenFct(BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(c_x.G) * Δ_RGBx)),
                                blueFct(BitmapColorMapFromCalibrationFunction.d2X(BitmapColorMapFromCalibrationFunction.X2d(c_x.B) * Δ_RGBx)),
                                false, false);
                        }
            }
        }
        // D for given X
        public static void Update_X_D0(CalibrationFunction cf, IBitmapDblGray[] bm_A, IBitmapF[] bm_X, IBitmapDbl[] bm_D)
        {
            // Applies the calibration functions straight to the raw channel values with no Δd
            // correction. CalibrationRangeFromData uses it to see the dose span of the uncorrected
            // images.
            Func<double, double> redFct = cf.FromRed.Fct, greenFct = cf.FromGreen.Fct, blueFct = cf.FromBlue.Fct;
            int n_bm = bm_X.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapDbl bm_Dx = bm_D[n];
                IBitmapF bm_Xx = bm_X[n];
                IBitmapDblGray bm_Asx = bm_A[n];
                Size sz = bm_Xx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            ColorF cx = bm_Xx[x, y];
                            // The alpha of the source pixel is carried over into the dose pixel
                            // unchanged.
                            bm_Dx[x, y] = ColorDbl.FromArgb(cx.A, redFct(cx.R), greenFct(cx.G), blueFct(cx.B), false, false);
                        }
            }
        }
        /// <summary>
        /// Same uncorrected conversion for double-precision colour bitmaps.
        /// </summary>
        public static void Update_X_D0(CalibrationFunction cf, IBitmapDblGray[] bm_A, IBitmapDbl[] bm_X, IBitmapDbl[] bm_D)
        {
            Func<double, double> redFct = cf.FromRed.Fct, greenFct = cf.FromGreen.Fct, blueFct = cf.FromBlue.Fct;
            int n_bm = bm_X.Length;
            for (int n = 0; n < n_bm; n++)
            {
                IBitmapDbl bm_Dx = bm_D[n];
                IBitmapDbl bm_Xx = bm_X[n];
                IBitmapDblGray bm_Asx = bm_A[n];
                Size sz = bm_Xx.Size;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (bm_Asx == null || bm_Asx[x, y] > 0)
                        {
                            ColorDbl cx = bm_Xx[x, y];
                            bm_Dx[x, y] = ColorDbl.FromArgb(cx.A, redFct(cx.R), greenFct(cx.G), blueFct(cx.B), false, false);
                        }
            }
        }
        #endregion
        #region X to D base functionality
        /// <summary>
        /// Per-pixel converter from channel values to doses. Each From delegate takes a channel
        /// value and a derivative order and returns an array in which index 0 is the dose, 1 its
        /// first derivative and 2 its second, as the triple-channel solver uses them. The array
        /// must hold at least order+1 entries.
        /// </summary>
        public abstract class X2D
        {
            /// <summary>
            /// The three delegates are set only by the constructor; derived classes read them when
            /// computing doses and derivatives.
            /// </summary>
            protected Func<double, int, double[]> FromR, FromG, FromB;
            public X2D(Func<double, int, double[]> FromR, Func<double, int, double[]> FromG, Func<double, int, double[]> FromB)
            {
                this.FromR = FromR; this.FromG = FromG; this.FromB = FromB;
            }
            /// <summary>
            /// Converts raw values into densities and forwards them, so derived classes that
            /// override Calculate_dRdGdB serve both entry points.
            /// </summary>
            public virtual void Calculate_RGB(double R, double G, double B) => Calculate_dRdGdB(BitmapColorMapFromCalibrationFunction.X2d(R), BitmapColorMapFromCalibrationFunction.X2d(G), BitmapColorMapFromCalibrationFunction.X2d(B));
            /// <summary>
            /// Stores only the densities; DR, DG, DB, Δd and ϰ2 are left to the overrides.
            /// </summary>
            public virtual void Calculate_dRdGdB(double dR, double dG, double dB) { this.dR = dR; this.dG = dG; this.dB = dB; }
            /// <summary>
            /// Dose as a colour whose channels are the last computed per-channel doses.
            /// </summary>
            public ColorDbl Dose_Gy => ColorDbl.FromArgb(DR, DG, DB);
            /// <summary>
            /// Rebuilt from the stored unscaled densities, so it reflects the input pixel, not the
            /// Δd-corrected one.
            /// </summary>
            public ColorDbl X => ColorDbl.FromArgb(BitmapColorMapFromCalibrationFunction.d2X(dR), BitmapColorMapFromCalibrationFunction.d2X(dG), BitmapColorMapFromCalibrationFunction.d2X(dB));
            /// <summary>
            /// Scale factor applied equally to the three densities before their doses are
            /// evaluated; 1 means no correction.
            /// </summary>
            public double Δd { get; protected set; }
            /// <summary>
            /// Spread of the three channel doses, computed by the overrides as the root of the
            /// summed squared pairwise differences.
            /// </summary>
            public double ϰ2 { get; protected set; }
            public double DR { get; protected set; }
            public double DG { get; protected set; }
            public double DB { get; protected set; }
            public double dR { get; protected set; }
            public double dG { get; protected set; }
            public double dB { get; protected set; }
            /// <summary>
            /// Combines Δd, the dose colour and the reconstructed channel values into a single
            /// diagnostic line.
            /// </summary>
            public override string ToString() => "Δd=" + Δd.ToString() + ".D=" + Dose_Gy.ToString() + " Gy.X=" + X.ToString();
        }
        /// <summary>
        /// Finds one factor teta, applied to dR, dG and dB alike, at which S = (DR−DG)² + (DG−DB)²
        /// + (DB−DR)² is stationary. F is half of dS/dteta, dF its derivative, and Newton iteration
        /// on F = 0 starts at teta = 1.
        /// </summary>
        public class X2D_TripleChannelDensity : X2D
        {
            /// <summary>
            /// Bounds used to clamp teta inside F and dF, so the calibration functions are never
            /// evaluated at a scaled density outside 0.2 to 5 times the measured one.
            /// </summary>
            private const double teta_Min = 0.2;
            private const double teta_Max = 5;
            /// <summary>
            /// One solver per converter. F and dF are replaced on every call, so each call solves
            /// for the current pixel only.
            /// </summary>
            private NewtonScalar ns_Solver = new NewtonScalar();
            public X2D_TripleChannelDensity(Func<double, int, double[]> FromR, Func<double, int, double[]> FromG, Func<double, int, double[]> FromB) : base(FromR, FromG, FromB) { }
            public override void Calculate_dRdGdB(double dR, double dG, double dB)
            {
                // Stores the unscaled densities for X; the closures below capture the parameters
                // dR, dG and dB directly.
                base.Calculate_dRdGdB(dR, dG, dB);
                // Starting guess 1 means no density scaling, which is also the fallback value.
                double rs_teta = 1;//Not needed but at least initialized
                try
                {
                    // F(teta) = Σ (Di−Dj)(Di′−Dj′) over the three channel pairs. By the chain rule
                    // Di′ = D′(X)·dX/dd(d·teta)·d, which is what the three dD_dteta lines compute.
                    ns_Solver.F = (teta) =>
                    {
                        // Clamped with the lower bound 0.2 and an upper bound of 5.
                        teta = Math.Max(teta_Min, Math.Min(5 , teta));
                        // Order 1 requests the dose and its first derivative with respect to the
                        // channel value.
                        double[] rs_FromR = FromR(BitmapColorMapFromCalibrationFunction.d2X(dR * teta), 1);
                        double[] rs_FromG = FromG(BitmapColorMapFromCalibrationFunction.d2X(dG * teta), 1);
                        double[] rs_FromB = FromB(BitmapColorMapFromCalibrationFunction.d2X(dB * teta), 1);
                        double dD_dteta_R = rs_FromR[1] * BitmapColorMapFromCalibrationFunction.d2X_dd(dR * teta) * dR;
                        double dD_dteta_G = rs_FromG[1] * BitmapColorMapFromCalibrationFunction.d2X_dd(dG * teta) * dG;
                        double dD_dteta_B = rs_FromB[1] * BitmapColorMapFromCalibrationFunction.d2X_dd(dB * teta) * dB;
                        // Zero where S has a minimum or other stationary point, which is where the
                        // three channel doses agree best.
                        return (rs_FromR[0] - rs_FromG[0]) * (dD_dteta_R - dD_dteta_G) + (rs_FromG[0] - rs_FromB[0]) * (dD_dteta_G - dD_dteta_B) + (rs_FromB[0] - rs_FromR[0]) * (dD_dteta_B - dD_dteta_R);
                    };
                    // dF/dteta by the product rule: Σ (Di−Dj)(Di″−Dj″) + (Di′−Dj′)² over the same
                    // pairs. The solver needs it for its Newton steps.
                    ns_Solver.dF = (teta) =>
                    {
                        teta = Math.Max(teta_Min, Math.Min(5, teta));
                        // Order 2 is needed here because the second derivative of the dose enters
                        // D″.
                        double[] rs_FromR = FromR(BitmapColorMapFromCalibrationFunction.d2X(dR * teta), 2);
                        double[] rs_FromG = FromG(BitmapColorMapFromCalibrationFunction.d2X(dG * teta), 2);
                        double[] rs_FromB = FromB(BitmapColorMapFromCalibrationFunction.d2X(dB * teta), 2);
                        // These three terms are dX/dteta for each channel: d2X_dd at the scaled
                        // density times the density.
                        double dR2X_dd = BitmapColorMapFromCalibrationFunction.d2X_dd(dR * teta) * dR;
                        double dG2X_dd = BitmapColorMapFromCalibrationFunction.d2X_dd(dG * teta) * dG;
                        double dB2X_dd = BitmapColorMapFromCalibrationFunction.d2X_dd(dB * teta) * dB;
                        // Second derivative of X with respect to teta, d2X_d2d times the density
                        // squared.
                        double dR2X_d2d = BitmapColorMapFromCalibrationFunction.d2X_d2d(dR * teta) * dR * dR;
                        double dG2X_d2d = BitmapColorMapFromCalibrationFunction.d2X_d2d(dG * teta) * dG * dG;
                        double dB2X_d2d = BitmapColorMapFromCalibrationFunction.d2X_d2d(dB * teta) * dB * dB;
                        double dDR_dteta = rs_FromR[1] * dR2X_dd;
                        double dDG_dteta = rs_FromG[1] * dG2X_dd;
                        double dDB_dteta = rs_FromB[1] * dB2X_dd;
                        // Chain rule for the second derivative: D″ = D″(X)·(dX/dteta)² +
                        // D′(X)·d²X/dteta².
                        double d2DR_dteta2 = rs_FromR[2] * dR2X_dd * dR2X_dd + rs_FromR[1] * dR2X_d2d;
                        double d2DG_dteta2 = rs_FromG[2] * dG2X_dd * dG2X_dd + rs_FromG[1] * dG2X_d2d;
                        double d2DB_dteta2 = rs_FromB[2] * dB2X_dd * dB2X_dd + rs_FromB[1] * dB2X_d2d;
                        return (rs_FromR[0] - rs_FromG[0]) * (d2DR_dteta2 - d2DG_dteta2) + (dDR_dteta - dDG_dteta) * (dDR_dteta - dDG_dteta)
                            + (rs_FromG[0] - rs_FromB[0]) * (d2DG_dteta2 - d2DB_dteta2) + (dDG_dteta - dDB_dteta) * (dDG_dteta - dDB_dteta)
                            + (rs_FromB[0] - rs_FromR[0]) * (d2DB_dteta2 - d2DR_dteta2) + (dDB_dteta - dDR_dteta) * (dDB_dteta - dDR_dteta);
                    };
                    // Any exception during solving, such as one caused by a NaN, is caught below
                    // and teta falls back to 1, the uncorrected densities.
                    rs_teta = ns_Solver.solve(rs_teta);
                }
                catch { rs_teta = 1; }//in case of a NaN or problem, calculate the simplified way
                // Final doses at the solved teta, asking only for order 0, the value itself.
                DR = FromR(BitmapColorMapFromCalibrationFunction.d2X(dR * rs_teta), 0)[0];
                DG = FromG(BitmapColorMapFromCalibrationFunction.d2X(dG * rs_teta), 0)[0];
                DB = FromB(BitmapColorMapFromCalibrationFunction.d2X(dB * rs_teta), 0)[0];
                // The solved teta is exposed as Δd for the per-pixel Δd images.
                Δd = rs_teta;
                // Example: DR = 2.0, DG = 2.1, DB = 1.9 gives pairwise differences 0.1, 0.2 and
                // 0.1, so ϰ2 = √(0.01 + 0.04 + 0.01) ≈ 0.245.
                ϰ2 = Math.Sqrt((DR - DG) * (DR - DG) + (DG - DB) * (DG - DB) + (DB - DR) * (DB - DR));
            }
        }
        /// <summary>
        /// Converter that does no solving: each channel's dose comes from its own function
        /// evaluated at the raw channel value, and Δd is fixed at 1.
        /// </summary>
        public class X2D_SingleChannel : X2D
        {
            private const double teta_Min = 0.2;
            private const double teta_Max = 5;
            private NewtonScalar ns_Solver = new NewtonScalar();
            public X2D_SingleChannel(Func<double, int, double[]> FromR, Func<double, int, double[]> FromG, Func<double, int, double[]> FromB) : base(FromR, FromG, FromB){ }
            public override void Calculate_RGB(double R, double G, double B)
            {
                // The base call stores the densities so X stays available; the doses below use the
                // raw R, G and B instead.
                base.Calculate_RGB(R, G, B);
                    DR = FromR(R, 1)[0];
                    DG = FromG(G, 1)[0];
                    DB = FromB(B, 1)[0];
                    Δd = 1;
                    // Same spread measure as the triple-channel converter, so the ϰ2 maps of both
                    // kinds can be compared.
                    ϰ2 = Math.Sqrt((DR - DG) * (DR - DG) + (DG - DB) * (DG - DB) + (DB - DR) * (DB - DR));
            }
        }
        #endregion

        #region Dynamic (instance) info
        /// <summary>
        /// Written under key 0 by GetObjectData and read back, but not otherwise used, by
        /// SetObjectData.
        /// </summary>
        private const int ClassVersion = 0;
        /// <summary>
        /// CalibrationFunction0_ holds the single-channel fit made by CorrelateBase.
        /// CalibrationFunction_ is the final function, which CorrelateBase resets to null.
        /// </summary>
        private CalibrationFunction CalibrationFunction_, CalibrationFunction0_;
        private IUnitId UnitId_ = null; //only calculated when unit id is asked
        /// <summary>
        /// The protected setter enforces this rule by storing null for any other type.
        /// </summary>
        private Type CalibrationFromSingleChannelType_;//Must be a CalibrationEquation child
        private string Name_;
        #endregion
        #region images
        /// <summary>
        /// Lazily built alpha and channel splits of the calibration and consistency bitmaps; null
        /// means not yet built. BitmapCalibrationConsistency_X_Clear resets them.
        /// </summary>
        private IBitmapDblGray[] BitmapCalibration_A_, BitmapCalibration_R_, BitmapCalibration_G_, BitmapCalibration_B_, BitmapConsistency_A_, BitmapConsistency_R_, BitmapConsistency_G_, BitmapConsistency_B_;
        /// <summary>
        /// Lazily built dose maps and Δd-rescaled colour maps; the properties below fill them on
        /// first access.
        /// </summary>
        private IBitmapDbl[] BitmapCalibration0_D_, BitmapConsistency0_D_, BitmapCalibration_D_, BitmapConsistency_D_, BitmapCalibration_X_Δd_, BitmapConsistency_X_Δd_;
        // Calculation from RGB images
        public IBitmapF[] BitmapCalibration { get; protected set; }
        /// <summary>
        /// Bitmaps not tied to a dose value, for checking the calibration; none are required by
        /// default.
        /// </summary>
        public IBitmapF[] BitmapConsistency { get; protected set; }
        /// <summary>
        /// One dose value per calibration bitmap, in the same order; Assign and
        /// CalibrationDataAreValid require equal lengths.
        /// </summary>
        public double[] CalibrationValue_SI { get; protected set; }

        // Calibration obtained from R, G and B
        public IBitmapDblGray[] BitmapCalibration_Δd { get; protected set; }
        /// <summary>
        /// The maps without "0" in their name are not written anywhere in this class, only cleared,
        /// copied and serialized. The "0" maps are filled by CorrelateBase using
        /// CalibrationFunction0.
        /// </summary>
        public IBitmapDblGray[] BitmapConsistency_Δd { get; protected set; }
        public IBitmapDblGray[] BitmapCalibration0_Δd { get; protected set; }
        public IBitmapDblGray[] BitmapConsistency0_Δd { get; protected set; }
        public IBitmapDblGray[] BitmapCalibration_ϰ2 { get; protected set; }
        public IBitmapDblGray[] BitmapConsistency_ϰ2 { get; protected set; }
        public IBitmapDblGray[] BitmapCalibration0_ϰ2 { get; protected set; }
        public IBitmapDblGray[] BitmapConsistency0_ϰ2 { get; protected set; }
        /// <summary>
        /// Per-bitmap channel statistics caches. Only the red calibration one has a lazy getter;
        /// all six are serialized.
        /// </summary>
        private  ArrayStatistics[] BitmapCalibration_Statistics_R_, BitmapCalibration_Statistics_G_, BitmapCalibration_Statistics_B_, BitmapConsistency_Statistics_R_, BitmapConsistency_Statistics_G_, BitmapConsistency_Statistics_B_;
        /// <value>R.G.B channel statistics of the BitmapCalibrations.</value>
        public ArrayOfAnyType<ColorChannel, ArrayStatistics>[] BitmapCalibrationStatistics { get; protected set; }
        /// <value>R.G.B. channel statistics of the consistency bitmaps.</value>
        public ArrayOfAnyType<ColorChannel, ArrayStatistics>[] BitmapConsistencyStatistics { get; protected set; }
        /// <value>Array statistics of the BitmapCalibration_ϰ2 images.</value>
        public ArrayStatistics[] BitmapCalibration_ϰ2_Statistics { get; protected set; }
        /// <value>Array statistics of the BitmapConsistency_ϰ2 images.</value>
        public ArrayStatistics[] BitmapConsistency_ϰ2_Statistics { get; protected set; }
        
        /// <value>True if class instance has valid calibration data, false otherwise. Public set only clears valid state.</value>
        public bool IsValid { get; protected set; }
        /// <summary>
        /// CorrelateBase calls this first, so a failed correlation leaves the instance marked
        /// invalid.
        /// </summary>
        public void IsValidClear() { IsValid = false; }
        /// <summary>
        /// Default minimum number of calibration bitmaps accepted by Assign and
        /// CalibrationDataAreValid; derived classes may override it.
        /// </summary>
        public virtual int BitmapCalibration_LengthMin => 2;
        /// <summary>
        /// By default no consistency bitmaps are required.
        /// </summary>
        public virtual int BitmapConsistency_LengthMin => 0;

        /// <summary>
        /// Resets inputs, results and caches, making the instance empty and invalid. Assign and
        /// both constructors start with it.
        /// </summary>
        public virtual void Clear()
        {
            IsValid = false;
            // Caches are dropped first, so nothing derived from the old bitmaps survives the
            // reset.
            BitmapCalibrationConsistency_X_Clear();
            CalibrationFunction_ = CalibrationFunction0_ = null;
            BitmapCalibration = BitmapConsistency = null;
            CalibrationValue_SI = null;
            BitmapCalibration_Δd = BitmapConsistency_Δd = BitmapCalibration0_Δd = BitmapConsistency0_Δd = null;
            BitmapCalibration_ϰ2 = BitmapConsistency_ϰ2 = BitmapCalibration0_ϰ2 = BitmapConsistency0_ϰ2 = null;
            BitmapCalibrationStatistics = BitmapConsistencyStatistics = null;
            BitmapCalibration_ϰ2_Statistics = BitmapConsistency_ϰ2_Statistics = null;
            UnitId_ = null;
        }
        /// <summary>
        /// Reading the unit first syncs it with the calibration function, so the value returned may
        /// be the function's unit, not the one last set.
        /// </summary>
        public IUnitId UnitId
        {
            get { UpdateUnitId(); return UnitId_; }
            protected set { UnitId_ = value; UpdateUnitId(); }
        }
        /// <summary>
        /// If a calibration function exists and has a unit, that unit overwrites the stored one. If
        /// it has none, the stored unit is pushed into it. Without a function the stored unit is
        /// left as it is.
        /// </summary>
        private void UpdateUnitId()
        {
            if (CalibrationFunction_ != null)
            {
                if (CalibrationFunction_.UnitId != null) UnitId_ = CalibrationFunction_.UnitId;
                else CalibrationFunction_.UnitId = UnitId_;
            }
        }
        /// <summary>
        /// Fractions of the data width added below and above the dose range for graphs; public
        /// static and shared by all instances.
        /// </summary>
        public static double CalibrationRangeExtensionAtMinDefault = 0.1, CalibrationRangeExtensionAtMaxDefault = 0.2;
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public IRangeScalar CalibrationRangeFromData0() { return CalibrationRangeFromData0(CalibrationRangeExtensionAtMinDefault, CalibrationRangeExtensionAtMaxDefault); }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public IRangeScalar CalibrationRangeFromData0(double ExtensionAtMin, double ExtensionAtMax)
        {
            // Example: doses 2 to 10 have width 8, giving 2 − 0.8 = 1.2 to 10 + 1.6 = 11.6. Doses
            // 0 to 10 give max(0 − 1, 0) = 0 to 12, since the lower end never drops below 0.
            IRangeScalar rs = CalibrationValue_SI.ToRange();
            return new RangeScalar(Math.Max(rs.Min - rs.Width * ExtensionAtMin, 0), rs.Max + rs.Width * ExtensionAtMax);

        }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public IRangeScalar CalibrationRangeFromData(CalibrationFunction cf) { return CalibrationRangeFromData(cf, CalibrationRangeExtensionAtMinDefault, CalibrationRangeExtensionAtMaxDefault); }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public IRangeScalar CalibrationRangeFromData(CalibrationFunction cf, double ExtensionAtMin, double ExtensionAtMax)
        {
            IRangeScalar rs0 = CalibrationValue_SI.ToRange();
            // The same soft range as CalibrationRangeFromData0 is the starting point here.
            IRangeScalar rs_Cal = new RangeScalar(Math.Max(rs0.Min - rs0.Width * ExtensionAtMin, 0), rs0.Max + rs0.Width * ExtensionAtMax);//soft range starts with calibration range
            // With a valid function, the uncorrected dose images of the calibration and
            // consistency bitmaps are also computed, and the range is widened to cover them.
            if (cf.IsNotNullAndValid())
            {
                // Fresh dose bitmaps matching each calibration bitmap's size and resolution; they
                // are discarded after their ranges are taken.
                IBitmapDbl[] bm_XX_D = BitmapCalibration.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                Update_X_D0(cf, BitmapCalibration_A, BitmapCalibration, bm_XX_D);
                // Statistics of all channels and all bitmaps are merged into one range; there is
                // no range when no bitmaps exist.
                IRangeScalar rs_Cal_X = bm_XX_D.IsNotNullOrEmpty() ? DrawingFormsExtensions.ToStatistics(bm_XX_D).ToObjectArray().Merge().Range : null;
                IBitmapDbl[] bm_YY_D = BitmapConsistency.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                Update_X_D0(cf, BitmapConsistency_A, BitmapConsistency, bm_YY_D);
                IRangeScalar rs_Cal_Y = bm_YY_D.IsNotNullOrEmpty() ? DrawingFormsExtensions.ToStatistics(bm_YY_D).ToObjectArray().Merge().Range : null;
                // Ranges that are not finite are ignored, so a NaN dose cannot widen the graph
                // range.
                if (rs_Cal_X.IsFinite()) rs_Cal = rs_Cal.Envelope(rs_Cal_X);
                if (rs_Cal_Y.IsFinite()) rs_Cal = rs_Cal.Envelope(rs_Cal_Y);
            }
            return rs_Cal;
        }
        /// <summary>
        /// Smaller extension fractions than for doses, since colour values are confined to 0 to 1.
        /// </summary>
        public static double ColorRangeExtensionAtMinDefault = 0.02, ColorRangeExtensionAtMaxDefault = 0.04;
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public ColorRange ColorRangeFromData() { return ColorRangeFromData(ColorRangeExtensionAtMinDefault, ColorRangeExtensionAtMaxDefault); }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public ColorRange ColorRangeFromData(double ExtensionAtMin, double ExtensionAtMax)
        {
            // Builds per-channel ranges as the envelope of calibration and consistency statistics,
            // extends them by the fractions and clips them to 0 to 1. Example: red 0.3 to 0.7 has
            // width 0.4, which gives 0.292 to 0.716.
            ArrayOfAnyType<ColorChannel, ArrayStatistics> sa_Cal = BitmapCalibration.ToStatistics(), sa_Cons = BitmapConsistency.ToStatistics();
            IRangeScalar rsR = sa_Cal[ColorChannel.Red].Range.Envelope(sa_Cons[ColorChannel.Red].Range), rsG = sa_Cal[ColorChannel.Green].Range.Envelope(sa_Cons[ColorChannel.Green].Range), rsB = sa_Cal[ColorChannel.Blue].Range.Envelope(sa_Cons[ColorChannel.Blue].Range);
            rsR = new RangeScalar(Math.Max(rsR.Min - rsR.Width * ExtensionAtMin, 0), Math.Min(rsR.Max + rsR.Width * ExtensionAtMax, 1));
            rsG = new RangeScalar(Math.Max(rsG.Min - rsG.Width * ExtensionAtMin, 0), Math.Min(rsG.Max + rsG.Width * ExtensionAtMax, 1));
            rsB = new RangeScalar(Math.Max(rsB.Min - rsB.Width * ExtensionAtMin, 0), Math.Min(rsB.Max + rsB.Width * ExtensionAtMax, 1));
            return new ColorRange { RangeR = rsR, RangeG = rsG, RangeB = rsB };
        }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public ColorRange ColorRangeFromData0() { return ColorRangeFromData0(ColorRangeExtensionAtMinDefault, ColorRangeExtensionAtMaxDefault); }
        /// <summary>Calculates a graph soft value range of the data.</summary>
        public ColorRange ColorRangeFromData0(double ExtensionAtMin, double ExtensionAtMax)
        {
            // Same as ColorRangeFromData but only over the calibration bitmaps.
            ArrayOfAnyType<ColorChannel, ArrayStatistics> sa_Cal = BitmapCalibration.ToStatistics();
            IRangeScalar rsR = sa_Cal[ColorChannel.Red].Range, rsG = sa_Cal[ColorChannel.Green].Range, rsB = sa_Cal[ColorChannel.Blue].Range;
            rsR = new RangeScalar(Math.Max(rsR.Min - rsR.Width * ExtensionAtMin, 0), Math.Min(rsR.Max + rsR.Width * ExtensionAtMax, 1));
            rsG = new RangeScalar(Math.Max(rsG.Min - rsG.Width * ExtensionAtMin, 0), Math.Min(rsG.Max + rsG.Width * ExtensionAtMax, 1));
            rsB = new RangeScalar(Math.Max(rsB.Min - rsB.Width * ExtensionAtMin, 0), Math.Min(rsB.Max + rsB.Width * ExtensionAtMax, 1));
            return new ColorRange { RangeR = rsR, RangeG = rsG, RangeB = rsB };
        }
        #region interface to fitting equation for CalibrationFunction
        ///<summary>Type of the CalibrationEquation derived object used to fit a single channel image.</summary>
        public Type CalibrationFromSingleChannelType
        {
            // Read by CorrelateBase, which instantiates this type to fit the single-channel
            // calibration.
            get => CalibrationFromSingleChannelType_;
            protected set
            {
                // A type that does not derive from CalibrationEquation is stored as null, without
                // any exception request.
                if (value != null && typeof(CalibrationEquation).IsAssignableFrom(value) == false) value = null;
                CalibrationFromSingleChannelType_ = value;
            }
        }
        #endregion
        public string Name
        {
            // An empty or blank stored name falls back to the display name of the runtime type.
            get => Name_.IsNullOrTrimmedEmpty() ? GetType().DisplayName() : Name_;
            set
            {
                // Setting the name to the type's display name stores null, so the name keeps
                // following the type's display name.
                if (GetType().DisplayName().CompareToSafe(value) == 0) value = null;
                Name_ = value;
            }
        }
        /// <summary>
        /// Drops the caches built from the bitmaps and also the "0" Δd and ϰ2 results. It leaves
        /// the source bitmaps, dose values and the maps without "0".
        /// </summary>
        private void BitmapCalibrationConsistency_X_Clear()
        {
            BitmapCalibration_A_ = BitmapCalibration_R_ = BitmapCalibration_G_ = BitmapCalibration_B_ = null;
            BitmapConsistency_A_ = BitmapConsistency_R_ = BitmapConsistency_G_ = BitmapConsistency_B_ = null;
            // The "0" results are cleared too, because they were derived from the bitmaps being
            // replaced.
            BitmapCalibration0_Δd = BitmapCalibration0_ϰ2 = BitmapConsistency0_Δd = BitmapConsistency0_ϰ2 = null;
            BitmapCalibration0_D_ = BitmapConsistency0_D_ = BitmapCalibration_D_ = BitmapConsistency_D_ = null;
            BitmapCalibration_X_Δd_ = BitmapConsistency_X_Δd_ = null;
            BitmapCalibration_Statistics_R_ = BitmapCalibration_Statistics_G_ = BitmapCalibration_Statistics_B_ = null;
            BitmapConsistency_Statistics_R_ = BitmapConsistency_Statistics_G_ = BitmapConsistency_Statistics_B_ = null;
        }
        #endregion
        #region clone and assign
        /// <summary>
        /// Starts from the empty state defined by Clear.
        /// </summary>
        public CalibrationFromHyperScanBase() { Clear(); }
        /// <summary>
        /// Clear runs first so caches start empty; the stored inputs, functions, results and
        /// statistics are then taken from From, and the caches rebuild on first access.
        /// </summary>
        public CalibrationFromHyperScanBase(CalibrationFromHyperScanBase From) : base(From)
        {
            Clear();
            // Copies go straight into the backing fields, skipping the property setters' validity
            // check, unit sync and change events.
            CalibrationFunction_ = From.CalibrationFunction_.CloneSmart<CalibrationFunction>();
            CalibrationFunction0_ = From.CalibrationFunction0_.CloneSmart<CalibrationFunction>();
            CalibrationFromSingleChannelType_ = From.CalibrationFromSingleChannelType_;
            UnitId_ = From.UnitId_;
            Name_ = From.Name_;
            CalibrationFromSingleChannelType_ = From.CalibrationFromSingleChannelType_;
            BitmapCalibration = From.BitmapCalibration.CloneArray();
            CalibrationValue_SI = From.CalibrationValue_SI.CloneSmart<double[]>();
            BitmapConsistency = From.BitmapConsistency.CloneArray();
            IsValid = From.IsValid;
            BitmapCalibrationStatistics = From.BitmapCalibrationStatistics.CloneArray();
            BitmapConsistencyStatistics = From.BitmapConsistencyStatistics.CloneArray();
            BitmapCalibration_Δd = From.BitmapCalibration_Δd.CloneArray();
            BitmapConsistency_Δd = From.BitmapConsistency_Δd.CloneArray();
            BitmapCalibration0_Δd = From.BitmapCalibration0_Δd.CloneArray();
            BitmapConsistency0_Δd = From.BitmapConsistency0_Δd.CloneArray();
            BitmapCalibration_ϰ2 = From.BitmapCalibration_ϰ2.CloneArray();
            BitmapConsistency_ϰ2 = From.BitmapConsistency_ϰ2.CloneArray();
            BitmapCalibration0_ϰ2 = From.BitmapCalibration0_ϰ2.CloneArray();
            BitmapConsistency0_ϰ2 = From.BitmapConsistency0_ϰ2.CloneArray();
        }
        #endregion
        #region GetSetSerialize
        /// <summary>
        /// Stores each member under prefix + "_" + a fixed number; SetObjectData must read back
        /// with the same numbers. Per-channel statistics are written as a count, then channel
        /// indices as ints, then the statistics objects, because each entry is a
        /// channel-to-statistics pair.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 10.ToString(), CalibrationFunction_);
            info.AddValue(prefix + 11.ToString(), CalibrationFunction0_);
            info.AddValue(prefix + 12.ToString(), Name_);
            info.AddValue(prefix + 13.ToString(), CalibrationFromSingleChannelType_);
            info.AddValue(prefix + 14.ToString(), BitmapCalibration);
            info.AddValue(prefix + 15.ToString(), CalibrationValue_SI);
            info.AddValue(prefix + 16.ToString(), BitmapConsistency);
            info.AddValue(prefix + 17.ToString(), IsValid);
            // The count is written even when zero, so the reader knows whether keys 19 and 20
            // exist.
            int Count = BitmapCalibrationStatistics.LengthSafe();
            info.AddValue(prefix + 18.ToString(), Count);
            if (Count > 0)
            {
                // Channel keys are stored as ints and cast back to ColorChannel on reading.
                info.AddValue(prefix + 19.ToString(), BitmapCalibrationStatistics.Convert(asx => asx.ToIndexArray().Convert(ccx => (int)ccx)));
                info.AddValue(prefix + 20.ToString(), BitmapCalibrationStatistics.Convert(asx => asx.ToObjectArray()));
            }
            // Same count-then-arrays layout for the consistency statistics under keys 21 to 23.
            Count = BitmapConsistencyStatistics.LengthSafe();
            info.AddValue(prefix + 21.ToString(), Count);
            if (Count > 0)
            {
                info.AddValue(prefix + 22.ToString(), BitmapConsistencyStatistics.Convert(asx => asx.ToIndexArray().Convert(ccx => (int)ccx)));
                info.AddValue(prefix + 23.ToString(), BitmapConsistencyStatistics.Convert(asx => asx.ToObjectArray()));
            }
            info.AddValue(prefix + 24.ToString(), BitmapCalibration_Δd);
            info.AddValue(prefix + 25.ToString(), BitmapConsistency_Δd);
            info.AddValue(prefix + 26.ToString(), BitmapCalibration0_Δd);
            info.AddValue(prefix + 27.ToString(), BitmapConsistency0_Δd);
            info.AddValue(prefix + 30.ToString(), BitmapCalibration_ϰ2);
            info.AddValue(prefix + 31.ToString(), BitmapConsistency_ϰ2);
            info.AddValue(prefix + 32.ToString(), BitmapCalibration0_ϰ2);
            info.AddValue(prefix + 33.ToString(), BitmapConsistency0_ϰ2);
            // The property is written rather than the field, so the value saved is the unit after
            // syncing with the calibration function.
            info.AddValue(prefix + 34.ToString(), UnitId);
            info.AddValue(prefix + 39.ToString(), BitmapCalibration_Statistics_R_);
            info.AddValue(prefix + 40.ToString(), BitmapCalibration_Statistics_G_);
            info.AddValue(prefix + 41.ToString(), BitmapCalibration_Statistics_B_);
            info.AddValue(prefix + 42.ToString(), BitmapConsistency_Statistics_R_);
            info.AddValue(prefix + 43.ToString(), BitmapConsistency_Statistics_G_);
            info.AddValue(prefix + 44.ToString(), BitmapConsistency_Statistics_B_);
            info.AddValue(prefix + 45.ToString(), BitmapCalibration_ϰ2_Statistics);
            info.AddValue(prefix + 46.ToString(), BitmapConsistency_ϰ2_Statistics);
        }
        /// <summary>
        /// Reads back the numbered keys written by GetObjectData. Values go through the property
        /// setters, so the unit sync, type filter, name normalisation, validity check and change
        /// events all apply on load.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Caches are dropped first so no image derived from the previous bitmaps survives the
            // load.
            BitmapCalibrationConsistency_X_Clear();
            prefix += "_";
            Int32 ClassVersion0 = info.GetInt32(prefix + 0.ToString());
            // An invalid stored function is rejected through ExceptionRequest and not assigned. A
            // valid one is given the current unit, raises CalibrationFunctionChange and sets
            // DataChanged.
            this.CalibrationFunction = info.GetValue<CalibrationFunction>(prefix + 10.ToString());
            CalibrationFunction0 = info.GetValue<CalibrationFunction>(prefix + 11.ToString());
            Name = info.GetString(prefix + 12.ToString());
            CalibrationFromSingleChannelType = info.GetValue<Type>(prefix + 13.ToString());
            BitmapCalibration = info.GetValue<IBitmapF[]>(prefix + 14.ToString());
            CalibrationValue_SI = info.GetValue<double[]>(prefix + 15.ToString());
            BitmapConsistency = info.GetValue<IBitmapF[]>(prefix + 16.ToString());
            IsValid = info.GetBoolean(prefix + 17.ToString());
            // A positive count means keys 19 and 20 were written.
            int Length = info.GetInt32(prefix + 18.ToString());
            if (Length > 0)
            {
                var ColCha = info.GetValue<Int32[][]>(prefix + 19.ToString()).Convert(iax => iax.Convert(ix => (ColorChannel)ix));
                var ArrSta = info.GetValue<ArrayStatistics[][]>(prefix + 20.ToString());
                // Rebuilds each entry by pairing the channel array and statistics array with the
                // same index.
                BitmapCalibrationStatistics = new ArrayOfAnyType<ColorChannel, ArrayStatistics>[Length].Assign((ix) => new ArrayOfAnyType<ColorChannel, ArrayStatistics>(ColCha[ix], ArrSta[ix]));
            }
            else BitmapCalibrationStatistics = null;
            // The consistency statistics are restored from keys 22 and 23 only when this count is
            // positive.
            Length = info.GetInt32(prefix + 21.ToString());
            if (Length > 0)
            {
                var ColCha = info.GetValue<Int32[][]>(prefix + 22.ToString()).Convert(iax => iax.Convert(ix => (ColorChannel)ix));
                var ArrSta = info.GetValue<ArrayStatistics[][]>(prefix + 23.ToString());
                BitmapConsistencyStatistics = new ArrayOfAnyType<ColorChannel, ArrayStatistics>[Length].Assign((ix) => new ArrayOfAnyType<ColorChannel, ArrayStatistics>(ColCha[ix], ArrSta[ix]));
            }
            BitmapCalibration_Δd = info.GetValue<IBitmapDblGray[]>(prefix + 24.ToString());
            BitmapConsistency_Δd = info.GetValue<IBitmapDblGray[]>(prefix + 25.ToString());
            BitmapCalibration0_Δd = info.GetValue<IBitmapDblGray[]>(prefix + 26.ToString());
            BitmapConsistency0_Δd = info.GetValue<IBitmapDblGray[]>(prefix + 27.ToString());
            BitmapCalibration_ϰ2 = info.GetValue<IBitmapDblGray[]>(prefix + 30.ToString());
            BitmapConsistency_ϰ2 = info.GetValue<IBitmapDblGray[]>(prefix + 31.ToString());
            BitmapCalibration0_ϰ2 = info.GetValue<IBitmapDblGray[]>(prefix + 32.ToString());
            BitmapConsistency0_ϰ2 = info.GetValue<IBitmapDblGray[]>(prefix + 33.ToString());
            // The setter runs UpdateUnitId, so a unit carried by the loaded calibration function
            // takes precedence over this one.
            UnitId = info.GetValue<IUnitId>(prefix + 34.ToString());
            BitmapCalibration_Statistics_R_ = info.GetValue<ArrayStatistics[]>(prefix + 39.ToString());
            BitmapCalibration_Statistics_G_ = info.GetValue<ArrayStatistics[]>(prefix + 40.ToString());
            BitmapCalibration_Statistics_B_ = info.GetValue<ArrayStatistics[]>(prefix + 41.ToString());
            BitmapConsistency_Statistics_R_ = info.GetValue<ArrayStatistics[]>(prefix + 42.ToString());
            BitmapConsistency_Statistics_G_ = info.GetValue<ArrayStatistics[]>(prefix + 43.ToString());
            BitmapConsistency_Statistics_B_ = info.GetValue<ArrayStatistics[]>(prefix + 44.ToString());
            BitmapCalibration_ϰ2_Statistics = info.GetValue<ArrayStatistics[]>(prefix + 45.ToString());
            BitmapConsistency_ϰ2_Statistics = info.GetValue<ArrayStatistics[]>(prefix + 46.ToString());
        }
        #endregion
        #region BitmapCalibration correlate
        #region Calibration as any RGB bitmap format (R, G, B are derived accordingly), calibration and consistency
        #region Image calculations
        /// <summary>
        /// Dose maps built from the calibration bitmaps with each pixel's channels rescaled by
        /// BitmapCalibration_Δd, using the final CalibrationFunction. While no Δd maps exist, null
        /// is returned and the build is retried on the next access.
        /// </summary>
        public IBitmapDbl[] BitmapCalibration_D {
            get
            {
                if (BitmapCalibration_D_ == null)
                {
                    IBitmapDblGray[] bmΔd = BitmapCalibration_Δd;
                    if (bmΔd.IsNotNullOrEmpty())
                    {
                        BitmapCalibration_D_ = BitmapCalibration.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                        // Once built, the maps stay cached until a clear.
                        Update_X_D(CalibrationFunction, BitmapCalibration_A, BitmapCalibration, bmΔd, BitmapCalibration_D_);
                    }
                }
                return BitmapCalibration_D_;
            }
            protected set { BitmapCalibration_D_ = value; }
        }
        /// <summary>
        /// Consistency counterpart of BitmapCalibration_D, driven by BitmapConsistency_Δd.
        /// </summary>
        public IBitmapDbl[] BitmapConsistency_D
        {
            get
            {
                if (BitmapConsistency_D_ == null)
                {
                    IBitmapDblGray[] bmΔd = BitmapConsistency_Δd;
                    if (bmΔd.IsNotNullOrEmpty())
                    {
                        BitmapConsistency_D_ = BitmapConsistency.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                        Update_X_D(CalibrationFunction, BitmapConsistency_A, BitmapConsistency, bmΔd, BitmapConsistency_D_);
                    }
                }
                return BitmapConsistency_D_;
            }
            protected set { BitmapConsistency_D_ = value; }
        }
        /// <summary>
        /// Uncorrected dose maps: CalibrationFunction0 is applied to the raw split channels, with
        /// the mask value as alpha. Unlike the corrected maps, they are built whenever requested.
        /// </summary>
        public IBitmapDbl[] BitmapCalibration0_D
        {
            get
            {
                if (BitmapCalibration0_D_ == null)
                {
                    BitmapCalibration0_D_ = BitmapCalibration.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                    Update_X_D(CalibrationFunction0, BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, BitmapCalibration0_D_);
                }
                return BitmapCalibration0_D_;
            }
            protected set { BitmapCalibration0_D_ = value; }
        }
        /// <summary>
        /// Consistency counterpart of BitmapCalibration0_D, using the consistency channel splits
        /// and mask.
        /// </summary>
        public IBitmapDbl[] BitmapConsistency0_D
        {
            get
            {
                if (BitmapConsistency0_D_ == null)
                {
                    BitmapConsistency0_D_ = BitmapConsistency.Convert(bmx => new BitmapDoubleARGB(bmx.Size, bmx.Resolution));
                    Update_X_D(CalibrationFunction0, BitmapConsistency_A, BitmapConsistency_R, BitmapConsistency_G, BitmapConsistency_B, BitmapConsistency0_D_);
                }
                return BitmapConsistency0_D_;
            }
            protected set { BitmapConsistency0_D_ = value; }
        }
        /// <summary>
        /// Colour maps of the calibration bitmaps with each pixel's densities scaled by its Δd,
        /// sized from the alpha maps.
        /// </summary>
        public IBitmapDbl[] BitmapCalibration_X_Δd
        {
            get
            {
                if (BitmapCalibration_X_Δd_ == null)
                {
                    BitmapCalibration_X_Δd_ = BitmapCalibration_A.Convert(bx => new BitmapDoubleRGB(bx.Size, bx.Resolution));
                    Update_X_Δd(BitmapCalibration_A, BitmapCalibration, BitmapCalibration_X_Δd_, BitmapCalibration_Δd);
                }
                return BitmapCalibration_X_Δd_;
            }
            protected set { BitmapCalibration_X_Δd_ = value; }
        }
        /// <summary>
        /// Consistency counterpart, scaled by BitmapConsistency_Δd.
        /// </summary>
        public IBitmapDbl[] BitmapConsistency_X_Δd
        {
            get
            {
                if (BitmapConsistency_X_Δd_ == null)
                {
                    BitmapConsistency_X_Δd_ = BitmapConsistency_A.Convert(bx => new BitmapDoubleRGB(bx.Size, bx.Resolution));
                    Update_X_Δd(BitmapConsistency_A, BitmapConsistency, BitmapConsistency_X_Δd_, BitmapConsistency_Δd);
                }
                return BitmapConsistency_X_Δd_;
            }
            protected set { BitmapConsistency_X_Δd_ = value; }
        }
        /// <summary>
        /// Alpha channel of each calibration bitmap, which after BitmapToFrameCrop holds the
        /// selector mask; null when there are no calibration bitmaps.
        /// </summary>
        public IBitmapDblGray[] BitmapCalibration_A => BitmapCalibration_A_
                    ?? (BitmapCalibration_A_ = (BitmapCalibration.IsNotNullOrEmpty() ? BitmapCalibration.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Alpha)) : null));
        /// <summary>
        /// Channel splits are built once on first access and reused by every calculation that reads
        /// them.
        /// </summary>
        public IBitmapDblGray[] BitmapCalibration_R => BitmapCalibration_R_
                    ?? (BitmapCalibration_R_ = BitmapCalibration.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Red)));
        public IBitmapDblGray[] BitmapCalibration_G => BitmapCalibration_G_
                    ?? (BitmapCalibration_G_ = BitmapCalibration.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Green)));
        public IBitmapDblGray[] BitmapCalibration_B => BitmapCalibration_B_
                    ?? (BitmapCalibration_B_ = BitmapCalibration.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Blue)));

        /// <summary>
        /// Consistency alpha masks, built lazily like the calibration ones.
        /// </summary>
        public IBitmapDblGray[] BitmapConsistency_A => BitmapConsistency_A_
            ?? (BitmapConsistency_A_ = BitmapConsistency.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Alpha)));
        public IBitmapDblGray[] BitmapConsistency_R => BitmapConsistency_R_
                    ?? (BitmapConsistency_R_ = BitmapConsistency.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Red)));
        public IBitmapDblGray[] BitmapConsistency_G => BitmapConsistency_G_
                    ?? (BitmapConsistency_G_ = BitmapConsistency.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Green)));
        public IBitmapDblGray[] BitmapConsistency_B => BitmapConsistency_B_
                    ?? (BitmapConsistency_B_ = BitmapConsistency.Convert(bmx => bmx.ToDblGrayMap(ColorChannel.Blue)));

        /// <summary>
        /// Statistics of the red calibration split, one entry per bitmap, cached in the private
        /// field.
        /// </summary>
        public ArrayStatistics[] BitmapCalibration_Statistics_R => BitmapCalibration_Statistics_R_ ?? (BitmapCalibration_Statistics_R_ = BitmapCalibration_R.Convert(bmx => bmx.ToStatistics()));
        /// <summary>
        /// ϰ2 divided, pixel by pixel, by the GetAverage of that pixel's dose colour from
        /// BitmapCalibration_D. Example: ϰ2 = 0.245 with an average of 2.0 gives 0.1225. It is null
        /// if either input is missing and is recomputed on every access.
        /// </summary>
        public IBitmapDblGray[] BitmapCalibration_ϰ2Rel
        {
            get
            {
                IBitmapDblGray[] bm_ϰ2 = BitmapCalibration_ϰ2;
                if (bm_ϰ2.IsNullOrEmpty()) return null;
                IBitmapDbl[] bm_D = BitmapCalibration_D;
                if (bm_D.IsNullOrEmpty()) return null;
                var bm_ϰ2Rel = bm_ϰ2.Convert(bmx => new BitmapDoubleGray(bmx.Size, bmx.Resolution));
                for (int n = 0; n < bm_ϰ2Rel.Length; n++)
                {
                    IBitmapDbl D = bm_D[n];
                    IBitmapDblGray bmX = bm_ϰ2[n], bmY = bm_ϰ2Rel[n];
                    Size sz = bmY.Size;
                    for (int y = 0; y < sz.Height; y++)
                        for (int x = 0; x < sz.Width; x++)
                            bmY[x, y] = bmX[x, y] / D[x, y].GetAverage();
                }
                return bm_ϰ2Rel;
            }
        }
        /// <summary>
        /// Same relative measure for the consistency bitmaps, using BitmapConsistency_D.
        /// </summary>
        public IBitmapDblGray[] BitmapConsistency_ϰ2Rel
        {
            get
            {
                IBitmapDblGray[] bm_ϰ2 = BitmapConsistency_ϰ2;
                if (bm_ϰ2.IsNullOrEmpty()) return null;
                IBitmapDbl[] bm_D = BitmapConsistency_D;
                if (bm_D.IsNullOrEmpty()) return null;
                var bm_ϰ2Rel = bm_ϰ2.Convert(bmx => new BitmapDoubleGray(bmx.Size, bmx.Resolution));
                for (int n = 0; n < bm_ϰ2Rel.Length; n++)
                {
                    IBitmapDbl D = bm_D[n];
                    IBitmapDblGray bmX = bm_ϰ2[n], bmY = bm_ϰ2Rel[n];
                    Size sz = bmY.Size;
                    for (int y = 0; y < sz.Height; y++)
                        for (int x = 0; x < sz.Width; x++)
                            bmY[x, y] = bmX[x, y] / D[x, y].GetAverage();
                }
                return bm_ϰ2Rel;
            }
        }
        /// <summary>
        /// Relative ϰ2 from the single-channel pass, divided by the uncorrected
        /// BitmapCalibration0_D doses.
        /// </summary>
        public IBitmapDblGray[] BitmapCalibration0_ϰ2Rel
        {
            get
            {
                IBitmapDblGray[] bm_ϰ2 = BitmapCalibration0_ϰ2;
                if (bm_ϰ2.IsNullOrEmpty()) return null;
                IBitmapDbl[] bm_D = BitmapCalibration0_D;
                if (bm_D.IsNullOrEmpty()) return null;
                var bm_ϰ2Rel = bm_ϰ2.Convert(bmx => new BitmapDoubleGray(bmx.Size, bmx.Resolution));
                for (int n = 0; n < bm_ϰ2Rel.Length; n++)
                {
                    IBitmapDbl D = bm_D[n];
                    IBitmapDblGray bmX = bm_ϰ2[n], bmY = bm_ϰ2Rel[n];
                    Size sz = bmY.Size;
                    for (int y = 0; y < sz.Height; y++)
                        for (int x = 0; x < sz.Width; x++)
                            bmY[x, y] = bmX[x, y] / D[x, y].GetAverage();
                }
                return bm_ϰ2Rel;
            }
        }
        /// <summary>
        /// Consistency counterpart of BitmapCalibration0_ϰ2Rel.
        /// </summary>
        public IBitmapDblGray[] BitmapConsistency0_ϰ2Rel
        {
            get
            {
                IBitmapDblGray[] bm_ϰ2 = BitmapConsistency0_ϰ2;
                if (bm_ϰ2.IsNullOrEmpty()) return null;
                IBitmapDbl[] bm_D = BitmapConsistency0_D;
                if (bm_D.IsNullOrEmpty()) return null;
                var bm_ϰ2Rel = bm_ϰ2.Convert(bmx => new BitmapDoubleGray(bmx.Size, bmx.Resolution));
                for (int n = 0; n < bm_ϰ2Rel.Length; n++)
                {
                    IBitmapDbl D = bm_D[n];
                    IBitmapDblGray bmX = bm_ϰ2[n], bmY = bm_ϰ2Rel[n];
                    Size sz = bmY.Size;
                    for (int y = 0; y < sz.Height; y++)
                        for (int x = 0; x < sz.Width; x++)
                            bmY[x, y] = bmX[x, y] / D[x, y].GetAverage();
                }
                return bm_ϰ2Rel;
            }
        }
        #endregion
        #region CalibrationPoints
        /// <summary>Container points for the calibration.</summary>
        public ArrayOfAnyType<CalibrationPointIndices, double[]>
        CalibrationPoints0
        {
            get
            {
                // Returns null, without an exception request, whenever the calibration data fail
                // the validity checks.
                if (CalibrationDataAreValid(false) == false) return null;
                // Each calibration bitmap gives one point: its dose value and the mean of its raw
                // red, green and blue splits.
                return new ArrayOfAnyType<CalibrationPointIndices, double[]>(new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                    new[] { CalibrationValue_SI, BitmapCalibration_R.Convert(bmx => bmx.ToStatistics().Ave), BitmapCalibration_G.Convert(bmx => bmx.ToStatistics().Ave), BitmapCalibration_B.Convert(bmx => bmx.ToStatistics().Ave) });
            }
        }
        public ArrayOfAnyType<CalibrationPointIndices, double[]>
        CalibrationPoints_Δd
        {
            get
            {
                // Same points as CalibrationPoints0, except the channel means come from values
                // rescaled by each pixel's Δd.
                if (CalibrationDataAreValid(false) == false) return null;
                // The temporary maps start at 1, so pixels skipped by the mask keep 1.
                var bm_XX_R = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                var bm_XX_G = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                var bm_XX_B = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                // Needs BitmapCalibration_Δd; all maps share the sizes of the alpha maps.
                Update_X_Δd(BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, bm_XX_R, bm_XX_G, bm_XX_B, BitmapCalibration_Δd);
                return new ArrayOfAnyType<CalibrationPointIndices, double[]>(new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                    new[] { CalibrationValue_SI, bm_XX_R.Convert(bmx => bmx.ToStatistics().Ave), bm_XX_G.Convert(bmx => bmx.ToStatistics().Ave), bm_XX_B.Convert(bmx => bmx.ToStatistics().Ave) });
            }
        }
        #endregion
        #region member calibration
        public CalibrationFunction CalibrationFunction
        {
            get => CalibrationFunction_;
            protected set
            {
                // Assigning the same reference does nothing and raises no event.
                if (CalibrationFunction_ == value) return;
                if (value != null)
                {
                    // The unit is pushed into the function before the validity test, so even a
                    // rejected function has its unit changed.
                    value.UnitId = UnitId;//Make sure the unitids are the same
                    // An invalid function is reported through ExceptionRequest and the old one is
                    // kept. Null is accepted and clears the function.
                    if (value.IsValid == false) { ExceptionRequest(GetType().Name + ".CalibrationFunction: Cannot assign invalid calibration function."); return; }
                }
                CalibrationFunction_ = value;
                // Sets DataChanged, then raises CalibrationFunctionChange to listeners.
                DataChanged = true;
                CalibrationFunctionChange?.Invoke(this, EventArgs.Empty);
            }
        }
        public CalibrationFunction CalibrationFunction0
        {
            get => CalibrationFunction0_;
            protected set
            {
                if (CalibrationFunction0_ == value) return;
                // Unlike CalibrationFunction, no validity check is made here.
                if (value != null) value.UnitId = UnitId;//Make sure the unitids are the same
                CalibrationFunction0_ = value;
                DataChanged = true;
                CalibrationFunction0Change?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler CalibrationFunctionChange, CalibrationFunction0Change;
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. With InvokeExceptionRequest
        /// false the check is silent, as used by the point and range getters.
        /// </summary>
        public bool CalibrationDataAreValid(bool InvokeExceptionRequest)
        {
            if (BitmapCalibration.LengthSafe() < BitmapCalibration_LengthMin)
            {
                if (InvokeExceptionRequest) ExceptionRequest(GetType().DisplayName() + ".CalibrationDataAreValid: Number of calibration bitmaps cannot be < " + BitmapCalibration_LengthMin.ToString() + ", number of provided bitmaps = " + BitmapCalibration.LengthSafe().ToString() + ".");
                return false;
            }
            else if (BitmapCalibration.LengthSafe() != CalibrationValue_SI.LengthSafe())
            {
                if (InvokeExceptionRequest) ExceptionRequest(GetType().Name + ".CalibrationDataAreValid: Array size mismatch, number of calibration bitmaps = " + BitmapCalibration.LengthSafe().ToString() + ", number of dose values = " + CalibrationValue_SI.LengthSafe().ToString() + ".");
                return false;
            }
            else if (UnitIdTarget == null)
            {
                if (InvokeExceptionRequest) ExceptionRequest(GetType().Name + ".CalibrationDataAreValid: Calibration target unit not assigned.");
                return false;
            }
            else if (CalibrationValue_SI.IsNaN())
            {
                if (InvokeExceptionRequest) ExceptionRequest(GetType().Name + ".CalibrationDataAreValid: Calibration values are nor regular - " + CalibrationValue_SI.Convert(dx => dx.ToString()).Concat("/") + " " + UnitIdTarget.SI.ShortName + " .");
                return false;
            }
            return true;
        }
        ///<summary>Assigns the calibration data to calculate it.</summary>
        /// <param name="BitmapCalibration">
        ///<para>Array of calibration bitmaps. The nth element corresponds to
        /// the nth dose value, starting at 0 (lower dose values), </para>
        ///</param>
        ///<param name="CalibrationValue_SI">Array of the calibration values (assumed to correspond to SI units) for each BitmapCalibration element.</param>
        /// <param name="UnitId">
        ///<para>Unit of the calibration values used for their interpretation as Dose values, e.g., by Gy _or_
        ///mGy. UnitCast values must be of length index RadiationAbsorbedDose._</para>
        ///</param>
        public virtual void Assign(IBitmapF[] BitmapCalibration, double[] CalibrationValue_SI, IBitmapF[] BitmapConsistency, IUnitId UnitId)
        {
            // Clear runs before the checks, so a rejected call leaves an empty instance, not the
            // previous data.
            Clear();
            // The length match is checked before the minimum count, so a mismatch is reported even
            // when both arrays are too short.
            if (BitmapCalibration.LengthSafe() != CalibrationValue_SI.LengthSafe()) { ExceptionRequest(GetType().Name + ".Assign: Array size mismatch, number of calibration bitmaps = " + BitmapCalibration.LengthSafe().ToString() + ", number of dose values = " + CalibrationValue_SI.LengthSafe().ToString() + "."); return; }
            if (BitmapCalibration.LengthSafe() < BitmapCalibration_LengthMin) { ExceptionRequest(GetType().DisplayName() + ".Assign: Number of calibration bitmaps cannot be < " + BitmapCalibration_LengthMin.ToString() + ", number of provided bitmaps = " + BitmapCalibration.LengthSafe().ToString() + "."); return; }
            if (BitmapConsistency.LengthSafe() < BitmapConsistency_LengthMin) { ExceptionRequest(GetType().DisplayName() + ".Assign: Number of consistency bitmaps cannot be < " + BitmapConsistency_LengthMin.ToString() + ", number of provided bitmaps = " + BitmapConsistency.LengthSafe().ToString() + "."); return; }
            this.BitmapCalibration = BitmapCalibration;
            this.CalibrationValue_SI = CalibrationValue_SI;
            this.BitmapConsistency = BitmapConsistency;
            // The calibration function is null after Clear, so the setter only stores the unit
            // here.
            this.UnitId = UnitId;
            // Listeners hear of the new data only when all checks pass.
            CalibrationDataAssigned?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler CalibrationDataAssigned;
        /// <summary>Assigns the calibration data.</summary>
        /// <param name="BitmapManaged">Container of bitmap and regions of interest.</param>
        public void Assign(BitmapManaged BitmapManaged)
        {
            // Forwards the managed bitmap and its frames to the selector-based overload.
            Assign(BitmapManaged.BitmapF, ~BitmapManaged.Frames);
        }
        /// <summary>
        /// Volume-of-interest selectors become calibration bitmaps, and their UnitValue becomes the
        /// dose values. Region-of-interest selectors become consistency bitmaps. Disabled selectors
        /// are ignored.
        /// </summary>
        public void Assign(IBitmapF Bitmap, BitmapRegionSelector[] Frames)
        {
            BitmapRegionSelector[] brs0 = Frames.Filter(brsx => brsx.Enabled && brsx.RegionType == BitmapRegionSelector.RegionTypes.VolumeOfInterest);
            BitmapRegionSelector[] brs1 = Frames.Filter(brsx => brsx.Enabled && brsx.RegionType == BitmapRegionSelector.RegionTypes.RegionOfInterest);
            Rectangle bmR = Bitmap.Size.ToRectangle();
            Func<BitmapRegionSelector, IBitmapF> f = (brsx) => BitmapToFrameCrop(Bitmap, brsx);
            // The first selector unit that is not null wins; without one, UnitIdTarget is used.
            IUnitId uidt = brs0.Convert(brsx => brsx?.UnitId).FirstNoneNull(UnitIdTarget);
            // Empty crops are filtered out but the dose values are not, so a selector lying
            // outside the bitmap makes the counts differ. Assign then reports the mismatch.
            Assign
                (
                brs0.Convert(f).Filter(bx=>bx.IsNotNullOrEmpty()),
                brs0.Convert(brsx => brsx.UnitValue),
                brs1.Convert(f).Filter(bx=>bx.IsNotNullOrEmpty()),
                uidt
                );
        }
        #endregion
        ///<summary>Calculates the calibration from the assigned data.</summary>
        public virtual bool Correlate() { return CorrelateBase(); }
        /// <summary>
        /// Guards against a nested call, for example from an event handler, which would otherwise
        /// start a second correlation.
        /// </summary>
        private bool CorrelateBaseActive = false;
        protected bool CorrelateBase()
        {
            // A nested call returns false at once and changes nothing.
            if (CorrelateBaseActive) return false;
            CorrelateBaseActive = true;
            try
            {
                ArrayOfAnyType<CalibrationPointIndices, double[]> recIdCalArrD;
                double[] recPtsRArr, recPtsGArr, recPtsBArr;

                // The instance is marked invalid before any work, and nothing here sets it back to
                // valid.
                IsValidClear();
                if (CalibrationDataAreValid(true) == false) return false;
                // One statistics entry per bitmap and channel; the channel means become the fit
                // points.
                BitmapCalibrationStatistics = BitmapCalibration.ToStatisticsArray();
                BitmapConsistencyStatistics = BitmapConsistency.ToStatisticsArray();

                recIdCalArrD = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
                // Doses and the three channel-mean arrays share the index of their calibration
                // bitmap.
                recIdCalArrD[CalibrationPointIndices.Target] = CalibrationValue_SI;
                recPtsRArr = BitmapCalibrationStatistics.Convert(asx => asx[ColorChannel.Red].Ave);
                recPtsGArr = BitmapCalibrationStatistics.Convert(asx => asx[ColorChannel.Green].Ave);
                recPtsBArr = BitmapCalibrationStatistics.Convert(asx => asx[ColorChannel.Blue].Ave);
                recIdCalArrD[CalibrationPointIndices.Red] = recPtsRArr;
                recIdCalArrD[CalibrationPointIndices.Green] = recPtsGArr;
                recIdCalArrD[CalibrationPointIndices.Blue] = recPtsBArr;
                // The configured equation type is instantiated and fitted to the dose/mean points.
                // Its result becomes CalibrationFunction0, which sets DataChanged and raises
                // CalibrationFunction0Change.
                var cf0 = CalibrationFromSingleChannelType.New() as CalibrationEquation;
                cf0.Correlate(recIdCalArrD);
                CalibrationFunction0 = cf0.CalibrationFunction;
                //Now results are calculated with single channel correlation,
                //Δd, ϰ2-1 and ϰ2-2 can be estimated for calibration and consistency bitmaps
                X2D x2d = new X2D_TripleChannelDensity(CalibrationFunction0.FromRed.Fcts, CalibrationFunction0.FromGreen.Fcts, CalibrationFunction0.FromBlue.Fcts);

                // Output maps start at 1 so pixels outside the mask read as no scaling.
                BitmapCalibration0_Δd = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                BitmapCalibration0_ϰ2 = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                // Per-pixel Δd and ϰ2 of the calibration bitmaps, based on the single-channel fit.
                Update_Δd_ϰ2(x2d, BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, BitmapCalibration0_Δd, BitmapCalibration0_ϰ2);

                BitmapConsistency0_Δd = BitmapConsistency_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                BitmapConsistency0_ϰ2 = BitmapConsistency_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                // The same for the consistency bitmaps, sized from their own alpha maps.
                Update_Δd_ϰ2(x2d, BitmapConsistency_A, BitmapConsistency_R, BitmapConsistency_G, BitmapConsistency_B, BitmapConsistency0_Δd, BitmapConsistency0_ϰ2);
                // The final function is cleared, which raises CalibrationFunctionChange; after
                // this pass only the "0" results are filled.
                this.CalibrationFunction = null;
                return true;
            }
            catch (Exception e) { ExceptionRequest(GetType().Name + ".CorrelateBase: Exception executing base correlation of calibration.", e); return false; }
            finally { CorrelateBaseActive = false; }
        }
        /// <summary>
        /// Repeats the fit: in each pass Δd is found per pixel with the current function, the
        /// channels are rescaled by it, and the equation is refitted to the new means. Passes
        /// continue until the counter passes CountMax, which makes seven passes.
        /// </summary>
        private bool Correlate0_ϰ2()
        {
            //Here Δd, ϰ2-1 and ϰ2-2 can be minimized for the calibration bitmap RGB
            CalibrationEquation cf0 = CalibrationFromSingleChannelType.New() as CalibrationEquation;
            CalibrationFunction cFct = CalibrationFunction0;

            X2D x2d = null;

            // Working maps are reused across passes: x for Δd, y for ϰ2, and an RGB map for the
            // rescaled colours.
            IBitmapDblGray[] bm_T_D_x = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
            IBitmapDblGray[] bm_T_D_y = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
            IBitmapDbl[] bm_T_X = BitmapCalibration_A.Convert(bx => new BitmapDoubleRGB(bx.Size, bx.Resolution));

            ArrayOfAnyType<ColorChannel, ArrayStatistics>[] bm_T_Stats = null;
            ArrayOfAnyType<CalibrationPointIndices, double[]> recIdCalArrD = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            recIdCalArrD[CalibrationPointIndices.Target] = CalibrationValue_SI;
            int Count = 0;
            int CountMax = 5;
            double[] pts;
            double rsq0;
            double[] ptsPrev = null;
            double rsqPrev = ptsPrev.NormSqrt();
            while (true)
            {
                // A new converter is built from the function of the previous pass, so every pass
                // evaluates Δd against the latest fit.
                x2d = new X2D_TripleChannelDensity(cFct.FromRed.Fcts, cFct.FromGreen.Fcts, cFct.FromBlue.Fcts);
                pts = ptsPrev.CloneSmart<double[]>();
                rsq0 = rsqPrev;
                Update_Δd_ϰ2(x2d, BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, bm_T_D_x, bm_T_D_y);
                ArrayStatistics CalCal_Statistics_d = bm_T_D_x.ToStatistics();
                ArrayStatistics CalCal_Statistics_K2 = bm_T_D_y.ToStatistics();
                // The colours are rescaled by this pass's Δd, and their per-channel means become
                // the new fit points.
                Update_X_Δd(BitmapCalibration_A, BitmapCalibration, bm_T_X, bm_T_D_x);
                bm_T_Stats = bm_T_X.ToStatisticsArray();
                recIdCalArrD[CalibrationPointIndices.Red] = bm_T_Stats.Convert(asx => asx[ColorChannel.Red].Ave);
                recIdCalArrD[CalibrationPointIndices.Green] = bm_T_Stats.Convert(asx => asx[ColorChannel.Green].Ave);
                recIdCalArrD[CalibrationPointIndices.Blue] = bm_T_Stats.Convert(asx => asx[ColorChannel.Blue].Ave);
                cf0.Correlate(recIdCalArrD);
                cFct = cf0.CalibrationFunction;
                // All fit points are joined into one vector so it can be compared with the
                // previous pass.
                ptsPrev = recIdCalArrD[CalibrationPointIndices.Red].Append(recIdCalArrD[CalibrationPointIndices.Green]).Append(recIdCalArrD[CalibrationPointIndices.Blue]);
                // Norm of the change in fit points since the last pass; it is NaN on the first
                // pass, since there is nothing to compare with.
                rsqPrev = (pts != null ? ptsPrev.CloneSmart<double[]>().Subtract(pts).NormSqrt() : Double.NaN);
                // Ratio of this change to the previous one; it is set to 1 when either change is
                // not finite or the previous one is zero.
                double rsq = rsqPrev.IsFinite() && rsq0.IsFinite() && rsq0 > 0 ? rsqPrev / rsq0 : 1;
                double OK = rsqPrev * Math.Min(rsq / Math.Max(1 - rsq, 0.1), 2);

                // The counter is tested before it is increased, so the break comes on the pass
                // where it already equals 6, the seventh pass.
                if (Count++ > CountMax) { break; }
            }
            return true;
        }
        #endregion
        #endregion
    }
}
