/*
 * Maps each ProcessType onto the check and line-work steps. It classifies types as 2D or 3D, gives
 * their execution rank, and picks command and display names. Ranks come from two lookup tables in
 * which variants of one check share a rank; types missing from a table rank 99 and sort last. The
 * name switches send every unlisted type, Grading included, to the grading command and label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public static class ProcessTypeHelper
    {
        public static bool Is3D(ProcessType processType)
        {
            return ThreeDProcessTypes.Contains(processType);
        }

        public static bool Is2D(ProcessType processType)
        {
            return TwoDProcessTypes.Contains(processType);
        }

        public static bool RequiresSurface(ProcessType processType)
        {
            // A surface is required exactly for the 3D set: Extensions, Elevations, PiPoints and
            // FeatureLines.
            return Is3D(processType);
        }

        public static int GetCheckExecutionOrder(ProcessType processType)
        {
            int order;
            // Types outside the table get 99, which places them after Grading at rank 4.
            return CheckExecutionOrder.TryGetValue(processType, out order) ? order : 99;
        }

        public static int GetLineWorkExecutionOrder(ProcessType processType)
        {
            int order;
            return LineWorkExecutionOrder.TryGetValue(processType, out order) ? order : 99;
        }

        /// <summary>Every check step, in check order (the wizard sends them to its page).</summary>
        public static ProcessType[] GetCheckProcessTypesInOrder()
        {
            // This includes every alias type in the table, for example both Overlaps and
            // RightOfWaysOverlaps at rank 0, so the result holds ten entries rather than five.
            return GetCheckProcessTypesInOrder(CheckExecutionOrder.Keys.ToArray());
        }

        public static ProcessType[] GetCheckProcessTypesInOrder(ProcessType[] processTypes)
        {
            // OrderBy is stable, so equal ranks keep their input order. Example: [Grading, Splits,
            // Overlaps] becomes [Overlaps, Splits, Grading].
            return processTypes.OrderBy(pt => GetCheckExecutionOrder(pt)).ToArray();
        }

        public static ProcessType[] GetLineWorkProcessTypesInOrder(ProcessType[] processTypes)
        {
            // Types other than the two line-work ones rank 99 and end up last.
            return processTypes.OrderBy(pt => GetLineWorkExecutionOrder(pt)).ToArray();
        }

        public static string GetCheckCommandName(ProcessType processType)
        {
            // Paired cases share a command, in step with their shared rank in CheckExecutionOrder;
            // each returned name ends in a space, which callers receive as is.
            switch (processType)
            {
                case ProcessType.Overlaps:
                case ProcessType.RightOfWaysOverlaps:
                    return "CHECK_OVERLAPS ";

                case ProcessType.Splits:
                case ProcessType.Nodes:
                    return "CHECK_NODES ";

                case ProcessType.FeatureLines:
                case ProcessType.Site:
                    return "CHECK_FEATURE_LINES ";

                case ProcessType.Extensions:
                case ProcessType.Elevations:
                case ProcessType.PiPoints:
                    return "CHECK_EXTENSIONS_ELEVATIONS ";

                default:
                    return "LOTZONEGRADING ";
            }
        }

        public static string GetLineWorkCommandName(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.LineWork2D:
                    return "2DLINEWORK ";
                case ProcessType.LineWork3D:
                    return "3DLINEWORK ";
                default:
                    return "LOTZONEGRADING ";
            }
        }

        public static string GetLineWorkDisplayName(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.LineWork2D:
                    return "2D Checks";
                case ProcessType.LineWork3D:
                    return "3D Checks";
                default:
                    return "Lot & Zones Grading";
            }
        }

        public static string GetCheckDisplayName(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.Overlaps:
                case ProcessType.RightOfWaysOverlaps:
                    return "Check Overlaps";

                case ProcessType.Splits:
                case ProcessType.Nodes:
                    return "Check Nodes";

                case ProcessType.FeatureLines:
                case ProcessType.Site:
                    return "Check Feature Lines";

                case ProcessType.Extensions:
                case ProcessType.Elevations:
                case ProcessType.PiPoints:
                    return "Check Extensions & Elevations";

                default:
                    return "Lot & Zones Grading";
            }
        }

        /// <summary>
        /// This lists one representative type per rank, 0 through 4, unlike
        /// GetCheckProcessTypesInOrder, which includes the variants.
        /// </summary>
        public static ProcessType[] GetCheckProcessTypesInExecutionOrder()
        {
            return new ProcessType[]
            {
                ProcessType.Overlaps,
                ProcessType.Nodes,
                ProcessType.FeatureLines,
                ProcessType.Extensions,
                ProcessType.Grading
            };
        }

        /// <summary>
        /// Equal numbers group the variants of one check, which also share command and display
        /// names in the switches above.
        /// </summary>
        private static readonly Dictionary<ProcessType, int> CheckExecutionOrder = new Dictionary<ProcessType, int>
        {
            { ProcessType.Overlaps, 0 },
            { ProcessType.RightOfWaysOverlaps, 0 },
            { ProcessType.Nodes, 1 },
            { ProcessType.Splits, 1 },
            { ProcessType.FeatureLines, 2 },
            { ProcessType.Site, 2 },
            { ProcessType.Extensions, 3 },
            { ProcessType.Elevations, 3 },
            { ProcessType.PiPoints, 3 },
            { ProcessType.Grading, 4 }
        };

        private static readonly Dictionary<ProcessType, int> LineWorkExecutionOrder = new Dictionary<ProcessType, int>
        {
            { ProcessType.LineWork2D, 0 },
            { ProcessType.LineWork3D, 1 }
        };

        /// <summary>
        /// The 2D and 3D sets share no type, and Grading and the line-work types are in neither, so
        /// Is2D and Is3D both return false for them.
        /// </summary>
        private static readonly HashSet<ProcessType> ThreeDProcessTypes = new HashSet<ProcessType>
        {
            ProcessType.Extensions,
            ProcessType.Elevations,
            ProcessType.PiPoints,
            ProcessType.FeatureLines,
        };

        private static readonly HashSet<ProcessType> TwoDProcessTypes = new HashSet<ProcessType>
        {
            ProcessType.Overlaps,
            ProcessType.RightOfWaysOverlaps,
            ProcessType.Nodes,
            ProcessType.Splits,
        };
    }
}
