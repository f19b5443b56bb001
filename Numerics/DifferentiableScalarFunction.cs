using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Common part of the differentiable scalar functions of this namespace: the valid argument
    /// range, the single derivative taken from <see cref="Fcts"/>, serialization of the range and
    /// cloning through the copy constructors of the derived classes.
    /// </summary>
    public abstract class DifferentiableScalarFunction : ObjectParameterized, IDifferentiableScalarFunction, ICloneable, IRecurSerializable
    {
        /// <summary>Valid argument range; null means the whole real axis.</summary>
        private IRangeScalar Range_ = null;

        protected DifferentiableScalarFunction() { }

        /// <summary>Copy constructor; the range is copied, not shared.</summary>
        protected DifferentiableScalarFunction(DifferentiableScalarFunction From) : base(From)
        {
            Range_ = From.Range_ == null ? null : new RangeScalar(From.Range_.Min, From.Range_.Max);
        }

        #region IRecurSerializable interface

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            RangeGetObjectData(prefix, info, context);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            RangeSetObjectData(prefix, info, context);
        }

        private void RangeGetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), Range_);
        }

        private void RangeSetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            Range_ = info.GetValue(prefix + 1.ToString(), typeof(IRangeScalar)) as IRangeScalar;
        }

        /// <summary>
        /// Serialization of a function whose state is its coefficients: the data of this class
        /// under prefix_0, the coefficients under prefix_1, prefix_2, ... in the order given.
        /// </summary>
        protected void CoefficientsGetObjectData(string prefix, ISerializationInfo info, IStreamingContext context, params double[] Coefficients)
        {
            prefix = prefix + "_";
            RangeGetObjectData(prefix + 0.ToString(), info, context);
            for (int i = 0; i < Coefficients.Length; i++) info.AddValue(prefix + (i + 1).ToString(), Coefficients[i]);
        }

        /// <summary>Reads what <see cref="CoefficientsGetObjectData"/> wrote; returns the Count coefficients.</summary>
        protected double[] CoefficientsSetObjectData(string prefix, ISerializationInfo info, IStreamingContext context, int Count)
        {
            prefix = prefix + "_";
            RangeSetObjectData(prefix + 0.ToString(), info, context);
            double[] Coefficients = new double[Count];
            for (int i = 0; i < Count; i++) Coefficients[i] = info.GetDouble(prefix + (i + 1).ToString());
            return Coefficients;
        }

        #endregion IRecurSerializable interface

        #region IDifferentiableScalarFunction

        /// <summary>Value y of the function at argument x.</summary>
        public virtual double Fct(double x)
        {
            return Fcts(x, 0)[0];
        }

        /// <summary>Value of the j-th derivative at argument x, Fct(x, j) == Fcts(x, j)[j]; NaN for a negative order.</summary>
        public double Fct(double x, int j)
        {
            if (j < 0) return double.NaN;
            if (j == 0) return Fct(x);
            return Fcts(x, j)[j];
        }

        /// <summary>Values of the function and of its derivatives 1 to jMax at argument x; orders above <see cref="NumDiffMax"/> are NaN.</summary>
        public abstract double[] Fcts(double x, int jMax);

        /// <summary>Highest derivative order that is computed.</summary>
        public abstract int NumDiffMax { get; }

        /// <summary>Valid argument range; the whole real axis until a range is set. Setting null resets it to the whole axis.</summary>
        public IRangeScalar Range
        {
            get { return Range_ ?? new RangeScalar(double.NegativeInfinity, double.PositiveInfinity); }
            set { Range_ = value; }
        }

        #endregion IDifferentiableScalarFunction

        #region Helpers for derived classes

        /// <summary>Array of jMax + 1 values, all NaN; empty for a negative jMax.</summary>
        protected static double[] NewFcts(int jMax)
        {
            if (jMax < 0) return new double[0];
            double[] result = new double[jMax + 1];
            for (int j = 0; j <= jMax; j++) result[j] = double.NaN;
            return result;
        }

        /// <summary>
        /// Image of this function's range under a monotonic function g, as the range of the inverse
        /// function; the whole axis while this range is not finite at both ends.
        /// </summary>
        protected IRangeScalar RangeImage(Func<double, double> g)
        {
            IRangeScalar r = Range;
            if (double.IsInfinity(r.Min) || double.IsInfinity(r.Max) || double.IsNaN(r.Min) || double.IsNaN(r.Max))
                return null;
            double a = g(r.Min), b = g(r.Max);
            if (double.IsNaN(a) || double.IsNaN(b)) return null;
            return new RangeScalar(Math.Min(a, b), Math.Max(a, b));
        }

        /// <summary>Sets the range of a newly built inverse function to the image of this range, or leaves it unbounded.</summary>
        protected T WithRange<T>(T Inverse, Func<double, double> g) where T : DifferentiableScalarFunction
        {
            Inverse.Range_ = RangeImage(g);
            return Inverse;
        }

        #endregion Helpers for derived classes

        #region ICloneable

        /// <summary>Deep copy, made by the copy constructor of the derived class.</summary>
        public abstract object Clone();

        #endregion ICloneable
    }
}
