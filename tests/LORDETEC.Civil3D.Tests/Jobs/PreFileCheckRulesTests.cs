using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    // Rules the pre-file check's outcome rests on: which hard defects block, which a user may dismiss, and how
    // dismissals carry over to the next check of the drawing; and the road spine's connected pieces.
    public class PreFileCheckRulesTests
    {
        private static PreFileCheckDefect Hard(string ruleId, string handle, double x) =>
            new PreFileCheckDefect { RuleId = ruleId, Handle = handle, X = x, Y = 1, Severity = PreFileCheckSeverity.Hard };

        [Fact]
        public void OnlyOverlapsAndCoverageGapsCanBeDismissedAndDismissalsCarryOverByKey()
        {
            var overlap = Hard("overlap", "1A", 5);
            var naked = Hard("naked-node", "1B", 7);
            var first = new List<PreFileCheckDefect> { overlap, naked };
            PreFileCheckDismissals.EnsureKeys(first);
            Assert.NotEqual(overlap.Key, naked.Key);

            Assert.False(PreFileCheckDismissals.TryDismiss(first, naked.Key, out int refused));
            Assert.Equal(0, refused);
            Assert.Equal(new[] { overlap.Key }, PreFileCheckDismissals.Apply(first, new[] { overlap.Key, naked.Key, "" }));
            Assert.True(overlap.Dismissed);
            Assert.False(naked.Dismissed);
            // The open end still blocks; a dismissed overlap does not.
            Assert.False(PreFileCheckResult.ComputePassed(first));
            Assert.True(PreFileCheckResult.ComputePassed(new[] { overlap }));

            // The next check finds the same overlap again: its key is the same, and the stored dismissal applies.
            var again = Hard("overlap", "1A", 5);
            var second = new List<PreFileCheckDefect> { again };
            PreFileCheckDismissals.EnsureKeys(second);
            PreFileCheckDismissals.Apply(second, PreFileCheckDismissals.CollectDismissedKeys(first));
            Assert.True(again.Dismissed);
            Assert.Empty(PreFileCheckDismissals.Active(second));
        }

        [Fact]
        public void RoadSpinePiecesAreCountedByTheirEdgesLargestFirst()
        {
            var edges = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("d", "e"),
                new KeyValuePair<string, string>("a", "b"),
                new KeyValuePair<string, string>("b", "c"),
                new KeyValuePair<string, string>("x", null),
                new KeyValuePair<string, string>("f", "f"),
            };

            var pieces = PreFileCheckSpineMath.Components(edges);

            Assert.Equal(new[] { 2, 1, 1 }, pieces.Select(p => p.EdgeCount));
            Assert.Equal(new[] { "a", "b", "c" }, pieces[0].NodeIds.OrderBy(n => n));
            Assert.Equal(3, PreFileCheckSpineMath.CountComponents(edges));
            Assert.Empty(PreFileCheckSpineMath.Components(null));
        }
    }
}
