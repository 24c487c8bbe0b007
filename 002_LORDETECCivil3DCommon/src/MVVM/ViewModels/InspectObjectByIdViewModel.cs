/*
 * Backs a panel that inspects one drawing object by its hexadecimal handle. The handle text
 * decides whether zoom is allowed. The focus command zooms to and highlights the object, then
 * queues a read-only pass through the command gate. That pass fills the curve id and length when
 * the object is a curve; of the curve display properties, only those two are filled here. A
 * FileBrowserViewModel is created at construction. ResetTransientDrawableObject clears the
 * highlight for the current handle text, so it relies on ObjectHandleString still holding the
 * focused handle.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class InspectObjectByIdViewModel : ViewModelBase
    {
        // Private fields for properties
        private readonly CadDocumentSession _objectSession;
        /// <summary>
        /// Kept exactly as typed; it is parsed as hex only to compute CanZoom.
        /// </summary>
        private string _objectHandleString;
        private bool _canZoom;
        private string _startElevationCurveName;
        private string _startElevation;
        private string _endElevationCurveName;
        private string _endElevation;
        private string _curveLength;
        private string _curve3DLength;
        private string _curveObjectId;
        private string _curveReferenceObjectId;
        private int _pointsCount;
        private ICommand _zoomToObjectCommand;

        public FileBrowserViewModel FileBrowserViewModel { get; set; }
        public string ObjectHandleString
        {
            get => _objectHandleString;
            set
            {
                _objectHandleString = value;
                OnPropertyChanged(nameof(ObjectHandleString));
                // Recomputed on every assignment: a session is required and the text must parse as
                // a hexadecimal long. For example, "2A3F" enables zoom, while "XYZ" or an empty
                // string disables it.
                CanZoom = _objectSession != null && long.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out long result);
            }
        }

        public bool CanZoom
        {
            get => _canZoom;
            set
            {
                _canZoom = value;
                OnPropertyChanged(nameof(CanZoom));
            }
        }
        public string StartElevationCurveName
        {
            get => _startElevationCurveName;
            set
            {
                _startElevationCurveName = value;
                OnPropertyChanged(nameof(StartElevationCurveName));
            }
        }
        public string StartElevation
        {
            get => _startElevation;
            set
            {
                _startElevation = value;
                OnPropertyChanged(nameof(StartElevation));
            }
        }
        public string EndElevationCurveName
        {
            get => _endElevationCurveName;
            set
            {
                _endElevationCurveName = value;
                OnPropertyChanged(nameof(EndElevationCurveName));
            }
        }
        public string EndElevation
        {
            get => _endElevation;
            set
            {
                _endElevation = value;
                OnPropertyChanged(nameof(EndElevation));
            }
        }
        public string CurveLength
        {
            get => _curveLength;
            set
            {
                _curveLength = value;
                OnPropertyChanged(nameof(CurveLength));
            }
        }
        public string Curve3DLength
        {
            get => _curve3DLength;
            set
            {
                _curve3DLength = value;
                OnPropertyChanged(nameof(Curve3DLength));
            }
        }
        public string CurveObjectId
        {
            get => _curveObjectId;
            set
            {
                _curveObjectId = value;
                OnPropertyChanged(nameof(CurveObjectId));
            }
        }
        public string CurveReferenceObjectId
        {
            get => _curveReferenceObjectId;
            set
            {
                _curveReferenceObjectId = value;
                OnPropertyChanged(nameof(CurveReferenceObjectId));
            }
        }
        public int PointsCount
        {
            get => _pointsCount;
            set
            {
                _pointsCount = value;
                OnPropertyChanged(nameof(PointsCount));
            }
        }
        /// <summary>
        /// Stored in _zoomToObjectCommand; the setter notifies so that a replaced command reaches
        /// bindings.
        /// </summary>
        public ICommand FocusObjectCommand
        {
            get => _zoomToObjectCommand;
            set
            {
                _zoomToObjectCommand = value;
                OnPropertyChanged(nameof(FocusObjectCommand));
            }
        }

        public InspectObjectByIdViewModel(CadDocumentSession objectSession)
        {
            _objectSession = objectSession;
            InitializeValues();
        }

        private void InitializeValues()
        {
            FileBrowserViewModel = new FileBrowserViewModel();
            // Always executable; FocusObject checks the session and handle itself and does not
            // consult CanZoom.
            FocusObjectCommand = new RelayCommand(FocusObject, param => true);
        }

        /// <summary>
        /// async void, so callers cannot await it. Non-critical exceptions are logged below;
        /// critical ones are not caught by the filter and leave the method.
        /// </summary>
        public async void FocusObject(object param)
        {
            string handle;
            try
            {
                // Copied once so the zoom and the queued read use the same handle even if the text
                // changes during the await.
                handle = _objectHandleString;
                if (_objectSession == null || string.IsNullOrWhiteSpace(handle))
                {
                    MessageBox.Show("Invalid Object Id");
                    return;
                }

                // Runs before the queued read and passes the handle as a string.
                ZoomHelpers.FocusHandle(
                    _objectSession,
                    handle,
                    canHighlight: true,
                    policy: CadWorkPolicy.RequireQuiescence);

                // The awaited outcome decides CanZoom below; the callback itself only reads from
                // the drawing.
                var inspectionResult = await CadCommandGate.EnqueueAsync(
                    _objectSession,
                    null,
                    doc =>
                    {
                        // An unresolvable handle returns early, leaving the previous curve values
                        // displayed.
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(_objectSession.Database, handle, out var objId))
                            return;

                        // A read lock and an open-close transaction suffice because nothing is
                        // modified.
                        using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
                        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            // Objects that are not curves also leave the previous curve values in
                            // place.
                            if (tr.GetObject(objId, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Curve curve)
                            {
                                CurveObjectId = curve.ObjectId.ToString();
                                // The distance along the curve to its end parameter is its length.
                                CurveLength = $"{curve.GetDistanceAtParameter(curve.EndParam)}";
                            }
                        }
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence);

                // Zoom is disabled when the queued read did not run; a read that ran leaves
                // it unchanged.
                if (inspectionResult != CadWorkOutcome.Executed)
                {
                    CanZoom = false;
                }
            }
            catch (System.Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // The source is recorded as "ClassName.MethodName" so the log entry points back
                // here.
                GradingFeatureLinesLogger.Instance.LogError(
                    $"{nameof(InspectObjectByIdViewModel)}.{nameof(FocusObject)}",
                    "Deferred object inspection failed",
                    ex,
                    null);
            }
        }

        /// <summary>
        /// Does nothing without a session or handle text; otherwise it hands the clear to
        /// ZoomHelpers.ScheduleClearHighlight for the same handle string.
        /// </summary>
        public void ResetTransientDrawableObject()
        {
            if (_objectSession == null || string.IsNullOrWhiteSpace(_objectHandleString))
            {
                return;
            }

            ZoomHelpers.ScheduleClearHighlight(_objectSession, _objectHandleString);
        }
    }
}
