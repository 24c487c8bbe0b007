/*
 * Error step given a settable list of geometry wrappers.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IGeometryErrorHandler : IErrorHandler
    {
        List<GeometryWrapperBase> GeometryBase { get; set; }
    }
}
