using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;



namespace FilmQaWinCtrl
{
	
	/// <summary>
	/// Star shot image registration and analysis control: the beams of the star shot are detected
	/// on two circular profiles around the machine isocenter, a line is fitted through the peaks of
	/// each beam, and the smallest circle enclosing all beam intersections gives the star shot
	/// isocenter and its radius.
	/// </summary>
	public class BitmapStarShotRegistrationWinCtrl :
		BaseControl,
		IStarShotDataRef,
		IRecurSerializable,
		IPausable,
		IGraphicsContentControl,
		IGraphicsContent
	{
		#region Construction
		
		private const int ClassVersion = 0;
		private const string txt_RegistrantLabel = "star shot";
		public readonly string BitmapManagedStarShot_TagID = typeof(BitmapStarShotRegistrationWinCtrl).Name;
		private const int ClientRectangle_WidthMin = 40;
		
		/// <summary>
		/// Radii of the inner and outer profile circle, relative to the largest circle around the
		/// machine isocenter that fits into the image.
		/// </summary>
		private static readonly float[] ProfileRadiusRelativeDefault = new float[] {0.45f, 0.85f};
		private const float PathRangeWidthDefault = 5;
		private const double MinMaxCutoffRelativeDefault = 0.20;
		private const bool UseDarkColorDefault = true;
		private const ColorChannel ColorChannelDefault = ColorChannel.I;
		/// <summary>Start angle of the circular profiles, the default of the star shot data.</summary>
		private static readonly float ProfileStartAngleDegDefault = new StarShotData().ProfileStartAngleDeg;
		/// <summary>
		/// Peaks on a circle within this angle of the predicted crossing of a beam belong to that beam.
		/// </summary>
		private const float BeamPairingToleranceDeg = 12;
		
		private BitmapManagedRegistrationToCenterWinCtrl bmrc_Registrant;
		private ButtonWinCtrl bt_Update;
		private ControlArrayWinCtrl ca_Buttons;
		
		private StarShotData StarShotData_ = null;
		private float[] ProfileRadiusRelative_ = (float[])ProfileRadiusRelativeDefault.Clone();
		private float PathRangeWidth_ = PathRangeWidthDefault;
		private double MinMaxCutoffRelative_ = MinMaxCutoffRelativeDefault;
		private bool UseDarkColor_ = UseDarkColorDefault;
		private ColorChannel ColorChannel_ = ColorChannelDefault;
		private float ProfileStartAngleDeg_ = ProfileStartAngleDegDefault;
		private float LineIntersectionMinAngleDeg_ = 0;
		private Color Beam_LineColor = Color.LightCyan;
		private float Beam_LineWidth = 2;
		private Color IsoCenter_Color = Color.Red;
		
		private bool StarShotDataActive = false;
		private bool BitmapManagedStarShotActive = false;
		private bool UpdateControlActive = false;
		
		/// <summary>
		/// The first point fiducial defines the machine isocenter. Without one, the bitmap centre is
		/// used.
		/// </summary>
		private PointF IsoCenter
		{
			get
			{
				BitmapManaged bmg = bmrc_Registrant.BitmapManagedRegistrant;
				BitmapPointSelector[] bpss = bmg != null ? (~bmg.Fiducials).Filter(BitmapPointSelector.PointTypes.Point) : null;
				if(!bpss.IsNullOrEmpty())
				{
					return bpss[0].Point;
				}
				else if(bmg.IsNotNullOrEmpty())  return bmg.Size.ToSizeF().ToRectangleF().MiddleCenter();
				else return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Size.ToSizeF().ToRectangleF().MiddleCenter();
			}
		}
		
		/// <summary>
		/// Standard constructor
		/// </summary>
		public BitmapStarShotRegistrationWinCtrl() : base()
		{
			bt_Update                                   = new ButtonWinCtrl();
			bt_Update.ImagePadding                      = ButtonImagePadding;
			bt_Update.PushButtonMode                    = true;
			bt_Update.Image                             = Resources.Icons.PreDef.StarShotAnalysis.ToBitmap(ComboBoxItemIconSize);
			bt_Update.ToolTip_Caption                   = "Update star shot analysis";

			ca_Buttons                                  = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] {bt_Update});

			bmrc_Registrant                        = new BitmapManagedRegistrationToCenterWinCtrl();
			bmrc_Registrant.ShowBitmapPathSelector = false;
			bmrc_Registrant.BitmapManagedRegistrantProjected_UpdateActive = false;
			bmrc_Registrant.ShowTools(false, false, bmrc_Registrant.ShowRefRangeSameRGB, false);
			bmrc_Registrant.ShowToolButtons(false, false, true, true, true);
			bmrc_Registrant.ToolShowRefRangeUserChangeable = false;
			bmrc_Registrant.ShowBitmapManagedReferenceFrame = true;
			bmrc_Registrant.ToolStripItemBitmapInterpolationModeUserChangeable = false;

			bmrc_Registrant.ImageRegistrationWinCtrl.ToolShow(true, true, false);
			bmrc_Registrant.ImageRegistrationWinCtrl.ToolShowStretchFactorImageUserChangeable = false;
			bmrc_Registrant.ImageRegistrationWinCtrl.ToolAlignment = ImageRegistrationWinCtrl.ToolAlignments.OverlayToReference;
			bmrc_Registrant.ImageRegistrationWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ImageOverlayOpacity = 0.01f; // no overlay with the bitmap graphics
			bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant_AutoAssignText = false;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowVerticalGrid = false;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowHorizontalGrid = false;
			bmrc_Registrant.ColorMatrixMode = BitmapManagedRegistrationWinCtrl.ColorMatrixModes.MatrixWithMask;
			bmrc_Registrant.ValidationPeriod_ms                  = 200;

			BaseControlLabelled ClientControlLabelled                                    = bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant;
			ClientControlLabelled.Text                             = txt_RegistrantLabel;
			ClientControlLabelled.LabelCounterWinCtrl_dY          = 1;
			ClientControlLabelled.LabelCounterWinCtrl_AssignLabelHeight = false;
			ClientControlLabelled.LabelCounterControl             = ca_Buttons;

			Controls_Add(bmrc_Registrant);
			
			// Events
			this.Load += this_Load;
			SizeChanged += UpdateControl;
			BitmapManagedStarShotChanged += this_BitmapManagedStarShotChanged;

			bmrc_Registrant.BitmapManagedRegistrantProjectedEventInvoked += bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Paint  += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint;
			bt_Update.Click += delegate { UpdateDataNow(); };
		}

		
		/// <summary>
		/// Serializes the control state: the registrant under key 1, the analysis settings from key
		/// 20 on.
		/// </summary>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			info.AddValue(prefix + 0, ClassVersion);
			bmrc_Registrant.GetObjectData(prefix + 1, info, context);
			info.AddValue(prefix + 20, (int)ColorChannel_);
			info.AddValue(prefix + 21, UseDarkColor_);
			info.AddValue(prefix + 22, ProfileRadiusRelative_);
			info.AddValue(prefix + 23, PathRangeWidth_);
			info.AddValue(prefix + 24, MinMaxCutoffRelative_);
			info.AddValue(prefix + 25, ProfileStartAngleDeg_);
			info.AddValue(prefix + 26, LineIntersectionMinAngleDeg_);
		}
		
		/// <summary>
		/// Deserializes the control state.
		/// </summary>
		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			int iClassVersion = info.GetInt32(prefix + 0);
			bmrc_Registrant.SetObjectData(prefix + 1, info, context);
			ColorChannel_ = (ColorChannel)info.GetInt32(prefix + 20);
			UseDarkColor_ = info.GetBoolean(prefix + 21);
			float[] Radius = info.GetValue(prefix + 22, typeof(float[])) as float[];
			ProfileRadiusRelative_ = Radius != null && Radius.Length > 0 ? Radius : (float[])ProfileRadiusRelativeDefault.Clone();
			PathRangeWidth_ = info.GetSingle(prefix + 23);
			MinMaxCutoffRelative_ = info.GetDouble(prefix + 24);
			ProfileStartAngleDeg_ = info.GetSingle(prefix + 25);
			LineIntersectionMinAngleDeg_ = info.GetSingle(prefix + 26);
		}

		/// <summary>
		/// Sets the analysis settings back to the program defaults and analyses again.
		/// </summary>
		public void ResetToDefault()
		{
			ColorChannel_ = ColorChannelDefault;
			UseDarkColor_ = UseDarkColorDefault;
			ProfileRadiusRelative_ = (float[])ProfileRadiusRelativeDefault.Clone();
			PathRangeWidth_ = PathRangeWidthDefault;
			MinMaxCutoffRelative_ = MinMaxCutoffRelativeDefault;
			ProfileStartAngleDeg_ = ProfileStartAngleDegDefault;
			LineIntersectionMinAngleDeg_ = 0;
			UpdateDataNow();
		}

		/// <summary>
		/// Are controls paused?
		/// </summary>
		public virtual bool Pause
		{
			get
			{
				return bmrc_Registrant.Pause;
			}
			set
			{
				bmrc_Registrant.Pause = value;
			}
		}
		
		#endregion

		#region IStarShotDataRef Specific
		
		public StarShotData StarShotData
		{
			get
			{
				return StarShotData_;
			}
			set
			{
				// Reentrancy guard: handlers of StarShotDataChanged may assign again.
				if(StarShotDataActive)  return;
				StarShotDataActive		= true;
				
				try
				{
					if (StarShotData_ == value)  return;
					StarShotData_     = value;
				
					// The result is tagged onto the bitmap, so switching back to this image
					// restores it in this_BitmapManagedStarShotChanged.
					if(BitmapManagedStarShot != null) BitmapManagedStarShot.Tags[BitmapManagedStarShot_TagID] = value;
					InvalidateClientControl();
					
					if(StarShotDataChanged != null)  StarShotDataChanged(this, EventArgs.Empty);
				}
				catch(Exception exc)
				{
					ExceptionRequest(GetType().Name + ".StarShotData.set: Exception assigning star shot data.", exc);
				}
				finally
				{
					StarShotDataActive = false;
				}
			}
		}
		public event EventHandler StarShotDataChanged;
		#endregion

		#region IGraphicsContentControl Members
		/// <summary>
		/// Draws the image area with the analysis into a bitmap.
		/// </summary>
		public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
		{
			bmrc_Registrant.Invalidate();
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.DrawToBitmap(Bitmap, BitmapTargetBound);
		}
			
		public Size ContentSize
		{
			get
			{
				return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ContentSize;
			}
		}
		
		/// <summary>
		/// Control size for a given content size.
		/// </summary>
		public Size SizeFromContentSize(Size ContentSize)
		{
			return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.SizeFromContentSize(ContentSize);
		}
		#endregion IGraphicsContentControl Members

		#region Custom Properties
		
		public BitmapManagedRegistrationToCenterWinCtrl BitmapManagedRegistrationToCenterWinCtrl
		{
			get
			{
				return bmrc_Registrant;
			}
		}
		
		public BitmapManaged BitmapManagedStarShot
		{
			get
			{
				return bmrc_Registrant.BitmapManagedRegistrant;
			}
			set
			{
				if(BitmapManagedStarShotActive)  return;
				BitmapManagedStarShotActive = true;
				
				try
				{
					// Assigning raises BitmapManagedChanged on the registrant, which restores or
					// recomputes the star shot data. On failure the result is cleared.
					bmrc_Registrant.Assign(value);
				}
				catch(Exception exc)
				{
					StarShotData = null;
					ExceptionRequest(GetType().Name + ".BitmapManagedStarShot.set: Exception assigning bitmap data.", exc);
				}
				finally
				{
					BitmapManagedStarShotActive = false;
				}
			}
		}
		public event EventHandler BitmapManagedStarShotChanged
		{
			add
			{
				bmrc_Registrant.BitmapManagedChanged += value;
			}
			remove
			{
				bmrc_Registrant.BitmapManagedChanged -= value;
			}
		}

		public event CancelEventHandler ContextMenuStrip_Registrant_Opening
		{
			add { ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ContextMenuStrip_Registrant_Opening += value; }
			remove { ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).ContextMenuStrip_Registrant_Opening -= value; }
		}
		
		#endregion Custom Properties

		#region Updating
		
		/// <summary>
		/// Analyses the star shot image at once, with the coordinate system currently displayed.
		/// </summary>
		public void UpdateDataNow()
		{
			try
			{
				StarShotData = BitmapManagedStarShot.IsNotNullOrEmpty() ? UpdateStarShotData(bmrc_Registrant.CoordinateSystemRegistrationDisplayed.CloneSmart()) : null;
				if(StarShotData != null && StarShotData.Lines.LengthSafe() < 2)
					ProgressStatusRequest("Star shot analysis failed - fewer than two beams found (" + ColorChannel_.DisplayName() + ", " + (UseDarkColor_ ? "dark on bright" : "bright on dark") + " background).");
			}
			catch(Exception exc)
			{
				// Any failure clears the result.
				StarShotData = null;
				ExceptionRequest(GetType().Name + ".UpdateDataNow: Exception determining star shot data.", exc);
			}
		}
		
		private void InvalidateClientControl()
		{
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
		}

		/// <summary>
		/// Samples the circular profiles, pairs the opposite peaks of each beam, fits the beam
		/// lines and derives the isocenter from their intersections.
		/// </summary>
		private StarShotData UpdateStarShotData(CoordinateSystemF cs)
		{
			BitmapColorTranslation bitmapColorTranslation = new BitmapColorTranslationFromColorChannel(ColorChannel_);
			BitmapManaged bmg = BitmapManagedStarShot;
			IBitmap64 bitmap64 = bmg.Bitmap64;
			Rectangle bitmap64_Rectangle = bitmap64.Size.ToRectangle();
			PointF Center = IsoCenter;

			StarShotData ssd = new StarShotData();
			ssd.IsoCenterMachine = Center;
			ssd.CoordinateSystem = cs.CloneSmart();
			ssd.BitmapManagedGuid = bmg.ImageContext.ImageInfo.Id;
			ssd.Color = ColorChannel_;
			ssd.UseDarkColor = UseDarkColor_;
			ssd.BitmapManagedResolutionDpi = bmg.Resolution;
			ssd.BitmapManagedSize = bmg.Size;
			ssd.ProfileStartAngleDeg = ProfileStartAngleDeg_;
			ssd.LineIntersectionMinAngleDeg = LineIntersectionMinAngleDeg_;

			// Largest radius around the isocenter that stays inside the image.
			float RadiusFit = Math.Min(Math.Min(Center.X, bitmap64_Rectangle.Width - Center.X), Math.Min(Center.Y, bitmap64_Rectangle.Height - Center.Y));
			float[] Radius = ProfileRadiusRelative_.Convert(rx => rx * RadiusFit);

			// Circular profiles: the angle runs counter-clockwise on the screen from
			// ProfileStartAngleDeg over a full turn, one sample per pixel of circumference.
			ssd.Profiles = new ArrayLocalMinMax[Radius.Length];
			for(int ic = 0; ic < Radius.Length; ic++)
			{
				int nSamples = Math.Max(360, (int)(2 * Math.PI * Radius[ic]));
				double[] Angle = new double[nSamples];
				double[] Value = new double[nSamples];
				for(int ix = 0; ix < nSamples; ix++)
				{
					Angle[ix] = ProfileStartAngleDeg_ + 360.0 * ix / nSamples;
					PointF pt = CirclePoint(Center, Radius[ic], Angle[ix]);
					PointF pt_bmp64 = cs.FromOrg(pt);
					// The samples are averaged across the circle over the path width, in the radial
					// direction.
					PointF pt_NormalDir = cs.FromOrg(CirclePoint(Center, Radius[ic] + PathRangeWidth_, Angle[ix])).Subtract(pt_bmp64);
					Point pt_bmp64_ = pt_bmp64.ToPoint();
					Value[ix] = bitmap64_Rectangle.Contains(pt_bmp64_) ? new BitmapLineStatistics(bitmap64, pt_bmp64_, pt_NormalDir, false, new [] {bitmapColorTranslation}).ColorStatistics.ToObjectArray()[0].Ave : double.NaN;
				}
				// The circle is closed, so the profile is periodic; an extremum has to be the
				// extreme value within 2° to either side.
				int Window = Math.Max(1, nSamples / 180);
				ssd.Profiles[ic] = new ArrayLocalMinMax(Angle, Value, Window, Window, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, new RangeScalar(ProfileStartAngleDeg_, ProfileStartAngleDeg_ + 360), MinMaxCutoffRelative_);
			}

			// Beams: a beam with the normal angle Normal at the distance d from the circle centre
			// crosses a circle of radius R at Normal ± acos(d / R). Two peaks of the inner circle give
			// Normal and d; of all partners of a peak, the one whose predicted crossings lie closest
			// to the peaks of the other circles belongs to the same beam, and those peaks add their
			// points.
			double[][] PeakAngles = ssd.Profiles.Convert(almx => (UseDarkColor_ ? almx.MinData : almx.MaxData).Convert(mmdx => mmdx.x));
			List<LineF> Lines = new List<LineF>();
			if(PeakAngles.Length > 0)
			{
				double[] Peaks = PeakAngles[0];
				bool[] Used = new bool[Peaks.Length];
				for(int k = 0; k < Peaks.Length; k++)
				{
					if(Used[k]) continue;
					int mBest = -1;
					double MisfitBest = double.MaxValue;
					List<PointF> PointsBest = null;
					for(int m = 0; m < Peaks.Length; m++)
					{
						if(m == k || Used[m]) continue;
						double Half = ((Peaks[m] - Peaks[k]) % 360 + 360) % 360 / 2;
						double Normal = Peaks[k] + Half, Distance = Radius[0] * Math.Cos(Half * Math.PI / 180), Misfit = 0;
						List<PointF> Points = new List<PointF> {CirclePoint(Center, Radius[0], Peaks[k]), CirclePoint(Center, Radius[0], Peaks[m])};
						for(int ic = 1; ic < Radius.Length && Misfit < MisfitBest; ic++)
							foreach(int Sign in new [] {-1, 1})
							{
								double Direction = Normal + Sign * Math.Acos(Distance / Radius[ic]) * 180 / Math.PI;
								int ip = NearestPeak(PeakAngles[ic], Direction, new bool[PeakAngles[ic].Length], -1);
								Misfit += ip >= 0 ? Math.Abs(((PeakAngles[ic][ip] - Direction) % 360 + 540) % 360 - 180) : double.MaxValue;
								if(ip >= 0) Points.Add(CirclePoint(Center, Radius[ic], PeakAngles[ic][ip]));
							}
						if(Misfit < MisfitBest) { MisfitBest = Misfit; mBest = m; PointsBest = Points; }
					}
					if(mBest < 0) continue;
					Used[k] = Used[mBest] = true;
					Lines.Add(FitLine(PointsBest, 2 * Radius.Max()));
				}
			}
			ssd.Lines = Lines.ToArray();

			// Intersections of each pair of beam lines with the angle between them.
			List<PointF> Intersections = new List<PointF>();
			List<float> Angles = new List<float>();
			for(int i = 0; i < Lines.Count; i++)
				for(int j = i + 1; j < Lines.Count; j++)
				{
					PointF di = Lines[i].p2.Subtract(Lines[i].p1), dj = Lines[j].p2.Subtract(Lines[j].p1);
					double Cross = di.X * dj.Y - di.Y * dj.X;
					double Norm = Math.Sqrt(di.X * di.X + di.Y * di.Y) * Math.Sqrt(dj.X * dj.X + dj.Y * dj.Y);
					if(!(Norm > 0) || Math.Abs(Cross) < 1e-9 * Norm) continue;
					PointF d = Lines[j].p1.Subtract(Lines[i].p1);
					double t = (d.X * dj.Y - d.Y * dj.X) / Cross;
					Intersections.Add(new PointF((float)(Lines[i].p1.X + t * di.X), (float)(Lines[i].p1.Y + t * di.Y)));
					Angles.Add((float)(Math.Asin(Math.Min(1, Math.Abs(Cross) / Norm)) * 180 / Math.PI));
				}
			ssd.LineIntersections = Intersections.ToArray();
			ssd.AnglesOfIntersectingLines = Angles.ToArray();

			// The smallest circle enclosing all intersections: its centre is the star shot
			// isocenter and its radius the star shot radius.
			PointF IsoCenterStarShot;
			float RadiusMax;
			MinimumEnclosingCircle(ssd.LineIntersections, out IsoCenterStarShot, out RadiusMax);
			ssd.IsoCenter = IsoCenterStarShot;
			ssd.RadiusMax = RadiusMax;
			float[] Distances = ssd.LineIntersections.Convert(px => (float)Math.Sqrt((px.X - IsoCenterStarShot.X) * (px.X - IsoCenterStarShot.X) + (px.Y - IsoCenterStarShot.Y) * (px.Y - IsoCenterStarShot.Y)));
			ssd.RadiusMin = Distances.Length > 0 ? Distances.Min() : float.NaN;
			ssd.RadiusAve = Distances.Length > 0 ? Distances.Average() : float.NaN;
			ssd.UpdateAngleRestrictedData(LineIntersectionMinAngleDeg_);
			return ssd;
		}

		/// <summary>Point at the angle (degrees, counter-clockwise on screen) on a circle.</summary>
		private static PointF CirclePoint(PointF Center, float Radius, double AngleDeg)
		{
			double a = AngleDeg * Math.PI / 180;
			return new PointF((float)(Center.X + Radius * Math.Cos(a)), (float)(Center.Y - Radius * Math.Sin(a)));
		}

		/// <summary>
		/// Index of the unused peak closest to the angle (compared over full turns), other than
		/// Exclude; -1 if none lies within the pairing tolerance.
		/// </summary>
		private static int NearestPeak(double[] Peaks, double AngleDeg, bool[] Used, int Exclude)
		{
			int Best = -1;
			double BestDistance = BeamPairingToleranceDeg;
			for(int i = 0; i < Peaks.Length; i++)
			{
				if(i == Exclude || Used[i]) continue;
				double Distance = Math.Abs(((Peaks[i] - AngleDeg) % 360 + 540) % 360 - 180);
				if(Distance <= BestDistance) { BestDistance = Distance; Best = i; }
			}
			return Best;
		}

		/// <summary>
		/// Line through the points in the least squares sense of their perpendicular distances,
		/// centred at their centroid with the given length.
		/// </summary>
		private static LineF FitLine(List<PointF> Points, float Length)
		{
			double mx = Points.Average(px => px.X), my = Points.Average(px => px.Y);
			double sxx = Points.Sum(px => (px.X - mx) * (px.X - mx));
			double syy = Points.Sum(px => (px.Y - my) * (px.Y - my));
			double sxy = Points.Sum(px => (px.X - mx) * (px.Y - my));
			// Direction of the largest spread, the principal axis of the points.
			double Theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
			float dx = (float)(0.5 * Length * Math.Cos(Theta)), dy = (float)(0.5 * Length * Math.Sin(Theta));
			return new LineF(new [] {new PointF((float)mx - dx, (float)my - dy), new PointF((float)mx + dx, (float)my + dy)});
		}

		/// <summary>
		/// Smallest circle enclosing all points (incremental construction); NaN without points.
		/// </summary>
		private static void MinimumEnclosingCircle(PointF[] Points, out PointF Center, out float Radius)
		{
			Center = new PointF(float.NaN, float.NaN);
			Radius = float.NaN;
			if(Points.IsNullOrEmpty()) return;
			double cx = Points[0].X, cy = Points[0].Y, r = 0;
			Func<PointF, bool> Outside = px => Math.Sqrt((px.X - cx) * (px.X - cx) + (px.Y - cy) * (px.Y - cy)) > r * (1 + 1e-9) + 1e-9;
			for(int i = 1; i < Points.Length; i++)
			{
				if(!Outside(Points[i])) continue;
				cx = Points[i].X; cy = Points[i].Y; r = 0;
				for(int j = 0; j < i; j++)
				{
					if(!Outside(Points[j])) continue;
					cx = 0.5 * (Points[i].X + Points[j].X); cy = 0.5 * (Points[i].Y + Points[j].Y);
					r = 0.5 * Math.Sqrt((Points[i].X - Points[j].X) * (Points[i].X - Points[j].X) + (Points[i].Y - Points[j].Y) * (Points[i].Y - Points[j].Y));
					for(int k = 0; k < j; k++)
					{
						if(!Outside(Points[k])) continue;
						// Circle through three points.
						double ax = Points[i].X, ay = Points[i].Y, bx = Points[j].X, by = Points[j].Y, qx = Points[k].X, qy = Points[k].Y;
						double dd = 2 * (ax * (by - qy) + bx * (qy - ay) + qx * (ay - by));
						if(Math.Abs(dd) < 1e-12) continue;
						cx = ((ax * ax + ay * ay) * (by - qy) + (bx * bx + by * by) * (qy - ay) + (qx * qx + qy * qy) * (ay - by)) / dd;
						cy = ((ax * ax + ay * ay) * (qx - bx) + (bx * bx + by * by) * (ax - qx) + (qx * qx + qy * qy) * (bx - ax)) / dd;
						r = Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
					}
				}
			}
			Center = new PointF((float)cx, (float)cy);
			Radius = (float)r;
		}
		
		#endregion Updating

		#region GUI
		
		private void UpdateControl()
		{
			if(UpdateControlActive)  return;
			UpdateControlActive		= true;
			
			try
			{
				Size ctrlBtSize = DrawingFormsExtensions.Inflate(BaseControl.ComboBoxItemIconSize.ToSize(), BaseControl.ButtonImagePadding);
				ca_Buttons.Size = new Size(ctrlBtSize.Width * ca_Buttons.ClientControls.Length, ctrlBtSize.Height);
				bmrc_Registrant.Location = ClientRectangle.Location;
				bmrc_Registrant.Size = ClientRectangle.Size;
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".UpdateControl: Exception updating controls size and location.", exc);
			}
			finally
			{
				UpdateControlActive = false;
			}
		}

		private void UpdateControl(object sender, EventArgs args)
		{
			UpdateControl();
		}

		/// <summary>
		/// Draws the beam lines across the image, the beam intersections, the circle of the star
		/// shot radius around the star shot isocenter and the machine isocenter.
		/// </summary>
		private void ClientControl_Paint(Graphics gr)
		{
			try
			{
				StarShotData ssd = this.StarShotData;
				if(ssd != null && BitmapManagedStarShot.IsNotNullOrEmpty() && ClientRectangle.Width > ClientRectangle_WidthMin)
				{
					PointF StretchFactor = this.bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
					RectangleF RectangleDisplay = bmrc_Registrant.CoordinateSystemRegistrationDisplayed.ToOrg(BitmapManagedStarShot.Size.ToSizeF().ToRectangleF().Points()).ToRectangleEnvelope();
					using(Pen drawLine = new Pen(Beam_LineColor, Beam_LineWidth))
						ssd.Lines.Iterate(lx => gr.DrawLine(drawLine, lx.LineAcross(RectangleDisplay).Multiply(StretchFactor)));
					using(Brush drawPoint = new SolidBrush(IsoCenter_Color))
						ssd.LineIntersections.Iterate(px => gr.FillEllipse(drawPoint, px.Multiply(StretchFactor).ToRectangle(new SizeF(3, 3), ContentAlignment.MiddleCenter)));
					using(Pen drawIso = new Pen(IsoCenter_Color, 1))
					{
						if(ssd.RadiusMax > 0)
							gr.DrawEllipse(drawIso, ssd.IsoCenter.ToRectangle(new SizeF(2 * ssd.RadiusMax, 2 * ssd.RadiusMax), ContentAlignment.MiddleCenter).Map(PointF.Empty, StretchFactor));
						PointF Machine = ssd.IsoCenterMachine.Multiply(StretchFactor);
						gr.DrawLine(drawIso, Machine.X - 6, Machine.Y, Machine.X + 6, Machine.Y);
						gr.DrawLine(drawIso, Machine.X, Machine.Y - 6, Machine.X, Machine.Y + 6);
					}
				}
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint: Exception drawing star shot data.", exc);
			}
		}

		#endregion GUI

		#region Events
		
		private void this_Load(object sender, EventArgs e)
		{
			UpdateControl();
		}
		
		/// <summary>
		/// A bitmap that was analysed before gets its result back from its tag; another one is
		/// analysed when its projection is updated.
		/// </summary>
		private void this_BitmapManagedStarShotChanged(object sender, EventArgs e)
		{
			StarShotData = BitmapManagedStarShot != null && BitmapManagedStarShot.Tags[BitmapManagedStarShot_TagID] != null ?
				BitmapManagedStarShot.Tags[BitmapManagedStarShot_TagID] as StarShotData : null;
		}
		
		private void bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked(object sender, EventArgs e)
		{
			UpdateDataNow();
		}

		private void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint(object sender, PaintEventArgs e)
		{
			ClientControl_Paint(e.Graphics);
		}
		
		#endregion Events
	}
}
