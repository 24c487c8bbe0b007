namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Defines the types of labels that can be assigned to entities
/// in the grading and layout workflow.
/// </summary>
public enum LabelType
{
    /// <summary>
    /// These labels describe the entity's origin: drawn, produced by a split, produced by an
    /// extension, or a full adjacency edge.
    /// </summary>
    FeatureLine,             // Feature lines (center & side)

    Split,                   // Post split auto-generated lines

    Extend,                  // Post extension auto-generated lines

    Adjacency                // Full adjacency edge
}
