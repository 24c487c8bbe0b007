/*
 * A data shape for the JSON that describes an event action. Json.NET binds each property by the
 * name in its attribute rather than by the property name. Nullable properties stay null when their
 * key is missing, so callers can tell an absent value from zero or false.
 */
using LORDETEC.Civil3D.Common.Dtos;
using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// Represents a standardized JSON payload for event actions.
/// </summary>
public class EventPayload
{
    /// <summary>
    /// A missing "action" key leaves this null.
    /// </summary>
    [JsonProperty("action")]
    public string Action { get; set; }

    /// <summary>
    /// Handles both arrays and single strings.
    /// </summary>
    [JsonProperty("layerName")]
    [JsonConverter(typeof(SingleOrArrayConverter))]
    public List<string> LayerNames { get; set; }

    [JsonProperty("layerType")]
    public string LayerType { get; set; }

    /// <summary>
    /// Not nullable, so a payload without this key reads as false.
    /// </summary>
    [JsonProperty("sendTriggered")]
    public bool SendTriggered { get; set; }

    /// <summary>
    /// The index properties are nullable ints, so an absent index is null rather than 0.
    /// </summary>
    [JsonProperty("layerIndex")]
    public int? LayerIndex { get; set; }

    [JsonProperty("nameIndex")]
    public int? NameIndex { get; set; }

    [JsonProperty("enablePropertyLineEntityValidation")]
    public bool? EnablePropertyLineEntityValidation { get; set; }

    [JsonProperty("wizardSiteName")]
    public string? WizardSiteName { get; set; }
    [JsonProperty("handle")]
    public string? Handle { get; set; }
    [JsonProperty("documentName")]
    public string? DocumentName { get; set; }
    [JsonProperty("documentSessionId")]
    public string? DocumentSessionId { get; set; }
    [JsonProperty("startPoint")]
    public BoundaryPointSnapshot? StartPoint { get; set; }
    [JsonProperty("endPoint")]
    public BoundaryPointSnapshot? EndPoint { get; set; }
}
