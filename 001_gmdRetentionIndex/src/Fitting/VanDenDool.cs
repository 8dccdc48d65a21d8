using System;
using System.Linq;

namespace Fitting {
	/// <summary>
	/// Linear index between the two markers that bracket the time; before the first or after the
	/// last marker the first or last two are used.
	/// </summary>
	public class VanDenDool {
		public static double ri(ObservationPointDictionary points, double rt) {
			return bracket(points, rt, t => t);
		}

		internal static double bracket(ObservationPointDictionary points, double rt, Func<double, double> scale) {
			var times = points.Keys.ToList();
			int i = 0;
			while (i < times.Count - 2 && rt > times[i + 1]) {
				++i;
			}
			double t1 = times[i], t2 = times[i + 1];
			return points[t1] + (points[t2] - points[t1]) * (scale(rt) - scale(t1)) / (scale(t2) - scale(t1));
		}
	}
}
