using System;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos
{
	/// <summary>
	/// Zoom-to-node payload sent by the graph page of the frontend.
	/// </summary>
	public class GraphInspectPayload
	{
		[JsonProperty("documentSessionId")]
		public string DocumentSessionId { get; set; }

		[JsonProperty("handle")]
		public string Handle { get; set; }

		[JsonProperty("x")]
		public double? X { get; set; }

		[JsonProperty("y")]
		public double? Y { get; set; }

		[JsonProperty("z")]
		public double? Z { get; set; }

		[JsonProperty("preferPoint")]
		public bool PreferPoint { get; set; }

		[JsonProperty("minX")]
		public double? MinX { get; set; }

		[JsonProperty("minY")]
		public double? MinY { get; set; }

		[JsonProperty("maxX")]
		public double? MaxX { get; set; }

		[JsonProperty("maxY")]
		public double? MaxY { get; set; }

		/// <summary>
		/// Plan half-span sized from the bounds:
		/// max(widthHalf, heightHalf) * 1.25. Null when bounds are missing or invalid.
		/// </summary>
		public double? PlanHalfSpan()
		{
			// Returns null when any bound is missing or when the box is inverted or non-finite.
			if (MinX == null || MinY == null || MaxX == null || MaxY == null) return null;
			double w = MaxX.Value - MinX.Value;
			double h = MaxY.Value - MinY.Value;
			if (double.IsNaN(w) || double.IsNaN(h) || double.IsInfinity(w) || double.IsInfinity(h) || w < 0 || h < 0)
				return null;
			// Example: bounds 10 wide and 4 high give max(10, 4) / 2 * 1.25 = 6.25.
			return Math.Max(w, h) / 2.0 * 1.25;
		}
	}
}
