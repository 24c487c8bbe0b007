using System;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Types;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// A class to handle different collection types, broken out for modularity and error handling (e.g. for integration into other command sets/wizards/etc.)
    /// Works against any AutoCAD Document — not coupled to LandDesktop
    /// </summary>
    public class Collector : IDisposable
    {
        private Document _doc;
        private string _message;
        private CollectorType _collectionType { get; set; }
        /// <summary>
        /// Holds our empty collection
        /// </summary>
        private object _oPSR;

        /// <summary>
        /// Is this the first time Dispose is called?
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Was the selection cancelled by the use?
        /// </summary>
        private bool _cancel;

        /// <summary>
        /// A value indicating whether or not surfaces selected in the hosting document should be collected.
        /// </summary>
        private readonly bool _includeSurfaces;

        /// <summary>
        /// Initializes a new instance of the <see cref="Collector"/> class.
        /// </summary>
        /// <param name="message">The informational prompt for the command line.</param>
        /// <param name="type">Specifies the type of entity to select in the host document.</param>
        /// <param name="includeSurfaces">A value indicating whether or not surfaces selected in the hosting
        /// document should be collected in addition to entities.</param>
        public Collector(Document document, string message, CollectorType type, bool includeSurfaces)
        {
            _doc = document;
            _message = message;
            _collectionType = type;
            _includeSurfaces = includeSurfaces;
        }

        /// <summary>
        /// Selects all objects matching the given filters, optionally adding the document's surfaces.
        /// </summary>
        internal List<ObjectId> GetObjectsByFiltersCollection(List<SelectionFilter> selectionFilters)
        {
            // Starts empty so a failure before the query returns an empty list rather than null.
            var objectIds = new List<ObjectId>();

            try
            {
                GradingFeatureLinesLogger.Debug("\n" + _message);

                // Execute all filters and collect matching ObjectIds into a single list
                objectIds = selectionFilters
                    .Select(oSf => _doc.Editor.SelectAll(oSf))
                    .Where(oPsr => oPsr.Status == PromptStatus.OK)
                    .SelectMany(oPsr => oPsr.Value.GetObjectIds())
                    .ToList();

                if (_includeSurfaces)
                {
                    // Surfaces come from the active Civil document, not from _doc, so they are
                    // only the right ones when _doc is the active document. They are added
                    // unfiltered.
                    var surfaceIds = _surfaceIds.Cast<ObjectId>().ToList();
                    objectIds.AddRange(surfaceIds);
                }

                return objectIds;
            }
            catch (Exception ex)
            {
                // Errors are reported and swallowed; callers get whatever was collected before the
                // failure.
                _doc.Editor?.WriteMessage("\nError in selection: " + ex.Message + "\n");
                GradingFeatureLinesLogger.Debug($"\nError in selection: {ex.Message}");
            }

            return objectIds;
        }
        private ObjectIdCollection _surfaceIds
        {
            get
            {
                return Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds();
            }
        }
        private PromptSelectionResult SelectAllByFilter(SelectionFilter oSf)
        {
            return _doc.Editor.SelectAll(oSf);
        }

        /// <summary>
        /// Disposes of this instance (and releases unmanaged resources).
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only a selection result or an id collection held in _oPSR is released;
                    // anything else is left alone.
                    if (_oPSR is PromptSelectionResult selectionResult)
                    {
                        selectionResult.Value?.Dispose();
                    }
                    else if (_oPSR is ObjectIdCollection collection)
                    {
                        collection.Dispose();
                    }
                }

                // Set outside the disposing branch so a second Dispose call does nothing.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Cleans up the ObjectIdCollection.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
