using System;
using System.IO;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Tests.DesktopHost;
using PortalApi;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Start {
    // The update check the plug-in's start schedules, against the release store stand-in (stubs/PortalApi). The
    // store's address is a process-wide variable the companion's tests set too, so it runs in their collection.
    [Collection(DesktopHostCollection.Name)]
    public class PlugInUpdateCheckTests {
        [Fact]
        public async Task TheUpdateCheckFindsTheStoresNewerReleaseAndNoneAtTheSameVersion() {
            DesktopHostCollection.UseTemporaryAppData();
            string releases = Path.Combine(Path.GetTempPath(), "lordetec-releases-" + Guid.NewGuid().ToString("N"));
            using (var server = new PortalApiServer(0, "surveyor@example.com", releases, null)) {
                server.Start();
                Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", server.BaseUrl);
                try {
                    // A manager built now, by its own constructor: UpdateManager.Instance took the store's address
                    // when its type was first used, whenever that was in this process.
                    var updates = (UpdateManager)Activator.CreateInstance(typeof(UpdateManager), nonPublic: true);

                    OutsideServerTests.PublishRelease(releases, server.BaseUrl, "99.0.0");
                    Assert.Equal((true, "99.0.0"), await updates.CheckForUpdatesAsync(silent: true));
                    OutsideServerTests.PublishRelease(releases, server.BaseUrl, EnvironmentManager.Instance.Version);
                    Assert.Equal((false, EnvironmentManager.Instance.Version), await updates.CheckForUpdatesAsync(silent: true));
                }
                finally {
                    Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", null);
                }
            }
        }
    }
}
