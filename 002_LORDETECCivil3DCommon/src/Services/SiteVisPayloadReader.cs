using System;
using System.IO;
using System.Security;

using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Whether the palette's persisted project JSON — the single-source model
    /// in which every Wrap Selected Geometry selection lands — can
    /// be handed to the SVG surface. Mirrors the bridge
    /// <c>SiteVisDataStatus</c> contract: <see cref="Oversized"/> means the
    /// file exceeded the WebView2 host-object byte cap and the
    /// user should re-wrap a smaller scope.
    /// </summary>
    public sealed class SiteVisDataStatus
    {
        /// <summary>
        /// Property names here are the bridge's JSON contract read by the HTML; renaming them
        /// breaks the surface.
        /// </summary>
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("oversized")]
        public bool Oversized { get; set; }

        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonProperty("updatedAtUtc")]
        public string UpdatedAtUtc { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// File-backed read path behind the Site Vis Surface HTML's
    /// <c>window.siteVisData</c> bridge. Mirrors the legacy
    /// GradingTemplate.html host contract — <c>GetStatus()</c> /
    /// <c>GetPayload()</c> plus the byte cap — so the ported SVG runs
    /// unchanged, while the payload now comes from the persisted project
    /// JSON instead of a WebView2 host-object push.
    /// </summary>
    public static class SiteVisPayloadReader
    {
        /// <summary>
        /// Reports whether the project JSON at <paramref name="path"/> is
        /// present and within <paramref name="maxBytes"/>, definitively
        /// (stat probe) so callers never receive an empty placeholder for a
        /// file that does not exist or exceeds the cap.
        /// </summary>
        /// <remarks>
        /// Never throws: an unresolved drawing path or I/O failure yields
        /// an unavailable status carrying a user-safe message.
        /// </remarks>
        public static SiteVisDataStatus ReadStatus(string path, long maxBytes)
        {
            // Checked before FileInfo, which throws on an empty path; a blank path means no
            // project file has been resolved for the drawing.
            if (string.IsNullOrWhiteSpace(path))
            {
                return Unavailable("No project data file is associated with this drawing yet.");
            }

            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    return Unavailable("No linework has been processed for this drawing yet.");
                }

                // A file exactly maxBytes long is still available; only larger files are
                // oversized.
                if (file.Length > maxBytes)
                {
                    // Oversized still reports size, timestamp and name so the pane can explain
                    // which file is too large.
                    return new SiteVisDataStatus
                    {
                        Available = false,
                        Oversized = true,
                        SizeBytes = file.Length,
                        UpdatedAtUtc = ToIso8601(file.LastWriteTimeUtc),
                        FileName = file.Name,
                        Message = LotBlockHandoffPolicy.FormatOversizedMessage()
                    };
                }

                return new SiteVisDataStatus
                {
                    Available = true,
                    Oversized = false,
                    SizeBytes = file.Length,
                    UpdatedAtUtc = ToIso8601(file.LastWriteTimeUtc),
                    FileName = file.Name,
                    Message = null
                };
            }
            catch (IOException ex) { return Unavailable(ex.Message); }
            catch (UnauthorizedAccessException ex) { return Unavailable(ex.Message); }
            catch (SecurityException ex) { return Unavailable(ex.Message); }
            catch (ArgumentException ex) { return Unavailable(ex.Message); }
            catch (NotSupportedException ex) { return Unavailable(ex.Message); }
        }

        /// <summary>
        /// COM-safe JSON overload of <see cref="ReadStatus"/> for
        /// <c>AddHostObjectToScript</c> consumers (WebView2 automation
        /// cannot marshal POCOs).
        /// </summary>
        public static string ReadStatusJson(string path, long maxBytes)
        {
            // Serialized with default settings, so null members such as Message appear as explicit
            // nulls.
            return JsonConvert.SerializeObject(ReadStatus(path, maxBytes));
        }

        /// <summary>
        /// Returns the raw project JSON text, or an empty string when the
        /// file is missing, oversized, or unreadable — the legacy
        /// "payload unavailable" contract the HTML resolver expects.
        /// </summary>
        public static string ReadPayload(string path, long maxBytes)
        {
            // Status is re-probed here so the payload obeys the same existence and size checks as
            // GetStatus.
            var status = ReadStatus(path, maxBytes);
            if (!status.Available) return string.Empty;

            try
            {
                // The file may change or vanish between the probe and this read; such failures
                // fall back to an empty string.
                return File.ReadAllText(path);
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
            catch (SecurityException) { return string.Empty; }
            catch (ArgumentException) { return string.Empty; }
            catch (NotSupportedException) { return string.Empty; }
            catch (OutOfMemoryException) { return string.Empty; }
        }

        private static SiteVisDataStatus Unavailable(string message)
        {
            return new SiteVisDataStatus
            {
                Available = false,
                Oversized = false,
                SizeBytes = 0,
                UpdatedAtUtc = null,
                FileName = null,
                Message = message
            };
        }

        /// <summary>
        /// Fixed ISO-8601 with milliseconds and a Z suffix, e.g. 2024-01-02T03:04:05.678Z,
        /// regardless of the current culture.
        /// </summary>
        private static string ToIso8601(DateTime utc)
        {
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }
    }

    /// <summary>
    /// The <c>AddHostObjectToScript("siteVisData", ...)</c> host the grading
    /// wizard streams into the SVG surface. Resolves the active drawing's
    /// persisted project JSON at call time, so drawing switches and fresh
    /// wraps are reflected on the next status request (the HTML revalidates
    /// on every Surfaces-tab switch).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class SiteVisDataHost
    {
        /// <summary>
        /// Resolved on every call instead of once, so a drawing switch or a newly written project
        /// file shows up on the next request.
        /// </summary>
        private readonly Func<string?> _pathResolver;
        private readonly long _maxBytes;

        public SiteVisDataHost(Func<string?> pathResolver, long maxBytes)
        {
            // A null resolver behaves as "no path", which ReadStatus reports as unavailable.
            _pathResolver = pathResolver ?? (() => null);
            _maxBytes = maxBytes;
        }

        /// <summary>JSON status (see <see cref="SiteVisDataStatus"/>).</summary>
        public string GetStatus() => SiteVisPayloadReader.ReadStatusJson(ResolvePath(), _maxBytes);

        /// <summary>Raw project JSON, or empty when unavailable.</summary>
        public string GetPayload() => SiteVisPayloadReader.ReadPayload(ResolvePath(), _maxBytes);

        private string? ResolvePath()
        {
            try
            {
                // Resolver exceptions must not reach script through the COM host, so any failure
                // becomes a null path and therefore an unavailable status.
                return _pathResolver();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Owns registration of the Site Vis Surface host object so every
    /// wrap-message branch — and the Surfaces fallback — uses one path
    /// resolver and one host cap.
    /// </summary>
    public static class SiteVisDataInjector
    {
        public const string HostName = "siteVisData";

        /// <summary>
        /// Builds a host for the grading document export named
        /// <paramref name="documentName"/>, resolving the unclassified
        /// project JSON at that document's own path. The host resolves the
        /// path from the document name alone (never the active document's
        /// working directory), so every Tool Pane's Surfaces tab shows its
        /// own drawing's surveyed surfaces — including Wrap-Selected-Only
        /// documents where no project JSON sits in the drawing folder
        /// An empty name falls back to the active drawing.
        /// </summary>
        public static SiteVisDataHost CreateHost(string documentName)
        {
            // The cap is 300 MiB (300 × 1024 × 1024 bytes); the resolver's logging callback is
            // discarded.
            return new SiteVisDataHost(
                () => PersistentFileIdServiceCore.GetUnclassifiedProjectJsonPath(
                    documentName, _ => { }),
                314572800L);
        }
    }
}
