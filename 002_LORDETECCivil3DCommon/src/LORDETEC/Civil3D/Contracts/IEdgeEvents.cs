using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Contracts;

/// <summary>
/// Represents an event-driven edge entity that tracks modification and deletion state.
/// </summary>
public interface IEdgeEvents
{
    /// <summary>
    /// Gets or sets the event arguments for edge modification.
    /// </summary>
    EdgeModifiedEventArgs ModifiedEventArgs { get; set; }

    /// <summary>
    /// Gets or sets the event arguments for edge deletion.
    /// </summary>
    EdgeEventArgs DeletedEdgeEventArgs { get; set; }

    /// <summary>
    /// Gets or sets the event arguments for pre-deletion edge state.
    /// </summary>
    EdgeEventArgs BeforeDeletedEdgeEventArgs { get; set; }

    /// <summary>
    /// Raises the modified event for this edge.
    /// </summary>
    void OnEdgeModified();

    /// <summary>
    /// Raises the pre-deletion event for this edge.
    /// </summary>
    void OnEdgeBeforeDeleted();

    /// <summary>
    /// Raises the deleted event for this edge.
    /// </summary>
    void OnEdgeDeleted();
}
