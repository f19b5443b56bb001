/*
 * Holds the result of a picket fence film analysis: the fitted strip lines, their detected points,
 * the spacings at the isocenter, the profiles, and the MLC leaf layout used to place leaves on the
 * image. Image metadata comes from the attached BitmapManaged when one is set, and otherwise from
 * values saved in backing fields, so the data stays usable after loading without the image.
 * GetObjectData and SetObjectData use the same numbered keys under a prefix, and SetObjectData
 * branches on the stored version to accept older layouts. The leaf members convert leaf widths in
 * metres to pixels and centre the leaf bank on the isocenter's Y.
 */
using System;
using System.Drawing;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl {
    public class PicketFenceData : IRecurSerializable, ICloneable {
        /// <summary>
        /// Written under key 0; SetObjectData compares the stored value against 1, 2, 3 and 5 to
        /// decide which later keys exist.
        /// </summary>
        const int ClassVersion = 5;
        public static string BitmapManagedNameDefault = "N/A";
        //
        public PointF IsoCenterMachine;
        public LineF[] Lines;
        public PointF[][] LinePointsDetected; // avoid dependence on ArrayEdgeDetectInPolynomial
        public float[] LineDistanceAtIsoCenter;
        public ArrayLocalMinMax[] Profiles;
        public BitmapPathSelector[] ProfilePath;
        public RectangleF BitmapReferenceFrame;
        public CoordinateSystemF CoordinateSystem;
        public ColorChannel Color;
        public bool UseDarkColor;
        //
        private MlcData MlcData_ = MlcData_None.New;
        private Guid BitmapManagedGuid_ = Guid.Empty;
        private string BitmapManagedName_ = BitmapManagedNameDefault;
        private PointF BitmapManagedResolutionDpi_ = PointF.Empty;
        private Size BitmapManagedSize_ = Size.Empty;
        private BitmapManaged BitmapManaged_;

        public MlcData MlcData {
            get { return MlcData_; }
            set {
                // A null value is replaced by a fresh placeholder, so readers never see null. The
                // event fires on every assignment, even when the value is unchanged.
                if (value == null)
                    value = MlcData_None.New;
                MlcData_ = value;
                MlcDataChanged?.Invoke(this, EventArgs.Empty);
            }
        }// MlcData
        public event EventHandler MlcDataChanged;

        // use these to avoid dependence on imaging and save absolute dimensions even when scaling is changed
        public Guid BitmapManagedGuid {
            // An attached bitmap takes precedence, and the backing field is returned only when no
            // bitmap is attached. A value set while a bitmap is attached shows up only after
            // BitmapManaged is set to null.
            get { return BitmapManaged_ != null ? BitmapManaged_.ImageContext.ImageInfo.Id : BitmapManagedGuid_; }
            set { BitmapManagedGuid_ = value; }
        }
        public string BitmapManagedName {
            get { return BitmapManaged_ != null ? BitmapManaged_.Name : BitmapManagedName_; }
            set { BitmapManagedName_ = value; }
        }
        public PointF BitmapManagedResolutionDpi {
            get { return BitmapManaged_ != null ? BitmapManaged_.Resolution : BitmapManagedResolutionDpi_; }
            set { BitmapManagedResolutionDpi_ = value; }
        }
        public Size BitmapManagedSize {
            get { return BitmapManaged_ != null ? BitmapManaged_.Size : BitmapManagedSize_; }
            set { BitmapManagedSize_ = value; }
        }

        public BitmapManaged BitmapManaged {
            get { return BitmapManaged_; }
            set {
                BitmapManaged_ = value;
                // Clears the saved name, GUID and resolution because the bitmap now supplies them.
                // The saved size is left as it is, and assigning null keeps all saved values.
                if (value != null) { // overwrite saved data with new data
                    BitmapManagedResolutionDpi_ = PointF.Empty;
                    BitmapManagedName_ = BitmapManagedNameDefault;
                    BitmapManagedGuid_ = Guid.Empty;
                } // if
            }
        } // BitmapManaged

        public PicketFenceData() {
        } // c'tor

        /// <summary>
        /// Deep-copies the analysis arrays but not the bitmap. The GUID, name, resolution and size
        /// are read through the getters, so the copy keeps a snapshot of From's bitmap metadata in
        /// its backing fields and has no BitmapManaged attached.
        /// </summary>
        public PicketFenceData(PicketFenceData From) {
            IsoCenterMachine = From.IsoCenterMachine.Clone();
            Lines = From.Lines.CloneArray();
            LinePointsDetected = From.LinePointsDetected.CloneSmart().Assign(ix => From.LinePointsDetected[ix].ClonePoints());
            LineDistanceAtIsoCenter = From.LineDistanceAtIsoCenter.CloneSmart();
            Profiles = From.Profiles.CloneArray();
            ProfilePath = From.ProfilePath.CloneArray();
            BitmapReferenceFrame = From.BitmapReferenceFrame;
            CoordinateSystem = From.CoordinateSystem.CloneSmart();
            BitmapManagedGuid = From.BitmapManagedGuid;
            BitmapManagedName = From.BitmapManagedName;
            Color = From.Color;
            UseDarkColor = From.UseDarkColor;
            BitmapManagedResolutionDpi = From.BitmapManagedResolutionDpi.Clone();
            BitmapManagedSize = From.BitmapManagedSize.Clone();
            MlcData = From.MlcData.CloneSmart();
        } // copy c'tor

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            // Every key is the prefix, an underscore and a fixed number. SetObjectData reads the
            // same numbers, so changing the numbering breaks existing saved data.
            prefix += "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 9.ToString(), BitmapManaged);
            info.AddPointF(prefix + 10.ToString(), IsoCenterMachine);
            info.AddValue(prefix + 11.ToString(), ProfilePath);
            // Each line is stored as its two endpoints in one flat array, p1 then p2 for each
            // line; SetObjectData regroups the pairs into lines.
            info.AddPointFArr(prefix + 12.ToString(), Lines.Convert(lx => new[] { lx.p1, lx.p2 }).Merge());
            info.AddValue(prefix + 13.ToString(), Profiles);
            info.AddValue(prefix + 14.ToString(), CoordinateSystem);
            info.AddValue(prefix + 15.ToString(), BitmapManagedGuid.ToString());
            info.AddValue(prefix + 16.ToString(), (int)Color);
            info.AddValue(prefix + 17.ToString(), UseDarkColor);
            info.AddPointF(prefix + 18.ToString(), BitmapManagedResolutionDpi);
            info.AddSize(prefix + 20.ToString(), BitmapManagedSize);
            info.AddValue(prefix + 21.ToString(), LineDistanceAtIsoCenter);
            // The point count for each line goes under key 22 and all the points merged go under
            // key 23. For example, lines with 3 and 2 points give counts [3,2] and five points,
            // which SetObjectData splits back at those counts.
            info.AddValue(prefix + 22.ToString(), LinePointsDetected.Convert(px => px.LengthSafe()));
            info.AddPointFArr(prefix + 23.ToString(), LinePointsDetected.Merge());
            info.AddRectangleF(prefix + 24.ToString(), BitmapReferenceFrame);
            info.AddValue(prefix + 25.ToString(), BitmapManagedName);
            info.AddValue(prefix + 26.ToString(), MlcData);
        } // GetObjectData

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            var ClassVersion = info.GetInt32(prefix + 0.ToString());
            // Set before the GUID, name and resolution below, because a non-null bitmap clears
            // those backing fields; in the opposite order the restored values would be wiped.
            // Versions below 5 have no stored bitmap.
            BitmapManaged = ClassVersion >= 5 ? info.GetValue<BitmapManaged>(prefix + 9.ToString()) : null;
            IsoCenterMachine = info.GetPointF(prefix + 10.ToString());
            ProfilePath = info.GetValue(prefix + 11.ToString(), typeof(BitmapPathSelector[])) as BitmapPathSelector[];
            var LinePoints = info.GetPointFArr(prefix + 12.ToString());
            // Mirrors key 12 in GetObjectData: the flat endpoint array is cut into pairs and each
            // pair becomes one LineF. A missing array leaves Lines null.
            Lines = LinePoints != null ? LinePoints.Split(-1, 2, true).Convert(px => new LineF(new[] { px[0], px[1] })) : null;
            Profiles = info.GetValue(prefix + 13.ToString(), typeof(ArrayLocalMinMax[])) as ArrayLocalMinMax[];
            CoordinateSystem = info.GetValue(prefix + 14.ToString(), typeof(CoordinateSystemF)) as CoordinateSystemF;
            BitmapManagedGuid = new Guid(info.GetString(prefix + 15.ToString()));
            Color = (ColorChannel)info.GetInt32(prefix + 16.ToString());
            UseDarkColor = info.GetBoolean(prefix + 17.ToString());
            BitmapManagedResolutionDpi = info.GetPointF(prefix + 18.ToString());
            BitmapManagedSize = info.GetSize(prefix + 20.ToString());
            LineDistanceAtIsoCenter = info.GetValue(prefix + 21.ToString(), typeof(float[])) as float[];
            var LinePointsDetectedCounts = info.GetValue(prefix + 22.ToString(), typeof(int[])) as int[];
            var LinePointsDetected_all = info.GetPointFArr(prefix + 23.ToString());
            LinePointsDetected = LinePointsDetected_all.Split(LinePointsDetectedCounts);
            // From version 2 on, key 24 holds the reference frame. Older data keeps a path
            // selector there, which is read and thrown away, and the frame is left empty.
            if (ClassVersion >= 2)
                BitmapReferenceFrame = info.GetRectangleF(prefix + 24.ToString());
            else {
                info.GetValue(prefix + 24.ToString(), typeof(BitmapPathSelector));
                BitmapReferenceFrame = RectangleF.Empty;
            }
            if (ClassVersion >= 1)
                BitmapManagedName = info.GetString(prefix + 25.ToString());
            else
                BitmapManagedName = BitmapManagedNameDefault;
            // Data older than version 3 carries no MLC layout, so the placeholder is used.
            if (ClassVersion >= 3)
                MlcData = info.GetValue(prefix + 26.ToString(), typeof(MlcData)) as MlcData;
            else
                MlcData = MlcData_None.New;
        } // SetObjectData

        public override string ToString() => string.Format("Lines={0}.Profiles={1}.CoordinateSystem={2}", Lines.LengthSafe(), Profiles.LengthSafe(), CoordinateSystem);

        public object Clone() => new PicketFenceData(this);

        public ArrayStatistics LinesDistanceStatisticsAtIsoCenter() => LineDistanceAtIsoCenter.Statistics(fx => fx);

        public ArrayStatistics LinesDistanceStatistics(float Location_y_pix) => LineDistanceAt(Location_y_pix).Statistics(fx => fx);

        /// <summary>
        /// Finds each line's x at the given image row and returns the gaps between neighbours, so n
        /// lines give n-1 values. For example, x values 10, 30 and 52 give [20, 22]. Lines must
        /// hold at least one line, because the result size is Lines.Length-1.
        /// </summary>
        public float[] LineDistanceAt(float Location_y_pix) {
            var DistanceX = Lines.Convert(lx => lx.XfromY(Location_y_pix));
            var Diff = new float[DistanceX.Length - 1];
            for (var ix = 0; ix < Diff.Length; ix++)
                Diff[ix] = DistanceX[ix + 1] - DistanceX[ix];
            return Diff;
        }

        /// <summary>
        /// based on leaf widths
        /// </summary>
        public RangeScalar<int> LeafIndexRange {
            get {
                // Needs valid MLC data, a regular isocenter, a positive resolution and a regular
                // reference frame, and returns null otherwise. The other leaf members use the same
                // guard.
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                // Each leaf width in metres becomes pixels, using the vertical resolution and the
                // frame's Y range.
                var dLeafWidth_pix = MlcData.LeafWidth_m.Convert(dx => AxisUnitModes.Length_m.FromAxisUnitValue(dx, BitmapManagedResolutionDpi.Y, BitmapReferenceFrame.RangeY()));
                var SumW = dLeafWidth_pix.ToSum();
                // The leaf bank is centred on the isocenter, so Y0 starts at the isocenter's Y
                // minus half the total width and moves on by one leaf at a time.
                var Y0 = IsoCenterMachine.Y - 0.5 * SumW;
                var n = MlcData.LeafWidth_Length;
                var p = -1;
                var q = -1;
                // p becomes the first leaf whose top edge is at or past the frame Top, and q the
                // last leaf whose bottom edge is at or before the frame Bottom. Example: isocenter
                // Y 100, four 10 px leaves, frame 85 to 115. Y0 starts at 80, so leaf 0 starts
                // before 85. Leaf 1 starts at 90, so p = 1. Leaf 2 ends at 110, so q = 2. Leaf 3
                // ends at 120, past 115, so the result is 1 to 2.
                for (var ix = 0; ix < n; ix++) {
                    if (p < 0 && Y0 >= BitmapReferenceFrame.Top)
                        p = ix;
                    Y0 += dLeafWidth_pix[ix];
                    if (Y0 <= BitmapReferenceFrame.Bottom)
                        q = ix;
                } // for ix
                // No leaf starts inside the frame, so there is no range.
                if (p < 0)
                    return null;
                return new RangeScalar<int>(p, q);
            }
        }
        /// <summary>
        /// Returns the pixel span of one leaf: from the bank's top edge plus the widths of all
        /// earlier leaves, to that point plus this leaf's width. In the example above, leaf 2 spans
        /// 100 to 110. An index outside the leaf list gives null.
        /// </summary>
        public RangeScalar<float> LeafRange_pix(int LeafIndex) {
            if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive() && BitmapReferenceFrame.IsRegular() && LeafIndex >= 0 && LeafIndex < MlcData.LeafWidth_Length))
                return null;
            double ResolutionDpi = BitmapManagedResolutionDpi.Y;
            Basics.IRangeScalar RangeY = BitmapReferenceFrame.RangeY();
            var dLeafWidth_pix = MlcData.LeafWidth_m.Convert(dx => AxisUnitModes.Length_m.FromAxisUnitValue(dx, ResolutionDpi, RangeY));
            var SumW = dLeafWidth_pix.ToSum();
            var Y0 = IsoCenterMachine.Y - 0.5 * SumW;
            for (var ix = 0; ix < LeafIndex; ix++)
                Y0 += dLeafWidth_pix[ix];
            return new RangeScalar<float>(Y0.ToFloat(), (Y0 + dLeafWidth_pix[LeafIndex]).ToFloat());
        } // LeafRange_pix
        public float[] LeafTop_pix {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                double ResolutionDpi = BitmapManagedResolutionDpi.Y;
                Basics.IRangeScalar RangeY = BitmapReferenceFrame.RangeY();
                // The total width is converted in one step rather than by adding up the per-leaf
                // pixel widths.
                var dLeafWidthTotal_pix = AxisUnitModes.Length_m.FromAxisUnitValue(MlcData.LeafWidthTotal_m, ResolutionDpi, RangeY).ToFloat();
                const double Y0 = 0.0;
                var TopOutside_pix = IsoCenterMachine.Y - 0.5 * dLeafWidthTotal_pix - Y0;
                // Each leaf's top offset in metres is converted to pixels and added to the bank's
                // outer top edge.
                return MlcData.LeafTop_m.Convert(dx => (TopOutside_pix + AxisUnitModes.Length_m.FromAxisUnitValue(dx, ResolutionDpi, RangeY)).ToFloat());
            } // get
        } // LeafTop_pix
        public float[] LeafTop_m {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                // The same layout in metres: the isocenter is converted to length first, and the
                // leaf offsets are added with no pixel conversion, though the guard still requires
                // a regular pixel frame.
                double TopOutside_m = IsoCenterMachine_m.Y - 0.5 * MlcData.LeafWidthTotal_m;
                return MlcData.LeafTop_m.Convert(dx => (TopOutside_m + dx).ToFloat());
            } // get
        } // LeafTop_m
        /// <summary>
        /// Converts the pixel isocenter using the bitmap resolution; it has no guard of its own.
        /// </summary>
        public PointF IsoCenterMachine_m => IsoCenterMachine.ToLength(BitmapManagedResolutionDpi);
        public float[] LeafCenter_pix {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                double ResolutionDpi = BitmapManagedResolutionDpi.Y;
                // Unlike the top and bottom members, this conversion passes RangeScalar.Null
                // instead of the frame's Y range.
                var dLeafWidthTotal_pix = AxisUnitModes.Length_m.FromAxisUnitValue(MlcData.LeafWidthTotal_m, ResolutionDpi, RangeScalar.Null).ToFloat();
                const double Y0 = 0.0;
                var TopOutside_pix = IsoCenterMachine.Y - 0.5 * dLeafWidthTotal_pix - Y0;
                var LeafTop_pix = MlcData.LeafCenter_m.Convert(dx => (TopOutside_pix + AxisUnitModes.Length_m.FromAxisUnitValue(dx, ResolutionDpi, RangeScalar.Null)).ToFloat());
                return LeafTop_pix;
            } // get
        } // LeafCenter_pix
        public float[] LeafCenter_m {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                double TopOutside_m = IsoCenterMachine_m.Y - 0.5 * MlcData.LeafWidthTotal_m;
                return MlcData.LeafCenter_m.Convert(dx => (TopOutside_m + dx).ToFloat());
            } // get
        } // LeafCenter_m
        public float[] LeafBottom_pix {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                var dLeafWidthTotal_pix = AxisUnitModes.Length_m.FromAxisUnitValue(MlcData.LeafWidthTotal_m, BitmapManagedResolutionDpi.Y, BitmapReferenceFrame.RangeY()).ToFloat();
                const double Y0 = 0.0;
                var TopOutside_pix = IsoCenterMachine.Y - 0.5 * dLeafWidthTotal_pix - Y0;
                return MlcData.LeafBottom_m.Convert(dx => (TopOutside_pix + AxisUnitModes.Length_m.FromAxisUnitValue(dx, BitmapManagedResolutionDpi.Y, BitmapReferenceFrame.RangeY())).ToFloat());
            } // get
        } // LeafBottom_pix
        public float[] LeafBottom_m {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                double TopOutside_m = IsoCenterMachine_m.Y - 0.5 * MlcData.LeafWidthTotal_m;
                return MlcData.LeafBottom_m.Convert(dx => (TopOutside_m + dx).ToFloat());
            } // get
        } // LeafBottom_m
        public RangeScalar<float> LeafRangeTotal_pix {
            get {
                if (!(MlcData.IsNotNullAndValid() && IsoCenterMachine.IsRegular() && BitmapManagedResolutionDpi.IsRegularAndPositive()) || !BitmapReferenceFrame.IsRegular())
                    return null;
                var dLeafWidthTotal_pix = AxisUnitModes.Length_m.FromAxisUnitValue(MlcData.LeafWidthTotal_m, BitmapManagedResolutionDpi.Y, BitmapReferenceFrame.RangeY()).ToFloat();
                // Spans the whole leaf bank, with half the total width on each side of the
                // isocenter's Y.
                return new RangeScalar<float>(IsoCenterMachine.Y - 0.5f * dLeafWidthTotal_pix, IsoCenterMachine.Y + 0.5f * dLeafWidthTotal_pix);
            } // get
        } // LeafRangeTotal_pix
    } // class PicketFenceData
} // namespace FilmQaWinCtrl
