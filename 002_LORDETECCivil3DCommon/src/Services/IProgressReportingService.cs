using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Sends progress updates to the frontend while commands execute.
    /// </summary>
    public interface IProgressReportingService
    {
        /// <summary>
        /// Sends a progress message to the frontend.
        /// </summary>
        /// <param name="message">The progress message to display.</param>
        /// <param name="percentage">The completion percentage expressed as an integer (0–100).</param>
        void SendProgress(string message, int percentage);

        /// <summary>
        /// Sends a named progress update with optional extra data.
        /// </summary>
        /// <param name="taskName">The name of the task being reported.</param>
        /// <param name="percentage">The completion percentage expressed as an integer (0–100).</param>
        /// <param name="extraData">Optional additional data to include in the message payload.</param>
        void SendProgress(string taskName, int percentage, Dictionary<string, object>? extraData = null);
    }
}
