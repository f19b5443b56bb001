using System;
using System.ComponentModel;
using System.Linq;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Colour calibrator mapping a measured channel value x (0..1) to the reference value
    /// y = (a + b·x) / (1 + c·x), separately for red, green and blue. The coefficients are the
    /// least squares solution of y = a + b·x − c·x·y over the calibration points; two points give a
    /// straight line (c = 0), one point a factor (y = b·x). A fit whose pole lies in 0 ≤ x ≤ 1 is
    /// replaced by the least squares line.
    /// </summary>
    [DisplayName("Rational linear")]
    [Description("Color calibrator y = (a + b x) / (1 + c x) for each color channel.")]
    public class ColorCalibrator01_RationalLinear : IRecurSerializable, ICloneable
    {
        /// <summary>Coefficients a, b, c of red, green and blue, in this order.</summary>
        private double[][] Coefficients_ = Identity();

        private static double[][] Identity()
        {
            return new double[][] { new double[] { 0, 1, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 1, 0 } };
        }

        public ColorCalibrator01_RationalLinear()
        {
        }

        public ColorCalibrator01_RationalLinear(ColorCalibrator01_RationalLinear From)
        {
            Coefficients_ = From.Coefficients_.Select(cx => (double[])cx.Clone()).ToArray();
            NumOfPoints = From.NumOfPoints;
        }

        /// <summary>Number of points of the last fit; 0 means the identity is used.</summary>
        public int NumOfPoints { get; private set; }

        /// <summary>Coefficients a, b, c of the channel (0 red, 1 green, 2 blue).</summary>
        public double[] this[int Channel] => (double[])Coefficients_[Channel].Clone();

        /// <summary>Fits the coefficients of each channel to the points; no point gives the identity.</summary>
        public virtual void Correlate(ColorCalibrationPoint[] Points)
        {
            Points = (Points ?? new ColorCalibrationPoint[0]).Where(px => px != null && !px.xVal.IsNaN && !px.yRef.IsNaN).ToArray();
            NumOfPoints = Points.Length;
            Coefficients_ = new double[][]
            {
                Fit(Points.Select(px => (double)px.xVal.R).ToArray(), Points.Select(px => (double)px.yRef.R).ToArray()),
                Fit(Points.Select(px => (double)px.xVal.G).ToArray(), Points.Select(px => (double)px.yRef.G).ToArray()),
                Fit(Points.Select(px => (double)px.xVal.B).ToArray(), Points.Select(px => (double)px.yRef.B).ToArray()),
            };
        }

        /// <summary>The calibrated colour; alpha is kept.</summary>
        public virtual ColorF Map(ColorF Color)
        {
            return ColorF.FromArgb(Color.A, (float)Map(0, Color.R), (float)Map(1, Color.G), (float)Map(2, Color.B));
        }

        /// <summary>The calibrated value of one channel (0 red, 1 green, 2 blue).</summary>
        public double Map(int Channel, double x)
        {
            double[] c = Coefficients_[Channel];
            return (c[0] + c[1] * x) / (1 + c[2] * x);
        }

        private static double[] Fit(double[] x, double[] y)
        {
            int n = x.Length;
            if (n == 0) return new double[] { 0, 1, 0 };
            if (n == 1) return new double[] { 0, x[0] != 0 ? y[0] / x[0] : 1, 0 };
            if (n >= 3)
            {
                double[] r = LeastSquares(x.Select((xx, i) => new double[] { 1, xx, -xx * y[i] }).ToArray(), y);
                // 1 + c·x must not vanish for 0 <= x <= 1, i.e. c > -1.
                if (r != null && r[2] > -1) return r;
            }
            double[] l = LeastSquares(x.Select(xx => new double[] { 1, xx }).ToArray(), y);
            if (l != null) return new double[] { l[0], l[1], 0 };
            // All x equal: the mean ratio.
            double xm = x.Average();
            return new double[] { 0, xm != 0 ? y.Average() / xm : 1, 0 };
        }

        /// <summary>Least squares solution for the rows; null when they do not determine it.</summary>
        private static double[] LeastSquares(double[][] Rows, double[] y)
        {
            double[,] a = new double[Rows.Length, Rows[0].Length];
            for (int k = 0; k < Rows.Length; k++)
                for (int i = 0; i < Rows[k].Length; i++) a[k, i] = Rows[k][i];
            try { return Numerics.LeastSquares.Solve(a, y, null); }
            catch (ArithmeticException) { return null; }
        }

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Red, green and blue coefficients under "_1".."_3", the number of points under "_4".
            prefix += "_";
            info.AddValue(prefix + 1, Coefficients_[0]);
            info.AddValue(prefix + 2, Coefficients_[1]);
            info.AddValue(prefix + 3, Coefficients_[2]);
            info.AddValue(prefix + 4, NumOfPoints);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            Coefficients_ = new double[][]
            {
                info.GetValue(prefix + 1, typeof(double[])) as double[],
                info.GetValue(prefix + 2, typeof(double[])) as double[],
                info.GetValue(prefix + 3, typeof(double[])) as double[],
            };
            NumOfPoints = info.GetInt32(prefix + 4);
        }

        public virtual object Clone()
        {
            return new ColorCalibrator01_RationalLinear(this);
        }
    }
}
