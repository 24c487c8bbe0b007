using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Contracts
{
    /// <summary>
    /// A single pre-file validation concern. Implementations detect defects in the open
    /// drawing from the read-only <see cref="PreFileCheckContext"/> handed to them. The
    /// engine only ever takes read transactions, so a rule must never write the drawing.
    /// </summary>
    public interface IPreFileCheckRule
    {
        /// <summary>Stable identifier the engine tags each emitted defect with so the gate can persist which rules ran and scope the recheck to them.</summary>
        string RuleId { get; }

        /// <summary>Severity assigned to every defect this rule emits; BLOCK halts the gate, WARNING logs and proceeds.</summary>
        PreFileCheckSeverity Severity { get; }

        /// <summary>Reads the drawing and yields every defect found; implementations run under a read-only transaction with no transient drawing entities.</summary>
        IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context);
    }
}
