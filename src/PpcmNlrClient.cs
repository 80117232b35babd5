namespace LorleFen.Ppcm.NonLinearRegression
{
    /// <summary>
    /// PpcmNlrClient is a client used for analyzing a set points of the form (x,y) that are a good fit to a line represented 
    /// by a mathmatical formula of the form Y=f(x)+c1+c2(x)+c(x^2)+c3(x^3)+c4...etc.  The basic concept of NLR is that 
    /// given a formula representing the line (i.e. f(x) = c1*exp(x*c2) + c3*exp(x*c4)) and a set of x values.  NLR 
    /// can calculate the c values (which cause f(x) to redraw the line) and makes it closely approximate the line represented 
    /// by the given set of y values for the given x values.  There is no hard and fast rule from caussian to caussian, you 
    /// will have to experiment with the x values to estimate what they are (or what they should be--i.e. (x + deltaX, x + deltaX).
    /// </summary>
    /// <remarks>    
    ///	This is the version of the Levenberg-Marquardt approximation of a 
    ///	least squares curve fit algorithm applied specifically to Gaussian Peaks.  
    ///	This implementation will calculate the intial guesses if they are not 
    ///	provided for parameter c1, c2 and c3 only. 
    ///	This algorithm has problems when n is large.  The calculation for most of 
    ///	our equations is easy enough.  We want a large solution size.  Adding more 
    ///	points should allow a more accurate solution.  But add too many and for some 
    ///	reason problems appear within the algorithm.  The recommended minimum points 
    ///	to sample is 27.  
    /// </remarks>
    public class PpcmNlrClient : IPpcmNlrEquationEvaluator
    {

        /// <summary>
        /// The evaluator is wrapped rather than handed on, so EquationEvaluator can be replaced
        /// later without rebuilding the fitter.
        /// </summary>
        public PpcmNlrClient(IPpcmNlrEquationEvaluator equationEvaluator)
        {
            this.equationEvaluator = equationEvaluator;
            this.nlr = new PpcmNlr(this);
        }
        public void Execute(double[] y, double[] x, double[] sig, double[] arrayOfParameterGuesses)
        {
            // A null sig gives every point the same weight, 0.1, so chi-square is the sum of
            // squared residuals times 100.
            if (sig == null)
            {
                sig = new double[y.Length];
                for (int i = 0; i < sig.Length; ++i)
                    sig[i] = .1;
            }
            nlr.Execute(y, x, sig, arrayOfParameterGuesses);
        }

        public double GetCoefficient(int index)
        {
            return nlr.Parameters[index];
        }

        public double GetCoefficientOfDetermination()
        {
            return nlr.GetCoefficientOfDetermination();
        }

        public static double GetCoefficientOfDetermination(double[] rawY, double[] modelY)
        {
            return PpcmNlr.GetCoefficientOfDetermination(rawY, modelY);
        }

        IPpcmNlrEquationEvaluator equationEvaluator;
        PpcmNlr nlr;

        #region IPpcmNlrEquationEvaluator Members

        public IPpcmNlrEquationEvaluator EquationEvaluator
        {
            get { return equationEvaluator; }
            set { equationEvaluator = value; }
        }

        #endregion

        /// <summary>
        /// Returns the live array inside the fitter, so a later Execute or a change to
        /// CoefficientCount changes or replaces what was returned.
        /// </summary>
        public double[] GetCoefficients()
        {
            return nlr.Parameters;
        }

        public int CoefficientCount
        {
            get { return nlr.ParameterCount; }
            set { nlr.ParameterCount = value; }
        }

        public int Iterations
        {
            get { return nlr.Iterations; }
        }

        public int IterationLimit
        {
            get { return nlr.IterationLimit; }
            set { nlr.IterationLimit = value; }
        }

        /// <summary>
        /// For error causing tests, will make matrix singular periodically, so
        /// the exception or retry handling on some error paths can be exercised.
        /// </summary>
        public bool GenerateSingularMatrixErrors
        {
            get { return nlr.GenerateSingularMatrixErrors; }
            set { nlr.GenerateSingularMatrixErrors = value; }
        }

        #region IPpcmNlrEquationEvaluator Members

        public void CalculatePoint(double x, double[] coefficientValues, out double y, ref double[] yFirstDerivitive)
        {
            equationEvaluator.CalculatePoint(x, coefficientValues, out y, ref yFirstDerivitive);
        }
        #endregion
    }
}
