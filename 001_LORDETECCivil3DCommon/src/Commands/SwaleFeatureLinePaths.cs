/*
 * Turns a swale's points into paths, each a list of [x, y, z] points. With no sub-segments, the
 * valid main-segment points form one path. Otherwise the sub-segments are joined into a directed
 * successor graph keyed by rounded coordinates, and a depth-first walk from each valid
 * main-segment point emits one path per branch, ending at a point with no unvisited successor.
 * Paths under two points are dropped, and a set of path keys stops the same path from being
 * emitted twice.
 */
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

internal static class SwaleFeatureLinePaths
{
	internal static List<List<List<double>>> Generate(SwaleSegmentModel swale)
	{
		var paths = new List<List<List<double>>>();
		// Fewer than two main-segment points gives an empty list even when sub-segments exist.
		if (swale?.Segment == null || swale.Segment.Count < 2)
			return paths;

		if (swale.SubSegments == null || swale.SubSegments.Count == 0)
		{
			var singlePath = swale.Segment.FindAll(IsValidPoint);
			if (singlePath.Count >= 2)
				paths.Add(singlePath);
			return paths;
		}

		var segments = BuildGraph(swale);
		var visited = new HashSet<string>();

		foreach (var start in swale.Segment)
		{
			if (!IsValidPoint(start))
				continue;

			var stack = new Stack<(List<double> Point, List<List<double>> Path)>();
			stack.Push((start, new List<List<double>>()));

			while (stack.Count > 0)
			{
				var (point, incomingPath) = stack.Pop();
				// Each pop copies its parent path before appending, so sibling branches never
				// share or alter one list.
				var path = new List<List<double>>(incomingPath) { point };

				if (!visited.Add(PathKey(path)))
					continue;

				if (!segments.TryGetValue(PointKey(point), out var nexts) || nexts.Count == 0)
				{
					// Path ends at drainage termination or flow change.
					if (path.Count >= 2)
						paths.Add(path);
					continue;
				}

				// A multi-two/multi-three crossing creates one polyline per outgoing branch.
				bool pushedAny = false;
				foreach (var next in nexts)
				{
					var nextKey = PointKey(next);
					if (path.Exists(existing => PointKey(existing) == nextKey))
						continue; // Do not infinitely recurse if directed data contains a cycle.

					stack.Push((next, path));
					pushedAny = true;
				}

				// Every successor was already on this path, so the walk stops and keeps the path
				// as it stands.
				if (!pushedAny && path.Count >= 2)
					paths.Add(path);
			}
		}

		return paths;
	}

	/// <summary>
	/// Each sub-segment links each point to its next valid point, so a sub-segment A,B,C gives the
	/// chain A→B→C. Sub-segments sharing a point merge their successors.
	/// </summary>
	private static Dictionary<string, List<List<double>>> BuildGraph(SwaleSegmentModel swale)
	{
		var graph = new Dictionary<string, List<List<double>>>();

		foreach (var subSegment in swale.SubSegments)
		{
			if (subSegment?.Segment == null || subSegment.Segment.Count < 2)
				continue;

			int first = subSegment.Segment.FindIndex(IsValidPoint);
			if (first < 0)
				continue;

			var previous = subSegment.Segment[first];
			// Invalid points are skipped without breaking the chain, so A, NaN, C links A→C.
			for (int i = first + 1; i < subSegment.Segment.Count; i++)
			{
				if (!IsValidPoint(subSegment.Segment[i]))
					continue;

				var key = PointKey(previous);
				if (!graph.TryGetValue(key, out var nexts))
					graph[key] = nexts = new List<List<double>>();
				nexts.Add(subSegment.Segment[i]);
				previous = subSegment.Segment[i];
			}
		}

		return graph;
	}

	private static bool IsValidPoint(List<double> point)
	{
		return point != null
			&& point.Count >= 3
			&& !double.IsNaN(point[0])
			&& !double.IsNaN(point[1])
			&& !double.IsNaN(point[2]);
	}

	private static string PointKey(List<double> point)
	{
		// Rounding to three decimals makes nearby points one node: 10.0004 and 10.0001 both key as
		// 10.
		return $"{Math.Round(point[0], 3)}_{Math.Round(point[1], 3)}_{Math.Round(point[2], 3)}";
	}

	private static string PathKey(List<List<double>> path)
	{
		return string.Join(">", path.ConvertAll(PointKey));
	}
}
