/*
 * Draws random event indexes from a fixed discrete distribution. The constructor turns the
 * probabilities into a cumulative table, and GenerateEvent returns the first index whose
 * cumulative value reaches a uniform draw. Each instance has its own Random, created with the
 * default seed.
 */
using System;

namespace ZaldaVia.HotTests
{
    /// <summary>
    /// Generates discrete random events  
    /// </summary>
    public class DiscreteDistribution
    {
        #region Fields
        /// <summary>
        /// Cumulative sums of the probabilities, never decreasing; the last entry is within 0.0001
        /// of 1.
        /// </summary>
        private double[] HistogramProbability;
        private readonly Random RandomGenerator = new Random();
        #endregion
        #region Constructor

        /// <summary>
        /// Generates discrete random events   
        /// </summary>
        public DiscreteDistribution(double[] probabilities)
        {
            double[] ProbabilitySum = new double[probabilities.Length];
            double sum = 0d;
            for (int i = 0; i < probabilities.Length; i++)
			{
                // Zero is allowed and only negatives are rejected; a zero entry adds no width to
                // the table.
                if (probabilities[i] < 0)
                {
                    throw new ArgumentException(@"Probabilities must be positive");
                }
                sum += probabilities[i];
                ProbabilitySum[i] = sum;
			}
            // A tolerance of 0.0001 allows for rounding; an empty array sums to 0 and is rejected.
            if (sum < 0.9999 || sum > 1.0001)
            {
                throw new ArgumentException(@"Sum of probabilities must equal 1");
            }
            SetProbabilityHistogram(ProbabilitySum);
        }
        #endregion

        #region Private methods

        private double[] GetProbabilityHistogram()
        {
            return HistogramProbability;
        }
        
        private void SetProbabilityHistogram(double[] value)
        {
            HistogramProbability = value;
        }
        #endregion

        #region Public methods

        public virtual int GenerateEvent()
        {
            // Example: probabilities 0.2, 0.5 and 0.3 give the table 0.2, 0.7, 1.0, and a draw of
            // 0.65 skips index 0 and returns 1.
            double val = RandomGenerator.NextDouble();
            for (int i = 0; i < GetProbabilityHistogram().Length; i++)
            {
                if (val <= GetProbabilityHistogram()[i])
                {
                    return i;
                }
            }
            // Reached only when the total is slightly below 1 and the draw lands above it; the
            // last index takes that remainder.
            return GetProbabilityHistogram().Length - 1;
        }
        #endregion
    }
}
