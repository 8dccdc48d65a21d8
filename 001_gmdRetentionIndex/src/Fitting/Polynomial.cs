using System;
using System.Collections.Generic;
using System.Linq;

namespace Fitting {
	/// <summary>
	/// Least-squares polynomial with the given number of coefficients, so its degree is one less.
	/// The fit runs on x scaled to mean 0 and unit spread, and solves the Vandermonde system by
	/// Householder QR.
	/// </summary>
	public class Polynomial {
		private readonly int coefficients;
		private readonly List<KeyValuePair<double, double>> points = new List<KeyValuePair<double, double>>();
		private double[] fitted;
		private double mean, spread;

		public Polynomial(int coefficients) {
			this.coefficients = coefficients;
		}

		public Polynomial(IDictionary<double, double> points, int coefficients) : this(coefficients) {
			foreach (var point in points) {
				Add(point.Key, point.Value);
			}
		}

		public void Add(double x, double y) {
			points.Add(new KeyValuePair<double, double>(x, y));
			fitted = null;
		}

		public double Interpolate(double x) {
			if (fitted == null) {
				fit();
			}
			double z = (x - mean) / spread;
			double y = 0.0;
			for (int i = coefficients - 1; i >= 0; --i) {
				y = y * z + fitted[i];
			}
			return y;
		}

		private void fit() {
			if (points.Count < coefficients) {
				throw new ArgumentException(string.Format("{0} points cannot determine a polynomial with {1} coefficients", points.Count, coefficients));
			}
			mean = points.Average(p => p.Key);
			spread = Math.Sqrt(points.Average(p => Math.Pow(p.Key - mean, 2)));
			if (spread == 0.0) {
				spread = 1.0;
			}
			// the Vandermonde matrix of z with y as its last column, brought to R by Householder reflections
			var a = new double[points.Count, coefficients + 1];
			for (int row = 0; row < points.Count; ++row) {
				double z = (points[row].Key - mean) / spread;
				for (int j = 0; j < coefficients; ++j) {
					a[row, j] = Math.Pow(z, j);
				}
				a[row, coefficients] = points[row].Value;
			}
			for (int col = 0; col < coefficients; ++col) {
				double norm = 0.0;
				for (int row = col; row < points.Count; ++row) {
					norm += a[row, col] * a[row, col];
				}
				double alpha = a[col, col] > 0.0 ? -Math.Sqrt(norm) : Math.Sqrt(norm);
				// the reflection's vector v is the column from the diagonal down, a[col, col] - alpha on the diagonal
				double vv = 2.0 * (norm - alpha * a[col, col]);
				a[col, col] -= alpha;
				for (int k = col + 1; vv > 0.0 && k <= coefficients; ++k) {
					double dot = 0.0;
					for (int row = col; row < points.Count; ++row) {
						dot += a[row, col] * a[row, k];
					}
					double factor = 2.0 * dot / vv;
					for (int row = col; row < points.Count; ++row) {
						a[row, k] -= factor * a[row, col];
					}
				}
				a[col, col] = alpha;
			}
			fitted = new double[coefficients];
			for (int row = coefficients - 1; row >= 0; --row) {
				double sum = a[row, coefficients];
				for (int k = row + 1; k < coefficients; ++k) {
					sum -= a[row, k] * fitted[k];
				}
				fitted[row] = sum / a[row, row];
			}
		}
	}
}
