using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for handling object inspection by ID in the Civil 3D environment.
    /// Manages the retrieval, zooming, and display of CAD object properties based on the provided handle.
    /// </summary>
    public class InspectObjectByIdViewModel : ViewModelBase
    {
        /// <summary>
        /// Created fresh by InitializeValues with deserializing on; the setter lets a caller
        /// replace it.
        /// </summary>
        public FileBrowserViewModel FileBrowserViewModel { get; set; }
        /// <summary>
        /// Private field for the session context of CAD dwg objects.
        /// </summary>
        private readonly CadDocumentSession _objectSession;

        private string _objectHandleString;
        private bool _canZoom = false;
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

        /// <summary>
        /// Gets or sets the object handle as a string.
        /// </summary>
        public string ObjectHandleString
        {
            get => _objectHandleString;
            set
            {
                _objectHandleString = value;
                OnPropertyChanged(nameof(ObjectHandleString));
                // The handle must parse as hexadecimal and a session must exist; for example,
                // "2A3F" enables zoom and "2G" does not. Zoom is never enabled without a session.
                CanZoom = _objectSession != null && long.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out _);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether zooming is allowed.
        /// </summary>
        public bool CanZoom
        {
            get => _canZoom;
            set
            {
                _canZoom = value;
                OnPropertyChanged(nameof(CanZoom));
            }
        }

        /// <summary>
        /// Gets or sets the name of the starting elevation curve.
        /// </summary>
        public string StartElevationCurveName
        {
            get => _startElevationCurveName;
            set
            {
                _startElevationCurveName = value;
                OnPropertyChanged(nameof(StartElevationCurveName));
            }
        }

        /// <summary>
        /// Gets or sets the starting elevation of the curve.
        /// </summary>
        public string StartElevation
        {
            get => _startElevation;
            set
            {
                _startElevation = value;
                OnPropertyChanged(nameof(StartElevation));
            }
        }

        /// <summary>
        /// Gets or sets the name of the ending elevation curve.
        /// </summary>
        public string EndElevationCurveName
        {
            get => _endElevationCurveName;
            set
            {
                _endElevationCurveName = value;
                OnPropertyChanged(nameof(EndElevationCurveName));
            }
        }

        /// <summary>
        /// Gets or sets the ending elevation of the curve.
        /// </summary>
        public string EndElevation
        {
            get => _endElevation;
            set
            {
                _endElevation = value;
                OnPropertyChanged(nameof(EndElevation));
            }
        }

        /// <summary>
        /// Gets or sets the length of the curve.
        /// </summary>
        public string CurveLength
        {
            get => _curveLength;
            set
            {
                _curveLength = value;
                OnPropertyChanged(nameof(CurveLength));
            }
        }

        /// <summary>
        /// Gets or sets the 3D length of the curve.
        /// </summary>
        public string Curve3DLength
        {
            get => _curve3DLength;
            set
            {
                _curve3DLength = value;
                OnPropertyChanged(nameof(Curve3DLength));
            }
        }

        /// <summary>
        /// Gets or sets the object ID of the curve.
        /// </summary>
        public string CurveObjectId
        {
            get => _curveObjectId;
            set
            {
                _curveObjectId = value;
                OnPropertyChanged(nameof(CurveObjectId));
            }
        }

        /// <summary>
        /// Gets or sets the reference object ID of the curve.
        /// </summary>
        public string CurveReferenceObjectId
        {
            get => _curveReferenceObjectId;
            set
            {
                _curveReferenceObjectId = value;
                OnPropertyChanged(nameof(CurveReferenceObjectId));
            }
        }

        /// <summary>
        /// Gets or sets the number of points on the curve.
        /// </summary>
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
        /// Gets or sets the command that zooms the active CAD editor to the selected object.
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

        /// <summary>
        /// Constructor to initialize the ViewModel with an active CAD session.
        /// </summary>
        /// <param name="objectSession">The active CAD editor session.</param>
        public InspectObjectByIdViewModel(CadDocumentSession objectSession)
        {
            _objectSession = objectSession;
            InitializeValues();
        }

        /// <summary>
        /// Initializes default values for the properties and commands.
        /// </summary>
        private void InitializeValues()
        {
            FileBrowserViewModel = new FileBrowserViewModel();
            // This command can always run, so FocusObject checks the session and the handle
            // itself.
            FocusObjectCommand = new RelayCommand(FocusObject, param => true);
        }

        /// <summary>
        /// Zooms the active CAD editor to the selected object, then reads the curve's properties
        /// inside a read-locked open/close transaction.
        /// </summary>
        /// <param name="param">The parameter passed to the command (typically a command parameter).</param>
        public async void FocusObject(object param)
        {
            // The handle is copied once so that the queued work reads the same value even if the
            // property changes while it waits.
            String handle;
            try
            {
                handle = _objectHandleString;
                // Only null or blank handles are rejected here; a non-hex handle still goes on to
                // FocusHandle and the lookup.
                if (_objectSession == null || string.IsNullOrWhiteSpace(handle))
                {
                    MessageBox.Show("Invalid Object Id");
                    return;
                }

                // Flashes the object without highlighting it, under the same quiescence policy as
                // the read below.
                ZoomHelpers.FocusHandle(
                    _objectSession,
                    handle,
                    zoomTo: true,
                    zoomToZoomObject: false,
                    highlight: false,
                    backgroundHue: null,
                    backgroundSaturation: null,
                    backgroundLuminance: null,
                    flash: true,
                    CadWorkPolicy.RequireQuiescence
                );

                // The read runs through the command gate, not directly, so it happens only when
                // the gate's quiescence policy allows.
                var inspectionResult = await CadCommandGate.EnqueueAsync(
                    _objectSession,
                    null,
                    (Document doc) =>
                    {
                        // An unknown handle ends the work quietly, with no message to the user.
                        if (!ObjectHelpers.TryGetObjectIdFromHandle(_objectSession.Database, handle, out var objectId))
                        {
                            return;
                        }

                        // A read lock and an open/close transaction are enough, because the curve
                        // is only read.
                        using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
                        {
                            using (var transaction = doc.Database.TransactionManager.StartOpenCloseTransaction())
                            {
                                // Objects that are not curves, including erased ones, give null
                                // and leave the shown values as they were.
                                var curve = transaction.GetObject(objectId, OpenMode.ForRead, false) as Curve;
                                if (curve != null)
                                {
                                    CurveObjectId = curve.ObjectId.ToString();
                                    // CurveLength shows the distance along the curve from its
                                    // start parameter to its end parameter.
                                    CurveLength = string.Format("{0}", curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam));
                                }
                            }
                        }
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence);

                // Any nonzero gate result turns zoom off until the handle is edited again.
                if ((int)inspectionResult != 0)
                {
                    CanZoom = false;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Critical exceptions are let through; everything else is logged, because an async
                // void method has no caller to catch it.
                GradingFeatureLinesLogger.Instance.LogError($"{nameof(InspectObjectByIdViewModel)}.{nameof(FocusObject)}", "Deferred object inspection failed", ex, null);
            }
        }

        /// <summary>
        /// Clears a highlight for the current handle when there is both a session and a handle;
        /// otherwise it does nothing.
        /// </summary>
        public void ResetTransientDrawableObject()
        {
            if (_objectSession == null || string.IsNullOrWhiteSpace(_objectHandleString))
            {
                return;
            }

            // The clear is scheduled rather than done at once.
            ZoomHelpers.ScheduleClearHighlight(_objectSession, _objectHandleString);
        }
    }
}
