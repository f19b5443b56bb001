/*
 * Holds the results of a star-shot film analysis: the detected lines, where they cross, radius
 * figures about an isocentre, pixel profiles, and the bitmap settings the results came from. A
 * subset of intersections is derived on demand by filtering on crossing angle.
 * UpdateAngleRestrictedData stores a threshold and recomputes the angle-restricted centroid,
 * fitted centre and radius figures from that subset. GetObjectData and SetObjectData write and
 * read every field under numbered keys joined to a prefix. A stored class version lets older
 * records load with defaults. AnglesOfIntersectingLines is read by index alongside
 * LineIntersections, so the two arrays must stay the same length.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using System;
using System.Drawing;

namespace FilmQaWinCtrl
{
    public class StarShotData : IRecurSerializable
    {
        /// <summary>
        /// Written under key 0 and read back to decide which later keys exist: 19 to 24 need
        /// version 2, 25 and 26 need version 3, 27 needs version 4, and the line enable flags need
        /// version 5; a new key needs a higher value and a matching gate in SetObjectData.
        /// </summary>
        const int ClassVersion = 5;

        /// <summary>
        /// Also applied by SetObjectData when a record older than version 4 is read.
        /// </summary>
        const float ProfileStartAngleDeg_Default = 90;

        public PointF IsoCenterMachine;
        public PointF IsoCenter;
        public float RadiusMin;
        public float RadiusMax;
        public float RadiusAve;
        public PointF AngleRestrictedLineIntersectionsCentroid;
        public float AngleRestrictedRadiusMin;
        public float AngleRestrictedRadiusMax;
        public float AngleRestrictedRadiusAve;
        public PointF AngleRestrictedIsoCenter;

        public LineF[] Lines;
        public PointF[] LineIntersections;
        /// <summary>
        /// Threshold for the angle filter: an intersection is kept only when the absolute value of
        /// its angle is strictly greater than this.
        /// </summary>
        public float LineIntersectionMinAngleDeg;
        public float ProfileStartAngleDeg = ProfileStartAngleDeg_Default;
        /// <summary>
        /// One angle per entry of LineIntersections, at the same index.
        /// </summary>
        public float[] AnglesOfIntersectingLines;

        // Longitudinal and transverse pixel profiles.
        public ArrayLocalMinMax[] Profiles;

        // Longitudinal and transverse pixel profiles propgate bitmap paths.
        public BitmapPathSelector[] ProfilePath;

        public CoordinateSystemF CoordinateSystem;
        public Guid BitmapManagedGuid;
        public ColorChannel Color;
        public bool UseDarkColor;
        public PointF BitmapManagedResolutionDpi;
        public Size BitmapManagedSize;

        /// <summary>
        /// Returns an empty array when LineIntersections is null or empty; otherwise it keeps the
        /// point at index ix when the absolute value of AnglesOfIntersectingLines[ix] exceeds
        /// LineIntersectionMinAngleDeg. For example, angles {5, -40, 30} with a threshold of 10
        /// keep the second and third points. A new array is built on each access.
        /// </summary>
        public PointF[] AngleRestrictedLineIntersections =>
            LineIntersections.LengthSafe() == 0 ? new PointF[0] :
            LineIntersections.Filter((px, ix) => Math.Abs(AnglesOfIntersectingLines[ix]) > LineIntersectionMinAngleDeg);

        /// <summary>
        /// Arithmetic mean of all intersections, summed in double and then narrowed to float;
        /// returns a NaN point when there are none. For example, (0,0), (2,0) and (1,3) give (1,1).
        /// </summary>
        public PointF LineIntersectionsCentroid
        {
            get
            {
                if (LineIntersections.IsNullOrEmpty()) return new PointF(float.NaN, float.NaN);
                double SumX_l = LineIntersections[0].X;
                double SumY_l = LineIntersections[0].Y;
                for (int ix = 1; ix < LineIntersections.Length; ix++)
                {
                    SumX_l += LineIntersections[ix].X;
                    SumY_l += LineIntersections[ix].Y;
                }
                return new PointF((SumX_l / LineIntersections.Length).ToFloat(), (SumY_l / LineIntersections.Length).ToFloat());
            }
        }

        /// <summary>
        /// The threshold is stored first, because the filtered property reads the field. All five
        /// outputs are reset to NaN, so they stay NaN when no intersection passes the filter.
        /// </summary>
        public void UpdateAngleRestrictedData(float LineIntersectionMinAngleDeg)
        {
            this.LineIntersectionMinAngleDeg = LineIntersectionMinAngleDeg;

            // Angle-Restricted Data.
            AngleRestrictedRadiusMin = float.NaN;
            AngleRestrictedRadiusMax = float.NaN;
            AngleRestrictedRadiusAve = float.NaN;
            AngleRestrictedLineIntersectionsCentroid = new PointF(float.NaN, float.NaN);
            AngleRestrictedIsoCenter = new PointF(float.NaN, float.NaN);

            // Taken once into a local, since each read of the property filters again and builds a
            // new array.
            var AngleRestrictedLineIntersections_pa = AngleRestrictedLineIntersections;
            if (!AngleRestrictedLineIntersections_pa.IsNullOrEmpty())
            {
                double SumX_l = AngleRestrictedLineIntersections_pa[0].X;
                double SumY_l = AngleRestrictedLineIntersections_pa[0].Y;
                for (int ix = 1; ix < AngleRestrictedLineIntersections_pa.Length; ix++)
                {
                    SumX_l += AngleRestrictedLineIntersections_pa[ix].X;
                    SumY_l += AngleRestrictedLineIntersections_pa[ix].Y;
                }
                AngleRestrictedLineIntersectionsCentroid = new PointF((SumX_l / AngleRestrictedLineIntersections_pa.Length).ToFloat(), (SumY_l / AngleRestrictedLineIntersections_pa.Length).ToFloat());
                // The centre comes from an ArcF built over the kept points, and the radius figures
                // below are measured from that centre, not from the centroid.
                var AngleRestrictedArcF = new ArcF(AngleRestrictedLineIntersections_pa);
                AngleRestrictedIsoCenter = AngleRestrictedArcF.MiddleCenter;
                // Min starts at double.MaxValue so the first value always replaces it; max starts
                // at 0, and NormSqr does not go below that.
                var AngleRestrictedRadiusMin_l = double.MaxValue;
                var AngleRestrictedRadiusMax_l = 0d;
                var AngleRestrictedRadiusSum_l = 0d;
                for (int ix = 0; ix < AngleRestrictedLineIntersections_pa.Length; ix++)
                {
                    // Min, max and average are taken over the distances from the fitted centre
                    // (NormSqr gives the Euclidean length): a crossing at (3,4) from a centre at
                    // (0,0) adds 5.
                    var DistSqr_l = AngleRestrictedLineIntersections_pa[ix].Subtract(AngleRestrictedIsoCenter).NormSqr();
                    AngleRestrictedRadiusMin_l = Math.Min(AngleRestrictedRadiusMin_l, DistSqr_l);
                    AngleRestrictedRadiusMax_l = Math.Max(AngleRestrictedRadiusMax_l, DistSqr_l);
                    AngleRestrictedRadiusSum_l += DistSqr_l;
                }
                AngleRestrictedRadiusMin = AngleRestrictedRadiusMin_l.ToFloat();
                AngleRestrictedRadiusMax = AngleRestrictedRadiusMax_l.ToFloat();
                // Divides by the number of kept points, which is at least one inside this branch.
                AngleRestrictedRadiusAve = (AngleRestrictedRadiusSum_l / AngleRestrictedLineIntersections_pa.Length).ToFloat();
            }
        }

        /// <summary>
        /// Keys are the prefix plus "_" plus a number, so several objects can share one info under
        /// different prefixes.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + (0).ToString(), ClassVersion);
            info.AddPointF(prefix + (10).ToString(), value: IsoCenterMachine);
            info.AddPointF(prefix + (11).ToString(), value: IsoCenter);
            info.AddValue(prefix + 12.ToString(), RadiusMin);
            info.AddValue(prefix + 13.ToString(), RadiusMax);
            info.AddValue(prefix + 14.ToString(), RadiusAve);
            info.AddValue(prefix + 15.ToString(), ProfilePath);
            // Lines are flattened into one point array, p1 then p2 for each line, which
            // SetObjectData regroups into pairs; the enable flags go under key 16 with suffix "a"
            // in the same order, and are written only when Lines is non-null.
            info.AddPointFArr(prefix + (16).ToString(), Lines.Convert(lx => new PointF[] { lx.p1, lx.p2 }).Merge());
            if (Lines != null) info.AddValue(prefix + (16).ToString() + "a", Lines.Convert(lx => lx.Enable));
            info.AddPointFArr(prefix + (17).ToString(), LineIntersections);
            info.AddValue(prefix + 18.ToString(), Profiles);
            info.AddValue(prefix + 19.ToString(), CoordinateSystem);
            // The Guid is stored as a string and parsed back with new Guid in SetObjectData.
            info.AddValue(prefix + 20.ToString(), BitmapManagedGuid.ToString());
            info.AddValue(prefix + 21.ToString(), (int)Color);
            info.AddValue(prefix + 22.ToString(), UseDarkColor);
            info.AddPointF(prefix + (23).ToString(), value: BitmapManagedResolutionDpi);
            info.AddSize(prefix + (24).ToString(), value: BitmapManagedSize);
            info.AddValue(prefix + 25.ToString(), AnglesOfIntersectingLines);
            info.AddValue(prefix + 26.ToString(), LineIntersectionMinAngleDeg);
            info.AddValue(prefix + 27.ToString(), ProfileStartAngleDeg);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The stored version, not ClassVersion, decides which keys are read below.
            var ClassVersion_l = info.GetInt32(prefix + (0).ToString());
            IsoCenterMachine = info.GetPointF(prefix + (10).ToString());
            IsoCenter = info.GetPointF(prefix + (11).ToString());
            RadiusMin = info.GetSingle(prefix + 12.ToString());
            RadiusMax = info.GetSingle(prefix + 13.ToString());
            RadiusAve = info.GetSingle(prefix + 14.ToString());
            ProfilePath = info.GetValue(prefix + 15.ToString(), typeof(BitmapPathSelector[])) as BitmapPathSelector[];
            var Lines_pa = info.GetPointFArr(prefix + (16).ToString());
            // Each group of two points becomes one LineF in the order it was written.
            Lines = Lines_pa == null ? null : Lines_pa.Split(-1, 2).Convert(px => new LineF(new PointF[] { px[0], px[1] }));
            if (ClassVersion_l >= 5 && Lines != null)
            {
                bool[] Lines_Enable_pa = info.GetValue<bool[]>(prefix + 16.ToString() + "a");
                // Flags are applied only up to the shorter length, so a short or missing flag
                // array leaves the remaining lines with the Enable value set by their constructor.
                int LenMin_l = Math.Min(Lines.Length, Lines_Enable_pa.LengthSafe());
                for (int ix = 0; ix < LenMin_l; ix++) Lines[ix].Enable = Lines_Enable_pa[ix];
            }
            LineIntersections = info.GetPointFArr(prefix + (17).ToString());
            Profiles = info.GetValue(prefix + 18.ToString(), typeof(ArrayLocalMinMax[])) as ArrayLocalMinMax[];
            if (ClassVersion_l >= 2)
            {
                CoordinateSystem = info.GetValue(prefix + 19.ToString(), typeof(CoordinateSystemF)) as CoordinateSystemF;
                BitmapManagedGuid = new Guid(info.GetString(prefix + 20.ToString()));
                Color = (ColorChannel)info.GetInt32(prefix + 21.ToString());
                UseDarkColor = info.GetBoolean(prefix + 22.ToString());
                BitmapManagedResolutionDpi = info.GetPointF(prefix + (23).ToString());
                BitmapManagedSize = info.GetSize(prefix + (24).ToString());
            }
            if (ClassVersion_l >= 3)
            {
                AnglesOfIntersectingLines = info.GetValue(prefix + 25.ToString(), typeof(float[])) as float[];
                LineIntersectionMinAngleDeg = info.GetSingle(prefix + 26.ToString());
            }
            else
            {
                // Records older than version 3 get zero angles, one per intersection, and a
                // threshold of 0. Because 0 is not greater than 0,
                // AngleRestrictedLineIntersections is empty for such records until the angles are
                // refilled.
                AnglesOfIntersectingLines = new float[LineIntersections.LengthSafe()];
                LineIntersectionMinAngleDeg = 0;
            }
            if (ClassVersion_l >= 4) ProfileStartAngleDeg = info.GetSingle(prefix + (27).ToString());
            else ProfileStartAngleDeg = ProfileStartAngleDeg_Default;
        }

        public override string ToString()
        {
            // LengthSafe lets the summary work when Lines or Profiles is null.
            return "Lines=" + Lines.LengthSafe() + ".Profiles=" + Profiles.LengthSafe() + ".CoordinateSystem=" + CoordinateSystem;
        }

        public StarShotData() { }
    }
}
