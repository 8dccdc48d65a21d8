namespace Fitting {
	/// <summary>
	/// Kovats index on times shifted by delta. The caller's delta is minus the column dead time,
	/// so time + delta is the adjusted retention time.
	/// </summary>
	public class KovacDelta {
		public static double ri(ObservationPointDictionary points, double rt, double delta) {
			var adjusted = new ObservationPointDictionary();
			foreach (var point in points) {
				adjusted.Add(point.Key + delta, point.Value);
			}
			return Kovac.ri(adjusted, rt + delta);
		}
	}
}
