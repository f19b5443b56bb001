using System;
using System.Collections.Generic;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Composite of a fixed function x(D) with coefficient dependent stages around it,
    /// X(D) = TOuter(x(TInner(D))); the coefficients A, B, ... are fitted to calibration points by
    /// least squares, bounded by <see cref="DifferentiableScalarFunction_Composite.DoubleRange"/>.
    /// </summary>
    public abstract class DifferentiableScalarFunction_CompositePolynomial : DifferentiableScalarFunction_Composite
    {
        /// <summary>Coefficients A, B, C, ... of the stages.</summary>
        double[] Coeff_ = new double[0];

        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositePolynomial() { }

        /// <summary>
        /// The fixed function sits in the FctInner slot when the coefficient stage is applied to its
        /// result, in the FctOuter slot when the stage is applied to its argument.
        /// </summary>
        protected DifferentiableScalarFunction_CompositePolynomial(IDifferentiableScalarFunction FctOuter, IDifferentiableScalarFunction FctInner, params double[] Coeff)
            : base(FctOuter, FctInner)
        {
            if (FctOuter == null && FctInner == null)
                throw new ArgumentNullException("FctInner", GetType().Name + ": the composed function must be a differentiable and invertible function.");
            Coeff_ = (double[])Coeff.Clone();
        }

        #region ICloneable copy constructor

        protected DifferentiableScalarFunction_CompositePolynomial(DifferentiableScalarFunction_CompositePolynomial From) : base(From)
        {
            Coeff_ = (double[])From.Coeff_.Clone();
        }

        #endregion ICloneable copy constructor

        #region IRecurSerializable interface
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), Coeff_);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            Coeff_ = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[] ?? new double[0];
        }
        #endregion IRecurSerializable interface

        /// <summary>The fixed function x composed with the coefficient stages.</summary>
        protected IDifferentiableScalarFunction FctFixed { get { return FctInner ?? FctOuter; } }

        /// <summary>
        /// Coefficients A, B, C, ... in the order of the equation; the derived functions show them
        /// as their parameters A, B, C.
        /// </summary>
        protected double[] Coeff { get { return Coeff_; } }

        #region Stages

        /// <summary>Value and derivatives of the stage applied to the argument D; identity unless overridden.</summary>
        protected virtual double[] StageInnerFcts(double x, double[] c, int jMax) { return StageFcts(null, x, jMax); }

        /// <summary>Argument D of the inner stage giving u.</summary>
        protected virtual double StageInnerInverse(double u, double[] c) { return u; }

        /// <summary>Value and derivatives of the stage applied to the result of x; identity unless overridden.</summary>
        protected virtual double[] StageOuterFcts(double y, double[] c, int jMax) { return StageFcts(null, y, jMax); }

        /// <summary>Result y of x giving the outer stage value z.</summary>
        protected virtual double StageOuterInverse(double z, double[] c) { return z; }

        /// <summary>True when the argument passes through a coefficient stage before x.</summary>
        protected virtual bool HasStageInner { get { return false; } }

        /// <summary>
        /// Coefficients that leave x unchanged (or nearly so), the starting point of the least
        /// square fit beside the current coefficients.
        /// </summary>
        protected abstract double[] CoeffIdentity(double[] X);

        /// <summary>
        /// Value and derivatives of Scale (a + b t)^C, given the base v = a + b t and its slope b:
        /// the k-th derivative is Scale C (C - 1) ... (C - k + 1) b^k v^(C - k).
        /// </summary>
        protected static double[] PowerFcts(double Scale, double v, double Slope, double C, int jMax)
        {
            double[] d = new double[jMax + 1];
            double Factor = Scale;
            for (int k = 0; k <= jMax; k++)
            {
                d[k] = Factor * Math.Pow(v, C - k);
                Factor *= (C - k) * Slope;
            }
            return d;
        }

        /// <summary>X(D) = TOuter(x(TInner(D))) with the coefficients c.</summary>
        double[] FctsWith(double x, double[] c, int jMax)
        {
            double[] u = StageInnerFcts(x, c, jMax);
            double[] y = Compose(StageFcts(FctFixed, u[0], jMax), u);
            return Compose(StageOuterFcts(y[0], c, jMax), y);
        }

        protected override double[] ForwardFcts(double x, int jMax)
        {
            return FctsWith(x, Coeff_, jMax);
        }

        protected override double ForwardInverse(double y)
        {
            return StageInnerInverse(StageInverse(FctFixed, StageOuterInverse(y, Coeff_)), Coeff_);
        }

        /// <summary>
        /// The domain of x, carried back through the inner stage; an unbounded end leaves the domain
        /// unbounded.
        /// </summary>
        protected override IRangeScalar ForwardRangeMaximum()
        {
            IRangeScalar Range = FctFixed.Range ?? RangeScalar.NegInf2PosInf;
            if (!HasStageInner) return Range;
            if (!IsFinite(Range.Min) || !IsFinite(Range.Max)) return RangeScalar.NegInf2PosInf;
            double D1 = StageInnerInverse(Range.Min, Coeff_), D2 = StageInnerInverse(Range.Max, Coeff_);
            if (double.IsNaN(D1) || double.IsNaN(D2)) return RangeScalar.NegInf2PosInf;
            return new RangeScalar(Math.Min(D1, D2), Math.Max(D1, D2));
        }

        #endregion Stages

        #region Least square fit

        /// <summary>
        /// Fits the coefficients so that Fct(X[i]) comes closest to F[i] in the least square sense
        /// (Levenberg-Marquardt, each coefficient kept inside its DoubleRange). The fit starts from
        /// the current or the identity coefficients, whichever fits better; points with a missing
        /// value are skipped.
        /// </summary>
        /// <param name="X">Arguments, the target doses.</param>
        /// <param name="F">Values the composite should reproduce, the channel values.</param>
        public void AssignLeastSquareCoeff(double[] X, double[] F)
        {
            if (X == null || F == null) throw new ArgumentNullException(X == null ? "X" : "F");
            List<double> xs = new List<double>(), fs = new List<double>();
            for (int i = 0; i < Math.Min(X.Length, F.Length); i++)
                if (IsFinite(X[i]) && IsFinite(F[i])) { xs.Add(X[i]); fs.Add(F[i]); }
            if (xs.Count == 0) throw new ArgumentException(GetType().Name + ".AssignLeastSquareCoeff: No valid calibration points.");

            Func<double[], double> Sse = c =>
            {
                double s = 0;
                for (int i = 0; i < xs.Count; i++) { double r = fs[i] - FctsWith(xs[i], c, 0)[0]; s += r * r; }
                return double.IsNaN(s) ? double.PositiveInfinity : s;
            };

            double[] cNow = Bound(Coeff_), cId = Bound(CoeffIdentity(xs.ToArray()));
            double sNow = Sse(cNow), sId = Sse(cId);
            double[] cBest = sId <= sNow ? cId : cNow;
            double sBest = Math.Min(sId, sNow);
            if (double.IsInfinity(sBest))
                throw new ArgumentException(GetType().Name + ".AssignLeastSquareCoeff: Function not defined at the calibration points.");

            int n = cBest.Length;
            double lambda = 1e-3;
            bool Converged = false;
            for (int Iteration = 0; Iteration < 500 && n > 0 && sBest > 0 && !Converged; Iteration++)
            {
                // Jacobian by central differences and residuals at the current coefficients.
                double[][] J = new double[xs.Count][];
                double[] r = new double[xs.Count];
                for (int i = 0; i < xs.Count; i++)
                {
                    r[i] = fs[i] - FctsWith(xs[i], cBest, 0)[0];
                    J[i] = new double[n];
                }
                for (int k = 0; k < n; k++)
                {
                    double h = 1e-7 * Math.Max(1, Math.Abs(cBest[k]));
                    double[] cp = (double[])cBest.Clone(), cm = (double[])cBest.Clone();
                    cp[k] += h; cm[k] -= h;
                    for (int i = 0; i < xs.Count; i++)
                        J[i][k] = (FctsWith(xs[i], cp, 0)[0] - FctsWith(xs[i], cm, 0)[0]) / (2 * h);
                }
                double[,] JtJ = new double[n, n];
                double[] Jtr = new double[n];
                for (int i = 0; i < xs.Count; i++)
                    for (int k = 0; k < n; k++)
                    {
                        if (!IsFinite(J[i][k])) J[i][k] = 0;
                        Jtr[k] += J[i][k] * r[i];
                        for (int l = 0; l < n; l++) JtJ[k, l] += J[i][k] * J[i][l];
                    }

                bool Improved = false;
                while (!Improved && lambda < 1e16)
                {
                    double[,] M = (double[,])JtJ.Clone();
                    for (int k = 0; k < n; k++) M[k, k] += lambda * Math.Max(JtJ[k, k], 1e-12);
                    double[] Step = LeastSquares.SolveSquare(M, Jtr);
                    if (Step == null) { lambda *= 10; continue; }
                    double[] cNew = new double[n];
                    for (int k = 0; k < n; k++) cNew[k] = cBest[k] + Step[k];
                    cNew = Bound(cNew);
                    double sNew = Sse(cNew);
                    if (sNew < sBest)
                    {
                        Improved = true;
                        Converged = sBest - sNew <= 1e-14 * sBest;
                        cBest = cNew; sBest = sNew;
                        lambda = Math.Max(lambda / 10, 1e-15);
                    }
                    else lambda *= 10;
                }
                if (!Improved) break;
            }

            Coeff_ = cBest;
            RangeMaximumReset();
        }

        /// <summary>Keeps each coefficient inside its DoubleRange entry.</summary>
        double[] Bound(double[] c)
        {
            double[] cb = (double[])c.Clone();
            IRangeScalar[] DoubleRange = this.DoubleRange;
            if (DoubleRange != null)
                for (int k = 0; k < cb.Length && k < DoubleRange.Length; k++)
                    if (DoubleRange[k] != null) cb[k] = Math.Max(DoubleRange[k].Min, Math.Min(DoubleRange[k].Max, cb[k]));
            return cb;
        }

        #endregion Least square fit
    }
}
