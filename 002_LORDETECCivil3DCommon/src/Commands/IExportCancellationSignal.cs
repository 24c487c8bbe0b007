namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Long-running export loops (primary build, deferred labels, deferred contouring)
    /// check this seam between phases and on each loop iteration so a cancel request
    /// stops immediately instead of running to completion in the background.
    /// </summary>
    public interface IExportCancellationSignal
    {
        /// <summary>
        /// Throws <see cref="System.OperationCanceledException"/> when cancellation was requested.
        /// Callers must leave partially-built artifacts tracked for cleanup BEFORE calling this,
        /// so the operation token can catch the throw and route it through the cancelled
        /// cleanup path rather than a rollback throw.
        /// </summary>
        void ThrowIfRequested(string stage);
    }
}
