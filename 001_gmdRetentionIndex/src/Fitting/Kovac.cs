using System;

namespace Fitting {
	/// <summary>
	/// Isothermal Kovats index: the bracketing interpolation on logarithms of the times.
	/// </summary>
	public class Kovac {
		public static double ri(ObservationPointDictionary points, double rt) {
			return VanDenDool.bracket(points, rt, Math.Log);
		}
	}
}
