/*
 * Holds the paired x and y arrays of a sampled curve. The constructors and Clone copy the arrays,
 * so an instance does not share them with its caller or its source. GetObjectData writes a version
 * number, x and y under numbered keys, and SetObjectData reads back x and y.
 */
using System;
using Basics;

namespace Numerics
{
    /// <summary>Points (x[i], y[i]) of a sampled curve, such as a dose profile along a path.</summary>
    public class PointArrayDbl : IRecurSerializable, ICloneable
    {
        private const int ClassVersion = 0;

        /// <summary>Positions of the points.</summary>
        public double[] x { get; protected set; }

        /// <summary>Values of the points.</summary>
        public double[] y { get; protected set; }

        protected PointArrayDbl()
        {
            x = new double[0]; y = new double[0];
        }

        /// <summary>Points from equally long arrays; the arrays are copied.</summary>
        public PointArrayDbl(double[] x, double[] y)
        {
            if (x == null || y == null) throw new ArgumentNullException(x == null ? "x" : "y");
            // The equal length keeps x[i] and y[i] paired; for example, three x values with two y
            // values throw.
            if (x.Length != y.Length) throw new ArgumentException(GetType().Name + ".ctor: Array length mismatch, x.Length = " + x.Length + ", y.Length = " + y.Length + ".");
            this.x = (double[])x.Clone();
            this.y = (double[])y.Clone();
        }

        public PointArrayDbl(PointArrayDbl From)
        {
            x = (double[])From.x.Clone();
            y = (double[])From.y.Clone();
        }

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are the prefix, an underscore and an index; prefix "P" gives "P_0", "P_1" and
            // "P_2".
            prefix = prefix + "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 1.ToString(), x);
            info.AddValue(prefix + 2.ToString(), y);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            // A missing or non-array value becomes an empty array, so x and y are not null after
            // reading.
            x = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[] ?? new double[0];
            y = info.GetValue(prefix + 2.ToString(), typeof(double[])) as double[] ?? new double[0];
        }

        /// <summary>
        /// The clone owns its own copies of the arrays.
        /// </summary>
        public virtual object Clone() { return new PointArrayDbl(this); }
    }
}
