/*
 * Tests the crash listener's bookkeeping with hand-built records. DesktopCrashIncidentState
 * decides when an incident is prompted, joined by later artifacts, reverted, confirmed or taken as
 * processed. CrashArtifactSettleTracker decides when a dump's files have stopped changing. Every
 * record comes from Record, which anchors all times to one fixed crash moment and builds the
 * fingerprint from the dump path, size and CER session, so records made with equal arguments share
 * a fingerprint.
 */
using System;
using LORDETEC.Civil3D.DesktopHost;
using Xunit;

namespace LORDETEC.Civil3D.Tests.DesktopHost {
    public class DesktopCrashListenerRulesTests {
        /// <summary>
        /// A fixed instant, so records differ only in the arguments given to Record.
        /// </summary>
        private static readonly DateTime Crash = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The fingerprint joins dump, size and cer with "|", and a null part becomes empty text:
        /// the default record gives "C:\Dumps\acad.exe.4812.dmp|1000|".
        /// </summary>
        private static DesktopCrashRecord Record(string dump = @"C:\Dumps\acad.exe.4812.dmp", long size = 1000, string cer = null, int minutes = 0) {
            return new DesktopCrashRecord {
                DumpPath = dump,
                DumpSizeBytes = size,
                DumpLastWriteUtc = Crash,
                CerSessionPath = cer,
                OccurredUtc = Crash.AddMinutes(minutes),
                Fingerprint = dump + "|" + size + "|" + cer
            };
        }

        [Fact]
        public void AnIncidentIsPromptedOnceLaterArtifactsEnrichItAndARevertLetsItBeOfferedAgain() {
            var state = new DesktopCrashIncidentState();
            DesktopCrashRecord first = Record();

            Assert.True(state.TryBeginPrompt(first, out _));
            // The CER session written a minute later joins the prompt in flight instead of
            // raising a second one.
            Assert.False(state.TryBeginPrompt(Record(cer: @"C:\CER\0\session1", minutes: 1), out DesktopCrashRecord enriched));
            // The later record is folded into the first object itself, which is why first now
            // carries the CER path.
            Assert.Same(first, enriched);
            Assert.Equal(@"C:\CER\0\session1", first.CerSessionPath);

            // Revert returns the incident to unprocessed, so the same record may be prompted
            // again.
            state.Revert(first);
            Assert.False(state.IsProcessed(first));
            Assert.True(state.TryBeginPrompt(first, out _));

            state.Confirm(first);
            // After Confirm, both the enriched record and the plain one count as handled, although
            // their fingerprints differ in the CER part.
            Assert.True(state.IsProcessed(Record(cer: @"C:\CER\0\session1")));
            Assert.False(state.TryBeginPrompt(Record(), out _));
        }

        [Fact]
        public void ANewCrashThatOverwritesAHandledDumpIsANewIncident() {
            var state = new DesktopCrashIncidentState();
            // MarkProcessed records the incident as handled without any prompt.
            state.MarkProcessed(Record());

            Assert.True(state.IsProcessed(Record()));
            // The same dump path with size 2000 and a time 30 minutes later counts as a new
            // incident.
            Assert.False(state.IsProcessed(Record(size: 2000, minutes: 30)));
            // A record with no dump or session anchors nothing and is never taken as handled.
            Assert.False(state.IsProcessed(Record(dump: null)));
        }

        [Fact]
        public void ArtifactsAreReadyOnlyOnceTheyStopChangingForTheSettleDelay() {
            // Settle delay of one second.
            var tracker = new CrashArtifactSettleTracker(TimeSpan.FromSeconds(1));
            DateTime now = DateTime.UtcNow;
            DesktopCrashRecord growing = Record(size: 10);
            // LastWriteUtc is set apart from the DumpLastWriteUtc that Record fills in.
            growing.LastWriteUtc = now;

            // On first sight, no time has passed since the last write, so the record is not yet
            // stable.
            Assert.False(tracker.IsStable(growing, now));
            DesktopCrashRecord grown = Record(size: 20);
            grown.LastWriteUtc = now.AddSeconds(0.5);
            // The same dump is seen again with size 20, written at 0.5 s; at 0.9 s only 0.4 s have
            // passed since that write, which is under the one-second delay.
            Assert.False(tracker.IsStable(grown, now.AddSeconds(0.9)));
            // At 2 s, 1.5 s have passed since the write, so the delay is met.
            Assert.True(tracker.IsStable(grown, now.AddSeconds(2)));
            // Files nobody wrote to for the delay are settled at first sight.
            DesktopCrashRecord old = Record(dump: @"C:\Dumps\acad.exe.77.dmp");
            // Written ten minutes ago, well past the one-second delay.
            old.LastWriteUtc = now.AddMinutes(-10);
            Assert.True(tracker.IsStable(old, now));
        }
    }
}
