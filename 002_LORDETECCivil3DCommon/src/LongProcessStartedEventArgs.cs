using Autodesk.AutoCAD.Geometry;
using System;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Event Argument for long task
    /// </summary>
    public class LongProcessStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Values are fixed at construction; the class exposes no setters.
        /// </summary>
        private int _loopCount;
        private String _description;
        private bool _canStop;

        /// <summary>
        /// Initialize a new instance of LongProcessStartedEventArgs
        /// </summary>
        /// <param name="loopCount">Loop of operation, this parameter will be used to show progress bar maximum</param>
        /// <param name="description">Description</param>
        /// <param name="canStop">Indicate whether a Window message event will be dispatched in order to allow long task to be cancelled.
        /// Please enable this only if you have long task and updates visual everytime you have progress</param>
        public LongProcessStartedEventArgs(String description, int loopCount = 0, bool canStop = false)
        {
            _loopCount = loopCount;
            _description = description;
            _canStop = canStop;
        }

        /// <summary>
        /// Gets loop count
        /// </summary>
        public int LoopCount
        {
            get { return _loopCount; }
        }

        /// <summary>
        /// Gets description 
        /// </summary>
        public String Description
        {
            get { return _description; }
        }

        /// <summary>
        /// Indicate whether a Window message event will be dispatched in order to allow long task to be cancelled
        /// </summary>
        public bool CanStop
        {
            get { return _canStop; }
        }
    }


    /// <summary>
    /// Event argument when do any progress
    /// </summary>
    public class LongProcessingProgressEventArgs : EventArgs
    {

        private string _progressDescription;
        private bool _cancel;


        /// <summary>
        /// Initialize a new instance of LongProcessingProgressEventArgs
        /// </summary>
        /// <param name="progressDescription">Progress description</param>
        public LongProcessingProgressEventArgs(string progressDescription)
        {
            // The description is read-only after construction; only Cancel can change.
            this._progressDescription = progressDescription;
        }


        /// <summary>
        /// Gets progress description
        /// </summary>
        public string ProgressDescription
        {
            get { return _progressDescription; }
        }

        /// <summary>
        /// Gets and Sets whether do cancelation
        /// </summary>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
    }
}
