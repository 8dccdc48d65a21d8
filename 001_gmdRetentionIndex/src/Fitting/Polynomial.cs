using System;
using System.Collections.Generic;
using System.Linq;

namespace Fitting {
	/// <summary>
	/// Least-squares polynomial with the given number of coefficients, so its degree is one less.
	/// The fit runs on x scaled to mean 0 and unit spread, and solves the normal equations by
	/// Gaussian elimination with partial pivoting.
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
			// normal equations: sum z^(i+j) * c_j = sum y * z^i
			var a = new double[coefficients, coefficients + 1];
			foreach (var p in points) {
				double z = (p.Key - mean) / spread;
				for (int i = 0; i < coefficients; ++i) {
					for (int j = 0; j < coefficients; ++j) {
						a[i, j] += Math.Pow(z, i + j);
					}
					a[i, coefficients] += p.Value * Math.Pow(z, i);
				}
			}
			for (int col = 0; col < coefficients; ++col) {
				int pivot = col;
				for (int row = col + 1; row < coefficients; ++row) {
					if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) {
						pivot = row;
					}
				}
				for (int k = col; k <= coefficients; ++k) {
					double swap = a[col, k];
					a[col, k] = a[pivot, k];
					a[pivot, k] = swap;
				}
				for (int row = col + 1; row < coefficients; ++row) {
					double factor = a[row, col] / a[col, col];
					for (int k = col; k <= coefficients; ++k) {
						a[row, k] -= factor * a[col, k];
					}
				}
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
