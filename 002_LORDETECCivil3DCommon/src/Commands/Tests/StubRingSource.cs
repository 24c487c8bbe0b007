/*
 * Serves a fixed set of rings through IRingSource: GetRings returns the list reference given to
 * the constructor on every call, with no copying, checking or null handling.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands.Contracts;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands.Tests;

public sealed class StubRingSource : IRingSource
{
    private readonly IReadOnlyList<IReadOnlyList<Point2dDto>> _rings;

    public StubRingSource(IReadOnlyList<IReadOnlyList<Point2dDto>> rings)
    {
        _rings = rings;
    }

    public IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings()
    {
        return _rings;
    }
}
