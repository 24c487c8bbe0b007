/*
 * Checks how DesktopUpdateCoordinator reports updates when its update core reads manifests from
 * FakeDownloader instead of the network. The constructor points app data at a temporary folder,
 * clears the saved notification state, records each notice as "icon: title", and uses reflection
 * to put a core built on the fake into the coordinator's private field. Each test sets
 * FakeDownloader.Version to shape the manifest, or a network failure, then calls
 * CheckForUpdatesAsync and reads the notices, the availability event and the pending version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.DesktopHost;
using Xunit;

namespace LORDETEC.Civil3D.Tests.DesktopHost {
    /// <summary>
    /// The coordinator over an update core whose manifest comes from a local fake instead of the
    /// release store.
    /// </summary>
    [Collection(DesktopHostCollection.Name)]
    public class DesktopUpdateCoordinatorTests {
        private readonly List<string> _notices = new List<string>();
        private readonly FakeDownloader _downloader = new FakeDownloader();
        private readonly DesktopUpdateCoordinator _coordinator;

        public DesktopUpdateCoordinatorTests() {
            DesktopHostCollection.UseTemporaryAppData();
            // Any notification state left by an earlier test is removed, so the first silent check
            // here starts with no version remembered as already announced.
            File.Delete(DesktopHostPaths.GetUpdateNotificationStatePath());
            _coordinator = new DesktopUpdateCoordinator((icon, title, text, installOnClick) => _notices.Add(icon + ": " + title));
            // The cache folder gets a fresh GUID for each instance, so files written by one test
            // are never seen by another.
            var core = new UpdateManagerCore(
                _downloader, new DesktopUpdateUi(), new CadProcessLauncher(new DesktopApplication()), new DesktopUpdateLoggerAdapter(),
                "https://updates.test", Path.Combine(Path.GetTempPath(), "lordetec-update-tests", Guid.NewGuid().ToString("N")));
            // This swap is what sends the coordinator's manifest reads through _downloader. If the
            // field is renamed, GetField returns null and SetValue then throws a
            // NullReferenceException.
            typeof(DesktopUpdateCoordinator)
                .GetField("_updateManagerCore", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(_coordinator, core);
        }

        [Fact]
        public async Task ANewVersionIsAnnouncedOncePerVersionWhenSilentAndEveryTimeWhenAsked() {
            int changes = 0;
            _coordinator.UpdateAvailabilityChanged += () => changes++;
            _downloader.Version = "99.0.0";

            // Two silent checks of the same 99.0.0 give one notice and one availability change,
            // because the second check finds that version already announced.
            await _coordinator.CheckForUpdatesAsync(silent: true);
            await _coordinator.CheckForUpdatesAsync(silent: true);
            Assert.Equal(new[] { "Info: LORDETEC - Update available" }, _notices);
            Assert.True(_coordinator.UpdateAvailable);
            Assert.Equal("99.0.0", _coordinator.PendingUpdateIdentity.Version);
            Assert.Equal(1, changes);
            // The manifest is read from the development channel's latest.json under the core's
            // base URL.
            Assert.EndsWith("/development/latest.json", _downloader.LastUrl);

            // A check that is not silent announces again, even though 99.0.0 was already
            // announced.
            await _coordinator.CheckForUpdatesAsync(silent: false);
            Assert.Equal(2, _notices.Count);

            // A newer version counts as not yet announced, so a silent check shows a third notice
            // and raises the change event a second time.
            _downloader.Version = "99.0.1";
            await _coordinator.CheckForUpdatesAsync(silent: true);
            Assert.Equal(3, _notices.Count);
            Assert.Equal(2, changes);
        }

        [Fact]
        public async Task AnUnreachableReleaseStoreChangesNothingAndAnnouncesNothing() {
            // A null Version makes GetStringAsync throw, as it would for an unknown host. Even a
            // check that is not silent must then leave the state unset and show no notice.
            _downloader.Version = null;
            await _coordinator.CheckForUpdatesAsync(silent: false);
            Assert.False(_coordinator.UpdateAvailable);
            Assert.Null(_coordinator.PendingUpdateVersion);
            Assert.Empty(_notices);
        }

        private sealed class FakeDownloader : IHttpDownloader {
            internal string Version;
            internal string LastUrl;

            public Task<string> GetStringAsync(string url) {
                LastUrl = url;
                if (Version == null) {
                    throw new System.Net.Http.HttpRequestException("No such host is known.");
                }
                // The manifest carries the version, an installer URL under the test host and a
                // 64-character sha256 value, the length of a SHA-256 hex digest.
                return Task.FromResult("{\"version\":\"" + Version + "\",\"downloadUrl\":\"https://updates.test/setup-" + Version + ".exe\",\"sha256\":\"" + new string('a', 64) + "\"}");
            }

            /// <summary>A download never ends: the installer is not what these tests look at.</summary>
            public Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress) {
                return new TaskCompletionSource<bool>().Task;
            }
        }
    }
}
