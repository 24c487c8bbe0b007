/*
 * Checks the static DesktopCommandLine helpers against literal argument arrays and expected
 * outputs. The tests cover which arguments the launcher forwards and in what form, how option
 * lookups treat missing, switch-like or negative values, and that serialized argument lists
 * survive a round trip while bad payloads give empty lists. No state is shared between the tests.
 */
using System;
using LORDETEC.Civil3D.DesktopHost;
using Xunit;

namespace LORDETEC.Civil3D.Tests.DesktopHost {
    public class DesktopCommandLineTests {
        [Fact]
        public void ForwardsOnlyKnownFlagsAndValidatedOptionValues() {
            Guid request = Guid.NewGuid();
            // The upper-case and repeated login flags and the year 2031 test how case, duplicates
            // and range are handled; the expected array below holds a single --open-login and no
            // --civil-year.
            string[] args = {
                "--quiet", "--OPEN-LOGIN", "--open-login", "--dev-startup", "--owner-pid", "42",
                "--civil-year", "2031", "--sign-in-request", request.ToString("D")
            };

            string[] forwarded = DesktopCommandLine.GetForwardableArguments(args);

            // Flags come out in their fixed order, once each; --quiet stays with the launcher and an
            // out-of-range year is dropped; the request id is re-emitted in "N" form.
            Assert.Equal(new[] { "--dev-startup", "--open-login", "--owner-pid", "42", "--sign-in-request", request.ToString("N") }, forwarded);
        }

        [Fact]
        public void OptionLookupsRejectMissingBlankAndSwitchValues() {
            // A trailing --owner-pid with no value after it is refused.
            Assert.False(DesktopCommandLine.TryGetOwnerProcessId(new[] { "--owner-pid" }, out _));
            // The first --owner-pid is followed by a switch, and the lookup still fails even
            // though a valid "--owner-pid 7" comes later.
            Assert.False(DesktopCommandLine.TryGetOwnerProcessId(new[] { "--owner-pid", "--quiet", "--owner-pid", "7" }, out _));
            Assert.False(DesktopCommandLine.TryGetOwnerProcessId(new[] { "--owner-pid", "-3" }, out _));
            // 2025 is accepted, while 2031 was dropped in the forwarding test, so the year is
            // range-checked.
            Assert.True(DesktopCommandLine.TryGetCivilYear(new[] { "--civil-year", "2025" }, out int year));
            Assert.Equal(2025, year);
            // The flag must match the whole argument, so a "--quiet=1" form does not count as the
            // quiet flag.
            Assert.False(DesktopCommandLine.HasFlag(new[] { "--quiet=1" }, DesktopCommandLine.QuietFlag));
        }

        [Fact]
        public void ArgumentsRoundTripAndMalformedPayloadsBecomeEmpty() {
            string[] args = { "--shutdown", "--civil-year", "2026" };
            // Order and values survive serializing and deserializing.
            Assert.Equal(args, DesktopCommandLine.DeserializeArguments(DesktopCommandLine.SerializeArguments(args)));
            // Both broken JSON and a JSON null come back as an empty array, not null and not an
            // exception.
            Assert.Empty(DesktopCommandLine.DeserializeArguments("{not json"));
            Assert.Empty(DesktopCommandLine.DeserializeArguments("null"));
        }
    }
}
