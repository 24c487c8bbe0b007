using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Close-hang detection. A "hang" is two nodes whose plan spacing is within a small
/// multiple of the routing tolerance.
///
/// Geometry is passed in flat — the command does the C3D point extraction — so this stays
/// testable without Civil 3D.
/// </summary>
public static class CloseHangMath
{
    /// <summary>One node as plan X / plan Y with a caller key.</summary>
    public struct Node
    {
        /// <summary>
        /// Id is handed back in Pair.A or Pair.B as given. It is never used to match or dedupe;
        /// node identity is the list index.
        /// </summary>
        public string? Id;
        public double X;
        public double Y;

        public Node(string? id, double x, double y)
        {
            Id = id;
            X = x;
            Y = y;
        }
    }

    /// <summary>One close pair. A is the lower-index node.</summary>
    public struct Pair
    {
        public string? A;
        public string? B;
        public double Distance;

        /// <summary>Distance &lt;= tolerance.</summary>
        public bool WithinTolerance;
    }

    /// <summary>
    /// Node pairs within tolerance * factor. Nothing is returned when tolerance or
    /// factor is not greater than zero. Grid hash keeps it linear.
    /// </summary>
    public static List<Pair> FindCloseHangs(IReadOnlyList<Node> nodes, double tolerance, double factor)
    {
        // The result is a new list on every call, empty for null input, fewer than two nodes, or a
        // non-positive tolerance or factor.
        var pairs = new List<Pair>();
        if (nodes == null || nodes.Count < 2 || tolerance <= 0 || factor <= 0)
        {
            return pairs;
        }

        // Cell >= largest radius so one ring of neighbours covers every pair.
        double radius   = tolerance * factor;
        // The cell edge equals the search radius, so any node within radius lies in the same cell
        // or one of its eight neighbours. With tolerance 0.5 and factor 3, cells are 1.5 wide.
        double cellSize = radius;

        (long, long) CellOf(Node n) => (
            (long)Math.Floor(n.X / cellSize),
            (long)Math.Floor(n.Y / cellSize));

        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < nodes.Count; i++)
        {
            // Math.Floor keeps negative coordinates in the right cell. For example, -0.2 / 1.5
            // floors to cell -1, not 0.
            var cell = CellOf(nodes[i]);
            if (!grid.TryGetValue(cell, out var list))
            {
                list = new List<int>();
                grid[cell] = list;
            }
            list.Add(i);
        }

        // Dedup unordered pairs via a packed (min,max) key.
        var seen = new HashSet<long>();
        for (int i = 0; i < nodes.Count; i++)
        {
            var n    = nodes[i];
            var cell = CellOf(n);
            long cx  = cell.Item1;
            long cy  = cell.Item2;

            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    var key = (cx + dx, cy + dy);
                    if (!grid.TryGetValue(key, out var near))
                    {
                        continue;
                    }

                    foreach (int j in near)
                    {
                        // Each unordered pair once: from the lower index only.
                        if (j <= i)
                        {
                            continue;
                        }

                        var m   = nodes[j];
                        double ddx = n.X - m.X;
                        double ddy = n.Y - m.Y;
                        double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
                        // The search uses the widened radius, while WithinTolerance below also
                        // flags whether the pair passes the bare tolerance.
                        if (dist > radius)
                        {
                            continue;
                        }

                        // Here j < Count, so i * Count + j is unique for each (i, j). For example,
                        // with 10 nodes, (3, 7) packs to 37.
                        long packed = ((long)i * nodes.Count) + j;
                        if (!seen.Add(packed))
                        {
                            continue;
                        }

                        pairs.Add(new Pair
                        {
                            A               = n.Id,
                            B               = m.Id,
                            Distance        = dist,
                            WithinTolerance = dist <= tolerance
                        });
                    }
                }
            }
        }

        return pairs;
    }
}
