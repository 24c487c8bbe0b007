namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>Selects how the WPF host and JavaScript object communicate.</summary>
    public enum WebViewSecurityMode
    {
        /// <summary>
        /// Exposes only <see cref="IPluginCommandPort"/>; WebMessage requests must satisfy the
        /// versioned BRIBERIX JSON-RPC 2.0 schema.
        /// </summary>
        SecureHosted,

        /// <summary>Preserves loopback browser-host compatibility with the legacy title bridge.</summary>
        LegacyInterop,
    }
}
