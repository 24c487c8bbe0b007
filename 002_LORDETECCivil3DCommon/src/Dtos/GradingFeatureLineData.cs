/*
 * Extends GradingData with a metadata dictionary seeded at construction from MetadataProvider's
 * length type, precision and unit type, an optional replay context, and two string-keyed
 * dictionaries of edge lists.
 */
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
	public class GradingFeatureLineData : GradingData
	{
		/// <summary>
		/// Declared with new, so code holding the object as GradingData reads the base Metadata,
		/// not this dictionary.
		/// </summary>
		public new Dictionary<string, object> Metadata { get; set; }

		[JsonProperty("test_run_replay_context", NullValueHandling = NullValueHandling.Ignore)]
		public JObject TestRunReplayContext { get; set; }

		//Temporary data used before sending to BE
		public Dictionary<string, List<SimplifiedEdgeWrapperBase>> LotBlockElements { get; set; } = new();
		public Dictionary<string, List<SimplifiedEdgeWrapperBase>> Corridors { get; set; } = new();
		//End Temporary

		public GradingFeatureLineData()
		{
			Metadata = new Dictionary<string, object>
			{
				{ "LenghtType", MetadataProvider.GetLengthType() },
				{ "Precision", MetadataProvider.GetPrecision() },
				{ "UnitType", MetadataProvider.GetUnitType() }
			};
		}

		/// <summary>
		/// Blank keys are ignored, and an existing key is overwritten only when Equals reports a
		/// different value.
		/// </summary>
		public void SetMetadataKey(string key, object value)
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				return;
			}
			if (Metadata.TryGetValue(key, out var metadataValue))
			{
				if (!Equals(metadataValue, value))
				{
					Metadata[key] = value;
				}

			}
			else
			{
				Metadata.Add(key, value);
			}
		}

	}
}
