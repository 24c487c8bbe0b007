/*
 * Tracks four readiness flags for feature-line work: layers, surfaces, sites and corridors. It
 * raises FeatureLinesRequirementsChange whenever one of them actually changes value. Each setter
 * logs the old and new value, stores the new one, then calls OnFeatureLinesRequirementsValid,
 * which logs a snapshot of all flags and invokes the handlers. The constructor writes the fields
 * directly, so initial values produce no event. All logging goes to the shared
 * GradingFeatureLinesLogger instance.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Dtos
{
    [ComVisible(true)]
    [Guid("CD0C33FD-465C-40AD-8C54-9F9BA30A36AB")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FeatureLinesValidity : IFeatureLinesValidity
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        private bool _hasLayers;
        private bool _hasSurfaces;
        private bool _hasSites;
        private bool _hasCorridors;

        /// <summary>
        /// The sender is this instance and the args are always EventArgs.Empty. Handlers must read
        /// the four properties to learn what changed.
        /// </summary>
        public event EventHandler FeatureLinesRequirementsChange;

        public bool HasLayers
        {
            get => _hasLayers;
            set
            {
                // Assigning the value the flag already holds neither logs nor raises. For example,
                // setting HasLayers to true twice in a row raises the event once.
                if (_hasLayers != value)
                {
                    _logger.LogOperation("FeatureLinesValidity_HasLayersChanged",
                        $"HasLayers property changed from {_hasLayers} to {value}",
                        data: new System.Collections.Generic.Dictionary<string, object> {
                            { "OldValue", _hasLayers },
                            { "NewValue", value },
                            { "HasEventHandlers", FeatureLinesRequirementsChange != null }
                        });

                    // The field is stored before the event fires, so handlers reading the
                    // properties see the new value. The log above still captured the old one.
                    _hasLayers = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        public bool HasSurfaces
        {
            get => _hasSurfaces;
            set
            {
                if (_hasSurfaces != value)
                {
                    _logger.LogOperation("FeatureLinesValidity_HasSurfacesChanged",
                        $"HasSurfaces property changed from {_hasSurfaces} to {value}",
                        data: new System.Collections.Generic.Dictionary<string, object> {
                            { "OldValue", _hasSurfaces },
                            { "NewValue", value },
                            { "HasEventHandlers", FeatureLinesRequirementsChange != null }
                        });

                    _hasSurfaces = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        public bool HasSites
        {
            get => _hasSites;
            set
            {
                if (_hasSites != value)
                {
                    _logger.LogOperation("FeatureLinesValidity_HasSitesChanged",
                        $"HasSites property changed from {_hasSites} to {value}",
                        data: new System.Collections.Generic.Dictionary<string, object> {
                            { "OldValue", _hasSites },
                            { "NewValue", value },
                            { "HasEventHandlers", FeatureLinesRequirementsChange != null }
                        });

                    _hasSites = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        public bool HasCorridors
        {
            get => _hasCorridors;
            set
            {
                if (_hasCorridors != value)
                {
                    _logger.LogOperation("FeatureLinesValidity_HasCorridorsChanged",
                        $"HasCorridors property changed from {_hasCorridors} to {value}",
                        data: new System.Collections.Generic.Dictionary<string, object> {
                            { "OldValue", _hasCorridors },
                            { "NewValue", value },
                            { "HasEventHandlers", FeatureLinesRequirementsChange != null }
                        });

                    _hasCorridors = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Virtual so a subclass can change how notification happens. The logged AllValid combines
        /// only layers, surfaces and sites; HasCorridors is logged but takes no part in it.
        /// </summary>
        protected virtual void OnFeatureLinesRequirementsValid(EventArgs e)
        {
            try
            {
                _logger.LogOperation("FeatureLinesValidity_RequirementsChanged",
                    "Feature lines requirements validity changed",
                    data: new System.Collections.Generic.Dictionary<string, object> {
                        { "HasLayers", _hasLayers },
                        { "HasSurfaces", _hasSurfaces },
                        { "HasSites", _hasSites },
                        { "HasCorridors", _hasCorridors },
                        { "HasEventHandlers", FeatureLinesRequirementsChange != null },
                        { "AllValid", _hasLayers && _hasSurfaces && _hasSites }
                    });

                // With no subscribers, nothing is invoked. With several, they run in subscription
                // order, and a throwing handler stops the rest from running.
                FeatureLinesRequirementsChange?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                // Exceptions from handlers or from the logging above are logged and swallowed, so
                // a failing subscriber never surfaces in the property setter that triggered it.
                _logger.LogError("FeatureLinesValidity_EventInvocationError",
                    "Error invoking FeatureLinesRequirementsChange event", ex,
                    new System.Collections.Generic.Dictionary<string, object> {
                        { "HasLayers", _hasLayers },
                        { "HasSurfaces", _hasSurfaces },
                        { "HasSites", _hasSites },
                        { "HasCorridors", _hasCorridors },
                        { "ExceptionType", ex.GetType().Name },
                        { "ExceptionMessage", ex.Message }
                    });
            }
        }

        public FeatureLinesValidity(bool hasLayers, bool hasSurfaces, bool hasSites, bool hasCorridors)
        {
            _logger.LogOperation("FeatureLinesValidity_Constructor",
                "Creating new FeatureLinesValidity instance",
                data: new System.Collections.Generic.Dictionary<string, object> {
                    { "InitialHasLayers", hasLayers },
                    { "InitialHasSurfaces", hasSurfaces },
                    { "InitialHasSites", hasSites },
                    { "InitialHasCorridors", hasCorridors }
                });

            // Bypasses the setters on purpose: no per-flag log entries and no event, which could
            // have no subscribers yet anyway.
            _hasLayers = hasLayers;
            _hasSurfaces = hasSurfaces;
            _hasSites = hasSites;
            _hasCorridors = hasCorridors;

            _logger.LogOperation("FeatureLinesValidity_Initialized",
                "FeatureLinesValidity instance initialized successfully",
                null);
        }
    }
}
