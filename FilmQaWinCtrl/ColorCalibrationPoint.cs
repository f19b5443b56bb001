using System;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// One data point of a colour calibrator: the colour measured at the calibrator's position
    /// (xVal) and the colour the same film shows in the reference region (yRef).
    /// </summary>
    public class ColorCalibrationPoint : IRecurSerializable, ICloneable
    {
        public ColorF xVal;
        public ColorF yRef;

        public ColorCalibrationPoint()
        {
        }

        public ColorCalibrationPoint(ColorCalibrationPoint From)
        {
            xVal = From.xVal;
            yRef = From.yRef;
        }

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Colours are stored as float[] { A, R, G, B }, measured under "_1", reference under "_2".
            prefix += "_";
            info.AddValue(prefix + 1, new float[] { xVal.A, xVal.R, xVal.G, xVal.B });
            info.AddValue(prefix + 2, new float[] { yRef.A, yRef.R, yRef.G, yRef.B });
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            float[] x = info.GetValue(prefix + 1, typeof(float[])) as float[];
            float[] y = info.GetValue(prefix + 2, typeof(float[])) as float[];
            xVal = ColorF.FromArgb(x[0], x[1], x[2], x[3]);
            yRef = ColorF.FromArgb(y[0], y[1], y[2], y[3]);
        }

        public object Clone()
        {
            return new ColorCalibrationPoint(this);
        }
    }
}
