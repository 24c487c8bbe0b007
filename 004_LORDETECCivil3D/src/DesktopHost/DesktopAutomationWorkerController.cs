/*
 * Keeps this machine's automation worker enrollment, meaning its id, token and enrollment time,
 * both in memory and as indented JSON in the worker state file. The state is loaded once when the
 * process first reads Current. Reads and writes of the state go through one lock.
 */
using System;
using System.IO;
using LORDETEC.Civil3D.Common.Configuration;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// This machine's automation worker enrollment, kept in the worker state file so that it
    /// survives restarts. Enroll replaces any earlier enrollment.
    /// </summary>
    internal sealed class DesktopAutomationWorkerController : IDesktopAutomationWorker
    {
        /// <summary>
        /// Lazy makes one shared controller on first use, and by default does so for only one
        /// thread even when several ask at once.
        /// </summary>
        private static readonly Lazy<DesktopAutomationWorkerController> LazyCurrent =
            new Lazy<DesktopAutomationWorkerController>(() => new DesktopAutomationWorkerController(DesktopHostPaths.GetAutomationWorkerStatePath()));

        private readonly string _statePath;
        private readonly object _sync = new object();
        private WorkerState _state;

        internal DesktopAutomationWorkerController(string statePath)
        {
            _statePath = statePath;
            try
            {
                // A missing file means the machine is not enrolled yet.
                _state = File.Exists(statePath) ? JsonConvert.DeserializeObject<WorkerState>(File.ReadAllText(statePath)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                // An unreadable or malformed state file is treated as no enrollment rather than
                // failing startup. The file is left as it is until the next Enroll overwrites it.
                _state = null;
            }
        }

        internal static DesktopAutomationWorkerController Current => LazyCurrent.Value;

        public string WorkerId
        {
            get
            {
                lock (_sync)
                {
                    // Null when the machine is not enrolled.
                    return _state?.WorkerId;
                }
            }
        }

        public void Enroll(string workerId, string token)
        {
            if (string.IsNullOrWhiteSpace(workerId) || string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("Worker id and token are required.");

            lock (_sync)
            {
                var state = new WorkerState { WorkerId = workerId, Token = token, EnrolledAtUtc = DateTime.UtcNow };
                // The file is written before the in-memory state is replaced. If the write throws,
                // the exception reaches the caller and the earlier enrollment stays in effect.
                File.WriteAllText(_statePath, JsonConvert.SerializeObject(state, Formatting.Indented));
                _state = state;
            }
        }

        /// <summary>
        /// The JSON shape of the state file. Its property names are the keys that the constructor
        /// reads back.
        /// </summary>
        private sealed class WorkerState
        {
            public string WorkerId { get; set; }
            public string Token { get; set; }
            public DateTime EnrolledAtUtc { get; set; }
        }
    }
}
