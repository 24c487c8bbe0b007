using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Bounded spatial hash of planimetric nodes keyed by an id.
    ///
    /// <c>tolerance</c> is the match threshold for queries, and
    /// <c>cellSize &gt;= 2 * tolerance</c> guarantees that any point within
    /// <c>tolerance</c> of a query falls in one of the <c>3x3</c> cells
    /// scanned below.
    ///
    /// The match is the first entry in this fixed scan order whose own
    /// coordinates satisfy the tolerance. A later entry with a smaller
    /// residual is ignored by design. Ties inside a cell resolve in
    /// insertion order.
    /// </summary>
    public sealed class PlanNodeIndex<T>
    {
        private struct Entry
        {
            public double X;
            public double Y;
            public T Value;
        }

        private readonly double _tolerance;
        private readonly double _cellSize;
        private readonly Dictionary<Tuple<long, long>, List<Entry>> _cells;

        public double Tolerance
        {
            get { return _tolerance; }
        }

        public double CellSize
        {
            get { return _cellSize; }
        }

        /// <summary>
        /// A tolerance of zero is allowed, which matches only exact coordinates.
        /// </summary>
        public PlanNodeIndex(double tolerance, double cellSize)
        {
            if (tolerance < 0.0)
                throw new ArgumentOutOfRangeException("tolerance");
            // With cellSize ≥ 2t, for example t = 0.5 and cell 1.0, a match is at most half a cell
            // away and so lies in an adjacent cell.
            if (cellSize < 2.0 * tolerance)
                throw new ArgumentException(
                    "cellSize must be >= 2 * tolerance so tolerance matches cannot straddle non-adjacent cells.",
                    "cellSize");

            _tolerance = tolerance;
            _cellSize = cellSize;
            _cells = new Dictionary<Tuple<long, long>, List<Entry>>();
        }

        /// <summary>
        /// Smallest cell size for which the 3x3 scan is exact:
        /// <c>cellSize == 2 * tolerance</c>. Callers that want fewer occupancy
        /// lists can use <see cref="PlanNodeIndex{T}(double, double)"/> with a
        /// larger cell instead.
        /// </summary>
        public static PlanNodeIndex<T> CreateWithMinimumCellSize(double tolerance)
        {
            return new PlanNodeIndex<T>(tolerance, 2.0 * tolerance);
        }

        /// <summary>
        /// First entry in x-major, then y-major 3x3 order whose own
        /// coordinates satisfy the tolerance. The search is not
        /// minimum-distance across nodes.
        /// </summary>
        public T TryFindWithinTolerance(double x, double y)
        {
            foreach (Entry entry in ProbeEntries(x, y))
            {
                // The match test is a per-axis box, not a circle, so a diagonal offset of up to
                // t·√2 still matches.
                if (Math.Abs(entry.X - x) <= _tolerance && Math.Abs(entry.Y - y) <= _tolerance)
                    return entry.Value;
            }

            // No match returns default(T), which is null for reference types and zero for value
            // types; this cannot be told apart from a stored default value.
            return default(T);
        }

        public void Add(double x, double y, T value)
        {
            Tuple<long, long> key = GetCellKey(x, y);
            List<Entry> bucket;
            if (!_cells.TryGetValue(key, out bucket))
            {
                bucket = new List<Entry>();
                _cells[key] = bucket;
            }

            // Duplicates are kept, not replaced. The earlier entry wins on lookup because of the
            // insertion-order scan.
            bucket.Add(new Entry { X = x, Y = y, Value = value });
        }

        public void Clear()
        {
            // Removes whole cells, so OccupiedCellCount returns to zero.
            _cells.Clear();
        }

        /// <summary>
        /// Number of occupied cells. Exists so tests can prove sparse runs
        /// create no per-cell state; production callers have no need of it.
        /// </summary>
        internal int OccupiedCellCount
        {
            get { return _cells.Count; }
        }

        /// <summary>
        /// Reference linear scan over every cell: the first entry, cell by cell
        /// in the dictionary's enumeration order, whose own coordinates satisfy
        /// the tolerance. Kept beside the index as a check, and deliberately
        /// trivial enough to audit by eye.
        /// </summary>
        internal T BruteForceFindWithinTolerance(double x, double y)
        {
            // Dictionary order is not the 3x3 probe order. When several entries match, this can
            // return a different one than TryFindWithinTolerance.
            foreach (Tuple<long, long> cellKey in _cells.Keys)
            {
                List<Entry> bucket = _cells[cellKey];
                foreach (Entry entry in bucket)
                {
                    if (Math.Abs(entry.X - x) <= _tolerance && Math.Abs(entry.Y - y) <= _tolerance)
                        return entry.Value;
                }
            }

            return default(T);
        }

        private IEnumerable<Entry> ProbeEntries(double x, double y)
        {
            Tuple<long, long> center = GetCellKey(x, y);

            // x-major then y order from the lower-left neighbour. This order fixes which match
            // wins.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    Tuple<long, long> key = Tuple.Create(center.Item1 + dx, center.Item2 + dy);
                    List<Entry> bucket;
                    if (!_cells.TryGetValue(key, out bucket))
                        continue;

                    for (int i = 0; i < bucket.Count; i++)
                        yield return bucket[i];
                }
            }
        }

        private Tuple<long, long> GetCellKey(double x, double y)
        {
            // Floor, not truncation, keeps negative coordinates in the correct cell: x = -0.1 with
            // cell 1 lands in cell -1, not 0.
            long cx = (long)Math.Floor(x / _cellSize);
            long cy = (long)Math.Floor(y / _cellSize);
            return Tuple.Create<long, long>(cx, cy);
        }
    }
}
