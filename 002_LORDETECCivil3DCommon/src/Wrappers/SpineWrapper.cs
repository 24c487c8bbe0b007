/*
 * A spine is a PathWrapper built from an edge list that adds no members.
 */
namespace LORDETEC.Civil3D.Common.Wrappers;

public class SpineWrapper(List<EdgeWrapperBase>? path) : PathWrapper(path) { }
