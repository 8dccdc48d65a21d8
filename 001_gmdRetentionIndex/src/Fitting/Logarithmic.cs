using System;

namespace Fitting {
	/// <summary>
	/// Power law RI = a * rt^b, fitted by least squares of ln RI on ln rt.
	/// </summary>
	public class Logarithmic {
		public static double RI_logarithmic(ObservationPointDictionary points, double rt) {
			var line = new Polynomial(2);
			foreach (var point in points) {
				line.Add(Math.Log(point.Key), Math.Log(point.Value));
			}
			return Math.Exp(line.Interpolate(Math.Log(rt)));
		}
	}
}
