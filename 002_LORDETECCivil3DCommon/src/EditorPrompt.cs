/*
 * Asks the user for one input at construction time and keeps the answer for GetValue. The kind of
 * prompt is chosen by T. A string, double or int gets a typed keyboard prompt. An ObjectId or long
 * gets the first object of an on-screen selection, and a long keeps that object's handle value. A
 * List<ObjectId> is filled through a Collector, and a List<long> holds the handle values of every
 * selected object. If the user cancels or nothing matches, the stored value stays default(T). The
 * whole constructor runs inside a transaction that is completed at its end. Dispose releases the
 * Collector, which only the List<ObjectId> path creates.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    internal class EditorPrompt<T> : IDisposable
    {
        private readonly string _inputName;
        private T _value;
        private Collector _collector;
        private bool disposedValue;

        /// <summary>
        /// This filter takes lines that are not on the layers it excludes; only the long branch
        /// uses it.
        /// </summary>
        private TypedValue[] polylineTValues = SelectionFilterTypedValues.LineTypedValues();


        /// <summary>
        /// defaultValue is used only by the string, double and int prompts. includeSurfaces and
        /// selectionFilters are used only by the two list branches.
        /// </summary>
        public EditorPrompt(string inputName,
            string defaultValue,
            bool includeSurfaces,
            List<SelectionFilter> selectionFilters = null)
        {
            using TransactionContext tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, ".ctor");

            _inputName = inputName;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            PromptResult promptResult = null;

            if (typeof(T) == typeof(string))
            {
                var promptStringOptions = new PromptStringOptions("\nEnter the " + _inputName + ":\n")
                {
                    DefaultValue = defaultValue
                };
                promptResult = doc.Editor.GetString(promptStringOptions);
            }
            else if (typeof(T) == typeof(double))
            {
                // For double and int, defaultValue must parse as that type, or the parse throws
                // before the user is prompted.
                var promptDistanceOptions = new PromptDoubleOptions("\nEnter the " + _inputName + ":\n")
                {
                    DefaultValue = double.Parse(defaultValue)
                };
                promptResult = doc.Editor.GetDouble(promptDistanceOptions);
            }
            else if (typeof(T) == typeof(int))
            {
                var promptIntegerOptions = new PromptIntegerOptions("\nEnter the " + _inputName + ":\n")
                {
                    DefaultValue = int.Parse(defaultValue)
                };
                promptResult = doc.Editor.GetInteger(promptIntegerOptions);
            }
            else if (typeof(T) == typeof(ObjectId))
            {
                var widthPromptSelectionOptions = new PromptSelectionOptions();
                widthPromptSelectionOptions.MessageForAdding = _inputName;


                // The selection has no filter here, so any object can be picked.
                PromptSelectionResult widthSelectionResult = doc.Editor.GetSelection(widthPromptSelectionOptions);

                if (widthSelectionResult != null && widthSelectionResult.Status == PromptStatus.OK)
                {
                    if (widthSelectionResult.Value[0].ObjectId.IsValid)
                    {

                        // Only the first selected object is kept; any further picks are ignored.
                        _value = (T)Convert.ChangeType(widthSelectionResult.Value[0].ObjectId, typeof(T));

                        GradingFeatureLinesLogger.Debug($"\n{_inputName}: {_value}\n");

                    }
                }
            }
            else if (typeof(T) == typeof(long))
            {
                var widthPromptSelectionOptions = new PromptSelectionOptions();
                widthPromptSelectionOptions.MessageForAdding = "\n" + _inputName + ":\n";

                SelectionFilter widthSelectionFilter = new SelectionFilter(polylineTValues);

                PromptSelectionResult widthSelectionResult = doc.Editor.GetSelection(widthPromptSelectionOptions, widthSelectionFilter);

                if (widthSelectionResult != null && widthSelectionResult.Status == PromptStatus.OK)
                {
                    if (widthSelectionResult.Value[0].ObjectId.IsValid)
                    {

                        // The handle's numeric value is stored instead of the ObjectId.
                        _value = (T)Convert.ChangeType(widthSelectionResult.Value[0].ObjectId.Handle.Value, typeof(T));

                        GradingFeatureLinesLogger.Debug($"\n{_inputName}: {_value}\n");

                    }
                }

            }
            else if (typeof(T) == typeof(List<ObjectId>))
            {
                // Selection is left to the Collector, which is kept in a field so that Dispose can
                // release it.
                _collector = new Collector(doc, inputName, CollectorType.TypedValues, includeSurfaces);
                List<ObjectId> items = _collector.GetObjectsByFiltersCollection(selectionFilters);

                _value = (T)Convert.ChangeType(items, typeof(T));

            }
            else if (typeof(T) == typeof(List<long>))
            {
                var widthPromptSelectionOptions = new PromptSelectionOptions();
                widthPromptSelectionOptions.MessageForAdding = "\n" + _inputName + ":\n";

                // This branch needs selectionFilters to hold at least one filter; only the first
                // one is applied.
                SelectionFilter widthSelectionFilter = selectionFilters[0];
                    
                PromptSelectionResult widthSelectionResult = doc.Editor.GetSelection(widthPromptSelectionOptions, widthSelectionFilter);

                if (widthSelectionResult != null && widthSelectionResult.Status == PromptStatus.OK)
                {
                    // The selection set is disposed when this block ends, after the loop below has
                    // read it.
                    using var _selSet = widthSelectionResult.Value;
                    // Get Handles
                    List<long> CaptureHandle = new List<long>();
                    int n = 0;
                    // Every selected object adds its handle, and n is only the index used in the
                    // log message, starting at 0.
                    foreach (SelectedObject oID in widthSelectionResult.Value)
                    {
                        GradingFeatureLinesLogger.Debug($"\nBoundary lot {n}: {oID.ObjectId.Handle.Value}\n");
                        CaptureHandle.Add(oID.ObjectId.Handle.Value);
                        n++;

                    }

                    // T is known to be List<long> here, so the list is cast through object.
                    _value = (T) (object) CaptureHandle;
                }
            }

            // String, double and int prompt results are copied to _value here.
            if (promptResult != null && promptResult.Status == PromptStatus.OK && typeof(T) == typeof(string))
            {
                _value = (T)Convert.ChangeType(promptResult.StringResult, typeof(T));
            }
            else if (promptResult is PromptDoubleResult doubleResult && doubleResult.Status == PromptStatus.OK)
            {
                _value = (T)(object)doubleResult.Value;
            }
            else if (promptResult is PromptIntegerResult intResult && intResult.Status == PromptStatus.OK)
            {
                _value = (T)(object)intResult.Value;
            }

            // Marks the transaction complete after the prompt and the value copy.
            tr.Complete();
        }

        /// <summary>
        /// A second call does nothing, because disposedValue is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _collector?.Dispose();
                    _collector = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the value captured during construction; later calls never prompt again.
        /// </summary>
        public T GetValue()
        {
            return _value;
        }
    }
}
