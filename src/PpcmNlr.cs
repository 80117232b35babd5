/*
 * Fits the coefficients of a caller-supplied model to (x, y) data by Levenberg-Marquardt least
 * squares, then reports a coefficient of determination. Execute seeds the shared per-parameter
 * arrays from the guesses and makes an initialising mrqmin call with negative damping. It then
 * repeats mrqmin until enough passes bring little or no gain, and ends with a zero-damping call
 * that leaves the covariance in covar. Each mrqmin solves the damped normal equations through
 * gaussj, and mrqcof calls the IPpcmNlrEquationEvaluator to rebuild the curvature matrix, gradient
 * and chi-square. ParameterCount must be set first, because its setter allocates every
 * per-parameter array.
 */
using System;
using System.Text;

// This is the version of the Levenberg-Marquardt approximation of a 
// least squares curve fit algorithm applied specifically to Gaussian Peaks.  
// This implementation will calculate the intial guesses if they are not 
// provided for parameter c1, c2 and c3 only. 
// This algorithm has problems when n is large.  The calculation for most of 
// our equations is easy enough.  We want a large solution size.  Adding more 
// points should allow a more accurate solution.  But add too many and for some 
// reason problems appear within the algorithm.  The recommended minimum points 
// to sample is 27.  

namespace LorleFen.Ppcm.NonLinearRegression
{
    /// <summary>
    /// All state of a fit lives in fields that Execute, mrqmin and mrqcof share (a, alpha, glbeta,
    /// lista, chisq), so two Execute calls running at once on one instance would overwrite each
    /// other.
    /// </summary>
    internal class PpcmNlr
    {
        #region Internal representations of the original public properties

        private int parameterCount;
        private IPpcmNlrEquationEvaluator equationEvaluator;

        #endregion

        #region Properties

        public int ParameterCount
        {
            get { return parameterCount; }
            set
            {
                // Assigning any valid value, even the current one, reallocates every per-parameter
                // array, so fitted Parameters and covariance are discarded; the arrays stay null
                // until the first assignment.
                if (value < 1 || value > 6)
                    throw new ArgumentOutOfRangeException("ParameterCount", value, "Valid property range is 1 - 6");
                parameterCount = value;
                this.glatry = new double[parameterCount];
                this.glbeta = new double[parameterCount];
                this.a = new double[parameterCount];
                this.gues = new double[parameterCount];
                this.lista = new int[parameterCount];
                this.covar = new double[parameterCount, parameterCount];
                this.alpha = new double[parameterCount, parameterCount];
            }
        }

        /// <summary>
        /// The parameter values calculated by PeakPickerNLR.Execute()
        /// </summary>
        public double[] Parameters
        {
            // Returns the live array a, which Execute updates in place; a ParameterCount change
            // replaces it, and a caller holding the old reference keeps the old values.
            get { return this.a; }
        }

        /// <summary>
        /// The number of iterations performed in PeakPickerNLR.Execute()
        /// </summary>
        public int Iterations
        {
            // The initialising mrqmin call counts as 1 and each loop pass adds 1; the final
            // zero-damping call is not counted.
            get { return this.iteration; }
        }

        #endregion

        #region class-level data members

        /// <summary>
        /// These two limits are never read; only BigDouble2 and SmallDouble2 are
        /// used to clamp values.
        /// </summary>
        private const double BigDouble = 1.0E300; // Used as upper limit to avoid overflows.
        private const double SmallDouble = 1.0E-300; // Used as lower limit to avoid underflows.
        private const double BigDouble2 = 1.0E25;
        private const double SmallDouble2 = 1.0E-25;
        /// <summary>
        /// Chi-square of the last accepted parameter set; each trial must beat it, and a rejected
        /// trial restores chisq to it.
        /// </summary>
        private double glochisq;
        // If ParameterCount is > 6, we'll need to add additional
        // glatry and glbeta's.  This algorithm has problem with large n, a is the 
        // only passable way to determine this.
        private double[] glatry;
        /// <summary>
        /// Gradient vector belonging to the accepted parameters; it is gaussj's right-hand side and
        /// is replaced only when a step is accepted.
        /// </summary>
        private double[] glbeta;
        /// <summary>
        /// Damping factor: negative asks mrqmin to initialise, zero asks for the covariance pass,
        /// otherwise it shrinks tenfold after an accepted step and grows tenfold after a rejected
        /// one.
        /// </summary>
        private double alamda;

        private double chisq;
        private double ochisq;
        /// <summary>
        /// Rises after each pass whose chi-square fell by less than 0.1 or held, resets when
        /// chi-square rises, and stays put after a larger drop; the loop stops when it reaches
        /// IterationLimit.
        /// </summary>
        private int itst;
        private int iteration;

        /// <summary>
        /// Number of parameters being varied; Execute sets it to ParameterCount, so every parameter
        /// is fitted.
        /// </summary>
        private int mfit;
        private double[] x;
        private double[] y;
        private double[] sig;
        /// <summary>
        /// Maps fitted slot j to parameter index lista[j]; Execute fills it with the identity
        /// 0..n-1.
        /// </summary>
        private int[] lista;
        private double[] a;
        private double[] gues;

        // If ParameterCount is > 6, these arrays must be resized
        private double[,] covar;
        /// <summary>
        /// Curvature matrix at the accepted parameters; covar receives its damped copy for gaussj
        /// to invert, and holds the covariance after the final pass.
        /// </summary>
        private double[,] alpha;
        // Added from NonLinearRegression class
        internal bool GenerateSingularMatrixErrors = false;

        #endregion

        public PpcmNlr(IPpcmNlrEquationEvaluator equationEvaluator)
        {
            if (equationEvaluator == null)
                throw new ArgumentNullException("The INLREquationEvaluator must be assigned.");
            EquationEvaluator = equationEvaluator;

            // Limits the count of low-gain passes, not total passes, so Iterations can exceed this
            // value when large drops keep itst from rising.
            IterationLimit = 1000;
        }

        #region private methods

        #region covsrt

        /// <summary>
        /// Sets the rows and columns that have been omitted from the matrix to zero. Omitted indicates that the sizes aren't equal.
        /// </summary>
        /// <param name="covar"></param>
        /// <param name="ncvm"></param>
        /// <param name="ma"></param>
        /// <param name="lista"></param>
        /// <param name="mfit"></param>
        private void covsrt(ref double[,] covar, int ncvm, int ma, int[] lista, int mfit)
        {
            int i;
            int j;
            // Clears the strict lower triangle, which then receives the upper-triangle values
            // rearranged by lista.
            for (j = 0; j < ma - 1; j++)
            {
                for (i = j + 1; i < ma; i++)
                    covar[i, j] = 0.0;
            }
            // Moves each fitted covariance covar[i,j] with i < j into the lower-triangle cell for
            // parameters lista[i] and lista[j], spreading the mfit-by-mfit result over the
            // ma-by-ma layout.
            for (i = 0; i < mfit - 1; i++)
            {
                for (j = i + 1; j < mfit; j++)
                {
                    if (lista[j] > lista[i])
                        covar[lista[j], lista[i]] = covar[i, j];
                    else
                        covar[lista[i], lista[j]] = covar[i, j];
                }
            }
            // Used a temp variable
            double tmp = covar[0, 0];
            // Parks the diagonal in row 0 and clears it so mapped variances cannot overwrite one
            // another; covar[0,0] was saved first because the j = 0 step zeroes it.
            for (j = 0; j < ma; j++)
            {
                covar[0, j] = covar[j, j];
                covar[j, j] = 0.0;
            }
            covar[lista[0], lista[0]] = tmp;
            for (j = 1; j < mfit; j++)
                covar[lista[j], lista[j]] = covar[0, j];
            // Mirrors the lower triangle into the upper so the result is symmetric; parameters
            // outside lista end with zero rows and columns.
            for (j = 1; j < ma; j++)
            {
                for (i = 0; i < j; i++)
                    covar[i, j] = covar[j, i];
            }
        }


        #endregion

        #region func (funcs)
        /// <summary>
        /// Forwards to the evaluator, which must set y and fill dyda with the partial derivative
        /// for each coefficient.
        /// </summary>
        private void funcs(double x, double[] a, out double y, ref double[] dyda, int na)
        {
            equationEvaluator.CalculatePoint(x, a, out y, ref dyda);
        }
        #endregion	

        #region gauss
        /// <summary>
        /// Gauss-Jordan elimination with full pivoting: the n-by-n block of a is replaced by its
        /// inverse and the n-by-m block of b by the solution of a times x = b; np sizes the
        /// bookkeeping arrays and must be at least n.
        /// </summary>
        private void gaussj(ref double[,] a, int n, int np, ref double[,] b, int m, int mp)
        {
            double big, dum, pivinv;
            int i, icol, irow, j, k, l;
            int[] indxc = new int[np];
            int[] indxr = new int[np];
            int[] ipiv = new int[np];

            irow = 666;
            icol = 666;
            System.Random rand = null;
            // With GenerateSingularMatrixErrors set, each singularity check below also fails at
            // random with a 1-in-20 chance, exercising callers' error paths.
            if (GenerateSingularMatrixErrors) rand = new System.Random();

            // ipiv[k] counts how often column k has served as pivot.
            for (i = 0; i < n; i++)
                ipiv[i] = 0;
            for (i = 0; i < n; i++)
            {
                // Picks the largest-magnitude element among unused rows and columns; because the
                // test is >=, an all-zero remainder still yields a pivot, which the zero-pivot
                // test below rejects.
                big = 0.0;
                for (j = 0; j < n; j++)
                {
                    if (ipiv[j] != 1)
                    {
                        for (k = 0; k < n; k++)
                        {
                            if (ipiv[k] == 0)
                            {
                                if (Math.Abs(a[j, k]) >= big)
                                {
                                    big = Math.Abs(a[j, k]);
                                    irow = j;
                                    icol = k;
                                }
                            }
                            else if (ipiv[k] > 1 || (GenerateSingularMatrixErrors && rand.Next(20) == 1))
                            {
                                // last condition: only rarely to force singular matrix exception
                                throw new SingularMatrixException("pause 1 in GAUSSJ - singular matrix");
                            }
                        }
                    }
                }
                ipiv[icol] = ipiv[icol] + 1;
                // Swaps rows so the pivot sits on the diagonal at (icol, icol), moving b's rows
                // too; indxr and indxc record the swap for the final unscrambling.
                if (irow != icol)
                {
                    for (l = 0; l < n; l++)
                    {
                        dum = a[irow, l];
                        a[irow, l] = a[icol, l];
                        a[icol, l] = dum;
                    }
                    for (l = 0; l < m; l++)
                    {
                        dum = b[irow, l];
                        b[irow, l] = b[icol, l];
                        b[icol, l] = dum;
                    }
                }
                indxr[i] = irow;
                indxc[i] = icol;
                if (a[icol, icol] == 0.0
                    || (GenerateSingularMatrixErrors && rand.Next(20) == 1)/* only rarely to force singular matrix exception */)
                    throw new SingularMatrixException("base0 : pause 2 in GAUSSJ - singular matrix");
                // Setting the pivot cell to 1 before scaling leaves 1/pivot in it, so the inverse
                // is built in place.
                pivinv = 1.0 / a[icol, icol];
                a[icol, icol] = 1.0;
                for (l = 0; l < n; l++)
                    a[icol, l] = a[icol, l] * pivinv;
                for (l = 0; l < m; l++)
                    b[icol, l] = b[icol, l] * pivinv;
                // Eliminates column icol from every other row; zeroing a[l,icol] first leaves
                // -dum/pivot there, again building the inverse in place.
                for (l = 0; l < n; l++)
                {
                    if (l != icol)
                    {
                        dum = a[l, icol];
                        a[l, icol] = 0.0;
                        for (k = 0; k < n; k++)
                            a[l, k] = a[l, k] - a[icol, k] * dum;
                        for (k = 0; k < m; k++)
                            b[l, k] = b[l, k] - b[icol, k] * dum;
                    }
                }
            }
            // Replays the row interchanges as column swaps in reverse order, turning the result
            // into the inverse of the original matrix.
            for (l = n - 1; l >= 0; l--)
            {
                if (indxr[l] != indxc[l])
                {
                    for (k = 0; k < n; k++)
                    {
                        dum = a[k, indxr[l]];
                        a[k, indxr[l]] = a[k, indxc[l]];
                        a[k, indxc[l]] = dum;
                    }
                }
            }
        }

        #endregion

        #region mrqcof
        /// <summary>
        /// Evaluates the model at every point with parameters a and accumulates chisq = sum of ((y
        /// - ymod)/sig)^2, beta[j] = sum of (y - ymod) * dy/da_j / sig^2, and alpha[j,k] = sum of
        /// dy/da_j * dy/da_k / sig^2 over fitted parameters only.
        /// </summary>
        private void mrqcof(PpcmNlr nlr, double[] x, double[] y, double[] sig, int ndata, ref double[] a, int mma, int[] lista, int mfit,
            ref double[,] alpha, ref double[] beta, int nalp, ref double chisq)
        {
            int i, j, k;
            double dy, sig2i, wt, ymod;
            // One derivative buffer is reused for all points, so the evaluator must fill every
            // entry on each call or stale values carry over.
            double[] dyda = new double[mma];

            // Clears only the diagonal and lower triangle, the part accumulated below; the upper
            // half is copied at the end.
            for (j = 0; j < mfit; j++)
            {
                for (k = 0; k <= j; k++)
                    alpha[j, k] = 0.0;
                beta[j] = 0.0;
            }
            chisq = 0.0;
            for (i = 0; i < ndata; i++)
            {
                try
                {
                    funcs(x[i], a, out ymod, ref dyda, mma);
                }
                catch (Exception ex)
                {
                    // Execute wraps this again as an ENlrException.
                    throw new ApplicationException("An error occurred in the EquationEvaluator - called from mrqcof().\nSee the inner exception for details.", ex);
                }
                // The weight is 1/sig^2, so sig must be non-zero: with sig 0.1 the weight is 100,
                // and a residual of 0.2 adds 0.04 * 100 = 4 to chisq.
                sig2i = 1.0 / (sig[i] * sig[i]);
                dy = y[i] - ymod;
                for (j = 0; j < mfit; j++)
                {
                    wt = dyda[lista[j]] * sig2i;
                    for (k = 0; k <= j; k++)
                    {
                        try
                        {
                            alpha[j, k] = alpha[j, k] + wt * dyda[lista[k]];
                        }
                        catch (OverflowException)
                        {
                            if (dyda[lista[k]] > PpcmNlr.BigDouble2)
                                alpha[j, k] = PpcmNlr.BigDouble2; // eliminates overflows
                            else
                                alpha[j, k] = PpcmNlr.SmallDouble2;
                        }
                    }
                    try
                    {
                        beta[j] = beta[j] + dy * wt;
                    }
                    catch (OverflowException)
                    {
                        if (dy < 0.0)
                            beta[j] = PpcmNlr.SmallDouble2; // eliminates overflows
                        else
                            beta[j] = PpcmNlr.BigDouble2;
                    }
                }
                chisq = chisq + dy * dy * sig2i;
            }
            // Copies the lower triangle upward so alpha is symmetric for gaussj.
            for (j = 1; j < mfit; j++)
            {
                for (k = 0; k <= j - 1; k++)
                    alpha[k, j] = alpha[j, k];
            }
        }
        #endregion

        #region mrqmin

        /// <summary>
        /// One Levenberg-Marquardt step: solves the damped system for da, tries a + da, and keeps
        /// the step only if chi-square falls, returning true then and false otherwise; alamda == 0
        /// instead returns false after computing the covariance.
        /// </summary>
        private bool mrqmin(PpcmNlr nlr, double[] x, double[] y, double[] sig, int ndata, ref double[] a, int mma, int[] lista, int mfit,
            ref double[,] covar, ref double[,] alpha, int nca, ref double chisq, ref double alamda)
            // Actual problem execution
        {
            int j, k, l, m;
            bool executingState = false;
            double[,] oneda = new double[mma, mma];
            double[] atry = new double[mma];
            double[] da = new double[mma];
            // Initialisation appends every index missing from the first mfit entries of lista,
            // making it a permutation of 0..mma-1; an index listed twice, or a final count other
            // than mma, is rejected.
            if (alamda < 0.0)
            {
                l = mfit;
                for (j = 0; j < mma; j++)
                {
                    m = 0;
                    for (k = 0; k < mfit; k++)
                    {
                        if (lista[k] == j)
                            m = m + 1;
                    }
                    if (m == 0)
                    {
                        lista[l] = j;
                        l = l + 1;
                    }
                    else if (m > 1)
                        throw new ApplicationException("pause 1 in routine MRQMIN - Improper permutation in LISTA");
                }
                if (l != mma)
                    throw new ApplicationException("pause 2 in routine MRQMIN - Improper permutation in LISTA");
                // Starting damping of 0.001 plus alpha, glbeta and chi-square at the starting
                // parameters form the baseline the first trial must beat.
                alamda = 0.001;
                // *************** Actual Execute
                mrqcof(nlr, x, y, sig, ndata, ref a, mma, lista, mfit, ref alpha, ref glbeta, nca, ref chisq);
                glochisq = chisq;
                // *************** End Actual Execute
                for (j = 0; j < mma; j++)
                    atry[j] = a[j];
            }
            // Damped copy: alpha[j,j] = 4 with alamda = 0.001 gives a diagonal of 4.004; larger
            // alamda shortens the step and turns it toward the gradient.
            for (j = 0; j < mfit; j++)
            {
                for (k = 0; k < mfit; k++)
                    covar[j, k] = alpha[j, k];
                covar[j, j] = alpha[j, j] * (1.0 + alamda);
                oneda[j, 0] = glbeta[j];
            }
            // Leaves the inverse of the damped matrix in covar and the step in oneda; a
            // SingularMatrixException passes through Execute unchanged.
            gaussj(ref covar, mfit, nca, ref oneda, 1, 1);
            for (j = 0; j < mfit; j++)
                da[j] = oneda[j, 0];
            // With zero damping covar holds the inverse of alpha, the covariance, which covsrt
            // arranges; parameters stay unchanged.
            if (alamda == 0.0)
            {
                covsrt(ref covar, nca, mma, lista, mfit);
                return executingState;
            }
            // The trial below reuses covar and da as scratch for its alpha and beta, so the
            // accepted alpha and glbeta survive a rejection.
            for (j = 0; j < mfit; j++)
                atry[lista[j]] = a[lista[j]] + da[j];
            // *************** Actual Execute
            mrqcof(nlr, x, y, sig, ndata, ref atry, mma, lista, mfit, ref covar, ref da, nca, ref chisq);
            // *************** End Actual Execute
            if (chisq < glochisq)
            {
                // Accepted: the trial's alpha, beta and parameters become the new baseline.
                executingState = true; // Continuing execution
                alamda = 0.1 * alamda;
                glochisq = chisq;
                for (j = 0; j < mfit; j++)
                {
                    for (k = 0; k < mfit; k++)
                        alpha[j, k] = covar[j, k];
                    glbeta[j] = da[j];
                    a[lista[j]] = atry[lista[j]];
                }
            }
            else
            { // Give up at the problem
                // Rejected: parameters, alpha and glbeta keep the last accepted values, and
                // restoring chisq lets Execute see no change, so the pass counts toward the limit.
                executingState = false; // Execution complete
                alamda = 10.0 * alamda;
                chisq = glochisq;
            }
            return executingState;
        }
        #endregion

        #endregion

        #region Public Methods
        #region Declarations.

        /// <summary>
        /// Interface to the User's defined function
        /// </summary>
        public IPpcmNlrEquationEvaluator EquationEvaluator
        {
            get { return equationEvaluator; }
            set { equationEvaluator = value; }
        }

        #endregion

        #region Execute

        public int IterationLimit;
        private bool executeFailed = false;

        /// <summary>
        /// Fits the model to the supplied data.  Graphically, this will produce a 
        /// curve which fits the supplied data.  The degree to which this curve is 
        /// fit is called the goodness of fit.
        /// </summary>
        public void Execute(double[] y, double[] x, double[] sig, double[] ParameterGuesses)
        {
            // The arrays are stored, not copied, and GetCoefficientOfDetermination reads them
            // again after the fit.
            this.y = y;
            this.x = x;
            this.sig = sig;

            int i;

            // These checks sit outside the try, so they raise ApplicationException rather than
            // ENlrException; sig is unchecked and needs at least as many entries as y.
            if (y.Length == 0 || x.Length == 0 || y.Length != x.Length)
                throw new ApplicationException("Data problem.");
            if (ParameterCount == 0)
                throw new ApplicationException("ParameterCount not defined.");

            this.executeFailed = false;

            try
            {
                // Fewer guesses than ParameterCount leave the remaining slots at their earlier
                // gues values; more guesses index past the arrays and surface as an ENlrException.
                for (i = ParameterGuesses.GetLowerBound(0); i <= ParameterGuesses.GetUpperBound(0); i++)
                {
                    this.gues[i] = ParameterGuesses[i];
                    this.a[i] = ParameterGuesses[i];
                }
                this.mfit = this.ParameterCount;
                for (i = 0; i < mfit; i++)
                    this.lista[i] = i;
                // Negative damping makes the first mrqmin call initialise.
                this.alamda = -1.0;
                for (i = 0; i < ParameterCount; i++)
                    this.a[i] = this.gues[i];
                // ************ Actual Execute
                this.mrqmin(this, x, y, sig, y.Length, ref a, this.ParameterCount, lista, this.mfit,
                    ref covar, ref alpha, this.ParameterCount, ref chisq, ref alamda); // To initialize
                this.iteration = 1;
                this.itst = 0; // solution not found
                // ************ End Actual Execute
                do
                {
                    this.iteration = this.iteration + 1;
                    // With IterationLimit 1000, the loop ends after 1000 passes that each lower
                    // chi-square by under 0.1 or leave it unchanged; passes that lower it by 0.1
                    // or more leave the count as it is.
                    this.ochisq = this.chisq;
                    // ************ Actual Execute
                    this.mrqmin(this, x, y, sig, y.Length, ref a, this.ParameterCount, lista, this.mfit,
                        ref covar, ref alpha, this.ParameterCount, ref chisq, ref alamda);
                    // ************ End Actual Execute
                    if (this.chisq > this.ochisq)
                        this.itst = 0;
                    else if (Math.Abs(this.ochisq - this.chisq) < 0.1 || this.ochisq == this.chisq)
                        this.itst = this.itst + 1;
                } while (this.itst < IterationLimit);
                // ************ Actual Execute
                this.alamda = 0.0; // One last time with alamda = 0 to finish
                // Fills covar with the covariance only; a, chisq and Iterations stay as the loop
                // left them.
                this.mrqmin(this, x, y, sig, y.Length, ref a, this.ParameterCount, lista, this.mfit,
                    ref covar, ref alpha, this.ParameterCount, ref chisq, ref alamda);
                // ************ End Actual Execute

            }
            catch (Exception ex)
            {
                // executeFailed makes GetCoefficientOfDetermination return 0 until the next
                // Execute resets it; ENlrException and its subclass pass through unchanged,
                // anything else is wrapped once.
                this.executeFailed = true;
                if (ex is ENlrException) throw;
                throw new ENlrException(ex);
            }
        }
        #endregion

        #region GetCoeffecientOfDetermination / R2

        public double GetCoefficientOfDetermination()
        {
            // Recomputes the model at the fitted coefficients for each stored x and compares it
            // with the stored y.
            if (executeFailed || equationEvaluator == null) return 0.0;
            double y;
            // The evaluator requires a derivative buffer, but its values are ignored here.
            double[] yFirstDerivative = new double[ParameterCount];
            double[] modelY = new double[this.y.Length];
            try
            {
                for (int n = 0; n < this.y.Length; ++n)
                {
                    funcs(this.x[n], this.a, out y, ref yFirstDerivative, ParameterCount);
                    modelY[n] = y;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred in the EquationEvaluator - called from GetCoefficientOfDetermination().\nSee the inner exception for details.", ex);
            }
            return GetCoefficientOfDetermination(this.y, modelY);
        }

        /// <summary>
        /// R^2 = 1 - SSres/SStot: rawY {1,2,3} and modelY {1,2,4} give mean 2, SStot 2, SSres 1 and
        /// a result of 0.5; modelY needs at least rawY.Length entries.
        /// </summary>
        public static double GetCoefficientOfDetermination(double[] rawY, double[] modelY)
        {
            int i;
            double rawYMean, varianceRaw, varianceModel;
            double result = 0.0;
            if (rawY.Length == 0) return result;
            rawYMean = 0;
            for (i = 0; i < rawY.Length; ++i)
            {
                rawYMean += rawY[i];
            }
            rawYMean /= rawY.Length;
            varianceRaw = 0;
            for (i = 0; i < rawY.Length; ++i)
            {
                varianceRaw += Math.Pow(rawYMean - rawY[i], 2);
            }

            varianceModel = 0;
            for (i = 0; i < rawY.Length; ++i)
                varianceModel += Math.Pow(modelY[i] - rawY[i], 2);
            // A fit worse than the mean would give a negative value, which is reported as 0.
            if (varianceModel > varianceRaw)
            {
                return 0.0;
            }
            else
            {
                // Constant rawY gives SStot 0: an exact match counts as 1 and any error as 0.
                if (varianceRaw != 0)
                    result = 1.0 - varianceModel / varianceRaw;
                else if (varianceModel == 0)
                    return 1.0;
                else
                    return 0.0;
            }
            return result;
        }
        #endregion

        #region DoubleArrayToString

        /// <summary>
        /// Produces text such as "[1,2.5,3]" using the current culture's number format; the
        /// capacity is only an initial size.
        /// </summary>
        private string DoubleArrayToString(double[] array)
        {
            StringBuilder result = new StringBuilder(array.Length + 2);
            result.Append("[");
            for (int i = 0; i < array.Length; ++i)
            {
                if (i == 0)
                    result.Append(array[i]);
                else
                    result.Append("," + array[i]);
            }
            result.Append("]");
            return result.ToString();
        }
        #endregion

        #endregion
    }
}
