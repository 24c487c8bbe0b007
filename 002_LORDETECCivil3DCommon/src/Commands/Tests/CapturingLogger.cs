/*
 * Implements ISurfaceLogger by appending each Info message, in call order, to a public list that
 * tests can inspect.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands.Contracts;

namespace LORDETEC.Civil3D.Common.Commands.Tests;

public sealed class CapturingLogger : ISurfaceLogger
{
    public List<string> Messages { get; } = new List<string>();

    public void Info(string message)
    {
        Messages.Add(message);
    }
}
