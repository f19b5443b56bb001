/*
 * Builds a film calibration from several scanned calibration films. It cuts each film's chosen
 * regions, applies a background correction and tiles the patches, each with a text label, into one
 * mosaic bitmap, the corrected film. The Film setter is the hub: it rewires change handlers,
 * recreates the read-only corrected bitmap and, unless deserialization is running, calls
 * CompleteData. CompleteData cancels any build still running and starts the mosaic build on a
 * background worker. Changes to films, to the background dependence or to the calibration function
 * re-run the build or refresh the scanner header. A context menu opens image groups, copies frames
 * between films, picks the mosaic frame grid, rebuilds, resets and exports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	[LicenseProvider(typeof(BaseLicenseProvider))]
	[Description("Film calibration defined by multiple film scans with or without multiple regions of known exposure merged to a calibration mosaic with background compensation.")]
	[DisplayName("Film calibration (mosaic, background)")]
	public class TreatmentObject_FilmCalibrationFromMultipleBitmap : TreatmentObject_FilmCalibrationFromTable, ITreatmentObject_FilmCalibrationFromBitmap
	{
		#region Constants

		/// <summary>
		/// Name of the single placeholder film the Film setter creates when it is given null or an
		/// empty array.
		/// </summary>
		const string txt_Film_Name = "Calibration film";
		static readonly string txt_FilmCorr_Name = "Calibration film corrected";

		#endregion

		public TreatmentObject_FilmCalibrationFromMultipleBitmap() : this(false) { } 

		/// <summary>
		/// When true, each mosaic patch label ends with the file name of its source film.
		/// </summary>
		private bool FilmCorr_UseFileNameLabel = true;
		/// <summary>
		/// Fraction passed to the mosaic frame grid; values of zero or below mean no default grid,
		/// so the build keeps the previous corrected frames instead.
		/// </summary>
		private float FilmCorr_DefaultFrameGrid = 0.3f;
		private static float[] FilmCorr_DefaultFrameGrid_PreDef = new float[] { 0f, 0.03f, 0.05f, 0.1f, 0.15f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f }; 
		/// <summary>
		/// Positive values become a percent string through unit_Percent, and anything else becomes
		/// "None". The menu handler maps the clicked text back to a value with this same function,
		/// so each predefined value needs a distinct name.
		/// </summary>
		private static string DefaultFrameGrid_Name(float DefaultFrameGrid_Value) { return DefaultFrameGrid_Value > 0 ? Unit.UnitStringFromSI(DefaultFrameGrid_Value, unit_Percent) : "None"; }
		private static IUnitCast unit_Percent = new UnitLinearCast((IUnitLinearCast)Unit.None["%"])
		{
			Format = "0"
		};

		/// <summary>
		/// Guid of the mosaic task currently queued or running, or Guid.Empty when there is none;
		/// CompleteData and the worker use it to detect a build that has been replaced.
		/// </summary>
		private Guid WorkerId = Guid.Empty;
		/// <summary>
		/// When true, Film_BitmapChanged and BitmapManagedOpenImageGroup keep one empty film at the
		/// end of the array, ready for the next image.
		/// </summary>
		private bool AutoAddEmptyBitmap = true;
		private bool SingleCutoutOnly = false;
		private BitmapManaged[] Film_;
		private BitmapManaged FilmCorr_;
		private static TreatmentObject_FilmBackgroundBlank BackgroundBlank_;
		/// <summary>
		/// Created lazily and shared by all instances; it stands in for the background dependence
		/// when UseBackgroundNone is set.
		/// </summary>
		private static TreatmentObject_FilmBackgroundBlank BackgroundBlank => BackgroundBlank_ ?? (BackgroundBlank_ = new TreatmentObject_FilmBackgroundBlank());
		public new static System.Drawing.Icon Icon => Resources.Icons.PreDef.FilmCalibration;

		public readonly bool UseBackgroundNone = false;

		public TreatmentObject_FilmCalibrationFromMultipleBitmap(bool UseBackgroundNone) : base()
		{
			this.UseBackgroundNone = UseBackgroundNone;

			// Throws unless the key returned by the license provider equals this type's GUID as a
			// string; Initialize runs only after the check passes.
			if (LicenseManager.Validate(typeof(TreatmentObject_FilmCalibrationFromMultipleBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_FilmCalibrationFromMultipleBitmap).GUID.ToString()) != 0) { throw new Exception("License for '" + base.GetType().FullName + "' was not granted."); }
			Initialize();
		}

		public TreatmentObject_FilmCalibrationFromMultipleBitmap(TreatmentObject_FilmCalibrationFromMultipleBitmap From) : base(From)
		{
			this.UseBackgroundNone = From.UseBackgroundNone;

			Initialize();
			// SetObjectDataActive stops the Film setter from starting a build while the copy is
			// only half assigned, and the finally resets it even if cloning throws.
			try
			{
				SetObjectDataActive = true;
				// Each film is cloned, so the copy and the source do not share bitmap instances.
				if (From.Film_ != null) Film = From.Film_.Convert(bmx => bmx.Clone() as BitmapManaged).ToArray();
				if (From.FilmCorr_ != null)
				{
					// FilmCorr_ stays read-only outside these assignment blocks, so every write
					// first clears the flag and sets it again afterwards.
					FilmCorr_.ReadOnly = false;
					FilmCorr_.AssignFrom(From.FilmCorr_.Clone() as BitmapManaged);
					FilmCorr_.Name = txt_FilmCorr_Name;
					FilmCorr_.ReadOnly = true;
				}
			}
			finally { SetObjectDataActive = false; }
		}

		public TreatmentObject_FilmCalibrationFromMultipleBitmap(BitmapManaged[] Bitmaps, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable, CalibrationFunction CalibrationFunction) : this()
		{
			Film = Bitmaps;
			CalibrationPointsAssign(CalibrationPoints, CalibrationPointEnable);
			this.CalibrationFunction = CalibrationFunction;
		}

		/// <summary>
		/// Film = null goes through the setter and creates the placeholder film and the empty
		/// corrected bitmap. Without UseBackgroundNone it declares one background dependence,
		/// defaulting to the blank background type, and subscribes CompleteData to its change
		/// events, so replacing or editing the background rebuilds the mosaic.
		/// </summary>
		void Initialize()
		{
			Film = null;
			if (!this.UseBackgroundNone)
			{
				Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] {
					new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) { TypeDefault = typeof(TreatmentObject_FilmBackgroundBlank) }
				});
				DependenceChanged += new EventHandler(CompleteData);
				DependenceObjectChanged += new EventHandlerWithIndex(CompleteData);
				DependenceObjectContentChanged += new EventHandlerWithIndex(CompleteData);
			}
			// Both calibration-function events refresh the scanner header taken from the first
			// film that has valid source info.
			this.CalibrationFunctionChanged += UpdateCalibrationFunctionScannerHeader;
			this.CalibrationFunctionContentChanged += UpdateCalibrationFunctionScannerHeader;
		}

		#region Serialization

		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Keys are the prefix plus "_" and a number. For prefix "X" the base data uses "X_1",
			// the film array "X_10" and the corrected bitmap "X_11"; SetObjectData must read the
			// same keys.
			prefix += "_";
			base.GetObjectData(prefix + 1.ToString(), info, context);
			info.AddValue(prefix + 10.ToString(), Film_);
			info.AddValue(prefix + 11.ToString(), FilmCorr_);
		}

		bool SetObjectDataActive = false;

		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Returns at once when already inside SetObjectData or the copy constructor, so nested
			// calls cannot overwrite data being restored.
			if (SetObjectDataActive) return;
			try
			{ 
				SetObjectDataActive = true;
				prefix += "_";
				base.SetObjectData(prefix + 1.ToString(), info, context);
				// Assigning Film here skips CompleteData because the flag is set, so the stored
				// corrected bitmap is restored as saved and not rebuilt.
				Film = info.GetValue(prefix + 10.ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
				FilmCorr_.ReadOnly = false;
				FilmCorr_.AssignFrom(info.GetValue(prefix + 11.ToString(), typeof(BitmapManaged)) as BitmapManaged);
				FilmCorr_.ReadOnly = true;
			}
			finally { SetObjectDataActive = false; }
		}

		#endregion Serialization

		#region BitmapManaged array

		/// <summary>
		/// The published array holds every film in order, followed by the corrected mosaic as the
		/// last element.
		/// </summary>
		protected virtual void UpdateBitmapManagedArray() { BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(Film_.Append(new BitmapManaged[] { FilmCorr_ })); }

		#endregion

		#region Film (calibration)

		public BitmapManaged[] Film { get => Film_; private set
			{
				// Null or empty input becomes one empty film named txt_Film_Name, so Film_ is
				// never null or empty after the setter runs.
				if (value.IsNullOrEmpty()) value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };
				// Handlers are removed from the old films before the swap and added to the new
				// ones after it, so no film outside the array can still trigger
				// Film_BitmapChanged.
				FilmDisconnect();
				Film_ = value;
				FilmConnect();
				// Unnamed films get a 1-based position name; the third film, for example, becomes
				// "Calibration film #3".
				Film_.Iterate((bmx, ix) => { if (bmx.Name.IsNullOrTrimmedEmpty()) bmx.Name = "Calibration film #" + (ix + 1); });
				// A new empty corrected bitmap replaces the old one on every assignment;
				// CompleteData later fills it through AssignFrom.
				FilmCorr_ = BitmapManaged.New();
				FilmCorr_.Name = txt_FilmCorr_Name;
				FilmCorr_.ReadOnly = true;
				if (!SetObjectDataActive) CompleteData();
				UpdateBitmapManagedArray();
				UpdateCalibrationFunctionScannerHeader();
				FilmChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public event EventHandler FilmChanged;
		public BitmapManaged FilmCorrected => FilmCorr_;

		/// <summary>
		/// Null entries are skipped in both methods, so a sparse array does not throw here.
		/// </summary>
		void FilmConnect() { if (Film_ != null) for (int i = 0; i < Film_.Length; i++) if (Film_[i] != null) Film_[i].BitmapChanged += new EventHandler(Film_BitmapChanged); }
		void FilmDisconnect() { if (Film_ != null) for (int i = 0; i < Film_.Length; i++) if (Film_[i] != null) Film_[i].BitmapChanged -= new EventHandler(Film_BitmapChanged); }

		#endregion

		#region Complete Calibration Data (bitmap, tablet, measurement points etc.)

		void CompleteData()
		{
			try
			{
				// The mosaic is built from the non-empty films. Film_BitmapChanged
				// normally keeps exactly one empty placeholder at the end of the array, and the
				// filter below leaves it out.
				if (Film_.Length > 0)
				{
					BitmapManaged[] Film = this.Film_.Filter(bmx => bmx.IsNotNullOrEmpty());
					// Runs only when the background dependence is valid or not used; otherwise the
					// else branch clears the corrected bitmap. It also needs exactly one
					// background object and at least one non-empty film, or nothing is changed.
					if (Dependence_AllValid || UseBackgroundNone)
					{
						var Background_Objects = UseBackgroundNone ? null : Dependence_Find(typeof(ITreatmentObject_FilmBackground), true);
						if ((UseBackgroundNone || Background_Objects.LengthSafe() == 1) && Film.Length >= 1)
						{
							// Cancel running worker if present
							if (WorkerId != Guid.Empty) { TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId); WorkerId = Guid.Empty; }

							System.Drawing.Rectangle[][] Frames_Source;
							// Either the shared blank background or the single dependence object.
							// Its compensatable region clips every source rectangle below.
							ITreatmentObject_FilmBackground Background = UseBackgroundNone ? BackgroundBlank : Background_Objects[0].Obj as ITreatmentObject_FilmBackground;
							System.Drawing.Rectangle Background_BitmapRegionCompensatable_Source = Background.BitmapRegionCompensatable;
							List<System.Drawing.Rectangle[]> lst_Frames_Source = new List<System.Drawing.Rectangle[]>();
							Film.Iterate(bmx =>
							{
								// A film without frames adds one rectangle, its whole frame
								// clipped to the region. With SingleCutoutOnly it adds its first
								// selected frame, or frame 0 when none is selected. Otherwise it
								// adds all of its frames. Frame rectangles are converted to source
								// coordinates before clipping.
								if (bmx.Frames.Length == 0) lst_Frames_Source.Add(new System.Drawing.Rectangle[] { bmx.Frame.Restrict(Background_BitmapRegionCompensatable_Source) });
								else if (SingleCutoutOnly)
								{
									Rectangle Frame = bmx.Frames[Math.Max(0, (~bmx.Frames).IndexOfFirst(brsx => brsx.IsSelected()))].Frame.ToRectangle();
									lst_Frames_Source.Add(new System.Drawing.Rectangle[] { bmx.ImageContext.ImageInfo.RectangleToSource(Frame).Restrict(Background_BitmapRegionCompensatable_Source) });
								}
								else
								{
									var Frames = (~bmx.Frames).Convert(brsx => brsx.Frame.ToRectangle());
									lst_Frames_Source.Add(Frames.Convert(rx => bmx.ImageContext.ImageInfo.RectangleToSource(rx).Restrict(Background_BitmapRegionCompensatable_Source)));
								}
							});
							Frames_Source = lst_Frames_Source.ToArray();

							Size ImagePatch_Size = Size.Empty;
							// Every patch cell is as large as the largest region in each
							// dimension. For example, regions of 100x40 and 60x80 give a 100x80
							// cell.
							for (int i = 0; i < Film.Length; i++) for (int j = 0; j < Frames_Source[i].Length; j++) ImagePatch_Size = ImagePatch_Size.Max(Frames_Source[i][j].Normalize().Size);
							Padding Patch_Padding = new Padding(1), TextBlock_Padding = new Padding() { Top = 1, Bottom = 1 };
							
							// Font and Name are read into locals here, before the worker delegate
							// that captures them is queued.
							Font Font = BaseControl.FontEquiSpacedDefault;
							string Name = this.Name;
							WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(args =>
							{
								try
								{
									int RectangleCount = Frames_Source.LengthTotal();
									ProgressStatusRequest("Generating calibration tablet '" + txt_FilmCorr_Name + "' of '" + Name + "' - " + RectangleCount.ToLongString() + " patch" + RectangleCount.IsPlural("es") + ".");
									// Stops early when a later CompleteData has replaced this task
									// or the invoker is cancelling.
									if (WorkerId != args.TaskGuid || args.Invoker.IsCancelling()) return;

									// Columns come from the square root of 1.5 times the patch
									// count divided by the cell aspect ratio, limited to between 1
									// and 3 and to the patch count. With 6 patches and an aspect
									// ratio of 1, sqrt(9) gives 3 columns.
									int columnCount = Math.Min(RectangleCount, Math.Min(3, Math.Max(1, (int)Math.Sqrt((1.5 * RectangleCount) / ImagePatch_Size.AspectRatio()))));
									// Rounds the row count up. For example, 7 patches in 3 columns
									// give (7 + 2) / 3 = 3 rows.
									int rowCount = (RectangleCount + columnCount - 1) / columnCount;

									// Measures a sample with ascenders and descenders in the
									// equal-spacing font and adds 0.9 before converting to int, so
									// one label line fits.
									int TextHeight = (BaseControl.Graphics.MeasureString("IJgp", Font).Height + 0.9f).ToInt();
                                    Bitmap TextBlock = new Bitmap(ImagePatch_Size.Width, TextHeight + TextBlock_Padding.Vertical);
                                    Graphics TextBlockG = Graphics.FromImage(TextBlock);
                                    Brush TextBlock_Brush = new SolidBrush(Control.DefaultForeColor);

                                    // Each cell is the patch size plus patch padding, with the
                                    // label block and its padding below it. The whole mosaic is
                                    // cells times columns by cells times rows.
                                    Size ImageSize = new Size((ImagePatch_Size.Width + Patch_Padding.Horizontal) * columnCount, (ImagePatch_Size.Height + Patch_Padding.Vertical + TextBlock.Height + TextBlock_Padding.Vertical) * rowCount);
									// The mosaic is a 48-bit RGB bitmap with the resolution of the
									// first non-empty film.
									IBitmap64 imageTarget = new Bitmap48bppRGB(ImageSize, Film[0].Resolution);
									BitmapManaged imageSource = null;
									Point ImageTarget_Offset = new Point(Patch_Padding.Left, Patch_Padding.Top);

									SourceInfo SourceInfo = Film[0].ImageContext.SourceInfo;
									System.Drawing.Rectangle[][] Frames_Target = new System.Drawing.Rectangle[Film.Length][];
									for (int i = 0; i < Film.Length; i++)
									{
										Frames_Target[i] = new System.Drawing.Rectangle[Frames_Source[i].Length];
										for (int j = 0; j < Frames_Source[i].Length; j++)
										{
											// Region j of film i is converted to image coordinates
											// and normalized, then extracted; the background
											// correction is applied to that extract before it is
											// copied into the mosaic.
											imageSource = Film[i].BitmapManagedGet(Film[i].ImageContext.ImageInfo.RectangleToImage(Frames_Source[i][j]).Normalize());
											Background.CorrectBackground(imageSource);
											imageTarget.CopyFromBitmap(imageSource.Bitmap64, ImageTarget_Offset, Frames_Source[i][j].Size.Abs().ToRectangle());
											// The target frame uses the real size of the source
											// region, so it covers only the copied pixels.
											Frames_Target[i][j] = new System.Drawing.Rectangle(ImageTarget_Offset, Frames_Source[i][j].Size.Abs());

											TextBlockG.Clear(Color.White);
											// The label is the film name, plus ".j" when the film
											// gives more than one patch, plus " - " and the file
											// name when FilmCorr_UseFileNameLabel is set; for
											// example "Calibration film #2.3 - scan.tif".
											TextBlockG.DrawString(
												Film[i].Name + (Frames_Source[i].Length > 1 ? "." + (j + 1) : string.Empty)
													+ (" - " + Path.GetFileName(Film[i].Uri.AbsoluteOrFilePath())).If(FilmCorr_UseFileNameLabel),
												Font, TextBlock_Brush, new Point());
											imageTarget.CopyFromBitmap(TextBlock, ImageTarget_Offset.Add(0, ImagePatch_Size.Height + Patch_Padding.Vertical), TextBlock.Size.ToRectangle());

											ImageTarget_Offset.X += ImagePatch_Size.Width + Patch_Padding.Horizontal;
											// Once the next cell would start at or beyond the
											// mosaic width, the offset wraps to the left padding
											// and moves down one cell height, label included.
											if (!(ImageTarget_Offset.X < ImageSize.Width)) ImageTarget_Offset = new Point(Patch_Padding.Left, ImageTarget_Offset.Y + TextBlock.Height + TextBlock_Padding.Vertical + ImagePatch_Size.Height + Patch_Padding.Vertical);

											// Cancellation is checked after each patch; returning
											// here leaves FilmCorr_ unchanged.
											if (args.Invoker.IsCancelling()) return;
										}
									}

									// The mosaic keeps the first film's image context with its
									// source info removed and its frame set to the full mosaic
									// size.
									ImageContext ImageContext = Film[0].ImageContext.Clone() as ImageContext;
									ImageContext.SourceInfo = null;
									ImageContext.ImageInfo.Frame = imageTarget.Size.ToRectangle();
									// Creates a new instance of FilmCorr_'s runtime type, so the
									// mosaic is assembled apart from the live bitmap and assigned
									// in one step later.
									BitmapManaged FilmCorr = ((Type)FilmCorr_.GetType()).New() as BitmapManaged;
									RectangleF FilmCorrRectangleF = imageTarget.Size.ToSizeF().ToRectangleF();
									FilmCorr.CopyFrom(imageTarget, ImageContext);
									if (FilmCorr_DefaultFrameGrid > 0)
									{
										// With the default grid of 0.3 the factor is 0.5 * (1 -
										// 0.3) = 0.35. It is passed negated to GrowRelative for
										// every copied patch rectangle, giving one selector per
										// patch.
										float Factor = 0.5f * (1 - FilmCorr_DefaultFrameGrid);
										FilmCorr.Frames = Frames_Target.Collect(rarrx => rarrx.Convert(rx => new BitmapRegionSelector() { Frame = rx.ToRectangleF().GrowRelative(-Factor, -Factor) }));
									}
									else if (FilmCorr_.Frames != null && FilmCorr_.Frames.Length > 0)
										FilmCorr.Frames = (~FilmCorr_.Frames).Convert(brsx => brsx.CloneSmart<BitmapRegionSelector>()).Filter(brsx => brsx != null && FilmCorrRectangleF.Contains(brsx.Frame));

									if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty; // Reset own Id naturally if the task finishes without cancel request.
									FilmCorr_.ReadOnly = false;
									FilmCorr_.AssignFrom(FilmCorr);
									FilmCorr_.Name = txt_FilmCorr_Name;
									FilmCorr_.ReadOnly = true;

									// The scanner header comes from the first non-empty film's
									// source info, read before the mosaic's own source info was
									// cleared.
									if (CalibrationFunction != null && SourceInfo != null) CalibrationFunction.ScannerHeader = SourceInfo.ToScannerHeader();
									ProgressStatusRequest("Finished calibration tablet '" + txt_FilmCorr_Name + "' of '" + Name + "' - " + RectangleCount.ToLongString() + " patch" + RectangleCount.IsPlural("es") + ".");
									DataChanged = true;
									if (ContentChanged != null)
                                    {
										ContentChanged(this, EventArgs.Empty);
                                    }
								}
								catch (Exception ex) { ExceptionRequest(GetType().Name + ".CompleteData: Exception assigning mosaic bitmap.", ex);
									// A failed build leaves an empty corrected bitmap, not a
									// partial mosaic.
									if (FilmCorr_ != null)
									{
										FilmCorr_.ReadOnly = false;
										FilmCorr_.BitmapClear();
										FilmCorr_.ReadOnly = true;
									}
								}
							});
						}
					}
					else
					{
						// Invalid dependencies clear the mosaic and raise ContentChanged at once,
						// with no worker involved.
						FilmCorr_.ReadOnly = false;
						FilmCorr_.BitmapClear();
						FilmCorr_.ReadOnly = true;
						ContentChanged?.Invoke(this, EventArgs.Empty);
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionRequest("TreatmentObject_FilmCalibrationFromMultipleBitmap.CompleteData: Exception auto completing data.", ex);
				if (FilmCorr_ != null)
				{
					FilmCorr_.ReadOnly = false;
					FilmCorr_.BitmapClear();
					FilmCorr_.ReadOnly = true;
				}
			}
		}
		void CompleteData(object sender, EventArgs e) { CompleteData(); }

		/// <summary>
		/// True when at least one film holds an image and the dependencies are valid; the menu uses
		/// it to enable building.
		/// </summary>
		bool ReadyToCompleteData => Film_.Count(bmx => bmx.IsNotNullOrEmpty()) > 0 && Dependence_AllValid;

		public override event EventHandler ContentChanged;

		/// <summary>
		/// Skipping the background dependence makes the dependencies count as valid in all cases.
		/// </summary>
		public override bool Dependence_AllValid => UseBackgroundNone || base.Dependence_AllValid;

		#endregion Complete Calibration Data (bitmap, tablet, measurement points etc.)

		#region Open Bitmap

		void BitmapManagedOpenImageGroup(string[] FileNames)
		{
			// Opens the selected files as a group. On success the group goes into the shared file
			// history, and the new bitmaps are appended after the existing non-empty films,
			// followed by one empty film when AutoAddEmptyBitmap is set.
			BitmapManaged[] Bitmaps = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
			if (Bitmaps.LengthSafe() > 0)
			{
				ProgressStatusRequest(Bitmaps.Length.ToLongString() + " bitmap" + "s".If(Bitmaps.Length > 1) + " opened.");
				TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(Bitmaps.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));
				if (AutoAddEmptyBitmap) Bitmaps = Bitmaps.Append(new BitmapManaged[] { BitmapManaged.New() });
				Film = Film_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(Bitmaps).ToArray();
			}
		}

		#endregion Open Bitmap

		#region UpdateCalibrationFunctionScannerHeader

		private bool UpdateCalibrationFunctionScannerHeaderActive = false;

		private void UpdateCalibrationFunctionScannerHeader()
		{
			// CalibrationFunction's getter can call this method again, so the flag stops that
			// loop; the finally clears it even after an exception.
			if (UpdateCalibrationFunctionScannerHeaderActive) return;
			UpdateCalibrationFunctionScannerHeaderActive = true;
			try
			{
				var Graphy = CalibrationFunction;
				if (Graphy != null)
				{
					// The first bitmap, films before the mosaic, that holds an image and valid
					// source info supplies the header; when none matches, the header is set to
					// null.
					var FirstValidBitmapManaged = BitmapManagedArray.First(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
					if (FirstValidBitmapManaged != null) Graphy.ScannerHeader = FirstValidBitmapManaged.ImageContext.SourceInfo.ToScannerHeader();
					else Graphy.ScannerHeader = null;
				}
			}
			catch (Exception ex) { ExceptionRequest(GetType().Name + ".UpdateCalibrationFunctionScannerHeader: Exception assigning scanner header.", ex); }
			finally { UpdateCalibrationFunctionScannerHeaderActive = false; }
		}

		private void UpdateCalibrationFunctionScannerHeader(object sender, EventArgs e) { UpdateCalibrationFunctionScannerHeader(); }

		#endregion UpdateCalibrationFunctionScannerHeader

		/// <summary>
		/// Reading the function refreshes the scanner header whenever it is missing or invalid, so
		/// callers never see a stale empty header while a valid film exists.
		/// </summary>
		public override CalibrationFunction CalibrationFunction { get { var ret = base.CalibrationFunction; if (ret.ScannerHeader.IsNullOrNotValid()) UpdateCalibrationFunctionScannerHeader(); return ret; } }

		public override ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
		{
			ArrayList items = new ArrayList();

			// 1. Open Image file/s or File/s History
			items.Add(BaseControl.ToolStripMenuItemNew(global::Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Open multiple images from files", (ss, ee) =>
			{
				ProgressStatusRequest("Open image file dialog started.");
				OpenFileDialog BitmapFileSelectionDialog = BasicsWinCtrl.FileDialogs.BitmapFileSelectionDialog;
				BitmapFileSelectionDialog.Multiselect = true;
				BitmapFileSelectionDialog.Title = "Open image files";
				if (BitmapFileSelectionDialog.ShowDialog() == DialogResult.OK)
				{
					BitmapFileSelectionDialog.InitialDirectory = System.IO.Path.GetDirectoryName(BitmapFileSelectionDialog.FileName);
					BitmapManagedOpenImageGroup(BitmapFileSelectionDialog.FileNames);
				}
			}));
			// The history submenu appears only when groups are recorded; each entry reopens its
			// files by looking up the group by the clicked item's text.
			if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
			{
				ToolStripMenuItem tsmiHistoryFileGroup = BaseControl.ToolStripMenuItemNew(global::Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");
				ToolStripItemCollection dditems = tsmiHistoryFileGroup.DropDownItems;
				var tsmiHistoryFileGroupEntries_AddRange = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex =>
				{
					var tsmi = BaseControl.ToolStripMenuItemNew(((UserInterfaceItem)fnex).Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), ((UserInterfaceItem)fnex).Name, (ss, ee) => BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames));
					tsmi.ToolTipText = ((UserInterfaceItem)fnex).ToolTipText;
					return tsmi;
				});
				dditems.AddRange(tsmiHistoryFileGroupEntries_AddRange);
				items.Add(tsmiHistoryFileGroup);
			}

			// 2. Repeat Frame from Image #
			items.Add(new System.Windows.Forms.ToolStripSeparator());
			// Only films that have frames are offered as a source for copying frames.
			BitmapManaged[] FilmWithFrame = this.Film_.Filter(bmx => bmx.Frames != null && bmx.Frames.Length > 0);
			if (FilmWithFrame.Length > 0)
			{
                items.Add(BaseControl.ToolStripMenuItemNew_NameSelector(global::Resources.Icons.PreDef.FrameShapeRectangle.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize).Overlay(global::Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize)), "Duplicate first or selected frame from", FilmWithFrame.Convert(bmx => bmx.Name), string.Empty, (ss, ee) =>
				{
					string BitmapManagedName = (ss as ToolStripItem).Text;
					BitmapManaged tmp = FilmWithFrame.First(bmx => bmx.Name == BitmapManagedName);
					// The selected frame is used, or the first frame when none is selected. One
					// clone of it replaces the frames of every film whose name differs from the
					// source, so films that share the source's name are left untouched.
					BitmapRegionSelector tmpFrame = tmp.Frames.First(brsx => brsx.IsSelected());
					if (tmpFrame == null) tmpFrame = tmp.Frames[0];
					for (int i = 0; i < Film_.Length; i++) if (Film_[i].Name != BitmapManagedName) Film_[i].Frames = new BitmapRegionSelector[] { tmpFrame.Clone() as BitmapRegionSelector };
					CompleteData();
				}));
				items.Add(BaseControl.ToolStripMenuItemNew_NameSelector("Duplicate all frames from", FilmWithFrame.Convert(bmx => bmx.Name), string.Empty, (ss, ee) =>
				{
					string BitmapManagedName = (ss as ToolStripItem).Text;
					BitmapManaged tmp = FilmWithFrame.First(bmx => bmx.Name == BitmapManagedName);
					BitmapRegionSelector[] tmpFrames = ~tmp.Frames;
					// Each other film receives its own cloned copy of the source film's frames,
					// and the mosaic is rebuilt.
					for (int i = 0; i < Film_.Length; i++) if (Film_[i].Name != BitmapManagedName) Film_[i].Frames = tmpFrames.CloneArray();
					CompleteData();
				}));
			}

			// 3. Rebuild Mosaic and Calibration
			items.Add(BaseControl.ToolStripMenuItemNew_NameSelector(FilmCorr_DefaultFrameGrid > 0 ? Resources.Icons.PreDef.CalibrationGrid.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize) : null, "Mosaic default frame grid", FilmCorr_DefaultFrameGrid_PreDef.Convert(fx => DefaultFrameGrid_Name(fx)), DefaultFrameGrid_Name(FilmCorr_DefaultFrameGrid), (ss, ee) =>
			{
				FilmCorr_DefaultFrameGrid = FilmCorr_DefaultFrameGrid_PreDef.First(fx => DefaultFrameGrid_Name(fx) == (ss as ToolStripMenuItem).Text);
				// Choosing "None" only stores the value; a rebuild runs only for a positive grid
				// and when ReadyToCompleteData holds.
				if (FilmCorr_DefaultFrameGrid > 0 && ReadyToCompleteData) CompleteData();
			}));
			// The label reads "Built" while the mosaic is empty and "Rebuilt" once it has content;
			// the item is enabled only when ReadyToCompleteData holds.
			items.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), ("Rebuilt".If(!FilmCorr_.IsEmpty) + "Built".If(FilmCorr_.IsEmpty)) + " '" + txt_FilmCorr_Name + "'", (ss, ee) => CompleteData(),
				false, ReadyToCompleteData));

			// 4. Normalize Image Data
			if (Film.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() == 0)
			{
				items.Add(new ToolStripSeparator());
				items.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.BmpFilm.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.PlusBlue.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Normalize image data", (ss, ee) =>
				{
					int lengthOld = Film.Length;
					BitmapManaged EmptyBitmapManaged = BitmapManaged.New();
					Film = Film_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { EmptyBitmapManaged });
					int lengthNew = Film.Length;
					ProgressStatusRequest("Image array adjusted to have empty image at the end, new length = " + lengthNew + ", old length = " + lengthOld + ".");
				}, false, true, "Realigns all images and assures an empty image at the end."));
			}

			// 5. Clear (remove images)
			items.Add(new ToolStripSeparator());
			items.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.New1.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Reset (remove images)", (ss, ee) =>
			{
				// After confirmation, Film = null leaves only the placeholder film and an empty
				// mosaic. The item is enabled only when more than one film is present.
				if (MessageBox.Show("Reset calibration, remove " + Film_.CountNoneEmptyBitmaps().ToLongString() + " non-empty image" + "s".If(Film_.CountNoneEmptyBitmaps() > 1) + " from memory", "Reset calibration", MessageBoxButtons.OKCancel) == DialogResult.OK)
				{
					Film = null;
				}
			}, false, Film_.Length > 1));
			items.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Numbering.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Assign default image names", (ss, ee) =>
			{
				// Overwrites every name, custom ones included, with 1-based position names and
				// republishes the array so views see the new names.
				Film_.Iterate((bmx, ix) => bmx.Name = "Calibration film #" + (ix + 1));
				UpdateBitmapManagedArray();
			}, false, Film_.Length > 1));

			// 6. Export
			items.Add(new ToolStripSeparator());
			var tsmiExport = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocExport.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Export");
			items.Add(tsmiExport);
			var tsmiExportItems = tsmiExport.DropDownItems;
			tsmiExportItems.AddRange(ToolStripMenuItem_SaveFixedCalibration());
			tsmiExportItems.AddRange(ToolStripMenuItem_AddAsUniversalCalibration());
			tsmiExportItems.AddRange(ToolStripMenuItem_AddCalibrationAsColorMap());

			// Result
			return items.ToArray(typeof(System.Windows.Forms.ToolStripItem)) as ToolStripItem[];
		}

		public override object Clone()
		{
			return new TreatmentObject_FilmCalibrationFromMultipleBitmap(this);
		}

		bool Film_BitmapChangedActive = false;
		/// <summary>
		/// Keeps one empty film at the end of the array. The guard prevents re-entry, because the
		/// Film setter below can raise further bitmap changes.
		/// </summary>
		void Film_BitmapChanged(object sender, EventArgs args)
		{
			if (Film_BitmapChangedActive) return;
			try
			{
				Film_BitmapChangedActive = true;
				// Decides by the number of empty films. With none, an empty film is appended; with
				// one, the array is already correct; with two or more, all empty films but the
				// first are dropped.
				switch (Film_.Count(bmx => bmx.IsEmpty))
				{
					case 0:
						if (AutoAddEmptyBitmap)
						{
							BitmapManaged EmptyBitmapManaged = BitmapManaged.New();
							// The new empty film copies the changed film's selected frame, or its
							// first frame, so the next image starts with the same region.
							if (sender is BitmapManaged)
							{
								if ((sender as BitmapManaged).Frames.Length > 0)
								{
									BitmapRegionSelector tmpFrame = (sender as BitmapManaged).Frames.First(brsx => brsx.IsSelected());
									if (tmpFrame == null) tmpFrame = (sender as BitmapManaged).Frames[0];
									EmptyBitmapManaged.Frames = new BitmapRegionSelector[] { tmpFrame.Clone() as BitmapRegionSelector };
								}
							}
							BitmapManaged[] filmNoneEmpty = this.Film.Filter(bmx => bmx.IsNotNullOrEmpty());
							// A single film still carrying the placeholder name is renamed
							// "Calibration film #1", and the new empty film takes the next number.
							if (filmNoneEmpty.Length == 1 && filmNoneEmpty[0].Name.StartsWith(txt_Film_Name)) filmNoneEmpty[0].Name = "Calibration film #1";
							EmptyBitmapManaged.Name = "Calibration film #" + (filmNoneEmpty.LengthSafe() + 1);
							Film = filmNoneEmpty.Append(new BitmapManaged[] { EmptyBitmapManaged });
						}
						else CompleteData();
						break;
					case 1:
						// correct state - nothing to do about it
						break;
					default:
						BitmapManaged firstEmpty = Film_.First(bmx => bmx.IsEmpty);
						// The non-empty films keep their order, and the first empty film is moved
						// to the end.
						Film = (this.Film_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { firstEmpty })).ToArray();
						break;
				}
				UpdateCalibrationFunctionScannerHeader();
			}
			catch (Exception ex) { ExceptionRequest("TreatmentObject_FilmCalibrationFromMultipleBitmap.Film_BitmapChanged: Exception managing bitmaps.", ex); }
			finally { Film_BitmapChangedActive = false; }
		}
	}
}
