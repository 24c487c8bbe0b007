// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
