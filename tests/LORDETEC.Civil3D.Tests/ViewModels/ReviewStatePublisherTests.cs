using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using Xunit;

namespace LORDETEC.Civil3D.Tests.ViewModels
{
    // The review window publishes its state (the issues file and the web panel) through one pending
    // request: requests made while a drain runs, or during an autofix burst, merge into it.
    public class ReviewStatePublisherTests
    {
        private static ReviewStatePublishRequest Request(bool disk, bool ui, string reason, string operation = null)
        {
            return new ReviewStatePublishRequest { PersistJson = disk, RefreshUi = ui, Reason = reason, UiOperation = operation };
        }

        [Fact]
        public void RequestsDuringADrainMergeIntoTheNextOne()
        {
            var publisher = new ReviewStatePublisher();

            Assert.True(publisher.Enqueue(Request(true, false, "dismiss"), holdForBatch: false));
            Assert.False(publisher.Enqueue(Request(false, true, "refresh", "RefreshUI"), holdForBatch: false));
            Assert.False(publisher.Enqueue(Request(false, true, " "), holdForBatch: false));

            Assert.True(publisher.TryTakeNext(out var merged));
            Assert.True(merged.PersistJson);
            Assert.True(merged.RefreshUi);
            Assert.Equal("refresh", merged.Reason);
            Assert.Equal("RefreshUI", merged.UiOperation);

            // Nothing pending: the drain ends and the next request starts a new one.
            Assert.False(publisher.TryTakeNext(out _));
            Assert.True(publisher.Enqueue(Request(false, true, "next"), holdForBatch: false));
        }

        [Fact]
        public void AnAutofixBurstIsHeldUntilTheBatchTakesIt()
        {
            var publisher = new ReviewStatePublisher();

            Assert.False(publisher.Enqueue(Request(true, false, "fix 1"), holdForBatch: true));
            Assert.False(publisher.Enqueue(Request(false, true, "fix 2"), holdForBatch: true));
            Assert.False(publisher.Enqueue(Request(false, false, "no work"), holdForBatch: false));

            var batch = publisher.TakePendingForBatch();
            Assert.True(batch.PersistJson && batch.RefreshUi);
            Assert.Equal("fix 2", batch.Reason);

            // The batch is published as one drain.
            Assert.True(publisher.Enqueue(batch, holdForBatch: false));
            Assert.True(publisher.TryTakeNext(out var drained));
            Assert.Equal("fix 2", drained.Reason);
        }
    }
}
