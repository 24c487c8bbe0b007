/*
 * One grading check: an id, a sequence order, a name, and async CanExecute and Execute calls that
 * take the same context.
 */
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Commands.Contracts
{
    public interface IGradingCheckCommand
    {
        string CheckId { get; }
        int SequenceOrder { get; }
        string CheckName { get; }

        Task ExecuteAsync(CheckCommandContext context);
        Task<bool> CanExecuteAsync(CheckCommandContext context);
    }
}
