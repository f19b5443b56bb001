using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Composite function Fct(x) = FctOuter(FctInner(x)), or the inverse of that composite.</summary>
    public class DifferentiableScalarFunction_Composite : ObjectParameterized, IDifferentiableScalarFunction, ICloneable, IInvertibleScalarFunction, IRecurSerializable
    {
        /// <summary>
        /// Written into the serialized data; SetObjectData reads the same keys in the same order.
        /// </summary>
        private int ClassVersion = 0;

        /// <summary>Highest derivative order computed by <see cref="Fcts"/>.</summary>
        protected const int DerivativeOrderMax = 3;

        /// <summary>Inner function, applied first; null stands for the identity.</summary>
        IDifferentiableScalarFunction FctInner_ = null;

        /// <summary>Outer function, applied to the result of the inner one; null stands for the identity.</summary>
        IDifferentiableScalarFunction FctOuter_ = null;

        /// <summary>
        /// True when this object stands for the inverse of the composite, so <see cref="Inverse"/> is
        /// the same composite with the flag flipped.
        /// </summary>
        bool IsInverse_ = false;

        /// <summary>Valid domain for callibration.</summary>
        IRangeScalar Range_ = null;

        /// <summary>Largest domain the composite is defined on, derived from its parts.</summary>
        IRangeScalar RangeMaximum_ = null;

        /// <summary>Allowed range of each coefficient of a parameterized composite, index for index.</summary>
        IRangeScalar[] DoubleRange_ = null;

        /// <summary>For deserialization and cloning; the parts are filled in afterwards.</summary>
        protected DifferentiableScalarFunction_Composite() { }

        /// <summary>Composite FctOuter(FctInner(x)); a null part stands for the identity.</summary>
        public DifferentiableScalarFunction_Composite(IDifferentiableScalarFunction FctOuter, IDifferentiableScalarFunction FctInner) : base()
        {
            FctOuter_ = FctOuter;
            FctInner_ = FctInner;
        }

        #region ICloneable copy constructor

        /// <summary>Deep copy of the parts, ranges and the inverse flag.</summary>
        public DifferentiableScalarFunction_Composite(DifferentiableScalarFunction_Composite From) : base((Numerics.ObjectParameterized)From)
        {
            FctInner_ = From.FctInner_.CloneSmart();
            FctOuter_ = From.FctOuter_.CloneSmart();
            IsInverse_ = From.IsInverse_;
            Range_ = From.Range_.CloneSmart();
            RangeMaximum_ = From.RangeMaximum_.CloneSmart();
            DoubleRange_ = From.DoubleRange_ != null ? (IRangeScalar[])From.DoubleRange_.Clone() : null;
        }

        #endregion ICloneable copy constructor

        #region IRecurSerializable interface
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix plus "_" plus a field number, and the base class gets "_0".
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), ClassVersion);
            info.AddValue(prefix + 2.ToString(), FctInner_);
            info.AddValue(prefix + 3.ToString(), FctOuter_);
            info.AddValue(prefix + 4.ToString(), IsInverse_);
            info.AddValue(prefix + 5.ToString(), Range_);
            info.AddValue(prefix + 6.ToString(), DoubleRange_);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            ClassVersion = info.GetInt32(prefix + 1.ToString());
            FctInner_ = info.GetValue(prefix + 2.ToString(), typeof(IDifferentiableScalarFunction)) as IDifferentiableScalarFunction;
            FctOuter_ = info.GetValue(prefix + 3.ToString(), typeof(IDifferentiableScalarFunction)) as IDifferentiableScalarFunction;
            IsInverse_ = info.GetBoolean(prefix + 4.ToString());
            Range_ = info.GetValue(prefix + 5.ToString(), typeof(IRangeScalar)) as IRangeScalar;
            DoubleRange_ = info.GetValue(prefix + 6.ToString(), typeof(IRangeScalar[])) as IRangeScalar[];
            RangeMaximum_ = null;
        }
        #endregion IRecurSerializable interface

        /// <summary>Inner function, applied first.</summary>
        public IDifferentiableScalarFunction FctInner { get { return FctInner_; } }

        /// <summary>Outer function, applied to the result of <see cref="FctInner"/>.</summary>
        public IDifferentiableScalarFunction FctOuter { get { return FctOuter_; } }

        /// <summary>
        /// Allowed range of each coefficient of a parameterized composite, used to bound its least
        /// square fit; null or a missing entry leaves that coefficient unbounded.
        /// </summary>
        public IRangeScalar[] DoubleRange
        {
            get { return DoubleRange_; }
            set { DoubleRange_ = value; }
        }

        #region Composite evaluation

        /// <summary>
        /// Value and derivatives up to jMax of the (not inverted) composite at x; derived composites
        /// replace the parts by their own stages.
        /// </summary>
        protected virtual double[] ForwardFcts(double x, int jMax)
        {
            double[] Inner = StageFcts(FctInner_, x, jMax);
            return Compose(StageFcts(FctOuter_, Inner[0], jMax), Inner);
        }

        /// <summary>Argument x of the (not inverted) composite giving the value y.</summary>
        protected virtual double ForwardInverse(double y)
        {
            return StageInverse(FctInner_, StageInverse(FctOuter_, y));
        }

        /// <summary>Domain of the (not inverted) composite, the domain of its first stage.</summary>
        protected virtual IRangeScalar ForwardRangeMaximum()
        {
            return FctInner_ != null && FctInner_.Range != null ? FctInner_.Range : RangeScalar.NegInf2PosInf;
        }

        /// <summary>Value and derivatives of one stage; a null stage is the identity.</summary>
        protected static double[] StageFcts(IDifferentiableScalarFunction Stage, double x, int jMax)
        {
            if (Stage != null) return Stage.Fcts(x, jMax);
            double[] d_Fcts = new double[jMax + 1];
            d_Fcts[0] = x;
            if (jMax >= 1) d_Fcts[1] = 1;
            return d_Fcts;
        }

        /// <summary>
        /// Argument of one stage giving the value y: through its inverse function where it offers
        /// one, otherwise solved numerically on its range; a null stage is the identity.
        /// </summary>
        protected static double StageInverse(IDifferentiableScalarFunction Stage, double y)
        {
            if (Stage == null) return y;
            IInvertibleScalarFunction Invertible = Stage as IInvertibleScalarFunction;
            if (Invertible != null && Invertible.Inverse != null) return Invertible.Inverse.Fct(y);
            return SolveMonotonic(Stage, y);
        }

        /// <summary>
        /// Solves Stage(x) = y for x with Newton steps kept inside a bracket that is found on the
        /// stage's range, or grown from zero if the range is unbounded; NaN if no bracket is found.
        /// </summary>
        protected static double SolveMonotonic(IDifferentiableScalarFunction Stage, double y)
        {
            IRangeScalar Range = Stage.Range ?? RangeScalar.NegInf2PosInf;
            double a = IsFinite(Range.Min) ? Range.Min : -1, b = IsFinite(Range.Max) ? Range.Max : 1;
            if (a >= b) b = a + 1;
            double fa = Stage.Fct(a) - y, fb = Stage.Fct(b) - y;
            // The bracket grows outward on the unbounded sides until the sign changes.
            for (int i = 0; i < 200 && fa * fb > 0; i++)
            {
                double w = b - a;
                if (!IsFinite(Range.Min)) { a -= w; fa = Stage.Fct(a) - y; }
                if (!IsFinite(Range.Max)) { b += w; fb = Stage.Fct(b) - y; }
                if (IsFinite(Range.Min) && IsFinite(Range.Max)) break;
            }
            if (fa == 0) return a;
            if (fb == 0) return b;
            if (double.IsNaN(fa) || double.IsNaN(fb) || fa * fb > 0) return double.NaN;
            double x = 0.5 * (a + b);
            for (int i = 0; i < 200; i++)
            {
                double[] f = Stage.Fcts(x, 1);
                double fx = f[0] - y;
                if (fx == 0) return x;
                if (fx * fa < 0) { b = x; fb = fx; } else { a = x; fa = fx; }
                double xn = x - fx / f[1];
                // A Newton step that leaves the bracket is replaced by bisection.
                if (double.IsNaN(xn) || xn <= Math.Min(a, b) || xn >= Math.Max(a, b)) xn = 0.5 * (a + b);
                if (Math.Abs(xn - x) <= 1e-15 * Math.Max(1, Math.Abs(x))) return xn;
                x = xn;
            }
            return x;
        }

        /// <summary>
        /// Derivatives of h(x) = f(u(x)) from those of f at u(x) and of u at x (Faà di Bruno up to
        /// the third order).
        /// </summary>
        protected static double[] Compose(double[] f, double[] u)
        {
            int n = Math.Min(f.Length, u.Length);
            double[] h = new double[n];
            if (n > 0) h[0] = f[0];
            if (n > 1) h[1] = f[1] * u[1];
            if (n > 2) h[2] = f[2] * u[1] * u[1] + f[1] * u[2];
            if (n > 3) h[3] = f[3] * u[1] * u[1] * u[1] + 3 * f[2] * u[1] * u[2] + f[1] * u[3];
            return h;
        }

        protected static bool IsFinite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 1.7797162035136925e+308; }

        #endregion Composite evaluation

        #region IDifferentiableScalarFunctionDom1
        /// <summary>Value y of j-th derative at argument x, Fct(x, j) == Fcts(x, j)[j].</summary>
        public double Fct(double x, int j)
        {
            if (j < 0) return double.NaN;
            return Fcts(x, j)[j];
        }

        /// <summary>Value y of function at argument x.</summary>
        public double Fct(double x)
        {
            return IsInverse_ ? ForwardInverse(x) : ForwardFcts(x, 0)[0];
        }

        /// <summary>Values of the function and its 1-st to jMax-th derivatives at argument x.</summary>
        public double[] Fcts(double x, int jMax)
        {
            if (jMax < 0) return new double[0];
            double[] d_Fcts = new double[jMax + 1];
            int j = Math.Min(jMax, DerivativeOrderMax);
            double[] d = IsInverse_ ? InverseFcts(x, j) : ForwardFcts(x, j);
            Array.Copy(d, d_Fcts, Math.Min(d.Length, d_Fcts.Length));
            // Orders above the third raise an exception request and stay 0, as in the other
            // invertible functions of this library.
            if (jMax > DerivativeOrderMax)
                ExceptionRequest(GetType().Name + ".Fcts(double,int): " + jMax.ToString() + "-th derivate not implemented.");
            return d_Fcts;
        }

        /// <summary>
        /// Inverse function rule: with y = F(x), g' = 1 / F'(x), g'' = -F''(x) g'^3 and
        /// g''' = -(F'''(x) g'^2 + 3 F''(x) g'') g'^2.
        /// </summary>
        double[] InverseFcts(double y, int jMax)
        {
            double[] d_Fcts = new double[jMax + 1];
            double x = ForwardInverse(y);
            d_Fcts[0] = x;
            if (jMax < 1) return d_Fcts;
            double[] f = ForwardFcts(x, jMax);
            d_Fcts[1] = 1.0 / f[1];
            if (jMax < 2) return d_Fcts;
            d_Fcts[2] = -f[2] * d_Fcts[1] * d_Fcts[1] * d_Fcts[1];
            if (jMax < 3) return d_Fcts;
            d_Fcts[3] = -(f[3] * d_Fcts[1] * d_Fcts[1] + 3 * f[2] * d_Fcts[2]) * d_Fcts[1] * d_Fcts[1];
            return d_Fcts;
        }

        /// <summary>Maximum number of implemented differentiated partial scalar functions.</summary>
        public int NumDiffMax
        {
            get { return DerivativeOrderMax; }
        }
        #endregion IDifferentiableScalarFunctionDom1

        #region Range and Inverse

        /// <summary>
        /// Maximum of restricted range to which the function's arguments are member: the domain of
        /// the composite, or for the inverse the image of that domain.
        /// </summary>
        public IRangeScalar RangeMaximum
        {
            get
            {
                if (RangeMaximum_ == null)
                {
                    IRangeScalar Forward = ForwardRangeMaximum();
                    if (!IsInverse_) RangeMaximum_ = Forward;
                    else
                    {
                        double yMin = IsFinite(Forward.Min) ? ForwardFcts(Forward.Min, 0)[0] : double.NaN;
                        double yMax = IsFinite(Forward.Max) ? ForwardFcts(Forward.Max, 0)[0] : double.NaN;
                        // With an unbounded or undefined end the image is taken as unbounded.
                        RangeMaximum_ = IsFinite(yMin) && IsFinite(yMax)
                            ? new RangeScalar(Math.Min(yMin, yMax), Math.Max(yMin, yMax))
                            : new RangeScalar(double.MinValue, double.MaxValue);
                    }
                }
                return RangeMaximum_;
            }
        }

        /// <summary>
        /// Valid domain for callibration; falls back to <see cref="RangeMaximum"/>. Callers widen it
        /// on purpose beyond the domain of the parts (envelope of the fitted points), so it is kept
        /// as assigned.
        /// </summary>
        public IRangeScalar Range
        {
            get
            {
                if (Range_ == null) Range_ = RangeMaximum;
                return Range_;
            }
            set
            {
                if (value == null) value = RangeMaximum;
                Range_ = value;
            }
        }

        /// <summary>The inverse function: the same composite with the inverse flag flipped.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get
            {
                DifferentiableScalarFunction_Composite Inverse_ = (DifferentiableScalarFunction_Composite)Clone();
                Inverse_.IsInverse_ = !IsInverse_;
                Inverse_.Range_ = null;
                Inverse_.RangeMaximum_ = null;
                return Inverse_;
            }
        }

        /// <summary>Drops the cached domain after a change of the parts or coefficients.</summary>
        protected void RangeMaximumReset()
        {
            RangeMaximum_ = null;
        }

        #endregion

        #region ICloneable

        /// <summary>Creates a new object that is the copy of the current instance.</summary>
        public virtual object Clone()
        {
            return new DifferentiableScalarFunction_Composite(this);
        }

        #endregion ICloneable
    }
}
