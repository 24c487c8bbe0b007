namespace LORDETEC.Civil3D.Common.Contracts
{
    /// <summary>
    /// Interface for commands that can be executed within AutoCAD Civil 3D
    /// </summary>
    internal interface IExecuteCommand
    {
        /// <summary>
        /// Executes the current command
        /// </summary>
        void Execute();
    }

}
