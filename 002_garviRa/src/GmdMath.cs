namespace garviRa
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    public class GmdMath
    {
        public static float EuclideanDistance(IEnumerable<float> xValues, IEnumerable<float> yValues)
        {
            if (xValues == null)
            {
                throw new ArgumentNullException("xValues");
            }
            if (yValues == null)
            {
                throw new ArgumentNullException("yValues");
            }
            // Copied to lists so the missing-value fill can write by index without touching the
            // caller's data.
            var xx = xValues.ToList();
            var yy = yValues.ToList();
            if (!(xx.Count == yy.Count))
            {
                throw new ArgumentException("vectors have different length");
            }
            // Averages only the non-NaN entries. An all-NaN or empty input makes Average throw
            // InvalidOperationException.
            var xavg = xValues.Where(x => !Single.IsNaN(x)).Average();
            var yavg = yValues.Where(x => !Single.IsNaN(x)).Average();

            // Each index is written by exactly one iteration, so the parallel fill needs no lock.
            System.Threading.Tasks.Parallel.For(0, xx.Count, i => {
                if (Single.IsNaN(xx[i])){
                    xx[i] = xavg;
                }
                if (Single.IsNaN(yy[i])) {
                    yy[i] = yavg;
                }
            });
            // Example: (1, NaN, 3) against (1, 2, 2) fills NaN with 2, giving sqrt(0+0+1) = 1.
            return Convert.ToSingle(Math.Sqrt(xx.Zip(yy, (first, second) => Math.Pow((first - second), 2)).Sum()));
        }

        /// <summary>
        /// Sum of the element-wise products of two vectors of equal size
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public static float CosineDistance(IEnumerable<float> x, IEnumerable<float> y)
        {
            // Despite the name this returns the dot product; the matrix overload turns it into 1
            // minus cosine similarity.
            if (!(x.Count() == y.Count()))
            {
                throw new ArgumentException("x and y not equal in size");
            }
            return x.Zip(y, (ix, iy) => ix * iy).Sum();
        }

        /// <summary>
        /// This takes a Lambda Expression that returns the data vector for a given index.
        /// </summary>
        /// <param name="dim">The number of data vectors</param>
        /// <param name="GetData">Lambda expresion, when called just returns the set of data</param>
        /// <returns></returns>
        public static float[,] CosineDistance(int dim, Func<int, IEnumerable<float>> GetData)
        {
            // This is for caching all the data so that we only have to do it once this way.
            Dictionary<int, List<float>> dataproxy = new Dictionary<int, List<float>>(dim);
            object sync = new object();

            System.Threading.Tasks.Parallel.For(0, dim, i =>
            {
                // GetData is called from several threads at once and must tolerate that.
                var l = GetData(i).ToList();
                var avg = l.Where(x => !Single.IsNaN(x)).Average();
                for (int j = 0; j < l.Count; j++)
                {
                    if (Single.IsNaN(l[j])) {
                        l[j] = avg;
                    }
                }

                // A constant vector has a standard deviation of zero; it stays all zero, so its
                // distance to every vector, itself included, is 1.
                var std = l.StdDev(avg);
                for (int j = 0; j < l.Count; j++)
                {
                    // Each vector is centred and scaled before normalising; after the unit-length
                    // step the dot product is the cosine similarity.
                    l[j] = Convert.ToSingle(std > 0 ? (l[j] - avg) / std : 0);
                }

                // This done to remove length effects
                var l_norm = Math.Sqrt(l.Sum(x => Math.Pow(x, 2)));
                for (int j = 0; j < l.Count; j++)
                {
                    l[j] = Convert.ToSingle(l_norm > 0 ? l[j] / l_norm : 0);
                }

                // Dictionary is not thread-safe; the lock serialises inserts from the parallel
                // loop.
                lock (sync)
                {
                    dataproxy.Add(i, l);
                }
            });

            float[,] res = new float[dim, dim];
            System.Threading.Tasks.Parallel.For(0, dim, i =>
            {
                for (int j = 0; j < dim; j++)
                {
                    // Only the lower triangle is computed and mirrored, which halves the work; the
                    // diagonal is near 0.
                    if (i >= j)
                    {
                        res[i, j] = 1 - GmdMath.CosineDistance(dataproxy[i], dataproxy[j]);
                        if (i > j)
                        {
                            res[j, i] = res[i, j];
                        }
                    }
                }
            });

            return res;
        }

        /// <summary>
        /// Computes the pearson correlation with population parameters
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="x_avg"></param>
        /// <param name="y_avg"></param>
        /// <param name="x_sd"></param>
        /// <param name="y_sd"></param>
        /// <returns>pearson correlation</returns>
        public static float PearsonCorrelation(IEnumerable<double> x, IEnumerable<double> y, double x_avg, double y_avg, double x_sd, double y_sd)
        {
            if (x == null)
            {
                throw new ArgumentNullException("xValues");
            }
            if (y == null)
            {
                throw new ArgumentNullException("yValues");
            }
            var count = x.Count();
            if (!(count == y.Count()))
            {
                throw new ArgumentException("vectors have different length");
            }
            // Uses sum(xy) - n*x̄*ȳ over (n-1)*sx*sy. Example: x=(1,2,3), y=(2,4,6), means 2 and
            // 4, sd 1 and 2: (28-24)/(2*2)=1.
            return Convert.ToSingle(((x.Zip(y, (xz, yz) => xz * yz).Sum() - (count * x_avg * y_avg)) / ((count - 1) * x_sd * y_sd)));
        }

        /// <summary>
        /// Computes the pearson correlation with population parameters
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="x_avg"></param>
        /// <param name="y_avg"></param>
        /// <param name="x_sd"></param>
        /// <param name="y_sd"></param>
        /// <returns>pearson correlation</returns>
        public static float PearsonCorrelation(IEnumerable<float> x, IEnumerable<float> y, double x_avg, double y_avg, double x_sd, double y_sd)
        {
            if (x == null)
            {
                throw new ArgumentNullException("xValues");
            }
            if (y == null)
            {
                throw new ArgumentNullException("yValues");
            }
            var count = x.Count();
            if (!(count == y.Count()))
            {
                throw new ArgumentException("vectors have different length");
            }
            // The float products are summed in float before conversion, so precision is lower than
            // in the double overload.
            return Convert.ToSingle(((Convert.ToDouble(x.Zip(y, (xz, yz) => xz * yz).Sum()) - (count * x_avg * y_avg)) / ((count - 1) * x_sd * y_sd)));
        }

        /// <summary>
        /// Computes the pearson correlation with sample parameters
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static float PearsonCorrelation(IEnumerable<double> x, IEnumerable<double> y)
        {
            // The result matches the n-1 denominator only if StdDev returns the sample deviation.
            return PearsonCorrelation(x, y, x.Average(), y.Average(), x.StdDev(), y.StdDev());
        }

        /// <summary>
        /// Computes the pearson correlation with sample parameters
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static float PearsonCorrelation(IEnumerable<float> x, IEnumerable<float> y)
        {
            return PearsonCorrelation(x, y, x.Average(), y.Average(), x.StdDev(), y.StdDev());
        }

        public static float Covariance(IEnumerable<float> x, IEnumerable<float> y, double x_avg, double y_avg, double x_sd, double y_sd)
        {
            if (x == null)
            {
                throw new ArgumentNullException("xValues");
            }
            if (y == null)
            {
                throw new ArgumentNullException("yValues");
            }
            var count = x.Count();
            if (!(count == y.Count()))
            {
                throw new ArgumentException("vectors have different length");
            }
            // x_sd and y_sd are accepted but not used; a count of 1 divides by zero.
            return Convert.ToSingle(x.Zip(y, (xz, yz) => (xz - x_avg) * (yz - y_avg)).Sum() / (count - 1));
        }

        /// <summary>
        /// Computes a symmetric matrix of pairwise correlations between the standardized data vectors.
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="GetData"></param>
        /// <param name="correlate">This is the Delegate Function we would like to run.</param>
        /// <returns></returns>
        public static float[,] Correlate(int dim, Func<int, IEnumerable<float>> GetData, Func<List<float>, List<float>, double, double, double, double, float> correlate)
        {
            // This is for caching all the data so that we only have to do it once this way.
            Dictionary<int, List<float>> dataproxy = new Dictionary<int, List<float>>(dim);
            object sync = new object();

            System.Threading.Tasks.Parallel.For(0, dim, i =>
            {
                var l = GetData(i).ToList();
                // An all-NaN or empty vector makes Average throw, which surfaces as an
                // AggregateException from Parallel.For.
                var avg = l.Where(x => !Single.IsNaN(x)).Average();
                int j = 0;
                for (; j < l.Count; j++)
                {
                    if (Single.IsNaN(l[j])) {
                        l[j] = avg;
                    }
                }

                // A constant vector stays all zero, which correlates with none.
                var std = l.StdDev(avg);
                j = 0;
                for (; j < l.Count; j++)
                {
                    l[j] = Convert.ToSingle(std > 0 ? (l[j] - avg) / std : 0);
                }

                lock (sync)
                {
                    dataproxy.Add(i, l);
                }
            });

            float[,] res = new float[dim, dim];
            System.Threading.Tasks.Parallel.For(0, dim, i =>
            {
                for (int j = 0; j < dim; j++)
                {
                    if (i >= j)
                    {
                        // Inputs are already standardised, so mean 0 and sd 1 are passed to the
                        // delegate.
                        res[i, j] = correlate(dataproxy[i], dataproxy[j], 0,0,1,1);
                        if (i > j)
                        {
                            res[j, i] = res[i, j];
                        }
                    }
                }
            });

            // Only the cached vectors are dropped; the result matrix does not reference them.
            dataproxy.Clear();

            return res;
        }
    }
}
