/*
 * Turns a scanned film bitmap into a dose map and, on request, a consistency map and a
 * relative-thickness map, running as a background worker. It can first refit the calibration
 * function against reference regions on the film. It then sets the colour map's per-channel
 * ranges, applies background correction, a prefilter and noise, and maps the bitmap in place.
 * Derived maps are cloned from the mapped dose before the post-filter runs. Results are copied
 * into the shared fields Dose_, Consistency_ and RelThickness_. Cancellation checks between stages
 * copy the unfinished dose into Dose_ and stop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution, ITypeConversion<TreatmentObject_DoseFromFilm>, ITypeConversion<TreatmentObject_DoseFromFilm01>
	{
		/// <summary>
		/// The passed cf is replaced by a refitted function when composite recalibration is active,
		/// and every later map uses that value; dose is modified in place throughout.
		/// </summary>
		private void UpdateData_Worker(BitmapManagedCommandArgs commandArgs, CalibrationFunction cf, BitmapRegionSelector[] filmFramesCalibrationRegion, BitmapColorMapFromCalibrationFunction bitmapColorMap,
									   ArrayOfAnyType<ColorChannel, IRangeScalar> Film_RangeColor, IRangeScalar RangeRelThickness_UserDef,
									   bool assignConsistencyBitmap, Type BitmapColorMapType_Consistency, bool assignRelThicknessBitmap, Type BitmapColorMapType_RelativeThickness,
									   string filmName, IBitmapFConvolution BitmapFConvolutionPreMap, BitmapColorMapGaussianNoise BitmapNoisePreMap, BitmapManaged dose, ITreatmentObject_FilmBackground background)
		{
			try
			{
				// Recalibration needs at least one reference region; with none, or with mode None,
				// the given calibration function is used unchanged.
				if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && filmFramesCalibrationRegion.Length > 0)
				{
					double[] filmFramesCalibrationRegion_Values = filmFramesCalibrationRegion.Convert(brsx => brsx.UnitValue);
					// A single NaN or infinite reference value stops the whole worker, since a fit
					// through it would be meaningless.
					int filmFramesCalibrationRegion_InvalidValueIndex = filmFramesCalibrationRegion_Values.IndexOfFirst(ix => double.IsNaN(ix) || double.IsInfinity(ix));
					if (filmFramesCalibrationRegion_InvalidValueIndex >= 0)
					{
						ExceptionRequest(GetType().Name + ".UpdateData: Invalid calibration reference value '" + filmFramesCalibrationRegion_Values[filmFramesCalibrationRegion_InvalidValueIndex].ToString() + "'.");
						return;
					}
					Type calibrationEquationType = CalibrationEquationScaledCompositeMode.ToCalibrationEquationType();
					CalibrationEquation calibrationEquation = null;
					// The equation type is created through a constructor taking the current
					// calibration function, which gives the fit its starting form.
					if (calibrationEquationType != null) calibrationEquation = calibrationEquationType.New(new[] { typeof(CalibrationFunction) }, new object[] { cf }, this) as CalibrationEquation;
					else
					{
						ExceptionRequest(GetType().Name + ".UpdateData: Calibration equation not implemented for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
						return;
					}
					if (calibrationEquation != null)
					{
						var filmFramesCalibrationRegion_Statistics = Bitmap64_StatisticsFrame(Film_.Bitmap64, filmFramesCalibrationRegion);
						// Each calibration point pairs a region's reference value with that
						// region's average red, green and blue readings; ToEquiLength pads shorter
						// arrays with NaN so all four columns line up.
						var calibrationPointSetCsv = new ArrayOfAnyType<CalibrationPointIndices, double[]>(new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
							new[] { filmFramesCalibrationRegion_Values, filmFramesCalibrationRegion_Statistics.Convert(cax => cax[ColorChannel.Red].Ave), filmFramesCalibrationRegion_Statistics.Convert(cax => cax[ColorChannel.Green].Ave), filmFramesCalibrationRegion_Statistics.Convert(cax => cax[ColorChannel.Blue].Ave) }.ToEquiLength(double.NaN));
						calibrationEquation.Correlate(calibrationPointSetCsv);
						cf = calibrationEquation.CalibrationFunction;
						// The fitted parameters of each channel are kept as text so the status
						// line and the object can show the recalibration result.
						CalibrationEquationScaledCompositeModeParameterText = "Red   = " + (cf.ToRed as IParameterizedObject).ToDoubleUnitString(true, true).Concat(", ") + "; " +
															 "Green = " + (cf.ToGreen as IParameterizedObject).ToDoubleUnitString(true, true).Concat(", ") + "; " +
															 "Blue  = " + (cf.ToBlue as IParameterizedObject).ToDoubleUnitString(true, true).Concat(", ");
						ProgressStatusRequest("Recalibration '" + CalibrationEquationScaledCompositeMode.DisplayName() + "': " + CalibrationEquationScaledCompositeModeParameterText + ".");
					}
					else
					{
						ExceptionRequest(GetType().Name + ".UpdateData: Calibration equation not assigned for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
						return;
					}
				}
				// The colour map must get the final calibration function before its ranges are
				// derived from it below.
				bitmapColorMap.CalibrationFunction = cf;
				if (AutoRangeDose)
				{
					ColorsRGB.X.ToColorChannels().Iterate(ccx =>
					{
						// The film's colour range is clipped to the calibration's valid input
						// range and pushed through the calibration function, giving the dose range
						// the film actually covers.
						IRangeScalar Film_OptDensRange = Film_RangeColor[ccx].Restrict(cf.FromColor(ccx).Range).Map(cf.FromColor(ccx).Fct);
						// A minimum width of 0.1% of the map range avoids a degenerate range; with
						// map width 10 and a film range of width 0.002 centred at 2, the range
						// becomes [1.995, 2.005].
						double WidthMin = bitmapColorMap.Range[ccx].Width * 0.001;
						if (Film_OptDensRange.Width < WidthMin) Film_OptDensRange = new RangeScalar(Film_OptDensRange.Center() - 0.5 * WidthMin, Film_OptDensRange.Center() + 0.5 * WidthMin);
						// A film range lying wholly outside the map range falls back to the whole
						// map range; otherwise the two are intersected.
						if (Film_OptDensRange.Max <= bitmapColorMap.Range[ccx].Min || Film_OptDensRange.Min >= bitmapColorMap.Range[ccx].Max) Film_OptDensRange = bitmapColorMap.Range[ccx];
						else Film_OptDensRange = Film_OptDensRange.Restrict(bitmapColorMap.Range[ccx]);
						if (Film_OptDensRange != null) bitmapColorMap.Range[ccx] = Film_OptDensRange;
					});
				}
				else
				{
					ColorsRGB.X.ToColorChannels().Iterate(ccx =>
					{
						// User-defined ranges are looked up by the unit name of each channel; a
						// channel with no entry keeps its current range.
						IRangeScalar DailyCorrectedNormedRefDoseRange = RangeDose_UserDef[bitmapColorMap.UnitId[ccx].Name];
						if (DailyCorrectedNormedRefDoseRange != null) bitmapColorMap.Range[ccx] = DailyCorrectedNormedRefDoseRange;
					});
				}
				if (EnforceSameDoseRangeRGB)
				{
					// The three channels get one common range that encloses all of their separate
					// ranges.
					IRangeScalar period = bitmapColorMap.Range[ColorChannel.Color].Enclosure(bitmapColorMap.Range[ColorChannel.Green]).Enclosure(bitmapColorMap.Range[ColorChannel.Red]);
					bitmapColorMap.Range[ColorChannel.Color] = period;
					bitmapColorMap.Range[ColorChannel.Green] = period;
					bitmapColorMap.Range[ColorChannel.Red] = period;
				}
				if (bitmapColorMap is IBitmapColorDoseMapExtension)
				{
					IBitmapColorDoseMapExtension bitmapColorMap_Extension = bitmapColorMap as IBitmapColorDoseMapExtension;
					bitmapColorMap_Extension.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
					if (!AutoRangeRelThickness)
					{
						ColorsRGB.X.ToColorChannels().Iterate(ccx =>
						{
							// Only channels whose unit is relative length get the user thickness
							// range, leaving dose channels untouched.
							if (bitmapColorMap.UnitId[ccx].Guid == UnitId.RelativeLength.Guid) bitmapColorMap.Range[ccx] = RangeRelThickness_UserDef;
						});
					}
				}
			    BitmapColorMapFromDoseMapToConsistencyNorm BitmapColorMap_ToConsistency = null;
			    if (assignConsistencyBitmap)
			    {
			        BitmapColorMap_ToConsistency = BitmapColorMapType_Consistency.New() as BitmapColorMapFromDoseMapToConsistencyNorm;
			        BitmapColorMap_ToConsistency.UnitIdSet(cf.UnitId);
			        // The static RelativeConsistency switch decides whether the relative or the
			        // absolute user range applies.
			        IRangeScalar RangeConsistency_UserDef = BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency ? RangeConsistencyRelative_UserDef : this.RangeConsistency_UserDef;
			        if (!AutoRangeConsistency && RangeConsistency_UserDef != null) 
			            ColorsRGB.X.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] = RangeConsistency_UserDef);
			        else
			            ColorsRGB.X.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] = new RangeScalar(0, RangeConsistency_UserDef_Default.Max * cf.FromColor(ccx).Range.Max));
			    }
			    BitmapColorMapTripleFromDosePixelToRelThickness BitmapColorMap_ToRelativeThickness = null;
				if (assignRelThicknessBitmap)
				{
					BitmapColorMap_ToRelativeThickness = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
					BitmapColorMap_ToRelativeThickness.CalibrationFunction = cf;
					if (!AutoRangeRelThickness)
					{
						ColorsRGB.X.ToColorChannels().Iterate(ccx =>
						{
							if (RangeRelThickness_UserDef != null) BitmapColorMap_ToRelativeThickness.Range[ccx] = RangeRelThickness_UserDef;
						});
					}
				}
				ProgressStatusRequest("Generating dose map '" + filmName + "' using '" + bitmapColorMap.GetType().DisplayName() + "'" +
									  (bitmapColorMap is IBitmapColorDoseMapExtension ? " (reference '" + ColorChannel_CalibrationReference.DisplayName() + "') " : string.Empty) +
									  (BitmapFConvolutionPreMap != null ? ", prefilter = '" + BitmapFConvolutionPreMap.Name + "'" : string.Empty) +
									  (BitmapFConvolutionPostMap != null ? ", postfilter = '" + BitmapFConvolutionPostMap.Name + "'" : string.Empty) +
									  (BitmapNoisePreMap != null ? ", noise = '" + BitmapNoisePreMap.Name + "'" : string.Empty) + ".");
				// On cancellation the unfinished dose is still published to Dose_, with its
				// read-only flag lifted only for the copy.
				Func<bool> CancelledTest = delegate
				{
					if (BitmapManagedCommandInvoker.IsCancelling())
					{
						Dose_.ReadOnly = false;
						Dose_.AssignFrom(dose);
						Dose_.ReadOnly = true;
                        ProgressStatusRequest("Generation of dose map '" + filmName + "' cancelled.");
						return true;
					}
					return false;
				};
				if (background != null)
				{
					background.CorrectBackground(dose);
					if (CancelledTest()) return;
				}
				BitmapManaged Rel_Thickness_BitmapManaged_NoFilter = null;
				// The thickness map is later computed against this copy taken before the prefilter
				// and noise, next to the filtered dose.
				if (assignRelThicknessBitmap) Rel_Thickness_BitmapManaged_NoFilter = dose.CloneSmart();
				if (BitmapFConvolutionPreMap != null)
				{
					IBitmapF BitmapF = dose.BitmapF;
					// Convolution reads from a clone and writes into the original, so source
					// pixels are not overwritten while still being read.
					BitmapFConvolutionPreMap.Convolve(BitmapF.CloneSmart(), BitmapF);
					dose.BitmapF = BitmapF;
					if (CancelledTest()) return;
				}
				if (BitmapNoisePreMap != null)
				{
					IBitmap64 Bitmap64Temp = dose.Bitmap64;
					// Noise is applied as a per-pixel colour mapping over the 64-bit bitmap, then
					// written back.
					Bitmap64Temp.Translate(c64 => (BitmapNoisePreMap as BitmapColorMap).Color64Map(c64).ToColor64());
					dose.Bitmap64 = Bitmap64Temp;
					if (CancelledTest()) return;
				}
				// The out-of-region value is scaled into each channel's range and truncated to [0,
				// 1]; with range [0, 4], a value of 2 gives 0.5 and a value of 6 gives 1.
				var valueDoseOutOfRegionColor = ColorF.FromArgb(bitmapColorMap.Range[ColorChannel.Color].ScaleTo01Truncated(ValueDoseOutOfRegion).ToFloat(),
																bitmapColorMap.Range[ColorChannel.Green].ScaleTo01Truncated(ValueDoseOutOfRegion).ToFloat(),
																bitmapColorMap.Range[ColorChannel.Red].ScaleTo01Truncated(ValueDoseOutOfRegion).ToFloat());
				dose.ExcludeValues();
				// Only the valid regions are mapped; other pixels get the out-of-region colour,
				// and the cancel test is handed to the mapping.
				bool Successful = ((BitmapColorMap)bitmapColorMap).Map(dose, BitmapRegionSelector.RegionTypes.Valid, valueDoseOutOfRegionColor, true, CancelledTest);
				if (Successful) return;
				if (assignConsistencyBitmap)
				{
					// The consistency map starts from the mapped dose and carries the calibration
					// unit on each channel.
					BitmapManaged Consistency = dose.CloneSmart();
					Consistency.Name = txt_Consistency + " (" + BitmapColorMap_ToConsistency.Name + ")";
					Consistency.Uri = null;
					Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Color] = cf.UnitId;
					Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = cf.UnitId;
					Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = cf.UnitId;
                    // A clone without frames takes clones of the existing consistency frames,
                    // keeping only those lying fully inside the new bitmap's bounds.
                    if (Consistency.Frames == null || Consistency.Frames.Length == 0) if (Consistency_ != null && Consistency_.Frames.Length > 0)
                        {
                            RectangleF ConsistencyRectangleF = Consistency.Size.ToSizeF().ToRectangleF();
                            Consistency.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~Consistency_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && ConsistencyRectangleF.Contains(brsx.Frame));
                        }
                    Successful = BitmapColorMap_ToConsistency.Map(Consistency, AutoRangeConsistency, true, CancelledTest);
					if (Successful) return;
					Consistency_.ReadOnly = false;
                    Consistency_.AssignFrom(Consistency);
					Consistency_.ReadOnly = true;
					ProgressStatusRequest("Consistency map '" + filmName + "' finished.");
				}
				if (assignRelThicknessBitmap)
				{
					// The thickness map is built from the mapped dose; the pre-filter copy goes in
					// as a third input.
					BitmapManaged RelThickness = dose.CloneSmart();
					RelThickness.Name = txt_RelThickness_Name + " (" + bitmapColorMap.Name + ")";
					RelThickness.Uri = null;
					RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Color] = UnitId.RelativeLength;
					RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = UnitId.RelativeLength;
					RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = UnitId.RelativeLength;
                    if (RelThickness.Frames == null || RelThickness.Frames.Length == 0) if (RelThickness_ != null && RelThickness_.Frames.Length > 0)
                            {
                                RectangleF RelThicknessRectangleF = RelThickness.Size.ToSizeF().ToRectangleF();
                                RelThickness.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~RelThickness_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && RelThicknessRectangleF.Contains(brsx.Frame));
                            }
                    BitmapColorMap_ToRelativeThickness.Map(RelThickness, dose, Rel_Thickness_BitmapManaged_NoFilter);
					RelThickness.ExcludeValues(); // necessary for filter operations below
					// Thickness smoothing runs after ExcludeValues and only on the thickness map,
					// not on the dose.
					if (BitmapFConvolutionRelThickness != null)
					{
						IBitmapF BitmapF = RelThickness.BitmapF;
						BitmapFConvolutionRelThickness.Convolve(BitmapF.CloneSmart(), BitmapF);
						RelThickness.BitmapF = BitmapF;
					}
					if (CancelledTest()) return;
					RelThickness_.ReadOnly = false;
                    RelThickness_.AssignFrom(RelThickness);
					RelThickness_.ReadOnly = true;
					ProgressStatusRequest("Uniformity map '" + filmName + "' finished.");
				}
				// The post-filter acts on the dose only after both derived maps have been cloned,
				// so they see the unfiltered mapping.
				if (BitmapFConvolutionPostMap != null)
				{
					IBitmapF BitmapF = dose.BitmapF;
					BitmapFConvolutionPostMap.Convolve(BitmapF.CloneSmart(), BitmapF);
					dose.BitmapF = BitmapF;
				}
				if (CancelledTest()) return;
				Dose_.ReadOnly = false;
				Dose_.AssignFrom(dose);
				Dose_.ReadOnly = true;
				// The noise map is stored with the dose as a tag, so the result records which
				// noise went into it.
				Dose_.Tags["dose noise"] = BitmapNoisePreMap.CloneSmart();
                ProgressStatusRequest("Dose map '" + filmName + "' finished.");
                // Fiducials from the film are carried over to the new dose map when any exist.
                if (Film_.Fiducials.LengthSafe() > 0) AssignFiducials(~Film_.Fiducials, BitmapTypes.None); 
				DataChanged = true;
                // DataChanged is set before the event fires, so handlers already see the object as
                // changed.
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
			catch (Exception ex)
			{
				// Any exception is reported rather than thrown, because the worker runs outside
				// the caller's stack.
				ExceptionRequest(GetType().Name + ".UpdateData.Worker: Exception calculating dose map.", ex);
			}
			finally
			{
				// Clearing the worker id in finally marks the worker as finished on every path,
				// including early returns and exceptions, unless a newer worker has been queued since.
				if (WorkerId == commandArgs.TaskGuid) WorkerId = Guid.Empty;
			}
		}
    }
}
