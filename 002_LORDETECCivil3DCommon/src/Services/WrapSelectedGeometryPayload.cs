using System.Collections.Generic;

using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Builds and announces the wrap-geometry payload behind the grading
    /// wizard's Surfaces-tab SVG surface — the surviving wrap handoff
    /// (legacy wrapped_geometry_ready path and GradingTemplate.html
    /// retired). The payload rides the host-object path under
    /// <see cref="WrapSelectedGeometryInjector.HostName"/> and
    /// completion is broadcast on the existing progress socket so the
    /// refresh stays agnostic of document/palette routing.
    /// </summary>
    public static class WrapSelectedGeometryPayload
    {
        /// <summary>
        /// Serializes the selected line/block working sets into the same
        /// JSON envelope shape the legacy wizard page consumed, guarded by
        /// <see cref="LotBlockHandoffPolicy.TrySerializeWithinLimit{T}"/>.
        /// </summary>
        /// <param name="lotBlockElements">Selected line and block working sets keyed by element type.</param>
        /// <param name="corridors">Corridor-family working sets keyed by corridor role.</param>
        /// <param name="projectName">Current project name.</param>
        /// <param name="maxBytes">Maximum UTF-8 payload size.</param>
        /// <param name="json">Serialized envelope when within the limit.</param>
        /// <param name="payloadBytes">UTF-8 byte size, or -1 when over the limit.</param>
        public static bool TryBuild<TEdge>(
            Dictionary<string, List<TEdge>> lotBlockElements,
            Dictionary<string, List<TEdge>> corridors,
            string projectName,
            long maxBytes,
            out string json,
            out long payloadBytes)
        {
            // Null inputs become empty maps so the envelope always carries both keys for the
            // consumer.
            var envelope = new Envelope<TEdge>
            {
                LotBlockElements = lotBlockElements ?? new Dictionary<string, List<TEdge>>(),
                Corridors = corridors ?? new Dictionary<string, List<TEdge>>(),
                Metadata = new Dictionary<string, object?>
                {
                    { "ProjectName", projectName ?? string.Empty }
                }
            };

            // On success payloadBytes is the UTF-8 size; when over the limit the method returns
            // false with payloadBytes of -1.
            return LotBlockHandoffPolicy.TrySerializeWithinLimit(
                envelope,
                SerializerSettings,
                maxBytes,
                out json,
                out payloadBytes);
        }

        /// <summary>
        /// Builds the human-readable message surfaced when a payload exceeds
        /// <see cref="LotBlockHandoffPolicy.MaxSingleMessagePayloadBytes"/>.
        /// </summary>
        public static string FormatOversizedMessage()
        {
            return LotBlockHandoffPolicy.FormatOversizedMessage();
        }

        /// <summary>
        /// Null-valued properties are omitted from the serialized JSON, which keeps the envelope
        /// smaller against the byte limit.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private sealed class Envelope<TEdge>
        {
            public Dictionary<string, List<TEdge>>? LotBlockElements { get; set; }
            public Dictionary<string, List<TEdge>>? Corridors { get; set; }
            public Dictionary<string, object?>? Metadata { get; set; }
        }
    }
}
