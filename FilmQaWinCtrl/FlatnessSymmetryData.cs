/*
 * Extension methods turn each of the four analysis path types into a label, an icon, endpoint
 * coordinates inside a frame and a rotation angle, with a fallback for any other value.
 * FlatnessSymmetryData holds the settings for a flatness and symmetry analysis: the profile array,
 * protocol types checked against their interfaces, normalization, source mode, and per-path bitmap
 * details in ProfilePathInfo entries. Both classes serialize through IRecurSerializable under
 * numeric keys appended to the prefix plus an underscore. SetObjectData reads older class versions
 * by spreading their single set of bitmap fields across new ProfilePathInfo entries. Assigning
 * Profiles raises ProfilesChanged, and RebuiltProfiles and ReduceProfiles both go through that
 * setter.
 */
using System;
using System.Text;
using System.Drawing;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	public static class FlatnessSymmetryAnalysisPathTypesExtensions
	{
		/// <summary>
		/// Gives a lowercase label for each of the four known paths; any other value falls back to
		/// the enum member name.
		/// </summary>
		public static string DisplayName(this FlatnessSymmetryAnalysisPathTypes type)
		{
			switch (type)
			{
				case FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight: return "mid horizontal";
				case FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter: return "center vertical";
				case FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight: return "diagonal top left to bottom right";
				case FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft: return "diagonal top right to bottom left";
				default: return type.ToString();
			}
		}

		/// <summary>
		/// The top-right diagonal has no icon of its own: it reuses the top-left diagonal icon
		/// mirrored with RotateNoneFlipX. Unknown values get the Empty icon at the requested size.
		/// </summary>
		public static Image ToImage(this FlatnessSymmetryAnalysisPathTypes type, IconSize Size)
		{
			switch (type)
			{
				case FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight: return Resources.Icons.PreDef.PathShapeLineFullHorizontal.ToBitmap(Size);
				case FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter: return Resources.Icons.PreDef.PathShapeLineFullVertical.ToBitmap(Size);
				case FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight: return Resources.Icons.PreDef.PathShapeDiagonalNW2SE.ToBitmap(Size);
				case FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft: return Resources.Icons.PreDef.PathShapeDiagonalNW2SE.ToBitmap(Size, RotateFlipType.RotateNoneFlipX);
				default: return Resources.Icons.PreDef.Empty.ToBitmap(Size);
			}
		}

		/// <summary>
		/// sqrt(0.5) ≈ 0.7071 is the cosine and sine of 45°, used to put diagonal endpoints on the
		/// rim of an ellipse inscribed in the frame.
		/// </summary>
		private static readonly float sqrt_05 = (float)Math.Sqrt(.5);

		/// <summary>
		/// Returns the start and end points of the path in Frame's coordinates. Horizontal and
		/// vertical paths run edge to edge through the centre. Diagonals depend on Shape. An
		/// unknown type yields an empty array, so callers must check the length before indexing.
		/// </summary>
		public static PointF[] ToPoints(this FlatnessSymmetryAnalysisPathTypes type, RectangleF Frame, BitmapRegionSelector.Shapes Shape)
		{
			PointF center = Frame.MiddleCenter();
			switch (type)
			{
				case FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight: return new PointF[] { Frame.MiddleLeft(), Frame.MiddleRight() };
				case FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter: return new PointF[] { Frame.TopCenter(), Frame.BottomCenter() };
				case FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight:
					switch (Shape)
					{
						case BitmapRegionSelector.Shapes.Circle:
						case BitmapRegionSelector.Shapes.Ellipse:
							// Each endpoint lies at half an axis times sqrt(0.5) from the centre.
							// For example, a 200 by 100 frame gives dx ≈ 70.7 and dy ≈ 35.4, a
							// point on the inscribed ellipse rather than in the frame corner
							// outside it.
							float dx = .5f * sqrt_05 * Frame.Width, dy = .5f * sqrt_05 * Frame.Height;
							return new PointF[] { new PointF(center.X - dx, center.Y - dy), new PointF(center.X + dx, center.Y + dy) };
						// Rectangles and any other shape use the frame corners directly.
						default: return new PointF[] { Frame.TopLeft(), Frame.BottomRight() };
					}
				case FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft:
					switch (Shape)
					{
						case BitmapRegionSelector.Shapes.Circle:
						case BitmapRegionSelector.Shapes.Ellipse:
							float dx = .5f * sqrt_05 * Frame.Width, dy = .5f * sqrt_05 * Frame.Height;
							// Same offsets with the X sign flipped, so the path starts upper right
							// and ends lower left. This keeps the order of the TopRight,
							// BottomLeft default branch.
							return new PointF[] { new PointF(center.X + dx, center.Y - dy), new PointF(center.X - dx, center.Y + dy) };
						default: return new PointF[] { Frame.TopRight(), Frame.BottomLeft() };
					}
				default: return new PointF[] { };
			}
		}

		/// <summary>
		/// The angle of each path in degrees: horizontal 0, vertical 90, top-left diagonal 45,
		/// top-right diagonal 135. Unknown values give NaN, so any arithmetic on the result also
		/// turns into NaN rather than a plausible angle.
		/// </summary>
		public static float RotationAngleDeg(this FlatnessSymmetryAnalysisPathTypes type)
		{
			switch (type)
			{
				case FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight: return 0.0f;
				case FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter: return 90.0f;
				case FlatnessSymmetryAnalysisPathTypes.TopLeft2BottomRight: return 45.0f;
				case FlatnessSymmetryAnalysisPathTypes.TopRight2BottomLeft: return 135.0f;
				default: return float.NaN;
			}
		}
	}

	/// <summary>
	/// Data to start the auto-analysis for flatness symmetry for real. 
	/// </summary>
	public class FlatnessSymmetryData : IRecurSerializable, ICloneable
	{
		/// <summary>
		/// Written under key 0 and compared in SetObjectData to choose among the layouts of
		/// versions 1 to 4. Keep the two in step when keys change.
		/// </summary>
		private const int ClassVersion = 4;

		/// <summary>
		/// Defaults used by the constructor, and by each protocol setter when it is given null.
		/// </summary>
		public static readonly Type ProtocolTypeFlatnessDefault = typeof(FlatnessSymmetryProfileFlatnessProtocol_AAPM47);
		public static readonly Type ProtocolTypeSymmetryDefault = typeof(FlatnessSymmetryProfileSymmetryProtocol_AAPM47);
		public static readonly Type ProtocolTypePenumbraDefault = typeof(FlatnessSymmetryProfilePenumbraProtocol_AAPM47);

		public static string BitmapManagedNameDefault = "N/A";

		/// <summary>
		/// Offset in isocenter. Consistent with VMS, (+x) to the right; (+y) upwards.
		/// </summary>
		public PointF IsoCenterMachine;

		/// <summary>
		/// Starts as an empty array, but the setter stores null for empty input. After any
		/// assignment the field may therefore be null, which is why other members read it through
		/// LengthSafe.
		/// </summary>
		private FlatnessSymmetryProfile[] Profiles_ = new FlatnessSymmetryProfile[0];

		public FlatnessSymmetryProfile[] Profiles
		{
			get { return Profiles_; }
			set
			{
				// Because empty becomes null, assigning an empty array while the field is already
				// null raises no event. The reference check below also skips the event only when
				// the same array instance is assigned; a new array with equal contents still
				// raises it.
				if (value.LengthSafe() == 0) value = null;
				if (Profiles_ == value) return;
				Profiles_ = value;
				if (ProfilesChanged != null) ProfilesChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raised when setting Profiles. This notifies the GUI to draw new paths in the overlay.
		/// </summary>
		public event EventHandler ProfilesChanged;

		/// <summary>
		/// One entry per profile in profile order, rebuilt on every get.
		/// </summary>
		public FlatnessSymmetryAnalysisPathTypes[] AnalysisPathTypeArray
		{
			get { return Profiles.Convert<FlatnessSymmetryProfile, FlatnessSymmetryAnalysisPathTypes>(fspx => fspx.PathType); }
		}

		public enum SourceModes
		{
			SingleScan,
			DoubleScan90Deg
		}

		/// <summary>
		/// -1 is not a defined member and marks the mode as unset. SetObjectData also assigns it
		/// when reading data older than version 3.
		/// </summary>
		public SourceModes SourceMode = (SourceModes)(-1);

		/// <summary>
		/// Relative descriptor of the size of the first and last regression zone. Used by protocols "AAPM 33", "IEC", "IEC additional", and "ESTRO" for 
		/// flatness calculation and protocols "AAPM 33", "IEC", "IEC additional", and "ESTRO" for for symmetry calculation.
		/// </summary>
		public float BaseLineRegressionPointsRelative = .05f;

		public FlatnessSymmetryProfileNormalizationModes ProfileNormalizationMode = FlatnessSymmetryProfileNormalizationModes.NoneRangeValue;

		/// <summary>
		/// Null is replaced by the default. A type that does not implement the flatness protocol
		/// interface throws, and the stored type stays unchanged. The symmetry and penumbra setters
		/// follow the same rule.
		/// </summary>
		public Type ProtocolTypeFlatness
		{
			get { return ProtocolTypeFlatness_; }
			set
			{
				if (value == null) value = ProtocolTypeFlatnessDefault;
				if (!typeof(IFlatnessSymmetryProfileFlatnessProtocol).IsAssignableFrom(value)) throw new Exception(GetType().Name + ".ProtocolTypeFlatness.set: Type '" + value.Name
								+ "' is not assignable to " + nameof(IFlatnessSymmetryProfileFlatnessProtocol) + ".");
				ProtocolTypeFlatness_ = value;
			}
		}

		public Type ProtocolTypeSymmetry
		{
			get { return ProtocolTypeSymmetry_; }
			set
			{
				if (value == null) value = ProtocolTypeSymmetryDefault;
				if (!typeof(IFlatnessSymmetryProfileSymmetryProtocol).IsAssignableFrom(value))
					throw new Exception(GetType().Name + ".ProtocolTypeSymmetry.set: Type '" + value.Name + "' is not assignable to " + nameof(IFlatnessSymmetryProfileSymmetryProtocol) + ".");
				ProtocolTypeSymmetry_ = value;
			}
		}

		public Type ProtocolTypePenumbra
		{
			get { return ProtocolTypePenumbra_; }
			set
			{
				if (value == null) value = ProtocolTypePenumbraDefault;
				if (!typeof(IFlatnessSymmetryProfilePenumbraProtocol).IsAssignableFrom(value)) throw new Exception(GetType().Name + ".ProtocolTypePenumbra.set: Type '" + value.Name
								+ "' is not assignable to " + nameof(IFlatnessSymmetryProfilePenumbraProtocol) + ".");
				ProtocolTypePenumbra_ = value;
			}
		}

		private Type ProtocolTypeFlatness_;
		private Type ProtocolTypeSymmetry_;
		private Type ProtocolTypePenumbra_;

        #region Fields_ProfileAverage
        /// <summary>
        /// Read back from key 28 for every class version, and copied by value in the copy
        /// constructor.
        /// </summary>
        public System.Drawing.SizeF ProfileAverageCAX_m = new System.Drawing.SizeF(.002f, .002f);
        #endregion

        /// <summary>
        /// Describes one analysis path and the bitmap it was drawn on. Its own version 1 adds the
        /// rotate/flip value under key 19.
        /// </summary>
        public class ProfilePathInfo : IRecurSerializable, ICloneable
		{
			private const int ClassVersion = 1;

			public BitmapPathSelector Path;

			public RectangleF BitmapReferenceFrame;

			public CoordinateSystemF CoordinateSystem;
			public Guid BitmapManagedGuid;
			public IUnitId BitmapManagedUnitId;
			public IRangeScalar BitmapManagedRange;
			public string BitmapManagedName;
			public PointF BitmapManagedResolutionDpi;
			public Size BitmapManagedSize;

			public System.Drawing.RotateFlipType BitmapManaged_RotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipNone;

			public ProfilePathInfo() { }

			/// <summary>
			/// Path, CoordinateSystem and BitmapManagedRange go through CloneSmart. The unit id
			/// reference and the value fields are assigned directly, so both copies share the same
			/// unit id object.
			/// </summary>
			public ProfilePathInfo(ProfilePathInfo From)
			{
				Path = From.Path.CloneSmart();
				CoordinateSystem = From.CoordinateSystem.CloneSmart<CoordinateSystemF>();
				BitmapManagedRange = From.BitmapManagedRange.CloneSmart<IRangeScalar>();
				BitmapManagedUnitId = From.BitmapManagedUnitId;
				BitmapReferenceFrame = From.BitmapReferenceFrame;
				BitmapManagedGuid = From.BitmapManagedGuid;
				BitmapManagedName = From.BitmapManagedName;
				BitmapManagedResolutionDpi = From.BitmapManagedResolutionDpi;
				BitmapManagedSize = From.BitmapManagedSize;
				BitmapManaged_RotateFlipType = From.BitmapManaged_RotateFlipType;
			}

			#region IRecurSerializable Members

			/// <summary>
			/// Keys 10 to 19 must match the keys read in SetObjectData.
			/// </summary>
			public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
				prefix += "_";
				info.AddValue(prefix + 0, ClassVersion);
				info.AddValue(prefix + 10, Path);
				info.AddValue(prefix + 11, CoordinateSystem);
				RecurSerializableDrawing.AddPointF(info, prefix + 12, BitmapManagedResolutionDpi);
				RecurSerializableDrawing.AddSize(info, prefix + 13, BitmapManagedSize);
				RecurSerializableDrawing.AddRectangleF(info, prefix + 14, BitmapReferenceFrame);
				info.AddValue(prefix + 15, BitmapManagedName);
				info.AddUnitId(prefix + 16, BitmapManagedUnitId);
				info.AddValue(prefix + 17, BitmapManagedRange);
				info.AddValue(prefix + 18, BitmapManagedGuid);
				info.AddValue(prefix + 19, (int)BitmapManaged_RotateFlipType);
			}

			public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
				prefix += "_";
				int Version = info.GetInt32(prefix + 0);
				Path = info.GetValue<BitmapPathSelector>(prefix + 10);
				CoordinateSystem = info.GetValue<CoordinateSystemF>(prefix + 11);
				BitmapManagedResolutionDpi = RecurSerializableDrawing.GetPointF(info, prefix + 12);
				BitmapManagedSize = RecurSerializableDrawing.GetSize(info, prefix + 13);
				BitmapReferenceFrame = RecurSerializableDrawing.GetRectangleF(info, prefix + 14);
				BitmapManagedName = info.GetString(prefix + 15);
				BitmapManagedUnitId = info.GetValue<IUnitId>(prefix + 16).ToPreDef(false);
				BitmapManagedRange = info.GetValue<IRangeScalar>(prefix + 17);
				BitmapManagedGuid = info.GetValue<Guid>(prefix + 18);
				// Version 0 data has no key 19, so the value 0, RotateNoneFlipNone, is used.
				BitmapManaged_RotateFlipType = (RotateFlipType)(Version >= 1 ? info.GetInt32(prefix + 19) : 0);
			}
			#endregion

			#region ICloneable Members

			/// <summary>
			/// Calls copy ctor
			/// </summary>
			public virtual object Clone() { return new ProfilePathInfo(this); }
			#endregion
		}

		public ProfilePathInfo[] ProfilePath;

		public ColorChannel Color;
		public bool UseDarkColor;

		public bool UseDarkColorAutodetect;

		#region ctors
		/// <summary>
		/// Assigns through the setters so the protocol fields hold the defaults. Profiles stays an
		/// empty array and ProfilePath stays null.
		/// </summary>
		public FlatnessSymmetryData()
		{
			ProtocolTypeFlatness = ProtocolTypeFlatnessDefault;
			ProtocolTypeSymmetry = ProtocolTypeSymmetryDefault;
			ProtocolTypePenumbra = ProtocolTypePenumbraDefault;
		}

		/// <summary>
		/// Profiles is set through its setter, but the new object has no ProfilesChanged
		/// subscribers yet, so any event raised here reaches no handler.
		/// </summary>
		public FlatnessSymmetryData(FlatnessSymmetryData From)
		{
			IsoCenterMachine = From.IsoCenterMachine.Clone();
			Profiles = From.Profiles.CloneArray<FlatnessSymmetryProfile>();
			ProfilePath = From.ProfilePath.CloneArray<ProfilePathInfo>();
			SourceMode = From.SourceMode;
			Color = From.Color;
			UseDarkColor = From.UseDarkColor;
			UseDarkColorAutodetect = From.UseDarkColorAutodetect;
			BaseLineRegressionPointsRelative = From.BaseLineRegressionPointsRelative;
			ProfileNormalizationMode = From.ProfileNormalizationMode;
			ProtocolTypeFlatness = From.ProtocolTypeFlatness;
			ProtocolTypeSymmetry = From.ProtocolTypeSymmetry;
			ProtocolTypePenumbra = From.ProtocolTypePenumbra;
			ProfileAverageCAX_m = From.ProfileAverageCAX_m;
		}
		#endregion

		#region IRecurSerializable Members

		/// <summary>
		/// Version 4 does not write keys 14, 15, 19 to 22, 29 or 30; that per-bitmap data now lives
		/// in the ProfilePathInfo array under key 12. SetObjectData reads those keys only for older
		/// data.
		/// </summary>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			info.AddValue(prefix + 0, ClassVersion);
			RecurSerializableDrawing.AddPointF(info, prefix + 11, IsoCenterMachine);
			info.AddValue(prefix + 12, ProfilePath);
			info.AddValue(prefix + 13, Profiles);
			info.AddValue(prefix + 16, (int)Color);
			info.AddValue(prefix + 17, UseDarkColor);
			info.AddValue(prefix + 18, UseDarkColorAutodetect);
			info.AddValue(prefix + 23, BaseLineRegressionPointsRelative);
			info.AddValue(prefix + 24, (int)ProfileNormalizationMode);
			info.AddValue(prefix + 25, ProtocolTypeFlatness);
			info.AddValue(prefix + 26, ProtocolTypeSymmetry);
			info.AddValue(prefix + 27, ProtocolTypePenumbra);
            RecurSerializableDrawing.AddSizeF(info, prefix + 28, ProfileAverageCAX_m);
            info.AddValue(prefix + 31, (int)SourceMode);
		}

		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			int Version = info.GetInt32(prefix + 0);
			IsoCenterMachine = RecurSerializableDrawing.GetPointF(info, prefix + 11);
			// Version 4 layout: paths with their bitmap data arrive as a ProfilePathInfo array.
			if (Version >= 4)
			{
				ProfilePath = info.GetValue<ProfilePathInfo[]>(prefix + 12);
				Profiles = info.GetValue<FlatnessSymmetryProfile[]>(prefix + 13);
				Color = (ColorChannel)info.GetInt32(prefix + 16);
				UseDarkColor = info.GetBoolean(prefix + 17);
				UseDarkColorAutodetect = info.GetBoolean(prefix + 18);
			}
			else
			{
				// Layout before version 4: key 12 held bare path selectors, and the bitmap details
				// sat under separate keys. They are collected into locals and combined below.
				BitmapPathSelector[] _ProfilePath = info.GetValue<BitmapPathSelector[]>(prefix + 12);
				Profiles = info.GetValue<FlatnessSymmetryProfile[]>(prefix + 13);
				CoordinateSystemF _CoordinateSystem = info.GetValue<CoordinateSystemF>(prefix + 14);
				// Version 3 stored one guid string per path. Earlier versions stored a single guid
				// string.
				Guid[] _BitmapManagedGuid = Version >= 3 ? info.GetValue<string[]>(prefix + 15).Convert<string, Guid>(sx => new Guid(sx)) : new Guid[] { new Guid(info.GetString(prefix + 15)) };
				Color = (ColorChannel)info.GetInt32(prefix + 16);
				UseDarkColor = info.GetBoolean(prefix + 17);
				UseDarkColorAutodetect = info.GetBoolean(prefix + 18);
				PointF _BitmapManagedResolutionDpi = RecurSerializableDrawing.GetPointF(info, prefix + 19);
				Size _BitmapManagedSize = RecurSerializableDrawing.GetSize(info, prefix + 20);
				RectangleF _BitmapReferenceFrame = RecurSerializableDrawing.GetRectangleF(info, prefix + 21);
				String _BitmapManagedName = info.GetString(prefix + 22);

				// unknown. Will be read later and apply to the array
				IUnitId _BitmapManagedUnitId = UnitId.ColorChannel;
				IRangeScalar _BitmapManagedRange = RangeScalar.Zero2One;

				// Builds one ProfilePathInfo per path. When the guid array is shorter than the
				// path array, the index falls back to 0; for example, version 2 data with three
				// paths and one guid gives all three the same guid. All entries share one
				// CoordinateSystem instance.
				ProfilePath = new ProfilePathInfo[_ProfilePath.LengthSafe()].Assign(ix => new ProfilePathInfo
				{
					Path = _ProfilePath[ix],
					CoordinateSystem = _CoordinateSystem,
					BitmapManagedGuid = _BitmapManagedGuid[_BitmapManagedGuid.IndexValid(ix) ? ix : 0],
					BitmapManagedResolutionDpi = _BitmapManagedResolutionDpi,
					BitmapManagedSize = _BitmapManagedSize,
					BitmapReferenceFrame = _BitmapReferenceFrame,
					BitmapManagedName = _BitmapManagedName,

					BitmapManagedUnitId = _BitmapManagedUnitId,
					BitmapManagedRange = _BitmapManagedRange,
				});
			}
			// Keys 23 to 28 have the same meaning in every version.
			BaseLineRegressionPointsRelative = info.GetSingle(prefix + 23);
			ProfileNormalizationMode = (FlatnessSymmetryProfileNormalizationModes)info.GetInt32(prefix + 24);
			ProtocolTypeFlatness = info.GetValue<Type>(prefix + 25);
			ProtocolTypeSymmetry = info.GetValue<Type>(prefix + 26);
			ProtocolTypePenumbra = info.GetValue<Type>(prefix + 27);
            ProfileAverageCAX_m = RecurSerializableDrawing.GetSizeF(info, prefix + 28);
            // Version 1 wrote two SizeF values under keys 29 and 30. They are read here and
            // discarded.
            if (Version == 1)
            {
				RecurSerializableDrawing.GetSizeF(info, prefix + 29);
				RecurSerializableDrawing.GetSizeF(info, prefix + 30);
			}

			// Versions 2 and 3 stored the unit id and range under keys 29 and 30. They replace the
			// placeholders on every path; version 1 data keeps the ColorChannel and Zero2One
			// placeholders.
			if (Version >= 2 && Version < 4)
			{
				IUnitId BitmapManagedUnitId = info.GetValue<IUnitId>(prefix + 29).ToPreDef(false);
				IRangeScalar BitmapManagedRange = info.GetValue<IRangeScalar>(prefix + 30);
				ProfilePath.Iterate(ppix =>
				{
					ppix.BitmapManagedUnitId = BitmapManagedUnitId;
					ppix.BitmapManagedRange = BitmapManagedRange;
				});
			}
			// Data older than version 3 has no key 31, so the unset marker -1 is used.
			SourceMode = (SourceModes)(Version >= 3 ? info.GetInt32(prefix + 31) : -1);
		}
		#endregion

		/// <summary>
		/// Shows "N/A" for the coordinate system when there are no paths.
		/// </summary>
		public override string ToString()
		{
			return "Profiles=" + Profiles.LengthSafe() + ".CoordinateSystem[0]=" + (ProfilePath.LengthSafe() > 0 ? ProfilePath[0].CoordinateSystem.ToString() : "N/A");
		}

		#region ICloneable Members
		public virtual object Clone() { return new FlatnessSymmetryData(this); }
		#endregion

		/// <summary>
		/// Recalculate the profiles, e.g. if anything was changed during rescaling, such as normalization mode. Raise event "ProfilesChanged".
		/// </summary>
		public void RebuiltProfiles()
		{
			// With no profiles it returns without raising ProfilesChanged.
			if (Profiles.LengthSafe() == 0) return;
			// Builds each new profile from the old one's x, y, Y_CAX and path type, passing this
			// object so the profile is built against its current settings. Resolution and
			// isocenter offset are copied across afterwards.
			FlatnessSymmetryProfile[] newProfiles = new FlatnessSymmetryProfile[Profiles.Length].Assign(ix =>
				new FlatnessSymmetryProfile(Profiles[ix].x, Profiles[ix].y, Profiles[ix].Y_CAX, Profiles[ix].PathType, this)
				{
					ResolutionDpi = Profiles[ix].ResolutionDpi,
					OffsetCenterToIsoCenterMachine = Profiles[ix].OffsetCenterToIsoCenterMachine
				}
			);
			// Always a new array reference, so the setter raises ProfilesChanged.
			Profiles = newProfiles;
		}

        /// <summary>
        /// Clone this FlatnessSymmetryData object, but leave only profiles that have specified indices. Public for unit tests.
        /// </summary>
        /// <param name="ProfileIndex">the indices of profiles that shall be preserved</param>
        /// <returns>new object with reduced profiles</returns>
        public FlatnessSymmetryData ReduceProfiles(params int[] ProfileIndex)
        {
            // Works on a copy, so this object's Profiles and its subscribers are untouched.
            // ProfilePath is copied whole and is not reduced to the kept indices.
            FlatnessSymmetryData fsd = new FlatnessSymmetryData(this);
            fsd.Profiles = fsd.Profiles.Filter(ProfileIndex);
            return fsd;
        }
    }
}
