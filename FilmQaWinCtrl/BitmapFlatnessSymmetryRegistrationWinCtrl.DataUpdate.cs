/*
 * Builds flatness and symmetry results from one or two film bitmaps and pushes them into the unit
 * displays, labels and tool tips. UpdateData first sets up one ProfilePathInfo per analysis path.
 * Each entry takes bitmap metadata, the displayed registration coordinate system and the reference
 * selection frame from the matching registrant control. It then samples each path through that
 * coordinate system to build a FlatnessSymmetryProfile and stores the result in
 * FlatnessSymmetryData, which UpdateFlatnessSymmetryData reduces to minimum, maximum and average
 * values. UpdateBitmapManagedFlatnessSymmetry sets SourceMode from the number of bitmaps, which
 * decides whether the 90 degree registrant takes part in UpdateData.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.Linq.Mapping;
using Basics;
using BasicsWinCtrl;
using Numerics;


namespace FilmQaWinCtrl
  {
  using static BasicsWinCtrl.ClassExtensions;
  using static BasicsWinCtrl.DrawingFormsExtensions;

  public partial class BitmapFlatnessSymmetryRegistrationWinCtrl
    {
    #region Data

    /// <summary>
    /// Rebuilds the whole FlatnessSymmetryData on each call and replaces the stored value only
    /// after every profile has been built, so a failure anywhere leaves the previous
    /// FlatnessSymmetryData in place.
    /// </summary>
    private void UpdateData()
      {
      try
        {
        // Stale analysis paths are reassigned first, and both registrants' projections are
        // invalidated along with them.
        if (BitmapManagedAnalysisPathInvalidated)
          {
          AssignBitmapManagedAnalysisPath();

          bmrc_Registrant.VoidInvalidationBitmapManagedRegistrantProjected();

          bmrc_Registrant_90deg.VoidInvalidationBitmapManagedRegistrantProjected();
          }


        var fsd = new FlatnessSymmetryData();

        // Any mode other than DoubleScan90Deg reaches the shared default/SingleScan label.
        switch (SourceMode)
          {
          case FlatnessSymmetryData.SourceModes.DoubleScan90Deg:

            // The path index matches the bitmap index here, so BitmapManagedAnalysisPath needs at
            // least two entries as well.
            if (BitmapManagedFlatnessSymmetry.LengthSafe() 
              >= 2)
              {
              // ensure bmrc_Registrant is image 0
              // and bmrc_Registrant_90deg is image 1

              fsd.ProfilePath = new FlatnessSymmetryData.ProfilePathInfo[2];

              var bm_0deg = BitmapManagedFlatnessSymmetry[0];

              var ImageInfo_0deg = bm_0deg.ImageContext.ImageInfo;

              var Bitmap64_0deg = bm_0deg.Bitmap64;

              // A missing reference selection frame gives RectangleF.Empty rather than null.
              var RectangleF_0deg =
                bmrc_Registrant_BitmapManagedReferenceSelectionFrame != null ? bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Frame : RectangleF.Empty;

              // The path width is capped by PathRangeWidthMax() and the stretch factor set to 1;
              // the stored UnitId and Range are those of the selected ColorChannel only.
              fsd.ProfilePath[0] =
                new FlatnessSymmetryData.ProfilePathInfo
                  {
                  // path for the analysis in 0 degree
                  Path = new BitmapPathSelector(BitmapManagedAnalysisPath[0])
                     {
                     PathRangeWidth = BitmapManagedAnalysisPath[0].PathRangeWidth.Min(PathRangeWidthMax()),
                     StretchFactor = new PointF(1.0f, 1.0f)
                     },

                  BitmapManagedName = bm_0deg.Name,

                  BitmapManagedResolutionDpi = bm_0deg.Resolution,

                  BitmapManagedSize = bm_0deg.Size,

                  BitmapManagedGuid = ImageInfo_0deg.Id,

                  BitmapManagedUnitId = ImageInfo_0deg.UnitId[ColorChannel],

                  BitmapManagedRange = ImageInfo_0deg.Range[ColorChannel],

                  // just copy it, because this is the reference already
                  CoordinateSystem = bmrc_Registrant.CoordinateSystemRegistrationDisplayed.CloneSmart(),

                  BitmapReferenceFrame = RectangleF_0deg,

                  BitmapManaged_RotateFlipType = RotateFlipType.RotateNoneFlipNone
                  };


              var bm_90deg = BitmapManagedFlatnessSymmetry[1];

              var ImageInfo_90deg = bm_90deg.ImageContext.ImageInfo;

              var Bitmap64_90deg = bm_90deg.Bitmap64;

              var RectangleF_90deg =
                bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame != null ? bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame.Frame : RectangleF.Empty;

              // Same fields as entry 0, but from the second bitmap and the 90 degree registrant;
              // the rotate flip type stored here is what makes the sampling loop rotate this
              // bitmap.
              fsd.ProfilePath[1] =
                new FlatnessSymmetryData.ProfilePathInfo
                  {
                  // path for the analysis in 90 degree
                  Path = new BitmapPathSelector(BitmapManagedAnalysisPath[1])
                    {
                    PathRangeWidth = BitmapManagedAnalysisPath[1].PathRangeWidth.Min(PathRangeWidthMax()),

                    StretchFactor = new PointF(1.0f, 1.0f)
                    },

                  BitmapManagedName = bm_90deg.Name,

                  BitmapManagedResolutionDpi = bm_90deg.Resolution,

                  BitmapManagedSize = bm_90deg.Size,

                  BitmapManagedGuid = ImageInfo_90deg.Id,

                  BitmapManagedUnitId = ImageInfo_90deg.UnitId[ColorChannel],

                  BitmapManagedRange = ImageInfo_90deg.Range[ColorChannel],

                  // this is the local reguistration, relative to the reference rotation in the dual scan
                  CoordinateSystem = bmrc_Registrant_90deg.CoordinateSystemRegistrationDisplayed.CloneSmart(),

                  BitmapReferenceFrame = RectangleF_90deg,

                  BitmapManaged_RotateFlipType = BitmapManagedDoubleScan_RotateFlipType
                  };
              }

            break;


          default:
          case FlatnessSymmetryData.SourceModes.SingleScan:

            // Every single scan entry shares this one bitmap, its metadata, the 0 degree
            // registration and its frame; only the path differs per index.
            var bm_FlatnessSymmetry = BitmapManagedFlatnessSymmetry.First();

            var ImageInfo = bm_FlatnessSymmetry.ImageContext.ImageInfo;

            var Bitmap64_FlatnessSymmetry = bm_FlatnessSymmetry.Bitmap64;

            var BitmapManagedAnalysisPathFrame = 
              bmrc_Registrant_BitmapManagedReferenceSelectionFrame != null ? bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Frame : RectangleF.Empty;


            // Assign fills the new array from the lambda by index i, so AnalysisPathTypeArray's
            // length sets the count and BitmapManagedAnalysisPath needs at least that many
            // entries.
            fsd.ProfilePath = 
              new FlatnessSymmetryData.ProfilePathInfo[AnalysisPathTypeArray.LengthSafe()]
                .Assign(
                  i =>
                  new FlatnessSymmetryData.ProfilePathInfo
                    {
                    // path for the analysis in 0 degree
                    Path = new BitmapPathSelector(BitmapManagedAnalysisPath[i])
                      {
                      PathRangeWidth = BitmapManagedAnalysisPath[i].PathRangeWidth.Min(PathRangeWidthMax()),

                      StretchFactor = new PointF(1.0f, 1.0f)
                      },

                    BitmapManagedName = bm_FlatnessSymmetry.Name,

                    BitmapManagedResolutionDpi = bm_FlatnessSymmetry.Resolution,

                    BitmapManagedSize = bm_FlatnessSymmetry.Size,

                    BitmapManagedGuid = ImageInfo.Id,

                    BitmapManagedUnitId = ImageInfo.UnitId[ColorChannel],

                    BitmapManagedRange = ImageInfo.Range[ColorChannel],

                    // just copy it, because this is the reference already
                    CoordinateSystem = bmrc_Registrant.CoordinateSystemRegistrationDisplayed.CloneSmart(),

                    BitmapReferenceFrame = BitmapManagedAnalysisPathFrame,

                    BitmapManaged_RotateFlipType = RotateFlipType.RotateNoneFlipNone
                    }
                    );

            break;
          }

        // These settings travel inside fsd, which is handed to every profile built below.
        fsd.SourceMode = SourceMode;

        fsd.Color = ColorChannel;

        fsd.UseDarkColor = this.UseDarkColor;

        fsd.UseDarkColorAutodetect = UseDarkColorAutodetect;

        fsd.IsoCenterMachine = IsoCenter;

        // Profiles[i] is filled in the loop in step with ProfilePath[i].
        fsd.Profiles = new FlatnessSymmetryProfile[AnalysisPathTypeArrayEffective.Length];

        fsd.ProtocolTypeFlatness = ProtocolTypeFlatness;

        fsd.ProtocolTypeSymmetry = ProtocolTypeSymmetry;

        fsd.ProtocolTypePenumbra = ProtocolTypePenumbra;

        fsd.ProfileNormalizationMode = ProfileNormalizationModeDefault;

        // Copied to a local so every sample read by ReadBitmap64Value uses the same translation.
        var BitmapColorTranslation = this.BitmapColorTranslation;

        // Declared outside the loop and reassigned each iteration before the local functions
        // inside the loop, which capture them, are called.
        var CAX_Value_SI = double.NaN;

        var DistanceCAX_Pixel = SizeF.Empty;

        var cs = (CoordinateSystemF)null;

        BitmapManaged bm = null;

        IBitmap64 Bitmap64;

        Rectangle Bitmap64_Rectangle;

        RectangleF BitmapReferenceFrame;

        PointF pt_bmp64_NormalDir;

        int IndexCenter;

        for (var i=0; i< fsd.ProfilePath.Length; i++)
          {
          // The bitmap is looked up again by name, so names must differ for each entry to read its
          // own image; with duplicate names every entry reads the first match.
          bm = BitmapManagedFlatnessSymmetry.First(bmx => bmx.Name == fsd.ProfilePath[i].BitmapManagedName);

          // Only the 90 degree entry carries a rotate flip type, so only that bitmap is rotated
          // before sampling.
          if (fsd.ProfilePath[i].BitmapManaged_RotateFlipType != RotateFlipType.RotateNoneFlipNone)
            bm = bm.BitmapManagedRotateFlip(fsd.ProfilePath[i].BitmapManaged_RotateFlipType);

          // A null or empty bitmap gives a null Bitmap64 and an empty rectangle, which makes
          // ReadBitmap64Value return NaN for every point.
          Bitmap64 = bm.IsNotNullOrEmpty() ? bm.Bitmap64 : null;

          Bitmap64_Rectangle = Bitmap64 != null ? Bitmap64.Size.ToRectangle() : Rectangle.Empty; 

          // Cloned per path so that the local functions use this entry's own coordinate system
          // object.
          cs = fsd.ProfilePath[i].CoordinateSystem.CloneSmart();

          // The CAX averaging size is fsd.ProfileAverageCAX_m converted to pixels at this bitmap's
          // resolution and clamped to at least 1 pixel, so the averaging rectangle never
          // collapses.
          DistanceCAX_Pixel = fsd.ProfileAverageCAX_m.ToPixelFromLength(fsd.ProfilePath[i].BitmapManagedResolutionDpi).Max(1f);

          BitmapReferenceFrame = fsd.ProfilePath[i].BitmapReferenceFrame;

          var PathPointsPixel = fsd.ProfilePath[i].Path.PathPointsPixel;

          // Only path points inside the bitmap are kept, so the positions and samples cover just
          // the on-image part of the path.
          PathPointsPixel = PathPointsPixel.Filter(p => Bitmap64.IsPositionInside(p));

          var PathRangeWidth = fsd.ProfilePath[i].Path.PathRangeWidth;

          // Maps the left normal of the first path line, scaled to PathRangeWidth, into bitmap
          // coordinates as the difference of two mapped points. The offset of cs cancels out,
          // leaving a direction whose length is the averaging width across the path. For a
          // horizontal line of width 10 and an unrotated, unscaled cs, this is a vector of length
          // 10 straight across the line.
          pt_bmp64_NormalDir =
            cs.FromOrg(
              fsd.ProfilePath[i].Path.Path.Lines[0].NormalLeft.NormSqrTo(PathRangeWidth)
                .Add(fsd.ProfilePath[i].Path.Path.Lines[0].p1)
              ).Subtract(
              cs.FromOrg(
                fsd.ProfilePath[i].Path.Path.Lines[0].p1
                )
              );

          // The centre sample is the path point nearest the machine isocentre.
          IndexCenter = PathPointsPixel.IndexOfMaximum(p => -p.NormSqr(fsd.IsoCenterMachine));

          var EdgeDetectParameterOffset =
          fsd.IsoCenterMachine.Subtract(
            PathPointsPixel[0]
            ).NormSqr()
            /
            PathPointsPixel[PathPointsPixel.Length-1].Subtract(
              PathPointsPixel[0]
              ).NormSqr();

          // The centre sample in bitmap coordinates; it is both the origin of RangeX_Pixel and the
          // centre of the CAX rectangle.
          var c_bmp64 = cs.FromOrg(PathPointsPixel[IndexCenter]);

          // The mean of ColorChannel over a DistanceCAX_Pixel-sized rectangle centred on c_bmp64;
          // a 5 x 5 pixel size averages a 5 x 5 block around the centre sample.
          CAX_Value_SI = 
            BasicsWinCtrl.ClassExtensions.Statistics(
            Bitmap64,
            ColorChannel,
            DrawingFormsExtensions.ToRectangle(
            c_bmp64, 
            DistanceCAX_Pixel,
            ContentAlignment.MiddleCenter).ToRectangle()
            ).Ave;


          // Offset of a path point from the centre sample in path coordinates (x along the path,
          // y across it); NormSign gives its length with the sign of the along-path part.
          PointF DirectionalDistance(PointF pt, PointF ptCenter, PointF NormalDir)
            {
            // d is the normal turned by a right angle and made unit length, that is the along-path
            // direction. With NormalDir (0, 2), d is (2, 0) scaled to (1, 0), and a point offset
            // (3, 1) from the centre gives (3, 1).
            var d = new PointF(NormalDir.Y, -NormalDir.X).NormSqrTo(1.0f);
            var v = pt.Subtract(ptCenter);
            return new PointF(v.X * d.X + v.Y * d.Y, v.Y * d.X - v.X * d.Y);
            }
          // NormSign of (-3, 4) is -5; a point with a zero along-path part gets 0 whatever its
          // cross-path part, because Math.Sign(0) is 0.
          double NormSign(PointF v) => Math.Sign(v.X) * Math.Sqrt(v.X * v.X + v.Y * v.Y);

          // Sample averaged across the path width, as the picket fence profiles are read.
          double ReadBitmap64Value(PointF pt)
            {
            // The point is mapped and converted to an integer pixel before the bounds test;
            // outside the bitmap the sample is NaN instead of a read.
            Point pt_bmp64 = cs.FromOrg(pt).ToPoint();
            return Bitmap64_Rectangle.Contains(pt_bmp64) ? new BitmapLineStatistics(Bitmap64, pt_bmp64, pt_bmp64_NormalDir, false, new[] { BitmapColorTranslation }).ColorStatistics.ToObjectArray()[0].Ave : double.NaN;
            }

          // No-op: FlatnessSymmetryProfile normalizes the samples against the CAX value itself.
          double ValueCorrected(double Value, double CAX_Value, double X) => Value;

          // Signed position of each kept path point along the path in bitmap pixels, 0 at
          // IndexCenter and of opposite sign on either side of it.
          var RangeX_Pixel = PathPointsPixel.Convert((p, j) => NormSign(DirectionalDistance(cs.FromOrg(p), c_bmp64, pt_bmp64_NormalDir))).ToArray();

          // The same index j as RangeX_Pixel keeps positions and sample values aligned point for
          // point.
          var RangeX_SI = PathPointsPixel.Convert((p, j) => ValueCorrected(ReadBitmap64Value(p), CAX_Value_SI, RangeX_Pixel[j])).ToArray();

          // ResolutionDpi is the bitmap resolution seen along the path: the absolute unit
          // direction scales the x and y dpi before NormSqr. A horizontal path at (72, 96) dpi
          // becomes (72, 0), so only the x resolution counts.
          fsd.Profiles[i] = 
            new FlatnessSymmetryProfile(RangeX_Pixel, RangeX_SI, CAX_Value_SI, AnalysisPathTypeArrayEffective[i], fsd)
              {
              ResolutionDpi = PathPointsPixel[PathPointsPixel.Length-1].Subtract(PathPointsPixel[0]).Abs().NormSqrTo(1.0f).Multiply(fsd.ProfilePath[i].BitmapManagedResolutionDpi).NormSqr()
              };

          // The half-value centre is turned into a fraction of the path width, placed on the
          // straight line from the first to the last path point, and its NormSqr from
          // IsoCenterMachine is stored. With RangeX_Pixel[0] = -50, width 100 and a half-value
          // centre of 10, the fraction is 0.6.
          fsd.Profiles[i].OffsetCenterToIsoCenterMachine =
            DrawingFormsExtensions.Subtract(
              DrawingFormsExtensions.Add(
                PathPointsPixel[0],
                DrawingFormsExtensions.Multiply(
                  DrawingFormsExtensions.Subtract(
                    PathPointsPixel[PathPointsPixel.Length-1],
                    PathPointsPixel[0]
                    ),
                  ((fsd.Profiles[i].RangeX_HalfValue.Center() - RangeX_Pixel[0]) / fsd.Profiles[i].RangeX.Width).ToFloat()
                  )
                ),
              fsd.IsoCenterMachine
              ).NormSqr();

          // With autodetection on, the control's UseDarkColor is set from fsd on each pass, so it
          // matches what the data holds after the profile was built.
          if (fsd.UseDarkColorAutodetect)
            UseDarkColor = fsd.UseDarkColor;
          }


        // Published only after all profiles succeeded; UpdateLabel then refreshes the registrant
        // titles and tool tips.
        FlatnessSymmetryData = fsd;

        UpdateLabel();
        }
      catch (Exception Exception)
        {
        // Reports the failure; FlatnessSymmetryData keeps its previous value.
        ExceptionRequest(GetType().Name + ".UpdateData: Exception determining flatness and symmetry data.", Exception);
        }
      }


    /// <summary>
    /// Asks only the 0 degree registrant to recompute its projection right away.
    /// </summary>
    public void UpdateDataNow()
      {
      bmrc_Registrant.UpdateBitmapManagedRegistrantProjectedNow();
      }


    /// <summary>
    /// Marks only the 0 degree registrant's projection as stale.
    /// </summary>
    private void InvalidateData()
      {
      bmrc_Registrant.InvalidateBitmapManagedRegistrantProjected();
      }


    /// <summary>
    /// Repaints only the 0 degree registrant's image area.
    /// </summary>
    private void InvalidateClientControl()
      {
      bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
      }


    /// <summary>
    /// Reduces the profiles' Flatness and Symmetry values to minimum, maximum and average for the
    /// six unit displays, and copies fsd's protocol types back into the control.
    /// </summary>
    private void UpdateFlatnessSymmetryData()
      {
      // A call made while an update runs returns at once; finally clears the flag even after an
      // exception.
      if (UpdateFlatnessSymmetryDataActive)
        return;

      UpdateFlatnessSymmetryDataActive = true;

      try
        {
        var fsd = FlatnessSymmetryData;

        // Without data, all six displays show NaN.
        if (fsd.IsNotNull())
          {
          // update statistics of all flatness values
          var fsdv = new ArrayStatistics(fsd.Profiles.Convert(fsdp => fsdp.Flatness));

          un_FlatnessMin.Value = fsdv.Min;

          un_FlatnessMax.Value = fsdv.Max;

          un_FlatnessAve.Value = fsdv.Ave;


          // update statistics of all symmetry values
          var ssdv = new ArrayStatistics(fsd.Profiles.Convert(fsdp => fsdp.Symmetry));

          un_SymmetryMin.Value = ssdv.Min;

          un_SymmetryMax.Value = ssdv.Max;

          un_SymmetryAve.Value = ssdv.Ave;


          ProtocolTypeFlatness = fsd.ProtocolTypeFlatness;

          ProtocolTypePenumbra = fsd.ProtocolTypePenumbra;

          ProtocolTypeSymmetry = fsd.ProtocolTypeSymmetry;
          }
        else
          {
          // update statistics of all flatness values
          un_FlatnessMin.Value = double.NaN;

          un_FlatnessMax.Value = double.NaN;

          un_FlatnessAve.Value = double.NaN;


          // update statistics of all symmetry values
          un_SymmetryMin.Value = double.NaN;

          un_SymmetryMax.Value = double.NaN;

          un_SymmetryAve.Value = double.NaN;
          }
        }
      catch (Exception Exception)
        {
        ExceptionRequest(GetType().Name + ".UpdateFlatnessSymmetryData: Exception updating flatness and symmetry data.", Exception);
        }
      finally
        {
        UpdateFlatnessSymmetryDataActive = false;
        }
      }


    /// <summary>
    /// Event handler adapter; sender and arguments are ignored.
    /// </summary>
    private void UpdateFlatnessSymmetryData(object ss, EventArgs ee)
      {
      UpdateFlatnessSymmetryData();
      }


    /// <summary>
    /// Sets the path envelope's resolution and value limits from the registrant bitmap, with the
    /// envelope being the bitmap's full pixel rectangle; without a bitmap the previous settings
    /// stay.
    /// </summary>
    private void UpdatePathEnvelope()
      {
      var bm = bmrc_Registrant.BitmapManagedRegistrant;

      if (bm.IsNotNullOrEmpty())
        {
        ps_PathEnvelope.ResolutionDpi = bm.Resolution;

        ps_PathEnvelope.ValueEnvelope = bm.Size.ToRectangle();
        }


      if (bmrc_Registrant_BitmapManagedReferenceSelectionFrame != null && bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Shape.IsSquare())
        {
        var v = ps_PathEnvelope.Value;

        var MinSqrt = BitmapRegionSelector.FrameSizeMinDefault.DimMin();

        var f = Math.Sqrt(Math.Abs(v.X * v.Y)).ToFloat().Max(MinSqrt);
        }
      }


    /// <summary>
    /// Loads the first bitmap into the 0 degree registrant. When a second bitmap exists, it is
    /// rotate-flipped by BitmapManagedDoubleScan_RotateFlipType and loaded into the 90 degree
    /// registrant with the first's isocentre reference; otherwise that registrant gets null.
    /// </summary>
    private void UpdateBitmapManagedFlatnessSymmetry()
      {
      bmrc_Registrant.Assign(BitmapManagedFlatnessSymmetry_.First());

      bmrc_Registrant_90deg.Assign(BitmapManagedFlatnessSymmetry_.LengthSafe() >= 2 ? BitmapManagedFlatnessSymmetry_[1].BitmapManagedRotateFlip(BitmapManagedDoubleScan_RotateFlipType) : null, bmrc_Registrant.IsoCenterReference);

      // update the source mode so that the actual matches
      // the given number of bitmaps
      SourceMode = BitmapManagedFlatnessSymmetry_.LengthSafe() < 2 ? FlatnessSymmetryData.SourceModes.SingleScan : FlatnessSymmetryData.SourceModes.DoubleScan90Deg;      
      }


    /// <summary>
    /// The frame synchroniation is needed because the analysis rectangle
    /// is linked to the reference frame, where cross point is needed.
    /// </summary>
    private void SynchronizeBitmapManagedReferenceSelectionFrame(bool ReverseFrom_Registrant_90deg)
      {
      // A call made while a synchronisation runs returns at once; finally clears the flag even
      // after an exception.
      if (SynchronizeBitmapManagedReferenceSelectionFrameActive)
        return;

      SynchronizeBitmapManagedReferenceSelectionFrameActive = true;

      try
        {
        // In single scan mode nothing is copied.
        if (SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg)
          {
          // if ReverseFrom_Registrant_90deg, the 90 deg bitmap's rectangle
          // analysis rectangle is also the 0 bitmap's analysis rectangle
          // otherwise the 0 deg rectangle is the 90 deg analysis rectangle

          if (ReverseFrom_Registrant_90deg)
            {
            // use the 90 deg analysis rectangle for the 0 deg bitmap as well
            bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame = bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Frame;

            bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Shape = bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Shape;
            }
          else
            {
            // use the 0 deg analysis rectangle for the 90 deg bitmap as well
            bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Frame = bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame;

            bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Shape = bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Shape;
            }

          } // SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg
        }
      catch (Exception Exception)
        {
        ExceptionRequest(GetType().Name + ".SynchronizeBitmapManagedReferenceSelectionFrame: Exception synchronizing frames.", Exception);
        }
      finally
        {
        SynchronizeBitmapManagedReferenceSelectionFrameActive = false;
        }
      }


    /// <summary>
    /// Default direction: the 0 degree frame and shape are copied to the 90 degree registrant.
    /// </summary>
    private void SynchronizeBitmapManagedReferenceSelectionFrame()
      {
      SynchronizeBitmapManagedReferenceSelectionFrame(false);
      }


    private void UpdateUnitsWatched()
      {
      // manually watch the Length/Angle based on AxisUnitMode
      // in addition to the watched units from unit numbers
      UnitsWatched = new IUnitId[] { AxisUnitMode.ToUnitId(), un_FlatnessAve.UnitId };
      }
    #endregion


    #region Image Processing

    /// <summary>
    /// The tool tips state the formulas; for example, flatness with max 102 and min 98 is 4 / 200 =
    /// 0.02.
    /// </summary>
    private void UpdateToolTip()
      {
      var ttf = "\n\nFlatness is defined as  (max - min) / (max + min) .";

      un_FlatnessMin.BaseControlLabelled.ToolTip_Caption = "Minimum of flatness values along analysis path lines." + ttf;

      un_FlatnessMax.BaseControlLabelled.ToolTip_Caption = "Maximum of flatness values along analysis path lines." + ttf;

      un_FlatnessAve.BaseControlLabelled.ToolTip_Caption = "Average of flatness values along analysis path lines." + ttf;


      var tts = "\n\nSymmetry is defined as (Aleft - Aright) / (Aleft + Aright)\nwhere A is area left and right from the veertical center line.";
      
      un_SymmetryMin.BaseControlLabelled.ToolTip_Caption = "Minimum of symmetry values along analysis path lines." + tts;

      un_SymmetryMax.BaseControlLabelled.ToolTip_Caption = "Maximum of symmetry values along analysis path lines." + tts;

      un_SymmetryAve.BaseControlLabelled.ToolTip_Caption = "Average of symmetry values along analysis path lines." + tts;


      ps_PathEnvelope.ToolTip_Caption = "Range of the horizontal and vertical positions of the analysis lines.";
      
      ds_PathRange.ToolTip_Caption = "Vertical averaging range of the analysis lines.";


      // These use the current protocol types' Description, so this must run again whenever the
      // protocol types change.
      ToolTip.SetToolTip(bcl_FlatnessType.Label, ProtocolTypeFlatness.Description());

      ToolTip.SetToolTip(bcl_SymmetryType.Label, ProtocolTypeSymmetry.Description());

      ToolTip.SetToolTip(bcl_PenumbraType.Label, ProtocolTypePenumbra.Description());
      }


    /// <summary>
    /// Titles get a portrait or landscape prefix only in double scan mode. Tool tips show each
    /// registration's offset in pixels, in length units when a reference bitmap exists, and its
    /// angle.
    /// </summary>
    private void UpdateLabel()
      {
      try
        {
        var cs_0 = bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemRegistration;

        var cs_90 = bmrc_Registrant_90deg.ImageRegistrationWinCtrl.CoordinateSystemRegistration;

        var iu_p = UnitSystem[UnitId.PixelSiOnly].Standard;

        var iu_l = UnitSystem[UnitId.Length].Standard;


        var bmri = bmrc_Registrant.BitmapManagedReference;


        // Both tool tips convert offsets with the 0 degree reference bitmap's resolution, the 90
        // degree one included.
        var ResolutionDpi = bmri.IsNotNullOrEmpty() ? bmri.Resolution : PointF.Empty;


        var SourceMode = this.SourceMode;

        var sm_portrait =
          SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg
          ? "portrait "
          : string.Empty;

        var sm_landscape =
          SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg
          ? "landscape "
          : string.Empty;


        // The shown stretch factor is the product of the overlay and registrant stretch factors.
        bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.Text = sm_portrait + "flatness symmetry - " + ImageToolBase.ToStringConverter_StretchFactor(
          bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorOverlay.Multiply(
          bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorRegistrant
          ));


        bmrc_Registrant_90deg.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.Text = sm_landscape + "flatness symmetry - " + ImageToolBase.ToStringConverter_StretchFactor(
          bmrc_Registrant_90deg.ImageRegistrationWinCtrl.StretchFactorOverlay.Multiply(
          bmrc_Registrant_90deg.ImageRegistrationWinCtrl.StretchFactorRegistrant
          ));


        bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.ToolTip_Caption =
          (sm_portrait + "flatness and symmetry image registration").CapitalizeAllFirst()
          + "\nOffset = " + ImageToolBase.ToStringConverter_Point(cs_0.Vector0, iu_p)
          + " = " + (bmri.IsNotNullOrEmpty() ? ImageToolBase.ToStringConverter_Point(cs_0.Vector0.ToLength(ResolutionDpi), iu_l) : string.Empty)
          + "\nAngle = " + Unit.UnitStringFromSI(cs_0.AngleDegX, UnitSystem[UnitId.Angle].Standard);


        bmrc_Registrant_90deg.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.ToolTip_Caption =
          (sm_landscape + "flatness and symmetry image registration").CapitalizeAllFirst()
          + "\nOffset = " + ImageToolBase.ToStringConverter_Point(cs_90.Vector0, iu_p)
          + " = " + (bmri.IsNotNullOrEmpty() ? ImageToolBase.ToStringConverter_Point(cs_90.Vector0.ToLength(ResolutionDpi), iu_l) : string.Empty)
          + "\nAngle = " + Unit.UnitStringFromSI(cs_90.AngleDegX, UnitSystem[UnitId.Angle].Standard);
        }
      catch (Exception Exception)
        {
        ExceptionRequest(GetType().Name + ".UpdateLabel: Exception updating chart label and tool tip.", Exception);
        }
      }

    #endregion
    }
  }
