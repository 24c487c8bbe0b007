namespace LORDETEC.Civil3D.Common.Cancellation
{
    /// <summary>The result of requesting cancellation for a BlockLot AutoCAD operation.</summary>
    internal enum CancelRequestOutcome
    {
        /// <summary>A request for the matching in-flight token was accepted (once).</summary>
        Accepted,

        /// <summary>Cancellation had already been requested for the in-flight operation.</summary>
        AlreadyRequested,

        /// <summary>No BlockLot AutoCAD operation is executing right now.</summary>
        NothingInFlight,

        /// <summary>An operation is running, but it is not the one the web client named.</summary>
        DifferentOperation,
    }
}
