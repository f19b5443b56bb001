/*
 * Converts scanned film colours into per-channel dose maps and derives uniformity and consistency
 * maps from them. The triple-channel class runs a Newton solve on each pixel. It looks for the
 * scale factor teta that brings the red, green and blue dose estimates closest together, then
 * evaluates the calibration at that teta. The two consistency classes take an already computed
 * dose colour and turn the channel-to-channel dose differences into norms. The relative-thickness
 * class compares a pixel's density with the density the calibration predicts for its dose. Each
 * class gets its channel functions from a CalibrationFunction before any mapping method is called.
 */
using System;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    [System.ComponentModel.DisplayName("Dose map using triple channel uniformity optimization")]
    [DisplayIconAttribute("DoseMapFromRGB")]
    public class BitmapColorMapFromCalibrationFunction_TripleChannelDensity : BitmapColorMapFromCalibrationFunction
    {
        /// <summary>
        /// Bounds for the density scale factor. The Newton iterates are clamped to this interval,
        /// and so is the final solution.
        /// </summary>
        const double teta_Min = 0.2;
        const double teta_Max = 5.0;
        public static string NameColorChannel_Prefix = "Dose map";

        /// <summary>
        /// Per-channel calibration functions taking an input value and a derivative order. The
        /// mapping code reads element k of the returned array as the k-th derivative, for k up to
        /// 2. These fields stay null while there is no valid calibration.
        /// </summary>
        System.Func<double, int, double[]> FromR = null;
        System.Func<double, int, double[]> FromG = null;
        System.Func<double, int, double[]> FromB = null;

        /// <summary>
        /// One solver instance is shared by both mapping methods. Each call replaces its F and dF
        /// delegates with closures over that pixel's densities, so the delegates always belong to
        /// the most recent call.
        /// </summary>
        NewtonScalar ns_Solver = new NewtonScalar();

        /// <summary>
        /// Initialize already calls UpdateData through the handler it invokes, so the second
        /// UpdateData call only repeats the same settings.
        /// </summary>
        public BitmapColorMapFromCalibrationFunction_TripleChannelDensity() { Initialize(); UpdateData(); }
        public BitmapColorMapFromCalibrationFunction_TripleChannelDensity(CalibrationFunction CalibrationFunction) { Initialize(); this.CalibrationFunction = CalibrationFunction; }

        /// <summary>
        /// The base copy constructor runs first. Initialize then reads the copied
        /// CalibrationFunction and fills the From delegates from it.
        /// </summary>
        public BitmapColorMapFromCalibrationFunction_TripleChannelDensity(BitmapColorMapFromCalibrationFunction_TripleChannelDensity From) : base(From) { Initialize(); }


        /// <summary>
        /// Subscribes to CalibrationFunctionChanged and then runs the handler once by hand. Without
        /// that first call, an instance whose calibration was set before subscribing would keep
        /// null delegates until the next change.
        /// </summary>
        void Initialize()
        {
            EventHandler calibrationFunctionChangedHandler = delegate(object sender, EventArgs args)
            {
                CalibrationFunction calFct = CalibrationFunction;
           
                // A null or invalid calibration clears all three delegates, which makes IsValid
                // return false.
                if (calFct.IsNotNullAndValid())
                {
                    FromR = calFct.FromRed.Fcts;
                    FromG = calFct.FromGreen.Fcts;
                    FromB = calFct.FromBlue.Fcts;
                }
                else
                {
                    FromR = null;
                    FromG = null;
                    FromB = null;
                }

                UpdateData();
            };

            CalibrationFunctionChanged += calibrationFunctionChangedHandler;

            calibrationFunctionChangedHandler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets channel names, units and display ranges from the current calibration. With a valid
        /// calibration, each output range is the range of that calibration's To function, so doses
        /// are scaled into 0..1 against it. Without one, it falls back to plain colour-channel
        /// units on 0..1.
        /// </summary>
        void UpdateData()
        {
            CalibrationFunction calFct = CalibrationFunction;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Red);
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Green);
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Blue);
            

            if (calFct.IsNotNullAndValid())
            {
                UnitId[ColorChannel.Red] = calFct.UnitId;
                UnitId[ColorChannel.Green] = calFct.UnitId;
                UnitId[ColorChannel.Blue] = calFct.UnitId;

                Range[ColorChannel.Red] = calFct.ToRed.Range;
                Range[ColorChannel.Green] = calFct.ToGreen.Range;
                Range[ColorChannel.Blue] = calFct.ToBlue.Range;
            }
            else
            {
                UnitId[ColorChannel.Red] = Basics.UnitId.ColorChannel;
                UnitId[ColorChannel.Green] = Basics.UnitId.ColorChannel;
                UnitId[ColorChannel.Blue] = Basics.UnitId.ColorChannel;

                Range[ColorChannel.Red] = RangeScalar.Zero2One;
                Range[ColorChannel.Green] = RangeScalar.Zero2One;
                Range[ColorChannel.Blue] = RangeScalar.Zero2One;
            }


            Icon = Resources.Icons.PreDef.DoseMapFromRGB;
        }

       
        /// <summary>
        /// Valid only when all three channel delegates are set, which follows the validity of the
        /// last assigned calibration.
        /// </summary>
        public override bool IsValid()
        {
            return FromR != null && FromG != null && FromB != null;
        }


        /// <summary>
        /// Finds teta by Newton iteration starting at 1 on F(teta) = 0. F is the derivative with
        /// respect to teta of half the sum of squared pairwise dose differences, and dF is its
        /// second derivative. The root is therefore a stationary point of that sum. Each channel's
        /// density is multiplied by teta before it is turned back into a channel value for the
        /// calibration.
        /// </summary>
        public override ColorF ColorFMap(ColorF colF)
        {
            double teta = 1;
            double dR = X2d(colF.R);
            double dG = X2d(colF.G);
            double dB = X2d(colF.B);


            try
            {
                double[] DR, DG, DB;
                double dDR_dteta, dDG_dteta, dDB_dteta;
                double dR2X_dd, dG2X_dd, dB2X_dd, dR2X_d2d, dG2X_d2d, dB2X_d2d;
                double d2DR_dteta2, d2DG_dteta2, d2DB_dteta2;

                // Chain rule: d/dteta of FromR(d2X(dR*teta)) is FromR' times d2X_dd at dR*teta,
                // times dR. The return value is sum over channel pairs of (Di - Dj)(Di' - Dj').
                ns_Solver.F = delegate(double tx)
                {
                    // Clamps the iterate to [0.2, 5.0] so the calibration is never evaluated at a
                    // scale the final result could not take. The literal 5.0 equals teta_Max.
                    tx = Math.Max(teta_Min, Math.Min(5.0, tx));


                    DR = FromR(d2X(dR * tx), 1);
                    DG = FromG(d2X(dG * tx), 1);
                    DB = FromB(d2X(dB * tx), 1);

                    dDR_dteta = DR[1] * d2X_dd(dR * tx) * dR;
                    dDG_dteta = DG[1] * d2X_dd(dG * tx) * dG;
                    dDB_dteta = DB[1] * d2X_dd(dB * tx) * dB;

                    return (DR[0] - DG[0]) * (dDR_dteta - dDG_dteta) + (DG[0] - DB[0]) * (dDG_dteta - dDB_dteta) + (DB[0] - DR[0]) * (dDB_dteta - dDR_dteta);
                };

                // Derivative of F. Each pair contributes (Di - Dj)(Di'' - Dj'') + (Di' - Dj')^2.
                // Di'' comes from the second chain-rule term, FromR'' times (d2X_dd*dR)^2 plus
                // FromR' times d2X_d2d*dR^2.
                ns_Solver.dF = delegate(double tx)
                {
                    tx = Math.Max(teta_Min, Math.Min(5.0, tx));

                    DR = FromR(d2X(dR * tx), 2);
                    DG = FromG(d2X(dG * tx), 2);
                    DB = FromB(d2X(dB * tx), 2);

                    dR2X_dd = d2X_dd(dR * tx) * dR;
                    dG2X_dd = d2X_dd(dG * tx) * dG;
                    dB2X_dd = d2X_dd(dB * tx) * dB;

                    dR2X_d2d = d2X_d2d(dR * tx) * dR * dR;
                    dG2X_d2d = d2X_d2d(dG * tx) * dG * dG;
                    dB2X_d2d = d2X_d2d(dB * tx) * dB * dB;

                    dDR_dteta = DR[1] * dR2X_dd;
                    dDG_dteta = DG[1] * dG2X_dd;
                    dDB_dteta = DB[1] * dB2X_dd;

                    d2DR_dteta2 = DR[2] * dR2X_dd * dR2X_dd + DR[1] * dR2X_d2d;
                    d2DG_dteta2 = DG[2] * dG2X_dd * dG2X_dd + DG[1] * dG2X_d2d;
                    d2DB_dteta2 = DB[2] * dB2X_dd * dB2X_dd + DB[1] * dB2X_d2d;

                    return (DR[0] - DG[0]) * (d2DR_dteta2 - d2DG_dteta2) + (dDR_dteta - dDG_dteta) * (dDR_dteta - dDG_dteta)
                         + (DG[0] - DB[0]) * (d2DG_dteta2 - d2DB_dteta2) + (dDG_dteta - dDB_dteta) * (dDG_dteta - dDB_dteta)
                         + (DB[0] - DR[0]) * (d2DB_dteta2 - d2DR_dteta2) + (dDB_dteta - dDR_dteta) * (dDB_dteta - dDR_dteta);
                };


                // The solver result is clamped again, because the inner clamp only limits where F
                // is evaluated, not the value solve returns. For example, a raw root of 7.3
                // becomes 5.0, and 0.05 becomes 0.2.
                teta = Math.Max(teta_Min, Math.Min(teta_Max, ns_Solver.solve(teta)));


            }
            catch (Exception ex)
            {
                // Any exception from the solver or the calibration falls back to teta = 1, which
                // evaluates each channel at its unscaled density.
                teta = 1;
            }

            // Order 0 returns only the dose value. Each dose is scaled into 0..1 with the channel
            // Range set in UpdateData, and the input alpha is kept.
            ColorF calCol = ColorF.FromArgb(colF.A,
                                            (float)Range[ColorChannel.Red].ScaleTo01(FromR(d2X(dR * teta), 0)[0]),
                                            (float)Range[ColorChannel.Green].ScaleTo01(FromG(d2X(dG * teta), 0)[0]),
                                            (float)Range[ColorChannel.Blue].ScaleTo01(FromB(d2X(dB * teta), 0)[0]),
                                            true
                                            );

            return calCol;
        }

        /// <summary>
        /// Same solve as ColorFMap. It returns unscaled dose values instead of 0..1 display values,
        /// and it does not carry over the input alpha.
        /// </summary>
        public ColorDbl ColorDblMap(ColorDbl colDbl)
        {
            double teta = 1;

            double dR = X2d(colDbl.R);
            double dG = X2d(colDbl.G);
            double dB = X2d(colDbl.B);


            try
            {
                double[] DR, DG, DB;
                double dDR_dteta, dDG_dteta,dDB_dteta;
                double dR2X_dd,dG2X_dd,dB2X_dd,dR2X_d2d,dG2X_d2d,dB2X_d2d;
                double d2DR_dteta2, d2DG_dteta2, d2DB_dteta2;

                ns_Solver.F = delegate(double tx)
                {
                    tx = Math.Max(teta_Min, Math.Min(5.0, tx));


                    DR = FromR(d2X(dR * tx), 1);
                    DG = FromG(d2X(dG * tx), 1);
                    DB = FromB(d2X(dB * tx), 1);

                    dDR_dteta = DR[1] * d2X_dd(dR * tx) * dR;
                    dDG_dteta = DG[1] * d2X_dd(dG * tx) * dG;
                    dDB_dteta = DB[1] * d2X_dd(dB * tx) * dB;

                    return (DR[0] - DG[0]) * (dDR_dteta - dDG_dteta) + (DG[0] - DB[0]) * (dDG_dteta - dDB_dteta) + (DB[0] - DR[0]) * (dDB_dteta - dDR_dteta);
                };

                 ns_Solver.dF = delegate(double tx)
                 {
                    tx = Math.Max(teta_Min, Math.Min(5.0, tx));
                    
                    DR = FromR(d2X(dR * tx), 2);
                    DG = FromG(d2X(dG * tx), 2);
                    DB = FromB(d2X(dB * tx), 2);

                    dR2X_dd = d2X_dd(dR * tx) * dR;
                    dG2X_dd = d2X_dd(dG * tx) * dG;
                    dB2X_dd = d2X_dd(dB * tx) * dB;

                    dR2X_d2d = d2X_d2d(dR * tx) * dR * dR;
                    dG2X_d2d = d2X_d2d(dG * tx) * dG * dG;
                    dB2X_d2d = d2X_d2d(dB * tx) * dB * dB;

                    dDR_dteta = DR[1] * dR2X_dd;
                    dDG_dteta = DG[1] * dG2X_dd;
                    dDB_dteta = DB[1] * dB2X_dd;

                    d2DR_dteta2 = DR[2] * dR2X_dd * dR2X_dd + DR[1] * dR2X_d2d;
                    d2DG_dteta2 = DG[2] * dG2X_dd * dG2X_dd + DG[1] * dG2X_d2d;
                    d2DB_dteta2 = DB[2] * dB2X_dd * dB2X_dd + DB[1] * dB2X_d2d;

                    return (DR[0] - DG[0]) * (d2DR_dteta2 - d2DG_dteta2) + (dDR_dteta - dDG_dteta) * (dDR_dteta - dDG_dteta)
                         + (DG[0] - DB[0]) * (d2DG_dteta2 - d2DB_dteta2) + (dDG_dteta - dDB_dteta) * (dDG_dteta - dDB_dteta)
                         + (DB[0] - DR[0]) * (d2DB_dteta2 - d2DR_dteta2) + (dDB_dteta - dDR_dteta) * (dDB_dteta - dDR_dteta);


                 };


                teta = Math.Max(teta_Min, Math.Min(teta_Max, ns_Solver.solve(teta)));


            }
            catch (Exception ex)
            {
                teta = 1;
            }

            ColorDbl calCol = ColorDbl.FromArgb(FromR(d2X(dR * teta), 0)[0],
                                                FromG(d2X(dG * teta), 0)[0],
                                                FromB(d2X(dB * teta), 0)[0]
                                              );

            return calCol;
        }


        #region ICloneable Members

        /// <summary>
        /// Clone goes through the copy constructor, so the clone subscribes its own handler and
        /// builds its own delegates.
        /// </summary>
        override public object Clone() { return new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(this); }

        #endregion


    }


    [System.ComponentModel.DisplayName("Consistency norm map")]
    [System.ComponentModel.Description("Arithmetic, geometric and maximum norm of channel offset.")]

    public class BitmapColorMapFromDoseMapToConsistencyNorm : BitmapColorMap
    {
        /// <summary>
        /// Upper bound of the default relative range, meaning a 10 % channel offset maps to the top
        /// of the scale.
        /// </summary>
        const double RangeConsistencyMax = 0.1;

        /// <summary>
        /// Every new instance shares this one range object for all three channels.
        /// </summary>
        public static Basics.IRangeScalar Range_ConsistencyRelative_Default = new RangeScalar(0.0,RangeConsistencyMax); 
 
        public virtual ArrayOfAnyType<ColorChannel, Basics.IRangeScalar> RangeRelative { get; set; }

        /// <summary>
        /// Static, so switching between absolute and relative consistency affects every instance at
        /// once, including the UnitId reported by each.
        /// </summary>
        public static bool RelativeConsistency = false;  


        /// <summary>
        /// Output channels hold three different norms of the same pairwise dose differences, not
        /// per-colour values.
        /// </summary>
        public BitmapColorMapFromDoseMapToConsistencyNorm()
        {
            Initialize();

            Icon = Resources.Icons.PreDef.FilmConsistency;

            RangeRelative = new ArrayOfAnyType<ColorChannel, Basics.IRangeScalar>();
            RangeRelative[ColorChannel.Red] = Range_ConsistencyRelative_Default;
            RangeRelative[ColorChannel.Green] = Range_ConsistencyRelative_Default;
            RangeRelative[ColorChannel.Blue] = Range_ConsistencyRelative_Default;

            NameColorChannel[ColorChannel.Red] = "Arithmetic consistency";
            NameColorChannel[ColorChannel.Green] = "Geometric consistency";
            NameColorChannel[ColorChannel.Blue] = "Maxium offset consistency";
        }

        /// <summary>
        /// After the base copy, Initialize resets the units to RelativeError. The explicit copies
        /// afterwards restore the source's units.
        /// </summary>
        public BitmapColorMapFromDoseMapToConsistencyNorm(BitmapColorMapFromDoseMapToConsistencyNorm From) : base(From)
        {
            Initialize();
            
            UnitId[ColorChannel.Red] = From.UnitId[ColorChannel.Red];
            UnitId[ColorChannel.Green] = From.UnitId[ColorChannel.Green];
            UnitId[ColorChannel.Blue] = From.UnitId[ColorChannel.Blue];

            RangeRelative = new ArrayOfAnyType<ColorChannel, Basics.IRangeScalar>();
            RangeRelative[ColorChannel.Red] = From.RangeRelative[ColorChannel.Red];
            RangeRelative[ColorChannel.Green] = From.RangeRelative[ColorChannel.Green];
            RangeRelative[ColorChannel.Blue] = From.RangeRelative[ColorChannel.Blue];
        }


        void Initialize()
        {
            UnitId[ColorChannel.Red] = Basics.UnitId.RelativeError;
            UnitId[ColorChannel.Green] = Basics.UnitId.RelativeError;
            UnitId[ColorChannel.Blue] = Basics.UnitId.RelativeError;
        }

        public void CopyFrom(BitmapColorMapFromDoseMapToConsistencyNorm From) { base.CopyFrom(From); }

 

        /// <summary>
        /// In relative mode the getter builds a new array each time, always RelativeError for every
        /// channel. Writes made through the setter then have no effect until RelativeConsistency is
        /// switched off again.
        /// </summary>
        public override ArrayOfAnyType<ColorChannel,Basics.IUnitId> UnitId{
            get { return RelativeConsistency? new ArrayOfAnyType<ColorChannel, Basics.IUnitId>(
                                                new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue },
                                                new Basics.IUnitId[] { Basics.UnitId.RelativeError, Basics.UnitId.RelativeError, Basics.UnitId.RelativeError }):
                            base.UnitId; }
            set { base.UnitId = value; }
        }

        public override bool IsValid() { return true; }


        /// <summary>
        /// Example with R = 2.0, G = 2.1 and B = 1.9, giving differences 0.1, 0.2 and 0.1. In
        /// absolute mode, red = 0.4/3 ≈ 0.133, green = cube root of 0.002 ≈ 0.126 and blue = 0.2.
        /// In relative mode, red = 0.4/6 ≈ 0.067 and blue = 0.2/2.1 ≈ 0.095. The geometric norm is
        /// 0 whenever any two channels are equal.
        /// </summary>
        public override ColorF ColorFMap(ColorF colDose)
        {
            double R2G = Math.Abs(colDose.R - colDose.G);
            double G2B = Math.Abs(colDose.G - colDose.B);
            double B2R = Math.Abs(colDose.B - colDose.R);
           
            // Relative mode divides by the dose sum, product or maximum, so zero doses give a
            // double NaN or infinity before scaling.
            if (RelativeConsistency)
                return ColorF.FromArgb(colDose.A,
                                       (float)Range[ColorChannel.Red].ScaleTo01((R2G + G2B + B2R) / (colDose.R + colDose.G + colDose.B)),
                                       (float)Range[ColorChannel.Green].ScaleTo01(Math.Pow(R2G * G2B * B2R / (colDose.R * colDose.G * colDose.B), 1.0 / 3)),
                                       (float)Range[ColorChannel.Blue].ScaleTo01(Math.Max(R2G, Math.Max(G2B, B2R)) / Math.Max(colDose.R, Math.Max(colDose.G, colDose.B))),
                                       true
                                       );
            else
                return ColorF.FromArgb(colDose.A,
                                       (float)Range[ColorChannel.Red].ScaleTo01((R2G + G2B + B2R) / 3.0),
                                       (float)Range[ColorChannel.Green].ScaleTo01(Math.Pow(R2G * G2B * B2R, 1.0 / 3)),
                                       (float)Range[ColorChannel.Blue].ScaleTo01(Math.Max(R2G, Math.Max(G2B, B2R))),
                                       true
                                       );
        }


        #region ICloneable Members

        /// <summary>
        /// Copies through the copy constructor, so units and RangeRelative entries come from this
        /// instance.
        /// </summary>
        override public object Clone() { return new BitmapColorMapFromDoseMapToConsistencyNorm(this); }

        #endregion

    }


    [System.ComponentModel.DisplayName("Diffenrential single channel consistency map")]
    [System.ComponentModel.Description("Diffenrential offset of dose value between color channel.")]
    public class BitmapColorMapFromDoseMapToConsistencySingleChannel : BitmapColorMapFromDoseMapToConsistencyNorm
    {
        public static string NameColorChannel_Prefix = "Consistency";
        
        /// <summary>
        /// The base constructor has already set units and ranges. Only the icon and channel names
        /// change here.
        /// </summary>
        public BitmapColorMapFromDoseMapToConsistencySingleChannel()
        {
            Icon = Resources.Icons.PreDef.FilmConsistencySingleChannel;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " R - G";
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " G - B";
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " B - R";
        }

        public BitmapColorMapFromDoseMapToConsistencySingleChannel(BitmapColorMapFromDoseMapToConsistencySingleChannel From) : base(From)
        {
        }


        /// <summary>
        /// Each output channel holds one pair's difference rather than a norm. In relative mode the
        /// difference is divided by the pair mean, |a - b| * 2 / (a + b). For example, R = 2.0 and
        /// G = 2.2 give 0.4/4.2 ≈ 0.095.
        /// </summary>
        public override ColorF ColorFMap(ColorF colDose)
        {
            if (RelativeConsistency)
                return ColorF.FromArgb(colDose.A,
                                       (float)Range[ColorChannel.Red].ScaleTo01((Math.Abs(colDose.R - colDose.G) * 2) / (colDose.R + colDose.G)),
                                       (float)Range[ColorChannel.Green].ScaleTo01((Math.Abs(colDose.G - colDose.B) * 2) / (colDose.G + colDose.B)),
                                       (float)Range[ColorChannel.Blue].ScaleTo01((Math.Abs(colDose.B - colDose.R) * 2) / (colDose.B + colDose.R))
                                       );
            else
                return ColorF.FromArgb(colDose.A,
                                       (float)Range[ColorChannel.Red].ScaleTo01(Math.Abs(colDose.R - colDose.G)),
                                       (float)Range[ColorChannel.Green].ScaleTo01(Math.Abs(colDose.G - colDose.B)),
                                       (float)Range[ColorChannel.Blue].ScaleTo01(Math.Abs(colDose.B - colDose.R))
                                       );

        }


        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromDoseMapToConsistencySingleChannel(this); }

        #endregion


    }







    [System.ComponentModel.DisplayName("Relative thickness map from dose map and calibration function")]
    public class BitmapColorMapTripleFromDosePixelToRelThickness : BitmapColorMapTriple
    {
        /// <summary>
        /// Floor applied before the logarithm so that zero or negative values give a finite
        /// density. X = 0 gives 200 instead of infinity.
        /// </summary>
        protected const double LogCutoff = 1e-200;

        /// <summary>
        /// Optical density, the negative base-10 log: a value of 0.1 gives 1, and 1 gives 0.
        /// </summary>
        protected static double X2d(double X) { return -Math.Log10(Math.Max(LogCutoff, X)); }

        /// <summary>
        /// Spans 0.75 to 1.25. The constant used here is declared below, but as a compile-time
        /// const it already holds 0.25 when this static field is initialized.
        /// </summary>
        public static Basics.IRangeScalar Range_RelativeThickness = new RangeScalar(1 - RangeRelativeThicknessRelative, 1 + RangeRelativeThicknessRelative);
        const double RangeRelativeThicknessRelative = 0.25;

        public static double RangeExtensionRelative = 0.1;


        public static string NameColorChannel_Prefix = "Uniformity map";

        /// <summary>
        /// Backing field for CalibrationFunction. The To delegates below are taken from it when a
        /// non-null calibration is assigned.
        /// </summary>
        CalibrationFunction CalibrationFunction_;

        /// <summary>
        /// Dose-to-channel-value functions used to predict the pixel value for a given dose.
        /// </summary>
        System.Func<double, double> ToR;
        System.Func<double, double> ToG;
        System.Func<double, double> ToB;

        public BitmapColorMapTripleFromDosePixelToRelThickness()
        {
            Initialize();

            Icon = Resources.Icons.PreDef.FilmRelThicknessVariable;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Red);
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Green);
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " " + BasicsWinCtrl.ClassExtensions.DisplayName(ColorChannel.Blue);
        }

        /// <summary>
        /// Chains to the default constructor first, so names, units and icon are set before the
        /// setter assigns the delegates and ranges.
        /// </summary>
        public BitmapColorMapTripleFromDosePixelToRelThickness(CalibrationFunction CalibrationFunction) : this()
        {
            this.CalibrationFunction = CalibrationFunction;
        }

        /// <summary>
        /// Clones the source calibration, so the copy does not share the CalibrationFunction
        /// instance with the source.
        /// </summary>
        public BitmapColorMapTripleFromDosePixelToRelThickness(BitmapColorMapTripleFromDosePixelToRelThickness From) : base(From)
        {
            Initialize();
            this.CalibrationFunction = From.CalibrationFunction_ == null ? null : From.CalibrationFunction_.Clone() as CalibrationFunction;
        }

        void Initialize()
        {
            UnitId[ColorChannel.Red] = Basics.UnitId.RelativeLength;
            UnitId[ColorChannel.Green] = Basics.UnitId.RelativeLength;
            UnitId[ColorChannel.Blue] = Basics.UnitId.RelativeLength;
        
        }

        #region serialization/deserialization

        /// <summary>
        /// The calibration is stored under prefix + "_1" and the base data under prefix + "_0".
        /// SetObjectData must build the same keys.
        /// </summary>
        public override void GetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + ((int)1).ToString(), CalibrationFunction_ as object);
            base.GetObjectData(prefix + ((int)0).ToString(), info, context);
        }

        public override void SetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            prefix += "_";
            // Assigns through the property, so a restored calibration also rebuilds the To
            // delegates and ranges and raises CalibrationFunctionChanged.
            CalibrationFunction = info.GetValue(prefix + ((int)1).ToString(), typeof(CalibrationFunction)) as CalibrationFunction;
            base.SetObjectData(prefix + ((int)0).ToString(), info, context);
        }

        #endregion

        #region IClonable

        /// <summary>
        /// Like the copy constructor, this clones the source calibration rather than sharing it.
        /// </summary>
        public void CopyFrom(BitmapColorMapTripleFromDosePixelToRelThickness From)
        {
            base.CopyFrom(From);
            this.CalibrationFunction = From.CalibrationFunction == null ? null : From.CalibrationFunction.Clone() as CalibrationFunction;
        }
        

        override public object Clone() { return new BitmapColorMapTripleFromDosePixelToRelThickness(this); }


        #endregion


        /// <summary>
        /// Valid only once all three To delegates have been set by assigning a calibration.
        /// </summary>
        public override bool IsValid()
        {
            return ToR != null && ToG!=null && ToB!=null;
        }


        /// <summary>
        /// Per channel, the ratio of the measured pixel density to the density the calibration
        /// predicts for the dose at that pixel. A ratio of 1 shows at mid-scale in the 0.75..1.25
        /// range. For example, measured density 0.55 against predicted 0.50 gives 1.1. The first
        /// argument is not read.
        /// </summary>
        public override ColorDbl ColorDblMap(ColorDbl colDblIgnored,ColorDbl colDblDose, ColorDbl colDblPixel)
        {
            return ColorDbl.FromArgb(colDblDose.A,
                                     (float)Range[ColorChannel.Red].ScaleTo01(X2d(colDblPixel.R) / X2d(ToR(colDblDose.R))),
                                     (float)Range[ColorChannel.Green].ScaleTo01(X2d(colDblPixel.G) / X2d(ToG(colDblDose.G))),
                                     (float)Range[ColorChannel.Blue].ScaleTo01(X2d(colDblPixel.B) / X2d(ToB(colDblDose.B))),
                                     true
                                     );
        }

        public CalibrationFunction CalibrationFunction
        {
            get { return CalibrationFunction_; }

            // Every assignment, including deserialization and copying, goes through this setter.
            // Exceptions are passed to ExceptionRequest rather than thrown.
            set
            {
                try
                {
                    // An invalid incoming value is replaced by
                    // null.
                    if (value != null && !value.IsValid) value = null;

                    // Assigning the same reference returns early, without marking data changed or
                    // raising the event.
                    if (value == CalibrationFunction_) return;

                    CalibrationFunction_ = value;

                    if (CalibrationFunction_ != null)
                    {
                        ToR = CalibrationFunction_.ToRed.Fct;
                        ToG = CalibrationFunction_.ToGreen.Fct;
                        ToB = CalibrationFunction_.ToBlue.Fct;

                        Range[ColorChannel.Red] = Range_RelativeThickness;
                        Range[ColorChannel.Green] = Range_RelativeThickness;
                        Range[ColorChannel.Blue] = Range_RelativeThickness;
                    }

                    // Marks the map for recomputation whenever the calibration actually changes,
                    // including a change to null.
                    DataChanged = true;

                    if (CalibrationFunctionChanged != null) CalibrationFunctionChanged(this, EventArgs.Empty);
                }
                catch (Exception ex) { ExceptionRequest("BitmapColorMapTripleFromDosePixelToRelThickness.set_CalibrationFunction: Exception assigning calibration function '" + value + "'.", ex); }
            }
        }


        /// <summary>
        /// Raised after each effective calibration change, once the delegates and ranges have been
        /// updated.
        /// </summary>
        public event EventHandler CalibrationFunctionChanged;


    }









}
