using System;
using Autodesk.Aec.DatabaseServices;

namespace LORDETEC.Civil3D.Common
{
    public delegate void LongProcessStarted(
        object sender,
        LongProcessStartedEventArgs e);

    public delegate void LongProcessingProgressed(
        object sender,
        LongProcessingProgressEventArgs e);

    public interface ILongProcessingObject
    {
        event LongProcessStarted ProcessingStarted;
        
        /// <summary>
        /// Event called to update the following long-running processing progress
        /// </summary>
        event LongProcessingProgressed ProcessingProgressed;

        /// <summary>
        /// Event called when the long-running processing has ended
        /// </summary>
        event EventHandler ProcessingEnded;

        /// <summary>
        /// Event called to close down the progress UI
        /// </summary>
        event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// Check CanRun before calling Execute.
        /// </summary>
        bool CanRun();
        void Execute();
        void ExecuteAction();


        /// <summary>
        /// loopCount gives the number of progress steps; canStop says whether the user may cancel.
        /// </summary>
        void OnProcessingStarted(string description, int loopCount, bool canStop);
        void OnProcessingProgressed(string progressDescription);
        void OnProcessingEnded();
    }
}
