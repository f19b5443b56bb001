using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>The inverse function of a rational cubic function.</summary>
    internal class DifferentiableScalarFunction_RationalCubicInverse : ObjectParameterized, IDifferentiableScalarFunction, ICloneable, IInvertibleScalarFunction, IRecurSerializable
    {
        /// <summary>
        /// Written into the serialized data as a one-element int array; SetObjectData uses that
        /// array shape to tell this layout apart from data that stored a plain base function under
        /// the same key.
        /// </summary>
        private int ClassVersion = 0;

        /// <summary>Rational function for transformation.</summary>
        DifferentiableScalarFunction_RationalFirstOrderInvertible dsf_Base = null;

        /// <summary>Valid domain for callibration.</summary>
        IRangeScalar Range_ = null;

        /// <summary>Valid domain for callibration depending on <see cref="DifferentiableScalarFunction_RationalFirstOrderInvertible.Range"/> of <see cref="FunctionBase"/>.</summary>
        IRangeScalar RangeMaximum_ = null;

        /// <summary>
        /// Picks which of the three roots of the cubic Fct returns, 1 to 3; any other value makes
        /// Fct return NaN.
        /// </summary>
        private int CubicSolutionIndex = 1;

        /// <summary>
        /// Parameterless constructor leaves dsf_Base null, so Fct, Fcts and RangeMaximum fail on an
        /// instance built this way until the fields are filled in.
        /// </summary>
        protected DifferentiableScalarFunction_RationalCubicInverse() { } //Cloning // 20190417

        /// <summary>
        /// The FunctionBase setter rejects null and any numerator without exactly four
        /// coefficients, so every instance built here has a cubic base.
        /// </summary>
        public DifferentiableScalarFunction_RationalCubicInverse(DifferentiableScalarFunction_RationalFirstOrderInvertible FunctionBase) : base() { this.FunctionBase = FunctionBase; }

        /// <summary>Creates the inverse function which comes closest to the data points <see cref="X"/> and <see cref="F"/>.</summary>
        /// <param name="FunctionBase">The non-inverse function.</param>
        /// <param name="X">Points x converted to reference points F, F[i] = Fct(X[i]).</param>
        /// <param name="F">Points that the non-inverse function should reconstruct.</param>
        public DifferentiableScalarFunction_RationalCubicInverse(DifferentiableScalarFunction_RationalFirstOrderInvertible FunctionBase,
            double[] X, double[] F) : this(FunctionBase)
        {
            // Largest absolute deviation seen over all data points for root 1, 2 and 3
            // respectively; with no points all three stay 0.
            double d1 = 0d, d2 = 0d, d3 = 0d; // Difference of function values at points
            for (int i = 0; i < X.Length; i++) {
                // CubicSolutionIndex is switched before each call because Fct reads it to choose
                // the root, so every point is checked against all three roots.
                CubicSolutionIndex = 1; d1 = Math.Max(d1, Math.Abs(Fct(X[i]) - F[i]));
                CubicSolutionIndex = 2; d2 = Math.Max(d2, Math.Abs(Fct(X[i]) - F[i]));
                CubicSolutionIndex = 3; d3 = Math.Max(d3, Math.Abs(Fct(X[i]) - F[i]));
            }
            // The root with the strictly smallest worst-case deviation wins; on a tie, including
            // the all-zero case of empty input, root 1 is kept.
            if (d1 < d2 && d1 < d3) CubicSolutionIndex = 1;
            else if (d2 < d1 && d2 < d3) CubicSolutionIndex = 2;
            else if (d3 < d2 && d3 < d1) CubicSolutionIndex = 3;
            else CubicSolutionIndex = 1;
        }

        #region ICloneable copy constructor

        /// <summary>
        /// Deep copy; a null dsf_Base, Range_ or RangeMaximum_ in the source depends on how
        /// CloneSmart handles null.
        /// </summary>
        public DifferentiableScalarFunction_RationalCubicInverse(DifferentiableScalarFunction_RationalCubicInverse From) : //Copy Constructor
            base((Numerics.ObjectParameterized)From) {
            dsf_Base = From.dsf_Base.CloneSmart();
            Range_ = From.Range_.CloneSmart(); RangeMaximum_ = From.RangeMaximum_.CloneSmart();
            CubicSolutionIndex = From.CubicSolutionIndex;
        }

        #endregion ICloneable copy constructor

        #region IRecurSerializable interface
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix plus "_" plus a field number, and the base class gets "_0";
            // SetObjectData must read the same keys, so renumbering breaks existing data.
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            // The version is stored as an int array, not an int, so that SetObjectData can tell
            // this layout from the other one by the value's type.
            info.AddValue(prefix + 1.ToString(), new int[] { ClassVersion });
            info.AddValue(prefix + 1.ToString() + "a", dsf_Base);
            info.AddValue(prefix + 2.ToString(), Range_);
            info.AddValue(prefix + 3.ToString(), RangeMaximum_);
            info.AddValue(prefix + 4.ToString(), CubicSolutionIndex);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Must build the same keys as GetObjectData.
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            int nClassVersion = -1;
            // Key "_1" holds either the version array, with the base function under "_1a", or a
            // RationalFirstOrder base function directly, which is wrapped in an invertible
            // function below.
            object o = info.GetValue(prefix + 1.ToString(), typeof(object));
            if (o is int[]) { nClassVersion = (o as int[])[0]; dsf_Base = info.GetValue(prefix + 1.ToString() + "a", typeof(DifferentiableScalarFunction_RationalFirstOrderInvertible)) as DifferentiableScalarFunction_RationalFirstOrderInvertible; }
            else dsf_Base = new DifferentiableScalarFunction_RationalFirstOrderInvertible(o as DifferentiableScalarFunction_RationalFirstOrder);
            Range_ = info.GetValue(prefix + 2.ToString(), typeof(IRangeScalar)) as IRangeScalar;
            RangeMaximum_ = info.GetValue(prefix + 3.ToString(), typeof(IRangeScalar)) as IRangeScalar;
            // GetInt32 throws if "_4" is missing, so data without a root index cannot be read
            // here.
            CubicSolutionIndex = info.GetInt32(prefix + 4.ToString());
        }
        #endregion IRecurSerializable interface

        /// <summary>Base function, the inverse of this function.</summary>
        public DifferentiableScalarFunction_RationalFirstOrderInvertible FunctionBase
        { 
            get { return dsf_Base; }
            private set {
                // The cubic root formula in Fct needs four numerator coefficients; checking here
                // makes a wrong base fail at construction rather than at the first evaluation.
                if (value == null) throw new Exception("DifferentiableScalarFunction_RationalCubicInverse.FunctionBase_set: Base function cannot be null."); // 20190415
                if (!(value.P_Coeff.Length == 4)) throw new Exception(
                    "DifferentiableScalarFunction_RationalCubicInverse.FunctionBase_set: Rational base function must have polynomial order 3, assigned order = " +
                    value.P_Coeff.Length.ToString() + "."); // 20190415
                dsf_Base =  value;
            }
        }

        #region IDifferentiableScalarFunctionDom1
        /// <summary>Value y of j-th derative at argument x, Dom1Fct(x, j) == Dom1Fcts(x, j)[j].</summary>
        /// <param name="x">The argument x of the j-th derative function Dom1Fct(x, j).</param>
        /// <param name="j">Derivation number, 0 for non-derivative/non-derived function, 1 for 1-st derivative...</param>
        /// <returns>Value y of j-th derative at argument x, Dom1Fct(x, j) == Dom1Fcts(x, j)[j]. (See remarks.)</returns>
        public double Fct(double x, int j)
        {
            // Negative derivative orders are undefined and give NaN.
            if (j < 0) return double.NaN;
            switch (j)
            {
                case 0: return Fct(x);
                // Derivative of an inverse: 1 / f'(g(x)), where g(x) is this function's value.
                case 1: return 1.0 / FunctionBase.Fct(Fct(x), 1);
                default: return Fcts(x, j)[j];
            }
        }

        /// <summary>Value y of function at argument x.</summary>
        /// <param name="x">The argument x of the function y = Fct(x).</param>
        /// <returns>Value y of function at argument x.</returns>
        public double Fct(double x)
        {
            double[] A = FunctionBase.P_Coeff;
            // Repeats the setter check because P_Coeff could still change after construction; here
            // the result is NaN plus an exception request instead of a throw.
            if (!(A.Length == 4)) {
                ExceptionRequest("DifferentiableScalarFunction_RationalCubicInverse.Fct: " + 
                    "Rational base function must have polynomial order 3, assigned order = " +
                    A.Length.ToString() + "."); // 20190415
                return double.NaN;
            }
            // Solving x = (A0 + A1 y + A2 y^2 + A3 y^3) / (y + C) for y gives A3 y^3 + A2 y^2 +
            // (A1 - x) y + (A0 - x C) = 0; dividing by A3 makes it monic, y^3 + dA y^2 + dB y + dC
            // = 0. A3 = 0 divides by zero.
            double dC = (A[0] - x * FunctionBase.C) / A[3], dB = (A[1] - x) / A[3], dA = A[2] / A[3];
            double df1, df2, df3, di;
            // di is not used; only the root picked by CubicSolutionIndex is returned.
            CubicEquation.Solve(dA, dB, dC, out df1, out df2, out df3, out di);
            switch (CubicSolutionIndex)
            {
                case 1: return df1;
                case 2: return df2;
                case 3: return df3;
                default: return double.NaN;
            }
        }

        /// <summary>j-th derivatives at argument x, Fcts(x, j)[j].</summary>
        /// <param name="x">The argument x of the j-th derivative function Fcts(x, j).</param>
        /// <param name="jMax">Maximum order of the derivate.</param>
        /// <returns>Values of functions and cummulated 1, ... j-th derivatives at argument x, Dom1Fcts(x, jMax)[...] == Dom1Fct(x, ...).
        /// This also contains double Dom1Fcts(x, jMax)[0] and <b>not</b> only the <paramref name="jMax"/>-th derivative.</returns>
        public double[] Fcts(double x, int jMax)
        {
            if (jMax < 0) return new double[0];
            double[] d_Fcts = new double[jMax + 1];
            // The base function's derivatives are taken at y = Fct(x), which the inverse-function
            // formulas below need.
            double df0 = Fct(x); double[] df_Fcts = FunctionBase.Fcts(df0, jMax);
            d_Fcts[0] = df0;
            if (jMax < 1) return d_Fcts;
            // g' = 1 / f'(y); if f'(y) is 0 this is infinite.
            d_Fcts[1] = 1.0 / df_Fcts[1];
            if (jMax < 2) return d_Fcts;
            // g'' = -f''(y) * g'^3.
            d_Fcts[2] = -df_Fcts[2] * d_Fcts[1] * d_Fcts[1] * d_Fcts[1];
            if (jMax < 3) return d_Fcts;
            // g''' = -(f'''(y) g'^2 + 3 f''(y) g'') g'^2, reusing g' and g'' from above, so the
            // order of these steps matters.
            d_Fcts[3] = -(df_Fcts[3] * d_Fcts[1] * d_Fcts[1] + 3 * df_Fcts[2] * d_Fcts[2]) * d_Fcts[1] * d_Fcts[1];
            if (jMax < 4) return d_Fcts;
            // Orders of 4 and above raise an exception request, yet the array still comes back at
            // full length with the higher entries left at 0.
            ExceptionRequest("DifferentiableScalarFunction_RationalCubicInverse.Fcts(double,int): " + jMax.ToString() + "-th derivate not implemented."); // 20191026
            return d_Fcts;
        }

        /// <summary>Maximum number of implemented differentiated partial scalar functions; return 0 (zero) if no derivative is provided.</summary>
        public int NumDiffMax // 20131026 RC
        {
            // Must match the highest order Fcts computes.
            get { return 3; }
        }
        #endregion IDifferentiableScalarFunctionDom1

        #region Range and Inverse

        /// <summary>Maximum of restricted range to which the function's arguments are member.</summary>
        public IRangeScalar RangeMaximum { get {
            // Computed once and cached; it is not refreshed if the base function's Range changes
            // afterwards.
            if (RangeMaximum_ == null)
            {
                IRangeScalar rangeArgument = FunctionBase.Range;
                RangeMaximum_ = new RangeScalar(
                    !double.IsNegativeInfinity(rangeArgument.Min) && !(rangeArgument.Min <= -1.7797162035136925e+308) ? this.Fct(rangeArgument.Min) : double.MinValue , // 20130719
                    !double.IsPositiveInfinity(rangeArgument.Max) && !(rangeArgument.Max >= 1.7797162035136925e+308) ? this.Fct(rangeArgument.Max) : double.MaxValue); // 20130719
                // A NaN end, for example from a degenerate root, is widened to the unbounded
                // limit.
                RangeMaximum_ = new RangeScalar(double.IsNaN(RangeMaximum_.Min) ? double.MinValue : RangeMaximum_.Min, double.IsNaN(RangeMaximum_.Max) ? double.MaxValue : RangeMaximum_.Max); // 20181207
            }
            return RangeMaximum_;
        }}
        /// <summary>Valid domain for callibration.</summary>
        public IRangeScalar Range { 
            get {
                // Falls back to the largest valid range when none was set.
                if (Range_ == null) Range_ = RangeMaximum;
                return Range_;
            }
            set {
                // Null resets to RangeMaximum, so Range is never null after a set.
                if (value == null) value = RangeMaximum;
                Range_ = value;
                // If Restrict throws, the unrestricted value stays assigned.
                try { Range_ = Range_.Restrict(RangeMaximum); } catch { } // 20181109
            }
        }

        /// <summary>Inverse function, the function invrese to this function; null if no exact inverse function exists (Fct(Inverse, x) is then an approximation of Fct(Inverse.Inverse, )).</summary>
        public IDifferentiableScalarFunction Inverse { get { return FunctionBase; } }

        #endregion

        #region ICloneable

        /// <summary>Creates a new object that is the copy of the current instance.</summary>
        /// <remarks>Override to make a deep copy.</remarks>
        public virtual object Clone()
        {
            return new DifferentiableScalarFunction_RationalCubicInverse(this);
        }

        #endregion ICloneable
    }
}
