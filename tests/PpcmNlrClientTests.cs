/*
 * xUnit tests for PpcmNlrClient, using small IPpcmNlrEquationEvaluator models: a Gaussian peak, a
 * straight line and one that always throws. They check fitting accuracy, how a large sig weakens a
 * point, the static R2 rules and the iteration limit. They also cover the singular-matrix
 * exception option, swapping the evaluator on a live client, and the exceptions and messages for
 * bad input. Every test builds its client through Client, so CoefficientCount is set before
 * Execute.
 */
using System;
using Xunit;

namespace LorleFen.Ppcm.NonLinearRegression.Tests
{
    /// <summary>
    /// y = c1*exp(-((x-c2)/c3)^2)
    /// </summary>
    class GaussianPeak : IPpcmNlrEquationEvaluator
    {
        /// <summary>
        /// Partials are with respect to c[0], c[1] and c[2], derived as in the example program.
        /// </summary>
        public void CalculatePoint(double x, double[] c, out double y, ref double[] yFirstDerivitive)
        {
            double u = (x - c[1]) / c[2];
            double e = Math.Exp(-u * u);
            y = c[0] * e;
            yFirstDerivitive[0] = e;
            yFirstDerivitive[1] = y * 2.0 * u / c[2];
            yFirstDerivitive[2] = y * 2.0 * u * u / c[2];
        }
    }

    /// <summary>
    /// y = c1 + c2*x
    /// </summary>
    class Line : IPpcmNlrEquationEvaluator
    {
        /// <summary>
        /// The partials, 1 and x, do not depend on the coefficients, so this model is linear in
        /// them.
        /// </summary>
        public void CalculatePoint(double x, double[] c, out double y, ref double[] yFirstDerivitive)
        {
            y = c[0] + c[1] * x;
            yFirstDerivitive[0] = 1.0;
            yFirstDerivitive[1] = x;
        }
    }

    class Failing : IPpcmNlrEquationEvaluator
    {
        /// <summary>
        /// Throws on every call, so Execute_ErrorPaths can check how Execute wraps an evaluator's
        /// own exception.
        /// </summary>
        public void CalculatePoint(double x, double[] c, out double y, ref double[] yFirstDerivitive)
        {
            throw new InvalidOperationException("model broke");
        }
    }

    public class PpcmNlrClientTests
    {
        static readonly double[] PeakX = MakeX(31, -1.0, 0.2);
        /// <summary>
        /// Exact peak values with no noise, so the fit can be expected to recover 5, 2 and 1.5 to
        /// three decimals.
        /// </summary>
        static readonly double[] PeakY = Array.ConvertAll(PeakX, x => 5.0 * Math.Exp(-Math.Pow((x - 2.0) / 1.5, 2)));
        static readonly double[] LineX = MakeX(10, 0.0, 1.0);

        static double[] MakeX(int n, double start, double step)
        {
            double[] x = new double[n];
            for (int i = 0; i < n; ++i)
                x[i] = start + step * i;
            return x;
        }

        static PpcmNlrClient Client(IPpcmNlrEquationEvaluator evaluator, int coefficientCount)
        {
            PpcmNlrClient client = new PpcmNlrClient(evaluator);
            client.CoefficientCount = coefficientCount;
            return client;
        }

        [Fact]
        public void Execute_FitsCallersModel()
        {
            PpcmNlrClient client = Client(new GaussianPeak(), 3);
            client.Execute(PeakY, PeakX, null, new double[] { 4.0, 1.5, 1.0 });

            double[] c = client.GetCoefficients();
            Assert.Equal(5.0, c[0], 3);
            Assert.Equal(2.0, c[1], 3);
            Assert.Equal(1.5, client.GetCoefficient(2), 3);
            // The start guesses differ from the answer, so more than one iteration is expected.
            Assert.True(client.Iterations > 1);
            Assert.True(client.GetCoefficientOfDetermination() > 0.9999);
        }

        [Fact]
        public void Execute_LargeSigHardlyMovesTheFit()
        {
            double[] y = Array.ConvertAll(LineX, x => 1.0 + 2.0 * x);
            // Raises the point at x=5 from 11 to 21, making it an outlier.
            y[5] += 10.0;
            double[] sig = Array.ConvertAll(LineX, x => 0.1);
            // Every point has sig 0.1 except the outlier, whose sig of 1000 is expected to make it
            // count for little, so the intercept stays near 1.
            sig[5] = 1000.0;

            PpcmNlrClient client = Client(new Line(), 2);
            client.Execute(y, LineX, sig, new double[] { 0.0, 0.0 });
            Assert.Equal(1.0, client.GetCoefficient(0), 2);

            // With equal weights, the least-squares intercept moves by 10/10 - (10·0.5/82.5)·4.5 ≈
            // 0.727, to about 1.73, hence the check against 1.5.
            client.Execute(y, LineX, null, new double[] { 0.0, 0.0 });
            Assert.True(client.GetCoefficient(0) > 1.5);
        }

        [Fact]
        public void GetCoefficientOfDetermination_StaticRules()
        {
            // The mean of the first array is 2.5, so SStot = 5. The squared residuals sum to 0.07,
            // and 1 - 0.07/5 = 0.986.
            Assert.Equal(0.986, PpcmNlrClient.GetCoefficientOfDetermination(
                new double[] { 1, 2, 3, 4 }, new double[] { 1.1, 1.9, 3.2, 3.9 }), 6);
            // 1 - 20/5 would be -3, but the expected value is 0.
            Assert.Equal(0.0, PpcmNlrClient.GetCoefficientOfDetermination(
                new double[] { 1, 2, 3, 4 }, new double[] { 4, 3, 2, 1 }));
            // Constant data gives SStot = 0. An exact match is expected to give 1, while any
            // mismatch, as on the next check, gives 0.
            Assert.Equal(1.0, PpcmNlrClient.GetCoefficientOfDetermination(
                new double[] { 2, 2, 2 }, new double[] { 2, 2, 2 }));
            Assert.Equal(0.0, PpcmNlrClient.GetCoefficientOfDetermination(
                new double[] { 2, 2, 2 }, new double[] { 2, 2, 2.5 }));
        }

        [Fact]
        public void IterationLimit_EndsTheFitSooner()
        {
            PpcmNlrClient client = Client(new GaussianPeak(), 3);
            client.IterationLimit = 5;
            client.Execute(PeakY, PeakX, null, new double[] { 4.0, 1.5, 1.0 });
            int fewer = client.Iterations;
            client.IterationLimit = 50;
            client.Execute(PeakY, PeakX, null, new double[] { 4.0, 1.5, 1.0 });
            // Reuses one client, so the second Execute must start over from the same guesses
            // rather than from the first result.
            Assert.True(fewer < client.Iterations);

            client.IterationLimit = 70000;
            // A large limit is expected to read back unchanged.
            Assert.Equal(70000, client.IterationLimit);
        }

        [Fact]
        public void GenerateSingularMatrixErrors_ThrowsAndZeroesR2()
        {
            PpcmNlrClient client = Client(new GaussianPeak(), 3);
            client.GenerateSingularMatrixErrors = true;
            SingularMatrixException ex = Assert.Throws<SingularMatrixException>(
                () => client.Execute(PeakY, PeakX, null, new double[] { 4.0, 1.5, 1.0 }));
            // The message is expected to begin with this prefix and a newline, and R2 is expected
            // to read 0 after the failure.
            Assert.StartsWith("An exception occurred during NLR.Execute()\n", ex.Message);
            Assert.Equal(0.0, client.GetCoefficientOfDetermination());
        }

        [Fact]
        public void EquationEvaluator_ReplacedOnExistingClient()
        {
            PpcmNlrClient client = Client(new GaussianPeak(), 3);
            client.Execute(PeakY, PeakX, null, new double[] { 4.0, 1.5, 1.0 });

            client.EquationEvaluator = new Line();
            // CoefficientCount must change along with the evaluator, since Line fills only two
            // partials.
            client.CoefficientCount = 2;
            client.Execute(Array.ConvertAll(LineX, x => 3.0 - x), LineX, null, new double[] { 0.0, 0.0 });
            // y = 3 - x is exactly linear, so both coefficients are expected to six places.
            Assert.Equal(3.0, client.GetCoefficient(0), 6);
            Assert.Equal(-1.0, client.GetCoefficient(1), 6);
        }

        [Fact]
        public void Execute_ErrorPaths()
        {
            PpcmNlrClient client = Client(new Line(), 2);
            double[] guesses = { 0.0, 0.0 };
            Assert.Equal("Data problem.", Assert.Throws<ApplicationException>(
                () => client.Execute(new double[0], new double[0], null, guesses)).Message);
            Assert.Equal("Data problem.", Assert.Throws<ApplicationException>(
                () => client.Execute(new double[] { 1, 2 }, new double[] { 1 }, null, guesses)).Message);
            // A client without CoefficientCount fails with a message that names ParameterCount.
            Assert.Equal("ParameterCount not defined.", Assert.Throws<ApplicationException>(
                () => new PpcmNlrClient(new Line()).Execute(LineX, LineX, null, guesses)).Message);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.CoefficientCount = 0);
            // Both 0 and 7 are rejected for CoefficientCount.
            Assert.Throws<ArgumentOutOfRangeException>(() => client.CoefficientCount = 7);
            // Three guesses for two coefficients fail with ENlrException.
            Assert.Throws<ENlrException>(() => client.Execute(LineX, LineX, null, new double[] { 0, 0, 0 }));

            ENlrException ex = Assert.Throws<ENlrException>(
                () => Client(new Failing(), 2).Execute(LineX, LineX, null, guesses));
            Assert.IsType<ApplicationException>(ex.InnerException);
            Assert.Contains("mrqcof", ex.InnerException.Message);
            // The evaluator's exception is expected two levels down: inside an
            // ApplicationException that mentions mrqcof, which is itself inside the ENlrException.
            Assert.Equal("model broke", Assert.IsType<InvalidOperationException>(ex.InnerException.InnerException).Message);
        }
    }
}
