/*
 * Models a multileaf collimator as one array of leaf pair widths in meters, ordered from one edge
 * of the bank to the other. From that array it derives the total, per-pair top, center and bottom
 * positions, runs of equal widths, scaled ranges and hit tests. Static DrawMLC and DrawOpenedMLC
 * routines render a width array, optionally with per-pair openings, into a rectangle by scaling
 * the summed widths to its height. A lazily filled static Known list holds the template instances,
 * and both the instances and that list serialize under prefix-based keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using BasicsGlobal = Basics;
using NumericsGlobal = Numerics;
using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
[DisplayIcon("MLC")]
[DisplayName("MLC template")]
public class MlcData : UserInterfaceItem, IUserInterfaceItemParameterized, IExceptionRequester
{
  /// <summary>
  /// Written under key 0 by both instance and static serialization; the read side loads it into a
  /// local and never branches on it.
  /// </summary>
  const int ClassVersion = 0;

  /// <summary>
  /// Draws pair boundaries and 1-based numbers in the left and right margins, and a horizontal line
  /// at each pair center in a middle band DrawLeafCenterLineAreaWidth wide, with no opening shown.
  /// Heights scale so that all widths fill the rectangle: Elekta80's 0.4 m on 400 px gives 1000 px
  /// per meter, so 10 px per pair.
  /// </summary>
  public static void DrawMLC
    (System.Drawing.Graphics gr, double[] LeafWidth, float DrawLeafCenterLineAreaWidth
    , RectangleF ClientRectangle
    , Font Font
    , Pen PenEdge, Brush BrushText, Brush BrushFill
    , Pen PenCenter, Brush BrushCenterText)
  {
    if (LeafWidth == null 
      || LeafWidth.Length == 0)
      return;

    DrawLeafCenterLineAreaWidth = DrawLeafCenterLineAreaWidth.Min(ClientRectangle.Width);

    double LeafWidthSum = LeafWidth.ToSum();
    double LeafHeightFactor = ClientRectangle.Height / LeafWidthSum;
    float X0 = ClientRectangle.Left;
    float X1 = ClientRectangle.Right;

    if (ClientRectangle.Width > DrawLeafCenterLineAreaWidth && PenEdge != null) {
      // Margins are drawn only when PenEdge is set and the band, clamped above to the client
      // width, leaves room beside it. Each margin takes half the leftover width: width 200 and
      // band 120 give diff 40, so XL sits 40 px in from the left and XR 40 px in from the right.
      float diff = 0.5f*(ClientRectangle.Width - DrawLeafCenterLineAreaWidth);

      float XL, XR, y, YMargin, w, XMargin, XC;

      XL = X0 + diff;
      XR = X1 - diff;

      if (BrushFill != null) {
        SizeF Size = new SizeF(diff, ClientRectangle.Height);
        gr.FillRectangle(BrushFill, new RectangleF(new PointF(ClientRectangle.Left, ClientRectangle.Top), Size));
        gr.FillRectangle(BrushFill, new RectangleF(new PointF(ClientRectangle.Right - diff, ClientRectangle.Top), Size));
      }

      double y0 = ClientRectangle.Top;
      y = ClientRectangle.Top;
      // w is the text height of a two-digit number and serves as the minimum vertical spacing
      // between labels.
      w = ((Font == null) ? 0 : BaseControl.Graphics.MeasureString("12", Font).Height);
      XMargin = X0 + 1;
      XC = X1 - 1;
      for (int ix = 0; ix < LeafWidth.Length; ix++) {
        YMargin = y0.ToFloat();

        gr.DrawLine(PenEdge, X0, YMargin, XL, YMargin);
        gr.DrawLine(PenEdge, X1, YMargin, XR, YMargin);

        double LeafHeight = LeafWidth[ix] * LeafHeightFactor;

        if (Font != null) {
          float y_012 = (YMargin + (0.50f * (float)LeafHeight));
          // y is the bottom of the last label plus one pixel, and a label is drawn only if its top
          // clears it. With 10 px pairs and w = 12, pair 1 (top -1) is skipped and pair 2 (top 9)
          // is drawn, setting y to 22. Pair 3 (top 19) is then skipped and pair 4 drawn, so every
          // other pair gets a number.
          if (y < (y_012 - (0.5f * w))) {
            if (BrushCenterText != null)
              gr.DrawString((ix + 1).ToString()
                , Font, BrushCenterText, new PointF(0.5f * (XL + XR), y_012), 0, ContentAlignment.MiddleCenter);
            if (BrushText != null) {
              gr.DrawString((ix + 1).ToString()
                , Font, BrushText, new PointF(XMargin, y_012), 0, ContentAlignment.MiddleLeft);
              gr.DrawString((ix + 1).ToString()
                , Font, BrushText, new PointF(XC, y_012), 0, ContentAlignment.MiddleRight);
            }//	if (BrushText != null)
            y = y_012 + (0.5f * w) + 1;
          }
        }

        y0 += LeafWidth[ix] * LeafHeightFactor;
      }
      // Closes the last pair with its bottom boundary, then draws the two vertical lines that
      // bound the band.
      YMargin = y0.ToFloat();
      gr.DrawLine(PenEdge, X0, YMargin, XL, YMargin);
      gr.DrawLine(PenEdge, X1, YMargin, XR, YMargin);
      gr.DrawLine(PenEdge, XL, ClientRectangle.Top, XL, ClientRectangle.Bottom);
      gr.DrawLine(PenEdge, XR, ClientRectangle.Top, XR, ClientRectangle.Bottom);
    }//	if (ClientRectangle.Width > DrawLeafCenterLineAreaWidth && PenEdge != null)
    if (DrawLeafCenterLineAreaWidth > 0 && PenCenter != null) {
      float XL = ClientRectangle.Center().X - 0.5f * DrawLeafCenterLineAreaWidth;
      float XR = ClientRectangle.Center().X + 0.5f * DrawLeafCenterLineAreaWidth;

      // Starts half the first pair below the top and steps by half the current plus half the next
      // pair, so scaled widths 10 and 6 put lines at 5 and 13.
      double y01 = ClientRectangle.Top + 0.5 * LeafWidth[0] * LeafHeightFactor;
      for (int ix = 0; ix < LeafWidth.Length; ix++) {
        float YMargin01 = y01.ToFloat();
        gr.DrawLine(PenCenter, XL, YMargin01, XR, YMargin01);
        y01 += 0.50 * (LeafWidth[ix] + ((ix + 1 < LeafWidth.Length) ? LeafWidth[ix + 1] : 0)) * LeafHeightFactor;
      }
    }
  }

  /// <summary>
  /// LeafOpening is each pair's open fraction of the full width; each bank reaches in by half the
  /// width times max(1 - opening, 0). Width 200 and opening 0.25 leave a centered gap of 50 px. An
  /// opening of 0 meets at the center, and 1 or more gives zero-width leaves.
  /// </summary>
  public static void DrawMLC(System.Drawing.Graphics gr, double[] LeafWidth, double[] LeafOpening
    , RectangleF ClientRectangle, Font Font
    , Pen PenEdge, Brush BrushText, Brush BrushFill
    , Pen PenCenter, Brush BrushCenterText
    , Brush BrushCenterFillLow, Brush BrushCenterFillHigh, double OpeningThreshold)
  { 
    if (LeafWidth == null 
      || LeafWidth.Length == 0)
      return;

    // A null or short LeafOpening is padded with 0, so unlisted pairs are drawn closed.
    if (LeafOpening.LengthSafe() < LeafWidth.Length) {
      int LeafOpeningLength = LeafOpening.LengthSafe();
      LeafOpening = new double[LeafWidth.Length].Assign(ix => (ix < LeafOpeningLength) ? LeafOpening[ix] : 0);
    }

    double LeafWidthSum = LeafWidth.ToSum();
    double HeightFactor = ClientRectangle.Height / LeafWidthSum;
    double y0 = ClientRectangle.Top;
    float YMargin;
    float y = ClientRectangle.Top;
    float w = ((Font == null) ? 0 : BaseControl.Graphics.MeasureString("12", Font).Height);
    float X0 = ClientRectangle.Left, X1 = ClientRectangle.Right;

    float x0, y0_012, h;
    float X01, X11;
    float x01c = X0 + 1;
    float x11c = X1 - 1;
    Brush Brush;
    for (int ix = 0; ix < LeafWidth.Length; ix++) {
      YMargin = y0.ToFloat();

      x0 = (0.50 * ClientRectangle.Width * Math.Max(1 - LeafOpening[ix], 0)).ToFloat();
      X01 = X0 + x0;
      X11 = X1 - x0;
      h = (float)(LeafWidth[ix] * HeightFactor);

      // Openings below OpeningThreshold use BrushCenterFillLow; the rest use BrushCenterFillHigh.
      Brush = ((LeafOpening[ix] < OpeningThreshold) ? BrushCenterFillLow : BrushCenterFillHigh);

      if (Brush != null)
        gr.FillRectangle(Brush, X01, YMargin, X11 - X01, h);
      if (PenCenter != null)
        gr.DrawRectangle(PenCenter, X01, YMargin, X11 - X01, h);
      if (BrushFill != null) {
        gr.FillRectangle(BrushFill, X0, YMargin, X01 - X0, h);
        gr.FillRectangle(BrushFill, X11, YMargin, X1 - X11, h);
      }
      if (PenEdge != null) {
        gr.DrawRectangle(PenEdge, X0, YMargin, X01 - X0, h);
        gr.DrawRectangle(PenEdge, X11, YMargin, X1 - X11, h);
      }
      if (Font != null) {
        y0_012 = YMargin + 0.5f * h;
        if (y < (y0_012 - 0.5f * w)) {
          if (BrushCenterText != null)
            gr.DrawString((ix + 1).ToString()
                , Font, BrushCenterText, new PointF(0.5f * (X01 + X11), y0_012), 0, ContentAlignment.MiddleCenter);
          if (BrushText != null) {
            gr.DrawString((ix + 1).ToString()
                , Font, BrushText, new PointF(x01c, y0_012), 0, ContentAlignment.MiddleLeft);
            gr.DrawString((ix + 1).ToString()
                , Font, BrushText, new PointF(x11c, y0_012), 0, ContentAlignment.MiddleRight);
          }//	if (BrushText != null)
          y = y0_012 + 0.5f * w + 1;
        }
      }
      y0 += LeafWidth[ix] * HeightFactor;
    }
  }

  public static void DrawMLC(System.Drawing.Graphics gr, double[] LeafWidth, double[] LeafOpening
    , RectangleF ClientRectangle, 
    Font Font, Pen PenEdge, Brush BrushText, Brush BrushFill, Pen PenCenter, Brush BrushCenterText, Brush BrushCenterFill)
  {
    DrawMLC(gr, LeafWidth, LeafOpening, ClientRectangle, Font
      , PenEdge, BrushText, BrushFill, PenCenter, BrushCenterText
      , BrushCenterFill, BrushCenterFill, 0.5);
  }

  /// <summary>
  /// Width / 2 turns a -1..1 range into an open fraction: (-0.3, 0.5) gives 0.4, which is below a
  /// threshold of 0.5 and so counts as Low. Unlike the LeafOpening overload, a value exactly at the
  /// threshold also counts as Low here.
  /// </summary>
  public static void DrawOpenedMLC(System.Drawing.Graphics gr
    , double[] LeafWidth, IRangeScalar[] LeafOpeningRelative
    , RectangleF ClientRectangle
    , Pen PenEdge, Brush BrushFill
    , Pen PenCenter, Brush BrushCenterFillLow, Brush BrushCenterFillHigh, double OpeningThreshold)
  { DrawOpenedMLC(gr, LeafWidth, LeafOpeningRelative, ClientRectangle, PenEdge, BrushFill, PenCenter
      , (rsx, ix) => (rsx.Width / 2 > OpeningThreshold) ? BrushCenterFillHigh : BrushCenterFillLow); }
  /// <summary>
  /// Each pair's opening is a range on a -1..1 axis across the client width, -1 at the left edge
  /// and 1 at the right. Width 200 (w = 100) and (-0.5, 0.25) put the left tip at X0 + 50 and the
  /// right tip at X1 - 75.
  /// </summary>
  public static void DrawOpenedMLC(System.Drawing.Graphics gr
    , double[] LeafWidth, IRangeScalar[] LeafOpeningRelative
    , RectangleF ClientRectangle
    , Pen PenEdge, Brush BrushFill
    , Pen PenCenter, Func<IRangeScalar, int, Brush> BrushCenterFillSelector)
  {
    if (LeafWidth == null 
      || LeafWidth.Length == 0)
      return;

    // Only a non-null short array is padded, with (0, 0) ranges that close those pairs at the
    // center; a null array instead draws every pair fully open.
    if (LeafOpeningRelative != null && (LeafOpeningRelative.LengthSafe() < LeafWidth.Length)) {
      int LeafOpeningLength = LeafOpeningRelative.LengthSafe();
      LeafOpeningRelative = new IRangeScalar[LeafWidth.Length]
        .Assign(ix => (ix >= LeafOpeningLength) ? new RangeScalar(0, 0) : LeafOpeningRelative[ix]);
    }

    double LeafWidthSum = LeafWidth.ToSum();
    float w = ClientRectangle.Width / 2; ;
    double HeightFactor = ClientRectangle.Height / LeafWidthSum;
    double y0 = ClientRectangle.Top;
    float YMargin;
    float X0 = ClientRectangle.Left, X1 = ClientRectangle.Right, X2, X21, h;
    Brush Brush;
    IRangeScalar o12;
    for (int ix = 0; ix < LeafWidth.Length; ix++) {
      YMargin = y0.ToFloat();
      // Null entries default to (-1, 1), fully open with zero-width leaves; other entries are
      // restricted to -1..1 so the tips stay inside the rectangle.
      o12 = (LeafOpeningRelative == null || LeafOpeningRelative[ix] == null) ? new RangeScalar(-1, 1) : LeafOpeningRelative[ix].Restrict(-1, 1);
      X2 = X0 + w * ((o12.Min + 1).ToFloat());
      X21 = X1 - w * ((1 - o12.Max).ToFloat());
      // A NaN width gives zero height, so that pair takes no space and the rest still stack.
      h = double.IsNaN(LeafWidth[ix]) ? 0 : (float)(LeafWidth[ix] * HeightFactor);
      Brush = (BrushCenterFillSelector != null) ? BrushCenterFillSelector(o12, ix) : null;
      if (Brush != null)
        gr.FillRectangle(Brush, X2, YMargin, X21 - X2, h);
      if (PenCenter != null)
        gr.DrawRectangle(PenCenter, X2, YMargin, X21 - X2, h);
      if (BrushFill != null) {
        gr.FillRectangle(BrushFill, X0, YMargin, X2 - X0, h);
        gr.FillRectangle(BrushFill, X21, YMargin, X1 - X21, h);
      }
      if (PenEdge != null) {
        gr.DrawRectangle(PenEdge, X0, YMargin, X2 - X0, h);
        gr.DrawRectangle(PenEdge, X21, YMargin, X1 - X21, h);
      }
      y0 += h;
    }
  }

  /// <summary>
  /// Maps absolute ranges onto -1..1 by -1 + 2 * (x - Min) / Width. Client range 0..200 and opening
  /// 50..150 give -0.5..0.5. Client widths below 1 are taken as 1.
  /// </summary>
  public static void DrawOpenedMLC(System.Drawing.Graphics gr
    , double[] LeafWidth, IRangeScalar[] LeafOpening, IRangeScalar RangeClientRectangle
    , RectangleF ClientRectangle
    , Pen PenEdge, Brush BrushFill
    , Pen PenCenter, Func<IRangeScalar, int, Brush> BrushCenterFillSelector)
  { DrawOpenedMLC(gr, LeafWidth, LeafOpening.Convert(rsx => new RangeScalar(-1 + 2 * (rsx.Min - RangeClientRectangle.Min) / RangeClientRectangle.Width.Max(1), -1 + 2 * (rsx.Max - RangeClientRectangle.Min) / RangeClientRectangle.Width.Max(1)))
        , ClientRectangle, PenEdge, BrushFill, PenCenter, BrushCenterFillSelector); }
  #region Known
  /// <summary>
  /// Filled by KnownReset on first access. The returned list is the shared static instance, so a
  /// caller's edits change it for everyone.
  /// </summary>
  public static List<MlcData> Known
  {
    get
    {
      if (Known_ == null)
        KnownReset();
      return Known_;
    }	//	get
  }	//	public static List<MlcData> Known
  static List<MlcData> Known_;
  #endregion

	#region KnownReset
  /// <summary>
  /// Clears an existing list instead of replacing it, so references obtained earlier through Known
  /// see the eight templates refilled in this order.
  /// </summary>
  public static void KnownReset()
  {
    if (Known_ == null)
      Known_ = new List<MlcData>();
    else
      Known_.Clear();

    Known_.AddRange(new MlcData[] {
      new MlcData_BrainLabM352(),
      new MlcData_Elekta80(),
      new MlcData_Elekta160(),
      new MlcData_Siemens58(),
      new MlcData_VarianMillenium52(),
      new MlcData_VarianMillenium80(),
      new MlcData_VarianMillenium120(),
      new MlcData_VarianTrueBeamSTxHD120()
    });
  }	//	KnownReset()
	#endregion

  #region GetObjectDataStatic()
  public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    prefix += "_";
    info.AddValue(prefix + 0.ToString(), ClassVersion);
    info.AddValue(prefix + 1.ToString(), Known.ToArray());
  }
  public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    prefix += "_";
    int classversion = info.GetInt32(prefix + 0.ToString());
    // The local named Known shadows the property, hence MlcData.Known below. The list is cleared
    // before AddRange, so a null array here throws after the old entries are already gone.
    MlcData[] Known = info.GetValue(prefix + 1.ToString(), typeof(MlcData[])) as MlcData[];
    MlcData.Known.Clear();
    MlcData.Known.AddRange(Known);
  }
  #endregion GetObjectDataStatic()

  #region UserInterfaceItem
  public MlcData()
  {
  }	//	public MlcData()
  public MlcData(MlcData From) : base(From)
  {
    LeafWidth_m = From.LeafWidth_m.CloneSmart();
  }	//	public MlcData(MlcData From)
  public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    // Appending "_" before the base call means the base and this class share the extended prefix:
    // "Mlc" becomes "Mlc_", and the widths go under "Mlc_1".
    prefix += "_";
    base.GetObjectData(prefix, info, context);
    info.AddValue(prefix + 0.ToString(), ClassVersion);
    info.AddValue(prefix + 1.ToString(), LeafWidth_m_);
    DataChanged = false;
  }	//	public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
  public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    prefix += "_";
    base.SetObjectData(prefix, info, context);
    int classversion = info.GetInt32(prefix + 0.ToString());
    // Goes through the setter, so a null stored value becomes an empty array and LeafWidthChanged
    // fires if the widths differ.
    LeafWidth_m = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[];
    DataChanged = false;
  }	//	public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)

  #region DataModify()
  /// <summary>
  /// Hides the base event and forwards subscriptions to DataModified, so ParameterModified handlers
  /// fire whenever DataModified does.
  /// </summary>
  new public event EventHandler ParameterModified
  {
    add
    {
      DataModified += value;
    }
    remove
    {
      DataModified -= value;
    }
  } // public event EventHandler ParameterModified
  #endregion

  #region ParameterPanel
  public BaseControl ParameterPanel
  {
    get { return null; }
  } // public BaseControl ParameterPanel
  #endregion

  #region IExceptionRequester Members
  public void ExceptionRequest(string message)
  {
    base.ExceptionRequest(message);
  } // public void ExceptionRequest(string message)
  #endregion

  #region IExceptionRequester Members
  /// <summary>
  /// These explicit implementations are reachable only through an IExceptionRequester reference and
  /// forward to the base class.
  /// </summary>
  void IExceptionRequester.ExceptionRequest(string message, Exception InnerException)
  {
    base.ExceptionRequest(message, InnerException);
  } // public void ExceptionRequest(string message)

  void IExceptionRequester.ExceptionRequest(Exception ex)
  {
    base.ExceptionRequest(ex);
  }   //  public void ExceptionRequest(Exception ex)
  #endregion

  #region ICloneable Members
  public override object Clone()
  {
    // Always builds a plain MlcData, so cloning a template such as MlcData_Elekta80 yields a
    // base-class object without the template's attributes.
    return new MlcData(this);
  }
  #endregion

  public bool IsValid()
  {
    // Valid means at least one width and none that is zero, negative or NaN; {0.01, 0} fails.
    return (LeafWidth_m_.LengthSafe() > 0) && (LeafWidth_m_.IndexOfFirst(dx => (dx <= 0) || double.IsNaN(dx)) < 0);
  }	//	public bool IsValid()

  /// <summary>
  /// Groups runs of consecutive equal widths by exact comparison. The BrainLab m3-52 template gives
  /// five clusters, since equal widths that are not adjacent stay in separate runs.
  /// </summary>
  public LeafCluster[] LeafWidthClusters_m
  {
    get
    {
      if (LeafWidth_m_ == null)
        return null;
      else if (LeafWidth_m_.Length == 0)
        return new LeafCluster[0];
      else {
        List<LeafCluster> List = new List<LeafCluster>();
        int IndexFrom = 0;
        double Current = LeafWidth_m_[IndexFrom];
        for (int Index = 1; Index < LeafWidth_m_.Length; Index++) {
          if (LeafWidth_m_[Index] != Current) {
            List.Add(new LeafCluster() { NumberOfLeafPairs = Index - IndexFrom, LeafWidth_m = Current });
            IndexFrom = Index;
            Current = LeafWidth_m_[Index];
          }
        }
        List.Add(new LeafCluster() { NumberOfLeafPairs = LeafWidth_m_.Length - IndexFrom, LeafWidth_m = Current });
        return List.ToArray();
      }
    }
  }

  public class LeafCluster
  {
    public int NumberOfLeafPairs;
    public double LeafWidth_m;
    public override string ToString()
    {
      return "Leaf pairs=" + NumberOfLeafPairs.ToString() + ".LeafWidth=" + (100 * LeafWidth_m).ToString() + " cm";
    }
  }

  public double LeafWidthTotal_m
  {
    get
    {
      return LeafWidth_m_.ToSum();
    }
  }

  /// <summary>
  /// The top of each pair is the sum of all widths before it, so {0.01, 0.005} gives {0, 0.01}.
  /// </summary>
  public double[] LeafTop_m
  {
    get
    {
      int LeafWidthLength = LeafWidth_m_.LengthSafe();
      double[] LeafTop = new double[LeafWidthLength];
      if (LeafWidthLength > 0) {
        LeafTop[0] = 0;
        for (int ix = 1; ix < LeafWidthLength; ix++)
          LeafTop[ix] = LeafTop[ix-1] + LeafWidth_m_[ix-1];
      }
      return LeafTop;
    }
  }

  /// <summary>
  /// Each center is the previous center plus half of both widths, so {0.01, 0.005} gives {0.005,
  /// 0.0125}.
  /// </summary>
  public double[] LeafCenter_m
  {
    get
    {
      int LeafWidthLength = LeafWidth_m_.LengthSafe();
      double[] LeafCenter = new double[LeafWidthLength];
      if (LeafWidthLength > 0) {
        LeafCenter[0] = 0.5 * LeafWidth_m_[0];
        for (int ix = 1; ix < LeafWidthLength; ix++)
          LeafCenter[ix] = LeafCenter[ix - 1] + 0.5 * (LeafWidth_m_[ix - 1] + LeafWidth_m_[ix]);
      }
      return LeafCenter;
    }
  }	//	public double[] LeafCenter

  /// <summary>
  /// Running sum that includes the pair itself, so {0.01, 0.005} gives {0.01, 0.015}.
  /// </summary>
  public double[] LeafBottom_m
  {
    get
    {
      int LeafWidthLength = LeafWidth_m_.LengthSafe();
      double[] LeafBottom = new double[LeafWidthLength];
      if (LeafWidthLength > 0) {
        LeafBottom[0] = LeafWidth_m_[0];
        for (int ix = 1; ix < LeafWidthLength; ix++)
          LeafBottom[ix] = LeafBottom[ix - 1] + LeafWidth_m_[ix];
      }
      return LeafBottom;
    }
  }
  /// <summary>
  /// Splits Range in proportion to the widths, each range starting where the previous one ended.
  /// Range 0..400 with Elekta80 scales by 1000, so pair ix spans ix*10 to ix*10+10. With no widths
  /// the loop does not run and an empty array is returned.
  /// </summary>
  public Basics.IRangeScalar[] LeafRangeScaled(IRangeScalar Range)
  { double rangeScale = Range.Width / LeafWidthTotal_m;
    IRangeScalar[] ret = new IRangeScalar[LeafWidth_Length];
    double min = Range.Min, max;
    for(int ix = 0; ix < LeafWidth_m_.Length; ix++)
    { max = min + LeafWidth_m_[ix] * rangeScale;
      ret[ix] = new RangeScalar(min, max);
      min = max;
    }
    return ret;
  }
  /// <summary>
  /// Returns -1 outside RangeY, otherwise the first pair whose scaled bottom reaches y, so a shared
  /// boundary belongs to the upper pair. With RangeY 0..400 and Elekta80, y = 25 maps to 2 and y =
  /// 20 maps to 1.
  /// </summary>
  public int HitTestLeaf(IRangeScalar RangeY, float y)
  { if (y < RangeY.Min || y > RangeY.Max || LeafWidth_m_.LengthSafe() == 0)
      return -1;
    double factor = RangeY.Width / LeafWidthTotal_m;
    double current = RangeY.Min;
    for(int ix = 0; ix < LeafWidth_m_.Length; ix++)
    { current += LeafWidth_m_[ix] * factor;
      if (y <= current)
        return ix;
    }
    return -1;
  }

  /// <summary>
  /// Stacks only the pairs listed in LeafIndex, in that order, and returns the position within
  /// LeafIndex. The scale still uses the total of all widths, so {5, 6} on Elekta80 over 0..400
  /// covers 0..20: y = 15 gives 1 and y = 30 gives -1.
  /// </summary>
  public int HitTestLeaf(IRangeScalar RangeY, int[] LeafIndex, float y)
  {
    if (y < RangeY.Min || y > RangeY.Max || LeafWidth_m_.LengthSafe() == 0)
      return -1;
    double factor = RangeY.Width / LeafWidthTotal_m;
    double current = RangeY.Min;
    for (int ix = 0; ix < LeafIndex.Length; ix++)
    {
      current += LeafWidth_m_[LeafIndex[ix]] * factor;
      if (y <= current)
        return ix;
    }
    return -1;
  }

  public override void CopyFrom(UserInterfaceItem From)
  {
    base.CopyFrom(From);
    // Widths are copied only when From is an MlcData; otherwise only the base copy applies.
    if (From is MlcData) {
      MlcData From_MlcData = From as MlcData;
      LeafWidth_m = From_MlcData.LeafWidth_m.CloneSmart();
    }
  }	//	public override void CopyFrom(UserInterfaceItem From)

  #region LeafWidth_m
  public double[] LeafWidth_m
  {
    get
    {
      return LeafWidth_m_;
    }	//	get
    set
    {
      // Null becomes an empty array, so the field stays non-null through the setter. A value that
      // SameAs judges equal returns without raising LeafWidthChanged.
      if (value == null)
        value = new double[0];
      if (LeafWidth_m_.SameAs(value))
        return;
      LeafWidth_m_ = value;
      if (LeafWidthChanged != null)
        LeafWidthChanged(this, EventArgs.Empty);
    }	//	set
  } // public double[] LeafWidth_m
  public event EventHandler LeafWidthChanged;
  public int LeafWidth_Length
  {
    get
    {
      return LeafWidth_m_.LengthSafe();
    }
  }	//	public int LeafWidth_Length
  #endregion

  double[] LeafWidth_m_ = new double[0];
  #endregion

  #region Assign()
  /// <summary>
  /// Sets NumberOfLeafPairs equal widths through the setter; 40 and 0.01 give 0.4 m in total.
  /// </summary>
  public void Assign(int NumberOfLeafPairs, double LeafWidth_m)
  {
    this.LeafWidth_m = new double[NumberOfLeafPairs].AssignConst(LeafWidth_m);
  }	//	public void Assign(int NumberOfLeafPairs, double LeafWidth_m)
	#endregion Assign()

  #region SameAs()
  public bool SameAs(MlcData MlcData)
  {
    // Two items match when Name, ToolTipText and widths agree. The runtime type is not compared,
    // so a template and a plain MlcData with the same values match.
    if ((Name.CompareTo(MlcData.Name) != 0) || (ToolTipText.CompareTo(MlcData.ToolTipText) != 0))
      return false;
    else if (!LeafWidth_m_.SameAs(MlcData.LeafWidth_m_))
      return false;
    else
      return true;
  }	//	public bool SameAs(MlcData MlcData)
  #endregion

  public override string ToString()
  {
    return base.ToString() + "." + LeafWidthClusters_m.ToString();
  }	//	public override string ToString()
}
}
