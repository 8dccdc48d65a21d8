using System.Collections.Generic;
using System.Linq;

namespace Fitting {
	/// <summary>
	/// Natural cubic spline through the points. Beyond the first or the last point it goes on
	/// along the tangent at that end.
	/// </summary>
	public class Spline {
		private readonly double[] x, y, m;

		public Spline(IDictionary<double, double> points) {
			var sorted = points.OrderBy(p => p.Key).ToList();
			x = sorted.Select(p => p.Key).ToArray();
			y = sorted.Select(p => p.Value).ToArray();
			int n = x.Length;
			// second derivatives, zero at both ends; tridiagonal system solved by elimination
			m = new double[n];
			var diagonal = new double[n];
			var rhs = new double[n];
			for (int i = 1; i < n - 1; ++i) {
				double h0 = x[i] - x[i - 1], h1 = x[i + 1] - x[i];
				diagonal[i] = 2.0 * (h0 + h1);
				rhs[i] = 6.0 * ((y[i + 1] - y[i]) / h1 - (y[i] - y[i - 1]) / h0);
				if (i > 1) {
					double factor = h0 / diagonal[i - 1];
					diagonal[i] -= factor * h0;
					rhs[i] -= factor * rhs[i - 1];
				}
			}
			for (int i = n - 2; i >= 1; --i) {
				m[i] = (rhs[i] - (x[i + 1] - x[i]) * m[i + 1]) / diagonal[i];
			}
		}

		public double Interpolate(double t) {
			int n = x.Length;
			if (t <= x[0]) {
				double h = x[1] - x[0];
				return y[0] + (t - x[0]) * ((y[1] - y[0]) / h - h * (2.0 * m[0] + m[1]) / 6.0);
			}
			if (t >= x[n - 1]) {
				double h = x[n - 1] - x[n - 2];
				return y[n - 1] + (t - x[n - 1]) * ((y[n - 1] - y[n - 2]) / h + h * (2.0 * m[n - 1] + m[n - 2]) / 6.0);
			}
			int i = 0;
			while (t > x[i + 1]) {
				++i;
			}
			double w = x[i + 1] - x[i], a = x[i + 1] - t, b = t - x[i];
			return m[i] * a * a * a / (6.0 * w) + m[i + 1] * b * b * b / (6.0 * w)
				+ (y[i] / w - m[i] * w / 6.0) * a + (y[i + 1] / w - m[i + 1] * w / 6.0) * b;
		}
	}
}
