/*
 * Reports how protected source entities changed between two fingerprint snapshots, and tallies
 * per-role lot-line tie completion. Compare indexes the after snapshot by a case-insensitive role
 * and handle key, then checks each before entry against it. It records either "missing" or a list
 * of named field differences. Entities that appear only in the after snapshot produce no mutation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Core
{
	/// <summary>Compares complete source-entity evidence. Role is deliberately IO-owned and never inferred from entity kind.</summary>
	public static class AutomationIntegrityEvidence
	{
		public static IReadOnlyList<ProtectedSourceMutation> Compare(
			IEnumerable<ProtectedSourceFingerprint> before,
			IEnumerable<ProtectedSourceFingerprint> after)
		{
			// Blank handles are dropped and duplicate keys keep the last snapshot, so a later
			// re-read of the same entity wins.
			var current = (after ?? Enumerable.Empty<ProtectedSourceFingerprint>())
				.Where(snapshot => !string.IsNullOrWhiteSpace(snapshot.HandleId))
				.GroupBy(FingerprintKey)
				.ToDictionary(group => group.Key, group => group.Last());
			var mutations = new List<ProtectedSourceMutation>();
			// Duplicates in the before set keep the first snapshot, giving one comparison per key.
			foreach (var original in (before ?? Enumerable.Empty<ProtectedSourceFingerprint>())
				.Where(snapshot => !string.IsNullOrWhiteSpace(snapshot.HandleId))
				.GroupBy(FingerprintKey)
				.Select(group => group.First()))
			{
				// A key with no counterpart yields only "missing"; field checks are skipped
				// because there is nothing to compare.
				if (!current.TryGetValue(FingerprintKey(original), out ProtectedSourceFingerprint modified))
				{
					mutations.Add(new ProtectedSourceMutation { HandleId = original.HandleId, Role = original.Role,
						Differences = new List<string> { "missing" } });
					continue;
				}
				var differences = new List<string>();
				if (!string.Equals(original.EntityType, modified.EntityType, StringComparison.Ordinal)) differences.Add("entityType");
				if (!string.Equals(original.Layer, modified.Layer, StringComparison.Ordinal)) differences.Add("layer");
				if (original.Closed != modified.Closed) differences.Add("closed");
				// Sequences must match element by element with ordinal comparison, so reordered
				// vertices count as a change.
				if (!Same(original.Vertices, modified.Vertices)) differences.Add("vertices");
				if (!Same(original.Bulges, modified.Bulges)) differences.Add("bulges");
				if (differences.Count > 0) mutations.Add(new ProtectedSourceMutation { HandleId = original.HandleId,
					Role = original.Role, Differences = differences });
			}
			// Entries that report no differences are omitted, so an empty list means every keyed
			// before entity survived unchanged.
			return mutations;
		}
		/// <summary>
		/// Null role becomes empty and both parts are uppercased, so role "lot" with handle "1f"
		/// matches "LOT" with "1F".
		/// </summary>
		private static Tuple<string, string> FingerprintKey(ProtectedSourceFingerprint fingerprint) => Tuple.Create(
			(fingerprint.Role ?? string.Empty).ToUpperInvariant(), fingerprint.HandleId.ToUpperInvariant());

		/// <summary>Summarizes stable per-role desired-object evidence without exposing object content or drawing I/O.</summary>
		public static IReadOnlyList<LotLineTieEvidence> SummarizeTies(IEnumerable<LotLineTieObservation> observations) =>
			(observations ?? Enumerable.Empty<LotLineTieObservation>())
			.Where(observation => observation.HasCandidate)
			.GroupBy(observation => observation.Role ?? string.Empty, StringComparer.OrdinalIgnoreCase)
			.OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
			.Select(group => new LotLineTieEvidence
			{
				Role = group.Key,
				Expected = group.Count(),
				Completed = group.Count(observation => observation.IsValid && observation.HasControl &&
					observation.HasFiniteIntersection && observation.ElevationMatched)
			}).ToList();

		/// <summary>
		/// Null lists are treated as empty, so null and an empty list compare equal.
		/// </summary>
		private static bool Same(IReadOnlyList<string> first, IReadOnlyList<string> second) =>
			(first ?? Array.Empty<string>()).SequenceEqual(second ?? Array.Empty<string>(), StringComparer.Ordinal);
	}
}
