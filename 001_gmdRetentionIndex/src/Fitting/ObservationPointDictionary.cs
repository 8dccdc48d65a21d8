using System.Collections.Generic;

namespace Fitting {
	/// <summary>
	/// Observation points of retention time against reference index, kept in time order.
	/// </summary>
	public class ObservationPointDictionary : SortedDictionary<double, double> {
	}
}
