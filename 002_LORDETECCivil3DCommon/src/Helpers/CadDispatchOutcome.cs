namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>Outcome of a cooperative AutoCAD main-thread dispatch task.</summary>
    public enum CadDispatchOutcome
    {
        /// <summary>The queued task ran successfully.</summary>
        Executed,

        /// <summary>The active document changed before the task ran.</summary>
        DocumentChanged,

        /// <summary>AutoCAD did not enter its ready state before the deadline.</summary>
        TimedOut,

        /// <summary>A running command kept the drawing blocked, so the task was given up before its deadline.</summary>
        Blocked,

        /// <summary>The caller cancelled before the task could start.</summary>
        Cancelled,

        /// <summary>Posting or application settings prevented dispatch.</summary>
        Failed,
    }

    /// <summary>Outcome of a managed document action queued through CadWorkQueue.</summary>
    public enum CadWorkOutcome
    {
        /// <summary>The task ran successfully.</summary>
        Executed,

        /// <summary>A newer task superseded this unpublished work.</summary>
        Superseded,

        /// <summary>The active document changed before the task could run.</summary>
        DocumentChanged,

        /// <summary>AutoCAD did not become idle before the deadline.</summary>
        TimedOut,

        /// <summary>The caller cancelled before the task could run.</summary>
        Cancelled,

        /// <summary>Posting or application settings prevented dispatch.</summary>
        Failed,
    }
}
