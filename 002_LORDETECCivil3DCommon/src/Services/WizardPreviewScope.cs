using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// 2D-vs-3D roadway scope for wizard preview payloads — one mechanism
    /// shared by wrap and Surfaces. In 2D mode (bare-2D line
    /// corridors) the payload keeps only preview families a bare-2D drawing
    /// carries, so nothing requires 3D roadways; in 3D mode every family is
    /// built and classified as before.
    /// </summary>
    public static class WizardPreviewScope
    {
        /// <summary>Wizard-mode value for bare-2D line corridors.</summary>
        public const string Mode2D = "2D";

        /// <summary>Wizard-mode value for 3D-modeled roadways (the default).</summary>
        public const string Mode3D = "3D";

        /// <summary>
        /// Preview role keys that 3D roadways alone can bind — produced only
        /// by 3D building families (graded construction, support catalog,
        /// earthwork drivers) and excluded from 2D scope. Keys absent from
        /// this set are 2D-capable (surveyed lots, corridor lot lines /
        /// top-of-bank, exclusion and grade limit lines, the profile band).
        /// </summary>
        private static readonly HashSet<string> ThreeDOnlyRoleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "edge_of_pavement", "curb", "edge_of_swale", "edge_of_road_side_swale",
            "sidewalk", "pond_top_of_bank", "basin",
            "limit_of_exclusion", "limit_of_grade",
            // Corridor-sourced lines/blocks from referenced corridors
            // and corridor feature-line templates — they follow
            // single-corridor behavior; corridor lot lines and the
            // corridor_edge_of_pavement decline driver stay 2D-capable.
            "corridor_curb", "corridor_edge_of_pavement",
        };

        /// <summary>
        /// True when the wrap/Surfaces scope is bare-2D line corridors: 3D
        /// lines stay shape-only, third-dimension (profile band) decline is
        /// skipped, and 3D-only preview roles are excluded.
        /// </summary>
        public static bool Is2D(string wizardMode)
            => string.Equals(wizardMode, Mode2D, StringComparison.OrdinalIgnoreCase);

        /// <summary>Normalizes to <see cref="Mode2D"/> or <see cref="Mode3D"/>.</summary>
        public static string Normalize(string wizardMode)
            => Is2D(wizardMode) ? Mode2D : Mode3D;

        /// <summary>
        /// Returns the selection with 3D-only role keys filtered out in 2D
        /// scope, so every Process* method below can stay mode-agnostic. In
        /// 3D scope the input is returned unchanged (same instance).
        /// </summary>
        public static Dictionary<string, List<TValue>> FilterSelection<TValue>(
            Dictionary<string, List<TValue>> selectionByRole, string wizardMode)
        {
            // In 3D or with null input the same instance is returned, so callers must not assume
            // they own a copy.
            if (selectionByRole == null || !Is2D(wizardMode))
            {
                return selectionByRole;
            }

            // The source comparer is kept so key lookups behave as they did on the original map.
            var filtered = new Dictionary<string, List<TValue>>(selectionByRole.Comparer);
            foreach (var kvp in selectionByRole)
            {
                // The 3D-only set ignores case, so "Curb" is dropped in 2D; null keys pass through
                // unfiltered.
                if (kvp.Key != null && ThreeDOnlyRoleKeys.Contains(kvp.Key))
                {
                    continue;
                }

                filtered[kvp.Key] = kvp.Value;
            }

            return filtered;
        }
    }
}
