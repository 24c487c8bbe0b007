/*
 * Holds one event as a JSON record: a type name, a boolean value, an arbitrary payload and
 * optional identity strings, with each JSON key fixed by its JsonProperty attribute.
 */
using System;
using Newtonsoft.Json;
using System.Dynamic;

namespace LORDETEC.Civil3D.Common
{
    public class EventData
    {
        [JsonProperty("Type")]
        public string Type { get; set; }
        
        [JsonProperty("Value")]
        public bool Value { get; set; }
        
        [JsonProperty("Object")]
        public object EventPayload { get; set; }

        // Identity fields for PostHog and other analytics
        [JsonProperty("SessionId")]
        public string? SessionId { get; set; }
        
        [JsonProperty("DistinctId")]
        public string? DistinctId { get; set; } // PostHog requires distinct_id

        [JsonProperty("UserId")]
        public string? UserId { get; set; }
        
        [JsonProperty("Email")]
        public string? Email { get; set; }
        
        [JsonProperty("CompanyId")]
        public string? CompanyId { get; set; }
        
        [JsonProperty("UserType")]
        public string? UserType { get; set; }

        /// <summary>
        /// Read-only alias of EventPayload, ignored by the serializer so the payload is written
        /// only once, under the "Object" key.
        /// </summary>
        [JsonIgnore]
        public object? Object { get => EventPayload; }
    }
}
