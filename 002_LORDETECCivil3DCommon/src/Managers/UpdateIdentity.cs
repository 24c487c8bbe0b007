/*
 * Immutable value describing one update artifact: its channel, version, download URL, SHA-256
 * digest, whether a signature is required, and the expected signer thumbprint. The constructor
 * trims values and rejects blank channel, version or URL, while digest and thumbprint fall back to
 * empty strings. From builds an identity from an UpdateInfo and a channel. Equals and GetHashCode
 * use the same six fields with ordinal case-insensitive comparison, so identities behave
 * consistently as dictionary or set keys.
 */
using System;

namespace LORDETEC.Civil3D.Common.Managers
{
    public sealed class UpdateIdentity : IEquatable<UpdateIdentity>
    {
        public UpdateIdentity(
            string channel,
            string version,
            string downloadUrl,
            string sha256,
            bool requireSignature,
            string authenticodeSignerThumbprint)
        {
            // RequireValue throws ArgumentException for null or whitespace input and stores the
            // trimmed text, so " 1.2 " is kept as "1.2".
            Channel = RequireValue(channel, nameof(channel));
            Version = RequireValue(version, nameof(version));
            DownloadUrl = RequireValue(downloadUrl, nameof(downloadUrl));
            // A missing digest is stored as an empty string instead of throwing, and trimming
            // keeps surrounding spaces from affecting equality.
            Sha256 = (sha256 ?? string.Empty).Trim();
            RequireSignature = requireSignature;
            // Null becomes an empty string, but unlike the other strings the thumbprint is not
            // trimmed.
            AuthenticodeSignerThumbprint = authenticodeSignerThumbprint ?? string.Empty;
        }

        public string Channel { get; }
        public string Version { get; }
        public string DownloadUrl { get; }
        public string Sha256 { get; }
        public bool RequireSignature { get; }
        public string AuthenticodeSignerThumbprint { get; }

        /// <summary>
        /// Only a null updateInfo raises ArgumentNullException here; a blank channel, version or
        /// URL fails later in the constructor with ArgumentException.
        /// </summary>
        public static UpdateIdentity From(string channel, UpdateInfo updateInfo)
        {
            if (updateInfo == null) throw new ArgumentNullException(nameof(updateInfo));

            return new UpdateIdentity(
                channel,
                updateInfo.Version,
                updateInfo.DownloadUrl,
                updateInfo.Sha256,
                updateInfo.RequireSignature,
                updateInfo.AuthenticodeSignerThumbprint);
        }

        public bool Equals(UpdateIdentity other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // All string fields compare ordinal ignore-case, so a digest "AB12" equals "ab12".
            return string.Equals(Channel, other.Channel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Version, other.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DownloadUrl, other.DownloadUrl, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Sha256, other.Sha256, StringComparison.OrdinalIgnoreCase)
                && RequireSignature == other.RequireSignature
                && string.Equals(
                    AuthenticodeSignerThumbprint,
                    other.AuthenticodeSignerThumbprint,
                    StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UpdateIdentity);
        }

        public override int GetHashCode()
        {
            // This uses the same comparer as Equals, so equal identities always hash alike;
            // unchecked lets the multiply-by-397 mixing wrap around on overflow. No field can be
            // null because the constructor normalizes them.
            unchecked
            {
                int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(Channel);
                hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Version);
                hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(DownloadUrl);
                hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Sha256);
                hash = (hash * 397) ^ RequireSignature.GetHashCode();
                hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(AuthenticodeSignerThumbprint);
                return hash;
            }
        }

        public override string ToString()
        {
            // URL and thumbprint are left out, so two unequal identities can print the same text.
            return Channel + ":" + Version + ":" + Sha256;
        }

        private static string RequireValue(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Update identity values must be non-empty.", name);
            return value.Trim();
        }
    }
}
