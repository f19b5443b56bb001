using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Where one slice of a DICOM image cube lies: its index, its offset along the cube's normal,
    /// its top left corner and its in-plane axes (all in metres). Kept in the slice image's Tags.
    /// </summary>
    public class DicomSliceData : IRecurSerializable
    {
        public int Index { get; set; }
        public double BitmapCube3D_Z_m { get; set; }
        public PointDbl3D TopLeft_m { get; set; }
        public PointDbl3D BasisX { get; set; }
        public PointDbl3D BasisY { get; set; }

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            info.AddValue(prefix + "_0", Index);
            info.AddValue(prefix + "_1", BitmapCube3D_Z_m);
            info.AddValue(prefix + "_2", TopLeft_m.ToArray());
            info.AddValue(prefix + "_3", BasisX.ToArray());
            info.AddValue(prefix + "_4", BasisY.ToArray());
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            Index = info.GetInt32(prefix + "_0");
            BitmapCube3D_Z_m = info.GetDouble(prefix + "_1");
            TopLeft_m = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_2", typeof(double[])));
            BasisX = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_3", typeof(double[])));
            BasisY = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_4", typeof(double[])));
        }
    }
}
