using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Utils;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace LORDETEC.Civil3D.Common.Core;

/// <summary>
///     Joins polylines.
/// </summary>
public class JoinPline
    : Contracts.IExecuteCommand
{
    /// <summary>
    /// Implementation of IExecuteCommand.Execute()
    /// </summary>
    public void Execute()
    {
        // All prompting and database work happens inside Joiner; this command adds no transaction
        // of its own.
        Joiner.JoinPolyline();
    }
}
