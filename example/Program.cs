/*
 * Builds 31 samples of a Gaussian peak with a small sine ripple, fits the peak's three
 * coefficients with PpcmNlrClient, and prints the known and fitted values. The GaussianPeak
 * evaluator gives the client each point's model value and its partial derivatives.
 * CoefficientCount is set before Execute, and the results are read back from the client
 * afterwards.
 */
using System;
using LorleFen.Ppcm.NonLinearRegression;

namespace Example
{
    /// <summary>
    /// A Gaussian peak y = c1*exp(-((x-c2)/c3)^2) and its partial derivatives for c1, c2 and c3.
    /// </summary>
    class GaussianPeak : IPpcmNlrEquationEvaluator
    {
        /// <summary>
        /// Fills y and all three partials, so yFirstDerivitive needs at least three slots. With u =
        /// (x-c2)/c3, the derivative of e with respect to u is -2u·e. Because du/dc2 = -1/c3, the
        /// c2 partial is y·2u/c3. Because du/dc3 = -u/c3, the c3 partial is y·2u²/c3.
        /// </summary>
        public void CalculatePoint(double x, double[] coefficientValues, out double y, ref double[] yFirstDerivitive)
        {
            double u = (x - coefficientValues[1]) / coefficientValues[2];
            double e = Math.Exp(-u * u);
            y = coefficientValues[0] * e;
            yFirstDerivitive[0] = e;
            yFirstDerivitive[1] = y * 2.0 * u / coefficientValues[2];
            yFirstDerivitive[2] = y * 2.0 * u * u / coefficientValues[2];
        }
    }

    class Program
    {
        static void Main()
        {
            // 31 points of a peak of height 5 at x = 2 with width 1.5, plus a small ripple.
            double[] x = new double[31];
            double[] y = new double[31];
            for (int i = 0; i < x.Length; ++i)
            {
                // x runs from -1.0 (i=0) to 5.0 (i=30) in steps of 0.2, which covers the peak at
                // 2.
                x[i] = -1.0 + 0.2 * i;
                // The ripple of amplitude 0.02 means the fitted values are expected to land near
                // 5, 2 and 1.5, not exactly on them.
                y[i] = 5.0 * Math.Exp(-Math.Pow((x[i] - 2.0) / 1.5, 2)) + 0.02 * Math.Sin(7.0 * i);
            }

            PpcmNlrClient client = new PpcmNlrClient(new GaussianPeak());
            client.CoefficientCount = 3;
            // Null is passed for sig. The guesses 4, 1.5 and 1.0 start the search in the same
            // order as c1, c2 and c3.
            client.Execute(y, x, null, new double[] { 4.0, 1.5, 1.0 });

            Console.WriteLine("Made:   c1 = 5, c2 = 2, c3 = 1.5");
            Console.WriteLine("Fitted: c1 = {0:F4}, c2 = {1:F4}, c3 = {2:F4}",
                client.GetCoefficient(0), client.GetCoefficient(1), client.GetCoefficient(2));
            Console.WriteLine("Iterations: {0}", client.Iterations);
            Console.WriteLine("R2: {0:F6}", client.GetCoefficientOfDetermination());
        }
    }
}
