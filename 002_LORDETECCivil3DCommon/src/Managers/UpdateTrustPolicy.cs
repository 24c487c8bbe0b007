/*
 * Update-trust support types: compile-time constants that require signed artifacts and leave the
 * trusted-publisher lists empty, a consent flag that starts valid and can only be switched off,
 * and an IUpdateLogger adapter that forwards each call to the UpdateLogger singleton.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Managers
{
    internal static class CompiledUpdateTrustPolicy
    {
        internal const bool RequireSignedArtifacts = true;
        /// <summary>
        /// This is derived as the negation, so both flags can never be true at once.
        /// </summary>
        internal const bool AllowUnsignedArtifacts = !RequireSignedArtifacts;

        internal static readonly IReadOnlyCollection<string> TrustedPublisherSpkiSha256 = new string[0];
        internal static readonly IReadOnlyCollection<string> TrustedPublisherThumbprints = new string[0];
    }

    internal sealed class UpdateInstallConsent
    {
        internal bool IsValid { get; private set; } = true;

        /// <summary>
        /// There is no member to restore validity, so revocation is permanent for this instance.
        /// </summary>
        internal void Revoke()
        {
            IsValid = false;
        }
    }

    internal sealed class UpdateLoggerAdapter : IUpdateLogger
    {
        public void LogMessage(string message)
        {
            UpdateLogger.Instance.LogMessage(message);
        }

        public void LogException(string message, Exception ex)
        {
            UpdateLogger.Instance.LogException(message, ex);
        }

        public void FlushLogBuffer()
        {
            UpdateLogger.Instance.FlushLogBuffer();
        }
    }
}
