/*
 * Builds the context-menu items for recalibration mode and lateral correction, rebuilds the dose
 * map from the film on a background worker, and keeps fiducial points in step across the film,
 * dose, relative-thickness and consistency bitmaps. UpdateData checks the film and its
 * dependencies, then copies current settings into locals and hands them to UpdateData_Worker
 * through the shared command invoker. The returned WorkerId lets the next call cancel a pending
 * run. Fiducials found by detection or edited on the film are copied to every bitmap, shifted by
 * Dose_BitmapOffset. Boolean *Active flags stop re-entry, because setting fiducials or frames
 * raises change events that lead back into these handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
	public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution
	{
        #region ContextMenuItems

		/// <summary>
		/// Menu order is no recalibration, two-point dose scaling, three-point exponential scaling,
		/// then the lateral-correction submenu.
		/// </summary>
		ToolStripMenuItem[] BasicModeContextMenu()
        {
            var ret = new ToolStripMenuItem[]
			{
				CreateToolStripMenuItem(CalibrationEquationScaledCompositeModes.None),
				CreateToolStripMenuItem(CalibrationEquationScaledCompositeModes.DoseScaling,"Recalibrate dose map using reference regions (two points)"),
				CreateToolStripMenuItem(CalibrationEquationScaledCompositeModes.DosePower,"Recalibrate dose map using exponential scaling (three points)"),
				LateralCorrectionMenuItem(),
			};

            return ret;
        }

		/// <summary>
		/// Clicking sets CalibrationEquationScaledCompositeMode to this mode, and the item is
		/// checked when that mode is current. It is enabled only when the mode maps to a
		/// calibration equation type or is None. When itemName is null, the caption is the mode's
		/// display name with its first letter capitalised.
		/// </summary>
		ToolStripMenuItem CreateToolStripMenuItem(CalibrationEquationScaledCompositeModes mode, string itemName = null)
		{
			return BaseControl.ToolStripMenuItemNew
				(
					mode.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
					itemName ?? mode.DisplayName().CapitalizeFirst(),
					(ss, ee) => CalibrationEquationScaledCompositeMode = mode,
					CalibrationEquationScaledCompositeMode == mode,
					mode.ToCalibrationEquationType() != null || mode == CalibrationEquationScaledCompositeModes.None,
					mode.Description()
				);
		}

        /// <summary>
        /// One entry is built per available correction, checked when CompareTo against the current
        /// LateralCorrection returns 0. The fixed entries are then inserted at the top of the
        /// dropdown.
        /// </summary>
        public ToolStripMenuItem LateralCorrectionMenuItem()
        {

            Image latCorr = Resources.Icons.PreDef.EditDouble.ToBitmap(ToolStripMenuItemIconSize);
            Image no = Resources.Icons.PreDef.No.ToBitmap(ToolStripMenuItemIconSize);
            Image calFidecial = Resources.Icons.PreDef.CalibrationEquationWithPoints.ToBitmap(ToolStripMenuItemIconSize);

            ToolStripMenuItem ret = BaseControl.ToolStripMenuItemNew(latCorr, "Lateral Correction",
            LateralCorrectionsAvailable.Convert(lcx => BaseControl.ToolStripMenuItemNew(latCorr,
                                                "Apply '" + lcx + "'",
                                                 (ss, ee) => { LateralCorrection = lcx; },
                                                 lcx.CompareTo(LateralCorrection)==0,
                                                 true, "Apply '" + lcx + "' correction to the image.")));

            // The separator goes in before None is inserted at index 0, so None ends up first with
            // the separator below the fixed choices.
            ret.DropDownItems.SeparatorAdd(0);
            // None switches off calibration correction and clears LateralCorrection. It is checked
            // exactly when LateralCorrection is null.
            ret.DropDownItems.Insert(0, BaseControl.ToolStripMenuItemNew(no, "None", (ss, ee) => {UseCalibrationCorrection = false;  LateralCorrection = null; }, LateralCorrection==null));
            if (CorrectionFromCalibration != null)
            {
                // Offered only when the calibration supplies a correction, and placed at index 1
                // between None and the separator. Clicking toggles UseCalibrationCorrection, then
                // sets LateralCorrection to CorrectionFromCalibration when the toggle ends up on,
                // or clears it when off.
                ret.DropDownItems.Insert(1, BaseControl.ToolStripMenuItemNew(calFidecial, "From Calibration", (ss, ee) => {UseCalibrationCorrection = !UseCalibrationCorrection; if (!UseCalibrationCorrection) LateralCorrection = null; else LateralCorrection = CorrectionFromCalibration; }, UseCalibrationCorrection));
            }

            return ret;
        }
		
        static string CalibrationEquationScaledCompositeModeToolTipText()
		{
			return "Reference regions with known exposure are used to adjust (rescaled) the calibration functions.," +
                   "\nPro: Compensates the dose map for temperature, post exposure time, humidity, inter-scan variations." + 
			       "\nCon: Any error of the reference patches increases the dose map error and reduces the consistency.";
		}
		
		/// <summary>
		/// The icon is the colour map's own icon when BitmapColorMapType derives from
		/// BitmapColorMap, otherwise a generic calibration icon. A range-scaling overlay is added
		/// whenever a composite mode other than None is active.
		/// </summary>
		ToolStripMenuItem DoseMappingMethodMenuItem()
		{
			return BaseControl.ToolStripMenuItemNew
			( 
				((typeof(BitmapColorMap).IsAssignableFrom(BitmapColorMapType)) ? (BitmapColorMapType.New() as BitmapColorMap).Icon : Icons.PreDef.ColorMapCalibration)
				.ToBitmap(ToolStripMenuItemIconSize)
				.Overlay((CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None ? Icons.PreDef.OverlayRangeScaling : Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize)),
				"Dose mapping method"
		    );
		}

		/// <summary>
		/// The conditions are complementary, so exactly one word appears: "Built 'name'" when Dose_
		/// is empty, "Rebuilt 'name'" otherwise. Clicking reruns UpdateData.
		/// </summary>
		ToolStripMenuItem RebuiltDoseMapMenuItem()
		{
			return BaseControl.ToolStripMenuItemNew
			( 
				TreatmentObject.IconRebuilt.ToBitmap(ToolStripMenuItemIconSize),
				"Rebuilt".If(!Dose_.IsEmpty) + "Built".If(Dose_.IsEmpty) + " '" + txt_Dose_Name + "'",
                (a, b) => UpdateData()
            );
		}

		#endregion ContextMenuItems

		/// <summary>
		/// Any type other than the four listed yields null, which DetectFiducials catches through
		/// its IsNotNullOrEmpty check.
		/// </summary>
		BitmapManaged BitmapTypeToBitmapManaged(BitmapTypes BitmapType)
		{
			switch(BitmapType)
			{
				case BitmapTypes.Film: return Film_;
				case BitmapTypes.Dose: return Dose_;
				case BitmapTypes.RelThickness: return RelThickness_;
	     		case BitmapTypes.Consistency: return Consistency_;
	     		default: return null;
			}
		}
		
		void UpdateData()
		{
			// Skipped while object data is being assigned or the constructor runs, so a rebuild
			// never starts from partly assigned state.
			if (SetObjectDataActive || ctor_Active) return;

			try
			{
				// Cancelling the pending worker first means only the most recent request goes on
				// to produce a dose map.
				CancelWorker();
				
				CalibrationEquationScaledCompositeModeParameterText = null;

				if (Film_.IsNotNullOrEmpty())
				{
					UpdateFilmFramesRegionTypesAvailable();

					if (Dependence_AllValid)
					{
						TreatmentDependence[] dep_fc = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false);

						if (dep_fc.Length == 1 && dep_fc[0].Obj != null)
						{
							// Calibration must have at most one background dependency
							TreatmentDependence[] dep_bg = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, dep_fc[0].Obj.Dependence);
							
							if (dep_bg.Length <= 1)
							{
								// The dose map starts as a clone of the film, and the worker gets
								// its own clone of the calibration function.
								BitmapManaged dose = Film_.CloneSmart();
								CalibrationFunction calibrationFunction = (dep_fc[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;

								BitmapColorMapFromCalibrationFunction bitmapColorMap = BitmapColorMapType.New() as BitmapColorMapFromCalibrationFunction;

								
								// The offset is reset to zero on every rebuild. With a background
								// it becomes the top-left corner of the background's normalised
								// compensatable region, the shift AssignFiducials later applies
								// between film and dose coordinates.
								Dose_BitmapOffset = Point.Empty;
								
								ITreatmentObject_FilmBackground background = null;
								
								if (dep_bg.Length == 1)
								{
									background = dep_bg[0].Obj as ITreatmentObject_FilmBackground;
									Dose_BitmapOffset = background.BitmapRegionCompensatable.Normalize().TopLeft();
								}

								// Only enabled calibration-rectangle frames act as reference
								// patches, and they are cloned for the worker.
								BitmapRegionSelector[] filmFramesCalibrationRegion = Film_.Frames.Filter(brsx => brsx.RegionType==BitmapRegionSelector.RegionTypes.RectangleCalibration && brsx.Enabled).CloneArray();
								
								// The unit check runs only when a composite mode is active and at
								// least one patch exists.
								if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && filmFramesCalibrationRegion.Length > 0)
								{
									// A patch counts as a unit mismatch when converting its value
									// from its SI unit to the calibration function's unit returns
									// the same value. The first such patch stops the rebuild with
									// an error naming both units.
									var dos_ofs = filmFramesCalibrationRegion.IndexOfFirst(brsx => brsx.UnitValue == Unit.ChangeUnitTo(brsx.UnitValue, brsx.UnitId.SI as Unit, calibrationFunction.UnitId));

									if (dos_ofs >= 0)
									{	
										ExceptionRequest(GetType().Name + ".UpdateData: Unit error, calibration reference patch carries'" + filmFramesCalibrationRegion[dos_ofs].UnitId.Name + "' value = "+Unit.UnitStringFromSI(filmFramesCalibrationRegion[dos_ofs].UnitValue, filmFramesCalibrationRegion[dos_ofs].UnitId.SI) +", expected is a '" + calibrationFunction.UnitId.Name+"' ("+ calibrationFunction.UnitId.SI.ShortName + ") value.");
										return;
									}
									
								}
								// From here to the worker call, properties are read into locals so
								// the lambda captures their values at this moment rather than
								// reading live properties later.
								bool assignConsistencyBitmap = AssignConsistencyBitmap;
								bool assignRelThicknessBitmap = AssignRelThicknessBitmap;

                                dose.Name = txt_Dose_Name + " (" + bitmapColorMap.Name + ")";
								dose.Uri = null;
								
								// When the film clone carries no frames, frames from the previous
								// dose map are kept if they lie fully inside the new bitmap. For
								// example, on a 1000-pixel-wide map, a 200-wide frame starting at
								// x = 900 is dropped.
								if (dose.Frames == null || dose.Frames.Length == 0)
								{
        							if (Dose_ != null && Dose_.Frames.Length > 0)
									{
										var doseRectangleF = dose.Size.ToSizeF().ToRectangleF();
										dose.Frames = (~Dose_.Frames).CloneArray().Filter(brsx => brsx != null && doseRectangleF.Contains(brsx.Frame));
									}
								}

								ArrayOfAnyType<ColorChannel, IRangeScalar> _Film_RangeColor = Film_.RangeColor;
								var BitmapColorMapType_Consistency_g = BitmapColorMapType_Consistency;
								var BitmapColorMapType_RelativeThickness_g = BitmapColorMapType_RelativeThickness;
								var RangeRelThickness_UserDef_g = RangeRelThickness_UserDef;
								var BitmapNoisePreMap = this.BitmapNoisePreMap;
								var BitmapFConvolutionPreMap = this.BitmapFConvolutionPreMap;
								// With the same-as-calibration option set, the convolution comes
								// from the calibration object if it implements
								// IBitmapFConvolutionRef, and is null otherwise.
								if(BitmapFConvolutionPreMapSameAsCalibration )
								{
									BitmapFConvolutionPreMap = dep_fc[0].Obj is IBitmapFConvolutionRef ? (dep_fc[0].Obj as IBitmapFConvolutionRef).BitmapFConvolution : null;
								}
								string filmName = Film_.Name;

						        // The worker id is stored so CancelWorker can stop this run if
						        // UpdateData is called again.
						        WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(args => UpdateData_Worker(args, calibrationFunction, filmFramesCalibrationRegion, bitmapColorMap,
									_Film_RangeColor, RangeRelThickness_UserDef_g, assignConsistencyBitmap, BitmapColorMapType_Consistency_g, assignRelThicknessBitmap, BitmapColorMapType_RelativeThickness_g,
									filmName, BitmapFConvolutionPreMap, BitmapNoisePreMap, dose, background));
							}
							else
							{	
								ExceptionRequest(GetType().Name + ".UpdateData: Calibration has more than one background dependence assigned.");
							}
						}
						else
						{	
							ExceptionRequest(GetType().Name + ".UpdateData: More than one calibration dependence assigned.");
						}
					}
					else
					{
						// With invalid dependencies, the stale outputs are cleared, an error is
						// reported, and listeners are told the content changed.
						Clear();
						ExceptionRequest("'" + Film_.Name + "' dose map cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");
						if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);						
					}
				}
				else
				{
					// Without film data, the outputs are cleared and ContentChanged is raised so
					// views update.
					Clear();
					if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
				}

			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".UpdateData: Exception auto completing data.",ex);
			}
		}
		
		void ClearLatCorr()
		{
			Film[0].Name = "QA Film";
			// Sets the backing field directly rather than the LateralCorrection property, then
			// rebuilds the bitmap array.
			LateralCorrection_ = null;
			UseCalibrationCorrection = false;
			UpdateBitmapManagedArray();
		}

		/// <summary>
		/// ReadOnly is lifted only around each clear and then restored, so the three output bitmaps
		/// stay read-only afterwards.
		/// </summary>
		void Clear()
		{
			Dose_.ReadOnly=false;
			Dose_.BitmapClear();
			Dose_.ReadOnly=true;

			RelThickness_.ReadOnly=false;
			RelThickness_.BitmapClear();
			RelThickness_.ReadOnly=true;

			Consistency_.ReadOnly=false;
			Consistency_.BitmapClear();
			Consistency_.ReadOnly=true;

		}
		
		void UpdateData(object sender, EventArgs e)
		{
			UpdateData();
		}
		
		/// <summary>
		/// Guid.Empty marks "no pending worker". Resetting to it after cancelling makes repeated
		/// calls do nothing.
		/// </summary>
		void CancelWorker()
		{
			// Cancel the running worker
			if (WorkerId != Guid.Empty) 
			{
				TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
				WorkerId = Guid.Empty;
			}
		}
		
		/// <summary>
		/// IBitmapManagedRef.DetectFiducials()
		/// </summary>
		void DetectFiducials()
		{
			// The flag also makes Film_FiducialsChanged ignore the events raised while fiducials
			// are replaced below. The finally block always resets it.
			if (DetectFiducialsActive) return;

			DetectFiducialsActive = true;
			
			try
			{
				if(BitmapRegistrationTemplate == null)
				{
					ExceptionRequest("Registration template not assigned, unable to detect fiducials.");
					return;
				}

				// Previous fiducials are removed before detection, so a failed detection leaves
				// none assigned.
				DeleteFiducials(false);

				// The search runs on the bitmap the template names, which may be the film or one
				// of the derived maps.
				BitmapManaged bitmapManaged = BitmapTypeToBitmapManaged(BitmapRegistrationTemplate.RegionTemplateBitmapType);
				RegistrationTemplate registrationTemplate = BitmapRegistrationTemplate;
			
				// Filter the template area in the test set, that have to be detected
				var testPointSelectors = registrationTemplate.Templates.Filter(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.RegistrationTestFiducial);

				ProgressStatusRequest(Name + ": Fiducials detection on " + registrationTemplate.RegionTemplateBitmapType.DisplayName() + " started using " + testPointSelectors.Length.ToLongString() + " template region" + testPointSelectors.Length.IsPlural("s") + ".");
			
				if (bitmapManaged.IsNotNullOrEmpty())
				{
					// detect

					DateTime start = DateTime.Now;
					// Detection can return several candidate sets; DetectionSetBest chooses one
					// using the template's comparer, or returns null.
					RegistrationDetectionSet[] detectionSets = registrationTemplate.Detect(bitmapManaged.Bitmap64, null);
					RegistrationDetectionSet detectionSet = registrationTemplate.DetectionSetBest(detectionSets);
					TimeSpan execution = DateTime.Now.Subtract(start);
					
					if (detectionSet != null)
					{
						// Null entries are dropped before the points are spread across the
						// bitmaps.
						BitmapPointSelector[] fiducials = detectionSet.FiducialsAndMarkers.Filter(bps => bps != null);
						AssignFiducials(fiducials, BitmapRegistrationTemplate.RegionTemplateBitmapType);
						// The status reports the count, the time to two decimals, the number of
						// cases when more than one set was found, and the chosen rotate/flip case
						// and alignment.
						ProgressStatusRequest((fiducials.Length > 0 ? fiducials.Length.ToLongString().CapitalizeFirst() : "No") + " fiducial point" + fiducials.Length.IsPlural("s") + " detected in " + execution.TotalSeconds.ToString("0.##") + " s" + (detectionSets.Length>1 ? " ("+detectionSets.Length.ToString()+ " cases)":string.Empty)
												+  " using " + detectionSet.RotateFlipCase.DisplayName().CapitalizeFirst() + ", " +  detectionSet.RegionTemplateContentAlignment.DisplayName().CapitalizeFirst() +".");
					}
                    else
					{
						int setLength = detectionSets.LengthSafe();
                        ExceptionRequest(GetType().Name + ".DetectFiducials: Unable to select best set of " 
                                         + setLength.ToString() + " detected set" + (setLength == 1 ? "" : "s") 
                                         + ", RegistrationDetectionSetComparerType " + 
                                         (registrationTemplate.RegistrationDetectionSetComparerType!=null ? "= '" + registrationTemplate.RegistrationDetectionSetComparerType?.ToString()+"'" : " not assigned")+".");
					}
				}
				else
				{	
					ExceptionRequest(GetType().Name + ".DetectFiducials: No image data available to detect fiducials.");
				}
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".DetectFiducials: Exception detecting fiducials.",ex);
			}
			finally
			{
			
				DetectFiducialsActive = false;
			}
		}
	
		/// <summary>
		/// Film and the derived maps differ by Dose_BitmapOffset: film point = dose point + offset.
		/// With offset (10,20), film-sourced points stay put on the film and move by (-10,-20) on
		/// the others; points from any other source move by (+10,+20) on the film only. Each bitmap
		/// gets its own copies built with the BitmapPointSelector copy constructor.
		/// </summary>
		void AssignFiducials(BitmapPointSelector[] Fiducials, BitmapTypes BitmapTypeFrom)
		{
			if (AssignFiducialsActive) return;
			
			AssignFiducialsActive = true;
			
			try
			{
				// Clear all previous fiducia
				DeleteFiducials(false);

				PointF Film_Offset = PointF.Empty;
				PointF Dose_Offset = PointF.Empty;
				
				// The offset between film and dose bitmap is applied to all fiducials.
				if (BitmapTypeFrom == BitmapTypes.Film)
				{
					Dose_Offset = ((PointF)Dose_BitmapOffset).Negative();
				}
				else
				{
					Film_Offset = Dose_BitmapOffset;
				}
				
				// Assign fiducials to all bitmaps on the offset bitmap.
				if(Film_!=null) Film_.Fiducials = Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx){ Point = bpsx.Point.Add(Film_Offset)});
				if(Dose_!=null) Dose_.Fiducials = Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx){ Point = bpsx.Point.Add(Dose_Offset)});
				if(RelThickness_!=null) RelThickness_.Fiducials = Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx){ Point = bpsx.Point.Add(Dose_Offset)});
				if(Consistency_!=null) Consistency_.Fiducials = Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx){ Point = bpsx.Point.Add(Dose_Offset)});

				// Assign the registration template and detection set of the source bitmap to the dose bitmap.
				
				if (Dose_!=null)
				{
					// The dose map takes the source bitmap's registration template and detection
					// set. When the source is the dose map itself, no case matches and these stay
					// unchanged.
					switch(BitmapTypeFrom)
					{
						case BitmapTypes.Film:
							Dose_.RegistrationTemplate = Film_.RegistrationTemplate;
							Dose_.RegistrationDetectionSet = Film_.RegistrationDetectionSet;
						break;
					
						case BitmapTypes.Consistency:
							Dose_.RegistrationTemplate = Consistency_.RegistrationTemplate;
							Dose_.RegistrationDetectionSet = Consistency_.RegistrationDetectionSet;
						break;
					
						case BitmapTypes.RelThickness:
							Dose_.RegistrationTemplate = RelThickness_.RegistrationTemplate;
							Dose_.RegistrationDetectionSet = RelThickness_.RegistrationDetectionSet;
						break;
					}
				}

				// Marks the object as modified after fiducials have been spread to all bitmaps.
				DataChanged = true;
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".AssignFiducials: Exception assigning fiducials.",ex);
			}
			finally
			{
				AssignFiducialsActive=false;
			}
		}
		
	
		/// <summary>
		/// Only points whose type is in the registration fiducial or template lists are removed;
		/// other point types stay on each bitmap.
		/// </summary>
		void DeleteFiducials(bool Message)
		{
		
			if (DeleteFiducialsActive) return;
			
			DeleteFiducialsActive=true;
			
			try
			{
				if(Film_!=null && Film_.Fiducials.IsNotNullOrEmpty()) Film_.Fiducials = (~Film_.Fiducials).Filter(bpsx => !(BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) ||  BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)));
				if(Dose_!=null && Dose_.Fiducials.IsNotNullOrEmpty()) Dose_.Fiducials = (~Dose_.Fiducials).Filter(bpsx => !(BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) ||  BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)));
				if(RelThickness_!=null && RelThickness_.Fiducials.IsNotNullOrEmpty()) RelThickness_.Fiducials = (~RelThickness_.Fiducials).Filter(bpsx => !(BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) ||  BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)));
				if(Consistency_!=null && Consistency_.Fiducials.IsNotNullOrEmpty()) Consistency_.Fiducials = (~Consistency_.Fiducials).Filter(bpsx => !(BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) ||  BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)));

				ProgressStatusRequest(Name + ": Fiducials deleted.");
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".AssignFiducials: Exception deleting fiducials.",ex);
			}
			finally
			{
				DeleteFiducialsActive=false;
			}
		}
		
		#region Clone, Settings
		public override object Clone()
		{
			return new TreatmentObject_DoseFromFilm02(this);
		}

		#endregion Clone, Settings

		void this_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
		{
			// Acts only when this object is the case's selected treatment object, and not
			// re-entrantly.
			if(ParentCase == null || ParentCase.SelectedTreatmentObject!=this || this_BitmapManagedSelectedIndexChanged_Active) return;
			
			this_BitmapManagedSelectedIndexChanged_Active = true;
			
			try
			{
				// The registration template type follows the selected bitmap
				int selectedIndex = BitmapManagedSelectedIndex;

				if (selectedIndex >= 0 && selectedIndex < BitmapManagedArray.Length)
				{
					BitmapManaged bitmapManaged = BitmapManagedArray[selectedIndex];

					// A bitmap that matches none of the four gets the sentinel -1, which leaves
					// the current template bitmap type unchanged.
					BitmapTypes action = (bitmapManaged==Film_ ? BitmapTypes.Film :
									      bitmapManaged==Dose_ ? BitmapTypes.Dose :
									      bitmapManaged==RelThickness_ ? BitmapTypes.RelThickness :
									      bitmapManaged==Consistency_ ? BitmapTypes.Consistency : (BitmapTypes)(-1));

					if (action != (BitmapTypes)(-1)) RegistrationTemplateColl.CurrentRegistrationTemplateBitmapType = action;
				}
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.",ex);
			}
			finally
			{
				this_BitmapManagedSelectedIndexChanged_Active = false;
			}
		}

		void this_DependenceChanged(object sender, EventArgs e)
		{
			try
			{
				// Frame units are refreshed before the dose map is rebuilt.
				UpdateFrameUnitId();
				UpdateData();
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".this_DependenceChanged: Exception updating dependencies", ex);
			}
		}

		void ParentCase_SelectedIndexChange(object sender, EventArgs e)
		{
			if(ParentCase == null || ParentCase.SelectedTreatmentObject!=this || this_BitmapManagedSelectedIndexChanged_Active) return;
	
			this_BitmapManagedSelectedIndexChanged_Active = true;
			
			try
			{
			}
			catch(Exception ex)
			{
				ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.",ex);
			}
			finally
			{
				this_BitmapManagedSelectedIndexChanged_Active = false;
			}
		}

		void Film_FiducialsChanged(object sender, EventArgs e)
		{
			// Ignored during delete, assign, detect or data load, since those set Fiducials
			// themselves and would otherwise call back into AssignFiducials.
			if (DeleteFiducialsActive || AssignFiducialsActive || DetectFiducialsActive || SetObjectDataActive) return;
			
			if (Film_.IsNotNullOrEmpty() && Film_.Fiducials.Length > 0)
			{
				// Fiducials edited on the film are copied to the other bitmaps, using the film as
				// the source coordinate frame.
				AssignFiducials(~Film_.Fiducials, BitmapTypes.Film);
				ProgressStatusRequest(Name + ": Fiducial auto detection disabled, "+ Film_.Fiducials.Length.ToLongString() + " fiducial" + ((Film_.Fiducials.Length == 1) ?"":"s")+" assigned.");
			}
		}

		void Film_BitmapChanged(object sender, EventArgs e)
		{
			UpdateData();
		}

		void Film_FramesChanged(object sender, EventArgs e)
		{
			// Guards against UpdateFrames raising frame changes that would re-enter this handler;
			// the finally block always clears the flag.
			if (Film_FramesChanged_Active) return;
			
			Film_FramesChanged_Active = true;
			
			try
			{
				UpdateFrames();
			}
			finally
			{
				Film_FramesChanged_Active =false;
			}
			
		}
		
		void Film_RegistrationTemplateChanged(object sender, EventArgs e)
		{
            // The film's template change is forwarded with this object as sender.
            if (RegistrationTemplateChanged != null) RegistrationTemplateChanged(this, EventArgs.Empty);
        }
    }
}
