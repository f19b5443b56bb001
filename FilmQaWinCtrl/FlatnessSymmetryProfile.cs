/*
 * Turns one sampled dose profile (x positions and y values) into a normalized curve and derives
 * from it the half-value edges, a baseline and the flatness, symmetry and penumbra results. Assign
 * does the work in a fixed order: it optionally inverts dark data, finds the half-value crossings,
 * fits the baseline, normalizes by the chosen mode, and only then hands the finished profile to
 * protocol objects. Those protocol objects read y_Norm, RangeY, y_NormCAX and RangeX_HalfValue, so
 * those fields must be final before any protocol runs. Each flatness protocol computes lazily when
 * its result is first read and caches it until its Profile is replaced. GetObjectData and
 * SetObjectData use matching numbered keys, and a stored class version gates newer fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
/// <summary>
/// Contains flatness and symmetry profile points and flatness and symmetry analysis settings.
/// </summary>
public class FlatnessSymmetryProfile : PointArrayDbl, IRecurSerializable, ICloneable
  {
  /// <summary>
  /// Written under key 1 of the serialized data; SetObjectData reads ResolutionDpi only when the
  /// stored version is 1 or higher.
  /// </summary>
  private const int ClassVersion = 1;
  //
  public double[] y_Norm
    {
    get;
    private set;
    }
  /// <summary>
  /// Serialized as its integer value under key 9 and cast back on reading.
  /// </summary>
  public FlatnessSymmetryAnalysisPathTypes PathType;
  private float ResolutionDpi_;
  public float ResolutionDpi  { get { return ResolutionDpi_; } set { ResolutionDpi_ = value; } }
  public double OffsetCenterToIsoCenterMachine;
  /// <summary>
  /// Built in Assign from the samples at both ends of y_Norm and centered on RangeX;
  /// EqualizeBaseLine subtracts it from every sample.
  /// </summary>
  public LineF  BaseLine;
  /// <summary>
  /// Span of the raw x values. Its center is also the x used for the baseline correction of the CAX
  /// value.
  /// </summary>
  public IRangeScalar RangeX;
  public IRangeScalar RangeY;                                                               // Values are normalized (CAX value is 1.0) but may be smaller than Y_HalfValue.
  //
  public double Y_CenterOfHalfValue;                                                        // Average y_Norm value at x at HalfValue[0] - HalfValue[1] center.
  public double Y_CAX;                                                                      // Unnormalized y value at x at center axis.
  public double y_NormCAX;                                                                  // Normalized   y value at x at center axis. Value is 1.0 or smaller if no parts are above HalfValue level.
  public double Y_HalfValue;                                                                // Normalized   y value at x at HalfValue[0] / HalfValue[1] level.
  public double FlatnessMaxCaxRatio                                                         // Fraction of maximum flatness point with respect to value at CAX.
    {
    get 
      { 
      // Returns NaN while RangeY is unset. After NormalizeGlobalMinAndCenter, y_NormCAX is 1, so
      // the ratio equals RangeY.Max. For example, a peak of 1.03 gives 1.03.
      return (RangeY != null ? RangeY.Max / y_NormCAX : double.NaN); 
      }
    }
  /// <summary>
  /// Interpolated x where y_Norm crosses Y_HalfValue on the rising and falling side. It is found
  /// before normalization and is not recomputed afterwards.
  /// </summary>
  public IRangeScalar RangeX_HalfValue;
  /// <summary>
  /// First and last sample index whose y_Norm reaches the half value. Assign treats a negative
  /// index as no crossing.
  /// </summary>
  public RangeScalar<int> RangeIndexX_HalfValue;
  /// <summary>
  /// Set from the flatness protocol's RangeX, or null when no usable protocol type is configured.
  /// </summary>
  public IRangeScalar FlatnessRangeX;
  public double FlatnessRangeWidthRelativeY = 0.8;                                          // Defines the y range for which flatness is computed, relative to RangeY.Range.
  public double Flatness;
  public double Symmetry;
  public IRangeScalar SymmetryRangeX;
  public double PenumbraLengthRatio                                                         // Computes ratio of differences between penumbra width range on both sides.
    {
    // Divides the distance between the inner penumbra ends by the distance between the outer ends.
    // With left x 55..45 as -55..-45 and right 45..55, this gives (-45 - 45) / (-55 - 55) = 0.818.
    // All four X ranges must be set by a penumbra protocol before reading.
    get { return (PenumbraRangeLeftX.Max - PenumbraRangeRightX.Min) / (PenumbraRangeLeftX.Min - PenumbraRangeRightX.Max); }
    }
  public IRangeScalar PenumbraRangeLeftY;
  public IRangeScalar PenumbraRangeRightY;
  public IRangeScalar PenumbraRangeLeftX;
  public IRangeScalar PenumbraRangeRightX;
  //
  private FlatnessSymmetryProfile()
    {
    }
    ///====================================================================================================================================
    /// <summary>
    /// Standard constructor.
    /// </summary>
  public FlatnessSymmetryProfile(double[] x, double[] y, double y_CAX, FlatnessSymmetryAnalysisPathTypes PathType, FlatnessSymmetryData FlatnessSymmetryData) : base(x, y)
    {
    // The base class stores x and y as points; Assign then derives every analysis field from the
    // same arrays.
    Assign(x, y, y_CAX, PathType, FlatnessSymmetryData);
    }
    ///====================================================================================================================================
    /// <summary>
    /// Copy constructor.
    /// </summary>
  public FlatnessSymmetryProfile(FlatnessSymmetryProfile From) : base((PointArrayDbl)From)
    {
    // Copies every derived field so the copy is ready without running Assign again, including the
    // offset and resolution.
    PathType                    = From.PathType;
    BaseLine                    =              From.BaseLine;
    y_Norm                      = From.y_Norm.CloneSmart<double[]>();
    RangeX                      = From.RangeX.CloneSmart<IRangeScalar>();
    RangeY                      = From.RangeY.CloneSmart<IRangeScalar>();
    Y_CenterOfHalfValue         = From.Y_CenterOfHalfValue;
    Y_CAX                       = From.Y_CAX;
    y_NormCAX                   = From.y_NormCAX;
    Y_HalfValue                 = From.Y_HalfValue;
    RangeX_HalfValue            = From.RangeX_HalfValue.CloneSmart<IRangeScalar>();
    RangeIndexX_HalfValue       = From.RangeIndexX_HalfValue.CloneSmart<RangeScalar<int>>();
    FlatnessRangeX              = From.FlatnessRangeX.CloneSmart<IRangeScalar>();
    Flatness                    = From.Flatness;
    Symmetry                    = From.Symmetry;
    SymmetryRangeX              = From.SymmetryRangeX.CloneSmart<IRangeScalar>();
    PenumbraRangeLeftY          = From.PenumbraRangeLeftY.CloneSmart<IRangeScalar>();
    PenumbraRangeRightY         = From.PenumbraRangeRightY.CloneSmart<IRangeScalar>();
    PenumbraRangeLeftX          = From.PenumbraRangeLeftX.CloneSmart<IRangeScalar>();
    PenumbraRangeRightX         = From.PenumbraRangeRightX.CloneSmart<IRangeScalar>();
    OffsetCenterToIsoCenterMachine = From.OffsetCenterToIsoCenterMachine;
    ResolutionDpi               = From.ResolutionDpi;
    }
    ///====================================================================================================================================
  public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
    // Each key gets the form prefix_N. The base class receives prefix_0 as its own prefix, so its
    // nested keys cannot clash with keys 1 to 30 here. With prefix "P", the version goes to "P_1"
    // and PathType to "P_9".
    prefix += "_";
    base.GetObjectData(prefix + 0, info, context);
    info.AddValue(prefix + 1, ClassVersion);

    info.AddValue(prefix + 9, (int)PathType);
    RecurSerializableDrawing.AddLineF(info, prefix + 10, BaseLine);
    info.AddValue(prefix + 11, y_Norm);
    info.AddValue(prefix + 12, RangeX);
    info.AddValue(prefix + 13, RangeY);
    info.AddValue(prefix + 14, Y_CenterOfHalfValue);
    info.AddValue(prefix + 15, Y_CAX);
    info.AddValue(prefix + 16, y_NormCAX);
    info.AddValue(prefix + 17, Y_HalfValue);
    info.AddValue(prefix + 18, RangeX_HalfValue);
    // The integer index range is stored as two plain ints under keys 19 and 20, and SetObjectData
    // rebuilds it from them.
    info.AddValue(prefix + 19, RangeIndexX_HalfValue.Min);
    info.AddValue(prefix + 20, RangeIndexX_HalfValue.Max);
    info.AddValue(prefix + 21, FlatnessRangeX);
    info.AddValue(prefix + 22, Flatness);
    info.AddValue(prefix + 23, Symmetry);
    info.AddValue(prefix + 24, SymmetryRangeX);
    info.AddValue(prefix + 25, PenumbraRangeLeftY);
    info.AddValue(prefix + 26, PenumbraRangeRightY);
    info.AddValue(prefix + 27, PenumbraRangeLeftX);
    info.AddValue(prefix + 28, PenumbraRangeRightX);
    info.AddValue(prefix + 29, OffsetCenterToIsoCenterMachine);
    info.AddValue(prefix + 30, ResolutionDpi);
    }
    ///====================================================================================================================================
  public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
    // Uses the same key numbers as GetObjectData; changing a number on one side only would read
    // the wrong value or fail.
    prefix += "_";
    base.SetObjectData(prefix + 0, info, context);
    int ClassVersionRead = info.GetInt32(prefix + 1);

    PathType                    = (FlatnessSymmetryAnalysisPathTypes)info.GetInt32(prefix + 9);
    BaseLine                    = RecurSerializableDrawing.GetLineF(info, prefix + 10);
    y_Norm                      = info.GetValue(prefix + 11, typeof(double[]))          as double[];
    RangeX                      = info.GetValue(prefix + 12, typeof(IRangeScalar))      as IRangeScalar;
    RangeY                      = info.GetValue(prefix + 13, typeof(IRangeScalar))      as IRangeScalar;
    Y_CenterOfHalfValue         = info.GetDouble(prefix + 14);
    Y_CAX                       = info.GetDouble(prefix + 15);
    y_NormCAX                   = info.GetDouble(prefix + 16);
    Y_HalfValue                 = info.GetDouble(prefix + 17);
    RangeX_HalfValue            = info.GetValue(prefix + 18, typeof(IRangeScalar))      as IRangeScalar;
    RangeIndexX_HalfValue       = new RangeScalar<int>(info.GetInt32(prefix + 19), info.GetInt32(prefix + 20));
    FlatnessRangeX              = info.GetValue(prefix + 21, typeof(IRangeScalar))      as IRangeScalar;
    Flatness                    = info.GetDouble(prefix + 22);
    Symmetry                    = info.GetDouble(prefix + 23);
    SymmetryRangeX              = info.GetValue(prefix + 24, typeof(IRangeScalar))      as IRangeScalar;
    PenumbraRangeLeftY          = info.GetValue(prefix + 25, typeof(IRangeScalar))      as IRangeScalar;
    PenumbraRangeRightY         = info.GetValue(prefix + 26, typeof(IRangeScalar))      as IRangeScalar;
    PenumbraRangeLeftX          = info.GetValue(prefix + 27, typeof(IRangeScalar))      as IRangeScalar;
    PenumbraRangeRightX         = info.GetValue(prefix + 28, typeof(IRangeScalar))      as IRangeScalar;
    OffsetCenterToIsoCenterMachine = info.GetDouble(prefix + 29);
    // For a stream written with version 0, ResolutionDpi keeps whatever value it had before this
    // call.
    if (ClassVersionRead >= 1)
      ResolutionDpi             = info.GetSingle(prefix + 30);
    }
    ///====================================================================================================================================
  public override object Clone()
    {
    // Delegates to the copy constructor, so cloning never reruns the analysis or its protocols.
    return new FlatnessSymmetryProfile(this);
    }
    ///====================================================================================================================================
  private double y_NormAverage(int IndexCenter, int WidthHalf)
    {
    // Averages 2 * WidthHalf + 1 samples centered on IndexCenter. With WidthHalf 2 and center 50,
    // this is samples 48 to 52 divided by 5. Returns NaN when y_Norm is empty or the center lies
    // outside it.
    if (!y_Norm.IsNullOrEmpty() &&
        (IndexCenter >= 0)      &&
        (IndexCenter < y_Norm.LengthSafe()))
      {
      double Sum = y_Norm[IndexCenter];
      for (int Index1 = 1; Index1 <= WidthHalf; Index1++)
        Sum += y_Norm[IndexCenter - Index1] + y_Norm[IndexCenter + Index1];
      return Sum / (2 * WidthHalf + 1);
      }
    return double.NaN;
    }
    ///====================================================================================================================================
  public void Assign(double[] x, double[] y, double y_CAX, FlatnessSymmetryAnalysisPathTypes PathType, FlatnessSymmetryData FlatnessSymmetryData)
    {
    // x and y must have equal length, otherwise an exception names both lengths.
    int yLength = y.LengthSafe();
    if (x.LengthSafe() != yLength)
      throw new Exception(GetType().Name + ".ctor: Array length missmatch, x.Length = " + x.LengthSafe() + ", y.Length = " + yLength + ".");

    // Fits a quadratic to the raw profile. A positive x² coefficient means the curve opens upward,
    // a dip in the middle, so the data are treated as dark and inverted. The result is written
    // back into the caller's settings object, so later profiles sharing it see the detected value.
    if (FlatnessSymmetryData.UseDarkColorAutodetect)
      {
      Polynomial Regression = new Polynomial(x, y, 2);
      FlatnessSymmetryData.UseDarkColor = Regression.Coeff[2] > 0;
      }

    this.PathType = PathType;
    this.Y_CAX = y_CAX;
    // Dark data are mirrored as 1 - y, so 0.3 becomes 0.7. The CAX value is mirrored the same way
    // so it stays comparable to y_Norm.
    this.y_Norm = FlatnessSymmetryData.UseDarkColor ? y.Convert<double, double>(dx => 1 - dx) : y.CloneSmart<double[]>();
    this.y_NormCAX = FlatnessSymmetryData.UseDarkColor ? 1 - y_CAX : y_CAX;
    this.RangeX = x.ToRange();
    this.RangeY = y_Norm.ToRange();
    // The half value is the midpoint of the curve's range. With a minimum of 0.1 and a maximum of
    // 0.9, it is 0.5.
    this.Y_HalfValue = RangeY.Center();
    int IndexFirstHalf = y_Norm.IndexOfFirst(dx => dx >= Y_HalfValue);
    int IndexLastHalf  = y_Norm.IndexOfLast (dx => dx >= Y_HalfValue);
    this.RangeIndexX_HalfValue = new RangeScalar<int>(IndexFirstHalf, IndexLastHalf);
    // Interpolates linearly back toward the previous sample, but only when that sample is lower.
    // With x 10 and 11, y 0.4 and 0.6, and a half value of 0.5, this gives 11 + (0.1 / 0.2) * (10
    // - 11) = 10.5. Otherwise it uses the sample's x, or 0 when there is no crossing.
    double xFirstHalf = IndexFirstHalf >= 0 ? x[IndexFirstHalf] + ((IndexFirstHalf > 0       && (y_Norm[IndexFirstHalf] - y_Norm[IndexFirstHalf - 1]) > 0) ? (y_Norm[IndexFirstHalf] - Y_HalfValue) / (y_Norm[IndexFirstHalf] - y_Norm[IndexFirstHalf - 1]) * (x[IndexFirstHalf - 1] - x[IndexFirstHalf]) : 0) : 0;
    // Mirror of the rising edge: interpolates toward the next sample when that sample is lower.
    double xLastHalf  = IndexLastHalf  >= 0 ? x[IndexLastHalf]  + ((IndexLastHalf  < yLength-1 && (y_Norm[IndexLastHalf]  - y_Norm[IndexLastHalf + 1])  > 0) ? (y_Norm[IndexLastHalf]  - Y_HalfValue) / (y_Norm[IndexLastHalf]  - y_Norm[IndexLastHalf + 1])  * (x[IndexLastHalf  + 1] - x[IndexLastHalf ]) : 0) : 0;
    this.RangeX_HalfValue = new RangeScalar(xFirstHalf, xLastHalf);
    // The averaging half-width is 5% of the sample count, clamped to 1..10. For 100 samples this
    // is 5, for 1000 samples it is 10, and for 10 samples it is 1.
    int WidthHalf = (10.Min((yLength * 0.05f).ToInt())).Max(1);
    // The number of samples taken from each end for the baseline. With a fraction of 0.1 and 200
    // samples, that is 20 at the start and 20 at the end.
    int WidthBaseLineRegression = (yLength * FlatnessSymmetryData.BaseLineRegressionPointsRelative).ToInt();
    // The line is anchored at the x center and the curve minimum, spans the full x width, and is
    // built from the leading and trailing end samples joined into one point list.
    BaseLine = new LineF(new PointF(RangeX.Center().ToFloat(), RangeY.Min.ToFloat()), RangeX.Width.ToFloat(), HorizontalAlignment.Center, 
      LineF.Points(x, y_Norm,                                 0, WidthBaseLineRegression, true).Append(
      LineF.Points(x, y_Norm, yLength - WidthBaseLineRegression, WidthBaseLineRegression, true)));

    // A mode not listed here leaves y_Norm, RangeY and Y_HalfValue as computed above.
    switch (FlatnessSymmetryData.ProfileNormalizationMode)
      {
      case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine:
        // Subtracts the baseline value at each sample's x so both tails sit near zero. The CAX
        // value is corrected at the x center, and RangeY is refreshed before falling through to
        // the center-based scaling.
        this.y_Norm = y_Norm.Convert<double, double>((dx, ix) => dx - BaseLine.YfromX(x[ix].ToFloat()));
        this.y_NormCAX -= BaseLine.YfromX(RangeX.Center().ToFloat());
        this.RangeY = y_Norm.ToRange();
        goto case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter;
      case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter: 
        this.Y_CenterOfHalfValue = y_NormAverage(((RangeIndexX_HalfValue.Min + RangeIndexX_HalfValue.Max) * 0.5).ToInt(), WidthHalf);
        // Scales from the global minimum to the CAX value, so CAX becomes 1. With a minimum of 0.2
        // and a CAX value of 0.8, a sample at 0.5 maps to (0.5 - 0.2) / 0.6 = 0.5.
        this.RangeY = new RangeScalar(RangeY.Min, y_NormCAX);
        this.y_Norm = this.RangeY.ScaleTo01(y_Norm);
        this.y_NormCAX = this.RangeY.ScaleTo01(y_NormCAX);
        // After scaling, the half level is fixed at 0.5. The index and x half-value ranges found
        // earlier stay as they are.
        this.Y_HalfValue = 0.5;
        this.RangeY = y_Norm.ToRange();
        break;
      case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax:
        // Maps the global minimum to 0 and the maximum to 1. The CAX value is scaled the same way
        // and can end up below 1.
        this.y_Norm = this.RangeY.ScaleTo01(y_Norm);
        this.y_NormCAX = this.RangeY.ScaleTo01(y_NormCAX);
        this.Y_HalfValue = 0.5;
        this.RangeY = y_Norm.ToRange();
        break;
      }

    // Averages around the middle of the half-value index range. Indices 20 and 180 give center
    // 100, averaged over WidthHalf samples on each side.
    this.Y_CenterOfHalfValue = y_NormAverage(((RangeIndexX_HalfValue.Min + RangeIndexX_HalfValue.Max) * 0.5).ToInt(), WidthHalf);

    // Clears old results first, so a missing or non-matching protocol type leaves NaN and null
    // instead of values from an earlier Assign.
    this.Flatness = double.NaN;
    this.FlatnessRangeX = null;
    if (FlatnessSymmetryData.ProtocolTypeFlatness != null)
      {
      // Creates an instance of the configured type. A type that does not implement the flatness
      // interface yields null and skips the step.
      IFlatnessSymmetryProfileFlatnessProtocol FlatnessProtocol = FlatnessSymmetryData.ProtocolTypeFlatness.New() as IFlatnessSymmetryProfileFlatnessProtocol;
      if (FlatnessProtocol != null)
        {
        // Setting Profile resets the protocol's cache. Reading Flatness then runs its computation
        // against this fully normalized profile.
        FlatnessProtocol.Profile     = this;
        this.Flatness      = FlatnessProtocol.Flatness;
        // RangeX was filled by the same computation, so this read does not trigger it again.
        this.FlatnessRangeX = FlatnessProtocol.RangeX;
        (FlatnessProtocol as IDisposable)?.Dispose();
        }
      }

    this.Symmetry = double.NaN;
    this.SymmetryRangeX = null;
    if (FlatnessSymmetryData.ProtocolTypeSymmetry != null)
      {
      IFlatnessSymmetryProfileSymmetryProtocol SymmetryProtocol = FlatnessSymmetryData.ProtocolTypeSymmetry.New() as IFlatnessSymmetryProfileSymmetryProtocol;
      if (SymmetryProtocol != null)
        {
        // Same pattern as flatness: assign the profile, read the lazily computed results, then
        // dispose the protocol if it is disposable.
        SymmetryProtocol.Profile      = this;
        this.Symmetry       = SymmetryProtocol.Symmetry;
        this.SymmetryRangeX = SymmetryProtocol.RangeX;
        (SymmetryProtocol as IDisposable)?.Dispose();
        }
      }

    this.PenumbraRangeLeftX = null;
    this.PenumbraRangeLeftY = null;
    this.PenumbraRangeRightX = null;
    this.PenumbraRangeRightY = null;
    if (FlatnessSymmetryData.ProtocolTypePenumbra != null)
      {
      IFlatnessSymmetryProfilePenumbraProtocol PenumbraProtocol = FlatnessSymmetryData.ProtocolTypePenumbra.New() as IFlatnessSymmetryProfilePenumbraProtocol;
      if (PenumbraProtocol != null)
        {
        // The penumbra protocol supplies both the X and Y ranges for each side. They stay null
        // when no penumbra protocol is configured or its type does not match.
        PenumbraProtocol.Profile      = this;
        PenumbraRangeLeftX  = PenumbraProtocol.RangeLeftX;
        PenumbraRangeLeftY  = PenumbraProtocol.RangeLeftY;
        PenumbraRangeRightX = PenumbraProtocol.RangeRightX;
        PenumbraRangeRightY = PenumbraProtocol.RangeRightY;
        (PenumbraProtocol as IDisposable)?.Dispose();
        }
      }
    }
  }

  ///====================================================================================================================================
  [DisplayName("Flatness protocol")]
  [DisplayIcon("DoseProfileFlatness")]
  public abstract class FlatnessSymmetryProfileFlatnessProtocolBase : IFlatnessSymmetryProfileFlatnessProtocol
    {
    private FlatnessSymmetryProfile Profile_;

    /// <summary>
    /// A registry shared by all flatness protocols, seeded with the built-in subclasses and
    /// compared by Type identity. The constructor adds any other subclass the first time one is
    /// created.
    /// </summary>
    private static HistoryBuffer<Type> KnownTypes_ = new HistoryBuffer<Type> 
      {
      LengthMax = 64,
      IsSameObject = (t1x, t2x) => t1x == t2x,
      Objects = new Type[] 
        { 
        typeof(FlatnessSymmetryProfileFlatnessProtocol_AAPM47), 
        typeof(FlatnessSymmetryProfileFlatnessProtocol_DIN),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_Elekta),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_GE),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_IEC),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_Siemens),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_SFPH),
        typeof(FlatnessSymmetryProfileFlatnessProtocol_Varian)
        } 
      };
    public static HistoryBuffer<Type> KnownTypes
      {
      get { return KnownTypes_; }
      }
    public FlatnessSymmetryProfileFlatnessProtocolBase()
      {
      // Registers the runtime type of each new instance unless it is already listed, so subclasses
      // defined elsewhere show up in KnownTypes.
      if (!KnownTypes.Contains(GetType()))
        KnownTypes.Add(this.GetType());
      }
    /// <summary>
    /// Guards against re-entry: code inside Assign that reads Flatness or RangeX goes through the
    /// getters, which would otherwise call AssignSingle again.
    /// </summary>
    private bool AssignActive = false;
    public FlatnessSymmetryProfile Profile
      {
      get { return Profile_; }
      set 
        { 
        // A new profile invalidates both cached results, so the next read of Flatness or RangeX
        // recomputes them.
        Profile_ = value;  
        RangeX = null;
        Flatness_ = double.NaN;
        }
      }
    private double Flatness_;
    public double Flatness 
      {
      get 
        {
        // NaN marks "not yet computed". A protocol whose result really is NaN recomputes on every
        // read.
        if (double.IsNaN(Flatness_))
          AssignSingle();
        return Flatness_;
        }
      protected set { Flatness_ = value; }
      }
    private IRangeScalar RangeX_;
    public IRangeScalar RangeX
      {
      get 
        {
        // An unset or NaN range also triggers the computation.
        if (RangeX_.IsNull() || RangeX_.IsNaN())
          AssignSingle();
        return RangeX_;
        }
      protected set { RangeX_ = value; }
      }
    private void AssignSingle()
      {
      if (AssignActive)
        return;
      // The flag is cleared in finally, so an exception from Assign does not block later attempts.
      AssignActive = true;
      try
        {
        Assign();
        }
      finally
        {
        AssignActive = false;
        }
      }
    /// <summary>
    /// Subclasses read Profile and set both RangeX and Flatness through the protected setters.
    /// </summary>
    protected abstract void Assign();
    }
  ///====================================================================================================================================
  [DisplayName("AAPM No. 47 - (D max - D min) / (D max + D min)")]
  [DisplayIcon("AAPM")]
  [Description("AAPM Report No. 47, AAPM Code of Practice for Radiotherapy Accelerators, 1994. \nFlatness = (D max - D min) / (D max + D min) at 80% points of full width at half maximum (FWHM).")]
  public class FlatnessSymmetryProfileFlatnessProtocol_AAPM47 : FlatnessSymmetryProfileFlatnessProtocolBase
    {
    /// <summary>
    /// Fraction of the half-value width used as the evaluation region.
    /// </summary>
    public const double FlatnessRangeWidthRelativeX = 0.8;
    protected override void Assign()
      {
      // Uses the central 80% of the half-value width. Half-value edges at -50 and 50 give a width
      // of 100, so the region is 80 wide, from -40 to 40.
      double FlatnessRangeWidth = Profile.RangeX_HalfValue.Width * FlatnessRangeWidthRelativeX; 
      RangeX = new RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * FlatnessRangeWidth, Profile.RangeX_HalfValue.Center() + 0.5 * FlatnessRangeWidth);
      // The first sample at or right of the region start and the last sample at or left of its end
      // bound the section used for the statistics.
      RangeScalar<int> Indices = new RangeScalar<int>(Profile.x.IndexOfFirst(dx => dx >= RangeX.Min), Profile.x.IndexOfLast(dx => dx <= RangeX.Max));
      ArrayStatistics Stats = Profile.y_Norm.Section(Indices.Min, Indices.Max - Indices.Min).Statistics();
      // With a maximum of 1.03 and a minimum of 0.97, flatness is 0.06 / 2.00 = 0.03.
      Flatness = (Stats.Max - Stats.Min) / (Stats.Max + Stats.Min);
      }
    }
  /// <summary>
  /// Inherits the (max - min) / (max + min) computation unchanged; only the display attributes
  /// differ.
  /// </summary>
  [DisplayName("Siemens - (D max - D min) / (D max + D min)")]
  [DisplayIcon("Siemens")]
  public class FlatnessSymmetryProfileFlatnessProtocol_Siemens : FlatnessSymmetryProfileFlatnessProtocol_AAPM47
    {
    }
  ///====================================================================================================================================
  [DisplayName("GE - D max / D min")]
  [DisplayIcon("GE")]
  [Description("General Electric, Ratio of maximum and minimum dose. \nFlatness = D max / D min.")]
  public class FlatnessSymmetryProfileFlatnessProtocol_GE : FlatnessSymmetryProfileFlatnessProtocolBase
    {
    protected override void Assign()
      {
      // Same central 80% region as the (max - min) / (max + min) protocol, written as a literal
      // here.
      double FlatnessRangeWidth = 0.8 * Profile.RangeX_HalfValue.Width;
      RangeX = new RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * FlatnessRangeWidth, Profile.RangeX_HalfValue.Center() + 0.5 * FlatnessRangeWidth);
      RangeScalar<int> Indices = new RangeScalar<int>(Profile.x.IndexOfFirst(dx => dx >= RangeX.Min), Profile.x.IndexOfLast(dx => dx <= RangeX.Max));
      ArrayStatistics Stats = Profile.y_Norm.Section(Indices.Min, Indices.Max - Indices.Min).Statistics();
      // A plain ratio, so a maximum of 1.03 and a minimum of 0.97 give about 1.062.
      Flatness = Stats.Max / Stats.Min;
      }
    }
  /// <summary>
  /// Inherits the max / min ratio unchanged; only the display attributes differ.
  /// </summary>
  [DisplayName("IEC - D max / D min")]
  [DisplayIcon("IEC")]
  [Description("International Electrotechnical Commission, Ratio of maximum and minimum dose. \nFlatness = D max / D min.")]
  public class FlatnessSymmetryProfileFlatnessProtocol_IEC : FlatnessSymmetryProfileFlatnessProtocol_GE
    {
    }
  /// <summary>
  /// Inherits the max / min ratio unchanged; only the display attributes differ.
  /// </summary>
  [DisplayName("DIN - D max / D min")]
  [DisplayIcon("DIN")]
  [Description("Deutsche Industrie Norm, Ratio of maximum and minimum dose. \nFlatness = D max / D min.")]
  public class FlatnessSymmetryProfileFlatnessProtocol_DIN : FlatnessSymmetryProfileFlatnessProtocol_GE
    {
    }
  /// <summary>
  /// Inherits the max / min ratio unchanged; only the display attributes differ.
  /// </summary>
  [DisplayName("Elekta - D max / D min")]
  [DisplayIcon("ElektaCMS")]
  [Description("Ratio of maximum and minimum dose. \nFlatness = D max / D min.")]
  public class FlatnessSymmetryProfileFlatnessProtocol_Elekta : FlatnessSymmetryProfileFlatnessProtocol_GE
    {
    }
  /// <summary>
  /// Inherits the (max - min) / (max + min) computation and its 80% region unchanged.
  /// </summary>
  [DisplayName("Varian - (D max - D min) / (D max + D min)")]
  [DisplayIcon("Varian")]
  [Description("Relative maximum dose difference. \nFlatness = (D max - D min) / (D max + D min) at 80% points of full width at half maximum (FWHM).")]
  public class FlatnessSymmetryProfileFlatnessProtocol_Varian : FlatnessSymmetryProfileFlatnessProtocol_AAPM47
    {
    }
  ///====================================================================================================================================
  [DisplayName("SFPH - L 90% / L 50%")]
  [DisplayIcon("SFPH")]
  [Description("Société Française des Physiciens d'Hôpital, Ratio of width at 90% maximum and half maximum (FWHM). \nFlatness = L 90% / L 50% .")]
  public class FlatnessSymmetryProfileFlatnessProtocol_SFPH : FlatnessSymmetryProfileFlatnessProtocolBase
    {
    /// <summary>
    /// The 50% and 90% levels, taken relative to the span from the global minimum to the CAX value.
    /// </summary>
    private static IRangeScalar RelativeRangeY = new RangeScalar(0.5, 0.9);
    protected override void Assign()
      {
      FlatnessSymmetryProfile profile = Profile;
      if (profile != null)
        {
        // With a minimum of 0 and a CAX value of 1, the levels are 0.5 and 0.9. The right side
        // uses the same two levels.
        IRangeScalar RangeY     = new RangeScalar(profile.RangeY.Min, profile.y_NormCAX);
        IRangeScalar RangeLeftY = new RangeScalar(RangeY.FromRelativeValue(RelativeRangeY.Min), RangeY.FromRelativeValue(RelativeRangeY.Max));
        IRangeScalar RangeRightY = RangeLeftY.CloneSmart<IRangeScalar>();
        //
        IRangeScalar RangeLeftX;
        // On the rising side, finds the first sample reaching 50%, then searches from there for
        // the first sample reaching 90%.
        int LeftHalfMinIndex  = profile.y_Norm.IndexOfFirst(dx => dx >= RangeLeftY.Min);
        int LeftHalfMaxIndex  = profile.y_Norm.IndexOfFirst(LeftHalfMinIndex, dx => dx >= RangeLeftY.Max);
        // The fraction of the way back toward the previous sample where the level is crossed. With
        // y 0.4 and 0.6 and a level of 0.5, the fraction is -0.1 / -0.2 = 0.5, the midpoint.
        double LeftHalfDxMin = (RangeLeftY.Min - profile.y_Norm[LeftHalfMinIndex]) / (profile.y_Norm[LeftHalfMinIndex - 1] - profile.y_Norm[LeftHalfMinIndex]);
        double LeftHalfDxMax = (RangeLeftY.Max - profile.y_Norm[LeftHalfMaxIndex]) / (profile.y_Norm[LeftHalfMaxIndex - 1] - profile.y_Norm[LeftHalfMaxIndex]);
        RangeLeftX = new RangeScalar(profile.x[LeftHalfMinIndex] + LeftHalfDxMin * (profile.x[LeftHalfMinIndex - 1] - profile.x[LeftHalfMinIndex]), 
                                     profile.x[LeftHalfMaxIndex] + LeftHalfDxMax * (profile.x[LeftHalfMaxIndex - 1] - profile.x[LeftHalfMaxIndex]));
        //
        IRangeScalar RangeRightX;
        // On the falling side, searches from the end, so each index is the last sample still at or
        // above its level.
        int RightHalfMinIndex = profile.y_Norm.IndexOfLast(dx => dx >= RangeRightY.Min);
        int RightHalfMaxIndex = profile.y_Norm.IndexOfLast(RightHalfMinIndex, dx => dx >= RangeRightY.Max);
        // Here Min belongs to the 90% crossing, so RangeRightX.Min is the inner edge and
        // RangeRightX.Max the outer 50% edge.
        double RightHalfDxMin = (RangeRightY.Max - profile.y_Norm[RightHalfMaxIndex]) / (profile.y_Norm[RightHalfMaxIndex + 1] - profile.y_Norm[RightHalfMaxIndex]);
        double RightHalfDxMax = (RangeRightY.Min - profile.y_Norm[RightHalfMinIndex]) / (profile.y_Norm[RightHalfMinIndex + 1] - profile.y_Norm[RightHalfMinIndex]);
        RangeRightX = new RangeScalar(profile.x[RightHalfMaxIndex] + RightHalfDxMin * (profile.x[RightHalfMaxIndex + 1] - profile.x[RightHalfMaxIndex]), 
                                      profile.x[RightHalfMinIndex] + RightHalfDxMax * (profile.x[RightHalfMinIndex + 1] - profile.x[RightHalfMinIndex]));
        //
        RangeX = new RangeScalar(RangeLeftX.Min, RangeRightX.Max);
        // Width at 90% divided by width at 50%. With crossings at -50, -45, 45 and 50, this is (45
        // + 45) / (50 + 50) = 0.9.
        Flatness = (RangeRightX.Min - RangeLeftX.Max) / (RangeRightX.Max - RangeLeftX.Min);
        }
      }
    }
    ///====================================================================================================================================
  }
