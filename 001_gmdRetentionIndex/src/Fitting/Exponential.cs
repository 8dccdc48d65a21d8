using System;

namespace Fitting {
	/// <summary>
	/// RI = a * e^(b * rt), fitted by least squares of ln RI on rt.
	/// </summary>
	public class Exponential {
		public static double RI_exponential(ObservationPointDictionary points, double rt) {
			var line = new Polynomial(2);
			foreach (var point in points) {
				line.Add(point.Key, Math.Log(point.Value));
			}
			return Math.Exp(line.Interpolate(rt));
		}
	}
}
