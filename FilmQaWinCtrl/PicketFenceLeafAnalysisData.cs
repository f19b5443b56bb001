/*
 * Measures the MLC leaf openings in a picket fence film image. The analysing constructor checks
 * its inputs and derives LeafArea from the midpoints between the chosen beam lines and their
 * neighbours. For each chosen leaf it samples a horizontal intensity profile along the leaf's
 * centre row, averaging each sample across a band normal to that row, and stores it as an
 * ArrayLocalMinMax. DetectLeafOpening then normalizes these profiles and searches left and right
 * of each beam line for the threshold crossing. It fills LeafOpeningRange[leaf][beam] with offsets
 * relative to the beam line, which the statistics properties and the CSV export read.
 * Serialization stores the jagged opening ranges as row lengths plus one flattened array.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;

namespace FilmQaWinCtrl {
  using Basics;
  using BasicsWinCtrl;
  using Numerics;

  /// <summary>
  /// Holds the inputs, profiles and results of one leaf analysis; cloning goes through the copy
  /// constructor.
  /// </summary>
  public class PicketFenceLeafAnalysisData:IRecurSerializable, ICloneable {
    /// <summary>
    /// Written under key "_0" by GetObjectData and read back in SetObjectData.
    /// </summary>
    const int ClassVersion = 0;

    PicketFenceData PicketFenceData_;

    /// <summary>E.g. if Lines.Length == 6 and BeamLineIndex = { 0, 2, 5 }, then the alst the lience
    /// is deemede as fenice ever of per default MlcData.LeafWidthTotal_m, this might not apply for
    /// individually shapes HighDef MlcData</summary>
    public int[] PicketFenceLineIndex = null;
    /// <summary>index with LeaflPupulationDataLength</summary>
    public int[] LeafIndex = null;
    /// <summary>Subject to ProfileNormalizationModes, per PicketFenceData and BasicsWinCtrl LineF location</summary>
    public ArrayLocalMinMax[] LeafProfiles = null;
    /// <summary>Per Pikcet Fence Line leal opening range indices corresponding MlcData indices,
    /// i.e. defined modulo PicketFenceData.LeafIndexRange.Min((MlcData.Range.Min - 1) / 2)
    /// and not the the indcices of LeafProfiles prvided for analysis subsections.</summary>
    public IRangeScalar[][] LeafOpeningRange;
    /// <summary>Pikcet Fence leaf Ares (un-flipped, in Unit of BitmapManagedResolutionDpi,
    /// thus range of leafs cut of half relative their width</summary>
    public RectangleF LeafArea = new RectangleF();
    ///<summary>Change Event handler, strictl syncronous.</summary>
    event EventHandler PicketFenceDataChanged;
    /// <summary>
    /// The setter raises PicketFenceDataChanged synchronously, and only when a different reference
    /// is assigned.
    /// </summary>
    public PicketFenceData PicketFenceData {
      get { return PicketFenceData_; }
      set {
        if(PicketFenceData_ == value) return; PicketFenceData_ = value;
        if(PicketFenceDataChanged != null) PicketFenceDataChanged(this, EventArgs.Empty);
      }
    }

    /// <summary>On the same direction as PicketFenceData.UseDarkColor</summary>
    public bool UseDarkColor { get { return PicketFenceData == null ? true : PicketFenceData.UseDarkColor; } }

    /// <summary>lateral extent of the drawn profiles independent of actual Bitmap / profile resolution
    /// and profiles defined line on the BitmapLineStatisticspath normal direction though the
    /// intersection of Bitmap's centerline with the PicketFenceLine in mm. Indepentendy form LateralExtendProfileMethod option</summary>
    public float ProfilePathRangeWidthRelative = 0.8f;
    /// <summary>
    /// Stays -1 cast to the enum until the analysing constructor, DetectLeafOpening or
    /// SetObjectData assigns a mode.
    /// </summary>
    public ProfileNormalizationModes ProfileNormalizationMode = (ProfileNormalizationModes)(-1);

    /// <summary>Opening width in relative units per PicketFenceLeafAnalysisDataParameter.LeafWidthThreshold, i.e.
    /// corresponding to PicketFenceLeafAnalysisDataParameter.ProfileNormalizationMode</summary>
    public float LeafWidthThreshold = float.NaN;
    /// <summary>Per PicketFenceLeafAnalysisDataParameter.LengthAveragingLeafProfilesToOpening</summary>
    public int LengthAveragingLeafProfilesToOpening = 1;

    public PicketFenceLeafAnalysisData() { }

    /// <summary>
    /// Copies every field from From, cloning the arrays and the PicketFenceData it holds.
    /// </summary>
    public PicketFenceLeafAnalysisData(PicketFenceLeafAnalysisData From):this() {
      PicketFenceData = From.PicketFenceData.CloneSmart();
      PicketFenceLineIndex = From.PicketFenceLineIndex.CloneSmart(); LeafProfiles = From.LeafProfiles.CloneArray();
      LeafIndex = From.LeafIndex.CloneSmart();
      ProfilePathRangeWidthRelative = From.ProfilePathRangeWidthRelative; LeafArea = From.LeafArea;
      ProfileNormalizationMode = From.ProfileNormalizationMode; LeafWidthThreshold = From.LeafWidthThreshold;
      // From's array is aliased first so the next line can read its length and rows; the outer
      // array is then rebuilt and each row is cloned separately, so the copy shares no row with
      // From.
      LeafOpeningRange = From.LeafOpeningRange;
      LeafOpeningRange = new IRangeScalar[LeafOpeningRange.LengthSafe()][].Assign((ix) => LeafOpeningRange[ix].CloneArray());
      LengthAveragingLeafProfilesToOpening= From.LengthAveragingLeafProfilesToOpening;
    }

    /// <summary>
    /// Runs the whole analysis: validation, leaf area, one profile per entry of LeafIndex, then
    /// opening detection.
    /// </summary>
    public PicketFenceLeafAnalysisData(BitmapManaged BitmapManaged, PicketFenceData PicketFenceData, PicketFenceLeafAnalysisDataParameter Parameter):this() {
      if(Parameter == null) throw new Exception(GetType().Name + ".ctor: Parameter is null.");

      this.PicketFenceData = PicketFenceData;
      PicketFenceLineIndex = Parameter.PicketFenceLineIndex; LeafIndex = Parameter.LeafIndex;

      // Clamps the parameter into [0, 1], so the parameter class's default of 15 becomes 1, the
      // full leaf width.
      ProfilePathRangeWidthRelative = Math.Max(0, Math.Min(1, Parameter.ProfilePathRangeWidthRelative));

      if(BasicsWinCtrl.ClassExtensions.IsNullOrEmpty(BitmapManaged)) throw new Exception(GetType().Name + ".ctor: BitmapManaged is null or empty.");
      if(PicketFenceData == null) throw new Exception(GetType().Name + ".ctor: PicketFenceData null assignment.");
      if(PicketFenceData.Lines.LengthSafe() == 0) throw new Exception(GetType().Name + ".ctor: PicketFenceData.Lines not assigned.");
      if(PicketFenceData.MlcData == null) throw new Exception(GetType().Name + ".ctor: PicketFenceData.MlcData not assigned.");
      if(!PicketFenceData.MlcData.IsValid()) throw new Exception(GetType().Name + ".ctor: PicketFenceData.MlcData are not valid.");
      if(PicketFenceLineIndex.LengthSafe() == 0) throw new Exception(GetType().Name + ".ctor: Parameter.PicketFenceLineIndex not assigned.");
      if(LeafIndex.LengthSafe() == 0) throw new Exception(GetType().Name + ".ctor: Parameter.LeafIndex not assigned.");

      // Each beam line index must lie in [0, Lines.Length); with 6 lines, an index of 6 or -1
      // throws.
      int dx = PicketFenceData.Lines.LengthSafe();
      for(int ix = 0; ix < PicketFenceLineIndex.Length; ix++) {
        if(dx <= PicketFenceLineIndex[ix] || PicketFenceLineIndex[ix] < 0) throw new Exception(GetType().Name + ".ctor: PicketFenceLineIndex[" + ix.ToString() + "] = " + PicketFenceLineIndex[ix].ToString() + " out of reange, PicketFenceData.Lines.Length = " + dx.ToString() + ".");
      }

      var Bitmap64 = BitmapManaged.Bitmap64;
      // Used to give NaN for sample points that fall outside the image.
      Rectangle Bitmap64_Rectangle = Bitmap64.Size.ToRectangle();

      PicketFenceData pfd = PicketFenceData.CloneSmart();
      CoordinateSystemF cs = pfd.CoordinateSystem;
      var pt = pfd.IsoCenterMachine;
      // Built once and reused for every sample in every leaf profile.
      BitmapColorTranslation bct = new BitmapColorTranslationFromColorChannel(pfd.Color);

      // Leaf widths are converted from metres to pixels with the bitmap's vertical resolution,
      // because leaves run across the rows.
      var LeafWidth_pix = pfd.MlcData.LeafWidth_m.Convert((w_m) =>
        BasicsWinCtrl.ClassExtensions.FromAxisUnitValue(AxisUnitModes.metre, w_m, Bitmap64.Resolution.Y, RangeScalar.Null).ToFloat()
      );
      // Indexed by the values in LeafIndex, so each of those values must be a valid index into
      // this array.
      float[] LeafCenter_pix = pfd.LeafCenter_pix;

      // The leaf block is centred vertically on the isocentre; for an isocentre at row 500 and a
      // block height of 400 pixels, the top is 300.
      float LeafAreaHeight_pix = BasicsWinCtrl.ClassExtensions.FromAxisUnitValue(AxisUnitModes.metre, pfd.MlcData.LeafWidthTotal_m, Bitmap64.Resolution.Y, RangeScalar.Null).ToFloat();
      float LeafAreaTop_pix = pt.Y - 0.5f * LeafAreaHeight_pix;
      // Takes the smallest and largest chosen line index, whatever their order in the array.
      Numerics.ClassExtensions.MinMax(PicketFenceLineIndex, out int Line_First, out int Line_Last);

      // The left edge is the midpoint, at the isocentre row, between the first chosen line and its
      // left neighbour; lines at x 100 and 160 give 130. Without a neighbour, the reference
      // frame's left edge is used.
      float x = Line_First > 0 ?
        (pfd.Lines[Line_First - 1].Flip().XfromY(pt.Y) + pfd.Lines[Line_First].Flip().XfromY(pt.Y)) / 2 :
        pfd.BitmapReferenceFrame.Left;

      // The right edge is found the same way from the last chosen line and its right neighbour, or
      // from the frame's right edge.
      float _x = Line_Last+1 < pfd.Lines.Length ?
        (pfd.Lines[Line_Last].Flip().XfromY(pt.Y) + pfd.Lines[Line_Last + 1].Flip().XfromY(pt.Y)) / 2 :
        pfd.BitmapReferenceFrame.Right;

      LeafArea = new RectangleF(x, LeafAreaTop_pix, _x - x, LeafAreaHeight_pix);

      // The regression and consolidation settings are taken from the first beam profile so the
      // leaf profiles are evaluated alike; this assumes pfd.Profiles has at least one entry.
      ArrayLocalMinMax.ConsolidationModes alMinMax_ConsolidationModes = pfd.Profiles[0].ConsolidationMode;

      int LeftPoints = pfd.Profiles[0].RegressionPointsLeft;
      int RightPoints = pfd.Profiles[0].RegressionPointsRight;
      double cf = pfd.Profiles[0].MinMaxHeightCutoffRelative;
      IRangeScalar period = pfd.Profiles[0].Period;
      // Image position of the coordinate origin; subtracting it from a mapped vector removes the
      // translation and leaves only a direction.
      var Line_ZeroPoint = cs.FromOrg(PointF.Empty);

      // Local reference frame restriction
      IRangeScalar BitmapManagedAnalysisPathFrame_RangeX = pfd.BitmapReferenceFrame.RangeX();

      LeafProfiles = new ArrayLocalMinMax[LeafIndex.Length];
      for(int ix = 0; ix < LeafIndex.Length; ix++) {
        // A horizontal path at the leaf's centre row, spanning LeafArea from x to _x in the
        // coordinate-system frame.
        LineF lf = new LineF(x, LeafCenter_pix[LeafIndex[ix]], _x, LeafCenter_pix[LeafIndex[ix]]);
        // The path is mapped into image coordinates, and points outside the reference frame's X
        // range are dropped.
        var line_Org = cs.FromOrg(lf.ToPoints()).Filter(
          (px) => BitmapManagedAnalysisPathFrame_RangeX.Includes(px.X)
        );
        // The path's left normal is sized from half of ProfilePathRangeWidthRelative times the
        // leaf width (0.5 · 0.8 · 20 = 8 for a 20-pixel leaf). It is then mapped to image space as
        // a pure direction.
        PointF pt_bmp64_NormalDir = cs.FromOrg(lf.NormalLeft.NormSqrTo(0.5f * ProfilePathRangeWidthRelative * LeafWidth_pix[LeafIndex[ix]])).Subtract(Line_ZeroPoint);
        double[] x_double = line_Org.Convert<PointF, double>((px) => px.X);
        // Each sample is the average color statistic along the normal band through the point.
        // Points outside the bitmap give NaN, so x_double and y_double keep the same length.
        double[] y_double = line_Org.Convert<PointF, double>((px, ipx) => {
          Point pt_bmp64 = px.ToPoint();
          return Bitmap64_Rectangle.Contains(pt_bmp64) ?
            new BitmapLineStatistics(Bitmap64, pt_bmp64, pt_bmp64_NormalDir, false, new BitmapColorTranslation[] { bct }).ColorStatistics.ToObjectArray()[0].Ave :
            double.NaN;
        });

        LeafProfiles[ix] = new ArrayLocalMinMax(
          x_double, y_double,
          LeftPoints, RightPoints,
          alMinMax_ConsolidationModes,
          period,
          cf
        );
      }
      // Runs detection at once, so LeafOpeningRange is filled when construction returns.
      DetectLeafOpening(Parameter.ProfileNormalizationMode, Parameter.LeafWidthThreshold, Parameter.LengthAveragingLeafProfilesToOpening);
    }

    /// <summary>
    /// Keys are prefix plus "_" plus a number and must match SetObjectData. Key 18 holds each
    /// leaf's row length and key 19 the flattened ranges, from which the jagged array is rebuilt.
    /// </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
      prefix += "_";
      info.AddValue(prefix + 0.ToString(), ClassVersion);
      info.AddValue(prefix + 10.ToString(), PicketFenceData);
      info.AddValue(prefix + 11.ToString(), PicketFenceLineIndex);
      info.AddValue(prefix + 12.ToString(), LeafProfiles);
      info.AddValue(prefix + 13.ToString(), LeafIndex);
      info.AddValue(prefix + 14.ToString(), ProfilePathRangeWidthRelative);
      RecurSerializableDrawing.AddRectangleF(info, prefix + 15.ToString(), LeafArea);
      info.AddValue(prefix + 16.ToString(), (int)ProfileNormalizationMode);
      info.AddValue(prefix + 17.ToString(), LeafWidthThreshold);
      info.AddValue(prefix + 18.ToString(), LeafOpeningRange.Convert((rsx) => rsx.Length));
      info.AddValue(prefix + 19.ToString(), LeafOpeningRange.Merge());
      info.AddValue(prefix + 20.ToString(), LengthAveragingLeafProfilesToOpening);
    }

    /// <summary>
    /// Reads the same keys as GetObjectData; the profiles and opening ranges are restored as
    /// stored, not recomputed.
    /// </summary>
    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
#pragma warning disable 168
      prefix += "_";
      int Version = info.GetInt32(prefix + 0.ToString());
      PicketFenceData = info.GetValue(prefix + 10.ToString(), typeof(PicketFenceData)) as PicketFenceData;
      PicketFenceLineIndex = info.GetValue(prefix + 11.ToString(), typeof(int[])) as int[];
      LeafProfiles = info.GetValue(prefix + 12.ToString(), typeof(ArrayLocalMinMax[])) as ArrayLocalMinMax[];
      LeafIndex = info.GetValue(prefix + 13.ToString(), typeof(int[])) as int[];
      ProfilePathRangeWidthRelative = info.GetSingle(prefix + 14.ToString());
      LeafArea = RecurSerializableDrawing.GetRectangleF(info, prefix + 15.ToString());
      ProfileNormalizationMode = (ProfileNormalizationModes)info.GetInt32(prefix + 16.ToString());
      LeafWidthThreshold = info.GetSingle(prefix + 17.ToString());
      int[] bix = info.GetValue(prefix + 18.ToString(), typeof(int[])) as int[];
      // Split reverses Merge using the stored row lengths; lengths {2, 2} with four ranges give
      // two rows of two.
      LeafOpeningRange = (info.GetValue(prefix + 19.ToString(), typeof(IRangeScalar[])) as IRangeScalar[]).Split(bix);
      LengthAveragingLeafProfilesToOpening = info.GetInt32(prefix + 20.ToString());
#pragma warning restore 168
    }

    public override string ToString() { return "BeamLineIndices=" + PicketFenceLineIndex.LengthSafe().ToString() + ".LeafIndices=" + LeafIndex.LengthSafe().ToString() + ".Profiles=" + LeafProfiles.LengthSafe().ToString(); }
    public object Clone() { return new PicketFenceLeafAnalysisData(this); }

    /// <summary>
    /// Null while no PicketFenceData is assigned.
    /// </summary>
    public RangeScalar<int> LeafIndexRange { get { return PicketFenceData_ == null ? null : PicketFenceData_.LeafIndexRange; } }

    /// <summary>MLC.LeafCenter_m Flipped in pixels with respect to Bitmap64 (a multiple of 2),
    /// i.e. corresponding to LeafIndexRange or MlcData's range of index</summary>
    public float[] LeafCenter_pix {
      // Each leaf centre in metres is converted to pixels and added to the top of the leaf block,
      // which is centred on the isocentre row. The result is null without PicketFenceData or valid
      // MLC data.
      get {
        PicketFenceData pfd = PicketFenceData;
        if(pfd == null || !pfd.MlcData.IsNotNullAndValid()) return null;

        var LeafAreaHeight_pix = BasicsWinCtrl.ClassExtensions.FromAxisUnitValue(
          AxisUnitModes.metre, pfd.MlcData.LeafWidthTotal_m, pfd.BitmapManagedResolutionDpi.Y, RangeScalar.Null
        ).ToFloat();

        float LeafAreaTop_pix = pfd.IsoCenterMachine.Y - 0.5f * LeafAreaHeight_pix;
        return pfd.MlcData.LeafCenter_m.Convert((dx) => LeafAreaTop_pix + BasicsWinCtrl.ClassExtensions.FromAxisUnitValue(
          AxisUnitModes.metre, dx, pfd.BitmapManagedResolutionDpi.Y, RangeScalar.Null).ToFloat()
        );
      }
    }

    /// <summary>
    /// Writes header lines and two heading rows, then one row per analysed leaf with a left and a
    /// right value per beam. Hyphen separates the fields, and "N/A" is returned when data is
    /// missing.
    /// </summary>
    public string LeafOpeningRangeToCsv(
      AxisUnitModes AxisUnitMode, IUnitSystem UnitSystem, string Hyphen
    ) {
      PicketFenceData pfd = PicketFenceData; if(pfd == null) return "N/A";
      MlcData mlcData = pfd.MlcData; if(mlcData == null) return "N/A";

      StringBuilder sb = new StringBuilder();
      IUnitCast uc_Resolution = UnitSystem[UnitId.Resolution].Standard;
      IUnitCast uc_AxisUnit = UnitSystem[AxisUnitMode.ToUnitId()].Standard;
      float res_x = pfd.BitmapManagedResolutionDpi.X;
      // Pixel range of the image width, passed to the conversion of each opening offset.
      IRangeScalar dpi_Range = new RangeScalar(0, pfd.BitmapManagedSize.Width);

      sb.AppendLine("MLC" + Hyphen + mlcData.Name);
      sb.AppendLine("Image" + Hyphen + pfd.BitmapManagedName + Hyphen + pfd.BitmapManagedSize.ToString());
      sb.AppendLine("Resolution" + Hyphen + Unit.UnitStringFromSI(res_x, uc_Resolution) + Hyphen + Unit.UnitStringFromSI(pfd.BitmapManagedResolutionDpi.Y, uc_Resolution));
      sb.AppendLine(string.Empty);

      // Row1
      int[] beamIndex = PicketFenceLineIndex;
      int BeamIndex_Length = beamIndex.LengthSafe();
      int LeafIndex_Length = LeafIndex.LengthSafe();

      sb.AppendLine("Leaf" + beamIndex.Convert<int, string>((ix) => Hyphen + "Beam " + (ix + 1).ToString() + Hyphen + "").Concat());
      // row2
      sb.AppendLine(beamIndex.Convert<int, string>((ix) => Hyphen + "left / " + uc_AxisUnit.ShortName + Hyphen + "right / " + uc_AxisUnit.ShortName).Concat());
      // Data
      for(int iLeafIndex = 0; iLeafIndex < LeafIndex_Length; iLeafIndex++) {
        // Leaf numbers are printed one-based.
        sb.Append((LeafIndex[iLeafIndex]+1).ToString());
        for(int iBeam = 0; iBeam < BeamIndex_Length; iBeam++) {
          // Opening offsets are pixels along X, so they are converted with the horizontal
          // resolution.
          var os = BasicsWinCtrl.ClassExtensions.ToAxisUnitValue(AxisUnitMode, LeafOpeningRange[iLeafIndex][iBeam], pfd.BitmapManagedResolutionDpi.X, dpi_Range);
          sb.Append(Hyphen + uc_AxisUnit.FromSI(os.Min).ToString() + Hyphen + uc_AxisUnit.FromSI(os.Max).ToString());
        }
        sb.AppendLine(string.Empty);
      }
      return sb.ToString();
    }

    /// <summary>Equal to PicketFenceData.LeafIndexRange.Min or defaultIndex if PicketFenceData was not yet assinged.
    /// This is a helper function. The value may be diffrent from PicketFenceData.MlcData.(Leaf[]|LeafCenter_m)[0]</summary>
    public int LeafIndexRange_Min(int DefaultIndex) { RangeScalar<int> lx = LeafIndexRange; return lx == null ? DefaultIndex : lx.Min; }

    /// <summary>
    /// One statistic per leaf, taken over that leaf's beams.
    /// </summary>
    public RangeScalarStatistics[] LeafOpeningRangePerLeafStatistics {
      get { return LeafOpeningRange.Convert((rsx) => new RangeScalarStatistics(rsx)); }
    }
    /// <summary>
    /// One statistic per beam, taken over all leaves; each row of LeafOpeningRange must have at
    /// least as many entries as PicketFenceLineIndex.
    /// </summary>
    public RangeScalarStatistics[] LeafOpeningRangePerBeamStatistics {
      get {
        RangeScalarStatistics[] ret = new RangeScalarStatistics[PicketFenceLineIndex.LengthSafe()];
        for(int iBeam = 0; iBeam < ret.Length; iBeam++)
          ret[iBeam] = new RangeScalarStatistics(LeafOpeningRange.Convert((rsx) => rsx[iBeam]));
        return ret;
      }
    }
    /// <summary>
    /// One statistic over every leaf and beam value together.
    /// </summary>
    public RangeScalarStatistics LeafOpeningRangeTotalStatistics { get { return new RangeScalarStatistics(LeafOpeningRange.Merge()); } }

    /// <summary>
    /// Reruns detection with the stored settings, for example after they or the profiles changed.
    /// </summary>
    public void DetectLeafOpening() { DetectLeafOpening(ProfileNormalizationMode, LeafWidthThreshold, LengthAveragingLeafProfilesToOpening); }
    public void DetectLeafOpening(ProfileNormalizationModes ProfileNormalizationMode, float LeafWidthThreshold, int LengthAveragingLeafProfilesToOpening) {
      // The settings are stored first, so the stored values always describe the current
      // LeafOpeningRange.
      LeafOpeningRange = null; this.ProfileNormalizationMode = ProfileNormalizationMode; this.LeafWidthThreshold = LeafWidthThreshold;
      this.LengthAveragingLeafProfilesToOpening = LengthAveragingLeafProfilesToOpening;

      var pfd = PicketFenceData; var lines = pfd.Lines;
      var bi = PicketFenceLineIndex; var li = LeafIndex;
      int BeamIndex_Length = bi.LengthSafe();
      int LeafIndex_Length = li.LengthSafe();
      // Result layout is [leaf][beam], matching the row order of LeafIndex and LeafProfiles.
      LeafOpeningRange = new IRangeScalar[LeafIndex_Length][].Assign((ix) => new IRangeScalar[BeamIndex_Length]);

      float[] leafCenter_pix = LeafCenter_pix;
      // One normalized value array per leaf profile, in the chosen mode.
      double[][] yNormalized = LeafProfiles.Convert((almmx) => almmx.y_NormalizationMode(ProfileNormalizationMode));

      double Y_Ave = double.NaN;
      // In dark mode an opening is where the averaged value reaches the threshold; in bright mode
      // it is where the value falls to it. Both tests read the shared Y_Ave.
      var SearchOpening_Dark = new Func<bool>(() => Y_Ave >= LeafWidthThreshold);
      var SearchOpening_Bright = new Func<bool>(() => Y_Ave <= LeafWidthThreshold);

      for(int iBeam = 0; iBeam < BeamIndex_Length; iBeam++) {
        LineF beamLine = lines[bi[iBeam]];
        for(int iLeaf = 0; iLeaf < LeafIndex_Length; iLeaf++) {
          // The beam line's x at this leaf's centre row is the reference point for both searches.
          float BeamLine_X = beamLine.XfromY(leafCenter_pix[li[iLeaf]]);
          var SearchOpening = UseDarkColor ? SearchOpening_Dark : SearchOpening_Bright;
          // This is the first sample at or to the right of the beam line. A result of -1 means no
          // such sample, and the left search then starts at the last sample.
          int m_ix_opening = LeafProfiles[iLeaf].x.IndexOfFirst((dx) => dx >= BeamLine_X);
          if(m_ix_opening < 0) m_ix_opening = LeafProfiles[iLeaf].x.LengthSafe();

          // y2 and y1 hold the previous averaged value for interpolation and are NaN before the
          // first step.
          double x_opening_L = double.NaN, x_opening_R = double.NaN, y2 = double.NaN, y1 = double.NaN;
          double[] yAve_box = yNormalized[iLeaf];
          // Walks left from the sample just left of the beam line until the test holds. It stops
          // once the index reaches 0, leaving x_opening_L NaN.
          for(int ix = Math.Max(m_ix_opening-1,0); ; ) {
            // Averages around ix, with LengthAveragingLeafProfilesToOpening passed as both window
            // arguments.
            Y_Ave = yAve_box.Average(ix, LengthAveragingLeafProfilesToOpening, LengthAveragingLeafProfilesToOpening);
            if(SearchOpening()) {
              // Interpolates linearly to the threshold between x[ix+1] (value y2) and x[ix]. For x
              // 11 and 10, y2 0.2, Y_Ave 0.6 and a threshold of 0.5, the result is 11 − 1 · 0.3 /
              // 0.4 = 10.25. A hit on the first step gives NaN, since y2 is still NaN.
              x_opening_L = ix + 1 >= LeafProfiles[iLeaf].x.LengthSafe() ? double.NaN : LeafProfiles[iLeaf].x[ix + 1] + (LeafProfiles[iLeaf].x[ix] - LeafProfiles[iLeaf].x[ix + 1]) * (LeafWidthThreshold - y2) / (Y_Ave - y2);
              break;
            }
            ix--;
            y2 = Y_Ave;
            if(ix <= 0) break;
          }

          // Walks right from the first sample at or past the beam line to the end of the profile.
          for(int ix = m_ix_opening, _ix = LeafProfiles[iLeaf].x.LengthSafe(); ix < _ix; ) {
            Y_Ave = yAve_box.Average(ix, LengthAveragingLeafProfilesToOpening, LengthAveragingLeafProfilesToOpening);
            if(SearchOpening()) {
              // Same interpolation, between x[ix-1] (value y1) and x[ix].
              x_opening_R = ix < 1 ? double.NaN : LeafProfiles[iLeaf].x[ix - 1] + (LeafProfiles[iLeaf].x[ix] - LeafProfiles[iLeaf].x[ix - 1]) * (LeafWidthThreshold - y1) / (Y_Ave - y1);
              break;
            }
            ix++;
            y1 = Y_Ave;
            if(ix >= _ix) break;
          }
          // Stored relative to the beam line, so a left edge normally gives a negative Min; an
          // edge that was not found stays NaN.
          LeafOpeningRange[iLeaf][iBeam] = new RangeScalar(x_opening_L - BeamLine_X, x_opening_R - BeamLine_X);
        }
      }
    }
  }
}
