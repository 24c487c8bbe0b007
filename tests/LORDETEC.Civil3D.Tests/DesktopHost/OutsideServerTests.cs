/*
 * Runs the desktop companion's sign-in and update check end to end over HTTP against
 * PortalApiServer. The sign-in test drives DesktopBrowserSignIn with an HttpClient standing in for
 * the browser and passes the returned tokens to DesktopAuthBridgeService, whose cookie writer here
 * only checks that a token is present. The update test uses PublishRelease to write releases into
 * a temporary folder that the server serves, points the update check at the server through
 * CFB_E2E_UPDATE_BASE_URL and watches the coordinator's notices. The tests share temporary app
 * data, AuthTokenStore and that environment variable, which a finally block clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.DesktopHost;
using PortalApi;
using Xunit;

namespace LORDETEC.Civil3D.Tests.DesktopHost {
    /// <summary>
    /// The companion's sign-in and update check against the portal API and release store stand-in
    /// (stubs/PortalApi), started here on a free loopback port, and the settings that name them.
    /// </summary>
    [Collection(DesktopHostCollection.Name)]
    public class OutsideServerTests {
        /// <summary>
        /// Each test gets a temporary app data folder, so settings, tokens and notification state
        /// are not read from the real profile.
        /// </summary>
        public OutsideServerTests() {
            DesktopHostCollection.UseTemporaryAppData();
        }

        [Fact]
        public void TheSettingsHoldTheirAddressesWhenTheInstanceIsBuilt() {
            Assert.True(Uri.IsWellFormedUriString(EnvironmentManager.Instance.GetApiUrl(), UriKind.Absolute));
            string app = EnvironmentManager.Instance.GetUrl();
            Assert.True(Uri.IsWellFormedUriString(app, UriKind.Absolute));
            // Without a settings file the built defaults stand: the account panel's sign-in bridge trusts the page they name.
            Assert.True(AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent("AuthSessionAvailable", app, app), app);
        }

        [Fact]
        public async Task BrowserSignInStoresTheAccountAndACodeRedeemedWithAnotherVerifierIsRefused() {
            // Clearing the token first means the email checked below can only come from this
            // sign-in.
            AuthTokenStore.ClearToken();
            // Port 0 lets the server take a free port, which is read back through BaseUrl. No
            // release folder or log is needed for sign-in.
            using (var server = new PortalApiServer(0, "surveyor@example.com", null, null))
            using (var browser = new HttpClient()) {
                server.Start();
                // page holds the browser's request so the test can await it later and see where
                // the flow finally sent the browser.
                Task<HttpResponseMessage> page = null;
                var bridge = new DesktopAuthBridgeService(AuthSessionService.Current, new CookieStoreStandIn());
                // Both URL callbacks return the server's address. The browser callback is given
                // the sign-in URL, may rewrite it, then fetches it. Tokens from a successful
                // exchange go to the bridge for storage.
                DesktopBrowserSignIn SignIn(Func<string, string> browserSends) => new DesktopBrowserSignIn(
                    () => server.BaseUrl, () => server.BaseUrl, url => page = browser.GetAsync(browserSends(url)),
                    completeSession: (result, token) => bridge.CompleteBrowserSignInAsync(result.AccessToken, result.RefreshToken, token));

                // The identity rewrite lets the browser follow the companion's URL unchanged, so
                // the code exchange should succeed.
                DesktopBrowserSignInResult signedIn = await SignIn(url => url).SignInAsync(TimeSpan.FromSeconds(30), CancellationToken.None);

                Assert.True(signedIn.Succeeded, signedIn.Error);
                Assert.Equal("surveyor@example.com", AuthTokenStore.LoadState().Email);
                // HttpClient follows redirects, so RequestUri is the last address the browser
                // reached: the completion page with result=success.
                Assert.EndsWith("/login/desktop-complete?result=success", (await page).RequestMessage.RequestUri.AbsoluteUri);

                // A browser that swaps the challenge: the companion redeems its code with its own verifier.
                string otherChallenge = DesktopBrowserSignIn.CreateChallenge(Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
                // Only the code_challenge value is replaced, with one built from a random
                // verifier. The server then issues a code tied to a challenge that the companion's
                // own verifier does not match.
                DesktopBrowserSignInResult swapped = await SignIn(url => Regex.Replace(url, "code_challenge=[^&]+", "code_challenge=" + otherChallenge))
                    .SignInAsync(TimeSpan.FromSeconds(30), CancellationToken.None);

                Assert.False(swapped.Succeeded);
                // The refusal reaches the caller as this exact message, with the server's 400
                // status.
                Assert.Equal("The sign-in code was refused (400).", swapped.Error);
                // On failure the browser is still sent to the completion page, now with
                // result=failed.
                Assert.EndsWith("/login/desktop-complete?result=failed", (await page).RequestMessage.RequestUri.AbsoluteUri);
            }
        }

        [Fact]
        public async Task TheUpdateCheckDownloadsTheStoresNewerReleaseAndFindsNoneAtTheSameVersion() {
            // Removing the notification state keeps a version announced by an earlier test from
            // being treated as already shown.
            File.Delete(DesktopHostPaths.GetUpdateNotificationStatePath());
            string releases = Path.Combine(Path.GetTempPath(), "lordetec-releases-" + Guid.NewGuid().ToString("N"));
            // The server writes its requests here, which lets the test prove the installer was
            // fetched.
            var serverLog = new StringWriter();
            var notices = new List<string>();
            using (var server = new PortalApiServer(0, "surveyor@example.com", releases, serverLog)) {
                server.Start();
                // The coordinator's update check is pointed at the test server through this
                // variable. The finally block clears it so later tests use the default address
                // again.
                Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", server.BaseUrl);
                try {
                    // The lock guards additions to the list, because notices from the background
                    // download can arrive while the test is reading it.
                    var coordinator = new DesktopUpdateCoordinator((icon, title, text, installOnClick) => { lock (notices) notices.Add(title); });

                    PublishRelease(releases, server.BaseUrl, "99.0.0");
                    await coordinator.CheckForUpdatesAsync(silent: false);
                    Assert.True(coordinator.UpdateAvailable);
                    Assert.Equal("99.0.0", coordinator.PendingUpdateVersion);
                    // The installer is downloaded and its checksum checked; it carries no trusted
                    // publisher's signature, so preparing it fails.
                    var stopwatch = Stopwatch.StartNew();
                    // The test polls every 50 ms for the failure notice. After 20 seconds it fails
                    // and shows every notice collected so far.
                    while (!notices.Contains("LORDETEC - Update download failed")) {
                        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), string.Join("\n", notices));
                        await Task.Delay(50);
                    }
                    // The log line shows the installer was served with status 200, so the failure
                    // came after a successful download.
                    Assert.Contains("GET /development/setup-99.0.0.exe -> 200", serverLog.ToString());

                    // Rewriting latest.json to the running version leaves nothing newer to offer.
                    PublishRelease(releases, server.BaseUrl, EnvironmentManager.Instance.Version);
                    await coordinator.CheckForUpdatesAsync(silent: false);
                    Assert.False(coordinator.UpdateAvailable);
                    // The pending version still reports the store's version, even when it is not
                    // newer than the running one.
                    Assert.Equal(EnvironmentManager.Instance.Version, coordinator.PendingUpdateVersion);
                }
                finally {
                    Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", null);
                }
            }
        }

        /// <summary>The release store's layout: {channel}/latest.json naming its installer and the installer's SHA-256.</summary>
        internal static void PublishRelease(string releases, string baseUrl, string version) {
            // CreateDirectory also returns an existing folder, so a second publish overwrites the
            // same channel's files.
            string channel = Directory.CreateDirectory(Path.Combine(releases, "development")).FullName;
            string installer = Path.Combine(channel, "setup-" + version + ".exe");
            File.WriteAllText(installer, "installer " + version);
            string sha256;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(installer)) {
                // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes
                // leaves the 64-character digest written into the manifest.
                sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
            // The download URL is built on baseUrl, so the installer is fetched from the same
            // server that served the manifest.
            File.WriteAllText(Path.Combine(channel, "latest.json"),
                "{\"version\":\"" + version + "\",\"downloadUrl\":\"" + baseUrl + "/development/setup-" + version + ".exe\",\"sha256\":\"" + sha256 + "\"}");
        }

        /// <summary>WebView2's cookie store does not load under Mono; the session is kept by AuthTokenStore alone.</summary>
        private sealed class CookieStoreStandIn : IWebViewAuthCookieWriter {
            public Task<bool> TryWriteAuthCookiesAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default) {
                // The cookie write counts as done for any non-empty access token, so the bridge
                // can go on to store the session.
                return Task.FromResult(!string.IsNullOrEmpty(accessToken));
            }
        }
    }
}
