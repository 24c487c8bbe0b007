// Stand-in for Autodesk.AutoCAD.EditorInput.Editor, written for this project: it writes to standard output and
// takes every prompt's answer from the host's input (see stubs/README.md, "The host's input").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3DApi.Hosting;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];
        private ViewTableRecord _view;

        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public void WriteMessage(string message) => HostInput.Write(message);

        public void WriteMessage(string message, params object[] parameter) => HostInput.Write(string.Format(message, parameter));

        /// <summary>
        /// Does nothing in this stub, whereas the host regenerates the drawing's display.
        /// </summary>
        public void Regen() { }

        /// <summary>
        /// Does nothing in this stub, whereas the host redraws the screen.
        /// </summary>
        public void UpdateScreen() { }

        // The view is kept as set (a copy each way); nothing is drawn.
        public ViewTableRecord GetCurrentView() => CopyView(_view);

        public void SetCurrentView(ViewTableRecord value)
        {
            _view = CopyView(value);
        }

        private static ViewTableRecord CopyView(ViewTableRecord source)
        {
            var copy = new ViewTableRecord();
            // A null source gives a record with default values, so before any SetCurrentView this
            // is what GetCurrentView returns, whereas the host describes the view on screen.
            if (source == null) return copy;
            for (var type = typeof(ViewTableRecord); type != typeof(SymbolTableRecord); type = type.BaseType)
            {
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                        property.SetValue(copy, property.GetValue(source));
                }
            }
            return copy;
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            var answer = Ask(options.Message, options.Keywords, out var status);
            if (status != PromptStatus.OK) return new PromptResult(status, answer);
            if (answer.Length == 0)
                return options.UseDefaultValue ? new PromptResult(PromptStatus.OK, options.DefaultValue) : new PromptResult(PromptStatus.None, string.Empty);
            return new PromptResult(PromptStatus.OK, answer);
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var answer = Ask(options.Message, options.Keywords, out var status);
                if (status != PromptStatus.OK) return new PromptIntegerResult(status, answer, 0);
                if (answer.Length == 0)
                    return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, null, options.DefaultValue) : new PromptIntegerResult(PromptStatus.None, null, 0);
                if (!int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    HostInput.WriteLine("Requires an integer value.");
                else if (CheckNumber(options, value))
                    return new PromptIntegerResult(PromptStatus.OK, null, value);
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            return GetNumber(options, options.DefaultValue);
        }

        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));

        public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        {
            // Only a typed number is read here, whereas the host also takes a distance shown by
            // picking two points or written in the drawing's units.
            return GetNumber(options, options.DefaultValue);
        }

        private PromptDoubleResult GetNumber(PromptNumericalOptions options, double defaultValue)
        {
            while (true)
            {
                var answer = Ask(options.Message, options.Keywords, out var status);
                if (status != PromptStatus.OK) return new PromptDoubleResult(status, answer, 0);
                if (answer.Length == 0)
                    return options.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, null, defaultValue) : new PromptDoubleResult(PromptStatus.None, null, 0);
                if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    HostInput.WriteLine("Requires numeric value.");
                else if (CheckNumber(options, value)) return new PromptDoubleResult(PromptStatus.OK, null, value);
            }
        }

        /// <summary>
        /// Only AllowNegative is checked here, whereas the host's prompts also enforce AllowZero
        /// and, for integers, LowerLimit and UpperLimit.
        /// </summary>
        private static bool CheckNumber(PromptNumericalOptions options, double value)
        {
            if (value < 0 && !options.AllowNegative)
            {
                HostInput.WriteLine("Value must be positive.");
                return false;
            }
            return true;
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var options = new PromptKeywordOptions(message);
            foreach (var keyword in globalKeywords) options.Keywords.Add(keyword);
            return GetKeywords(options);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var answer = Ask(options.Message, null, out var status);
                if (status != PromptStatus.OK) return new PromptResult(status, answer);
                if (answer.Length == 0) return new PromptResult(PromptStatus.None, string.Empty);
                var keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword.GlobalName);
                HostInput.WriteLine("Invalid option keyword.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        // An entity is named by its handle, optionally followed by the picked point.
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var answer = Ask(options.Message, options.Keywords, out var status);
                if (status != PromptStatus.OK) return new PromptEntityResult(status, answer, ObjectId.Null, Point3d.Origin);
                if (answer.Length == 0) return new PromptEntityResult(PromptStatus.None, null, ObjectId.Null, Point3d.Origin);

                var parts = answer.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                Point3d picked = Point3d.Origin;
                if (parts.Length > 1 && !TryParsePoint(parts[1], out picked))
                {
                    HostInput.WriteLine("Invalid point.");
                    continue;
                }
                bool allowed = false;
                var id = FindEntity(parts[0], entity =>
                {
                    allowed = options.Allows(entity.GetType());
                    // With no point in the answer, a curve gives its start point and any other
                    // entity gives the origin, whereas the host returns the point the user
                    // clicked.
                    if (allowed && parts.Length == 1 && entity is Curve curve) picked = curve.StartPoint;
                });
                if (id.IsNull)
                    HostInput.WriteLine("Nothing selected: no entity has the handle " + parts[0] + ".");
                else if (!allowed)
                    HostInput.WriteLine(options.RejectMessage ?? "Entity of the wrong type.");
                else
                    return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        // Handles on one line, separated by commas or spaces; the filter keeps those it matches.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var answer = Ask(options.MessageForAdding ?? "Select objects:", null, out var status);
            if (status != PromptStatus.OK) return new PromptSelectionResult(status, null);
            var ids = new List<ObjectId>();
            foreach (var handle in answer.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool matches = false;
                var id = FindEntity(handle, entity => matches = filter == null || filter.Matches(entity));
                if (id.IsNull)
                    HostInput.WriteLine("No entity has the handle " + handle + ".");
                else if (!matches)
                    HostInput.WriteLine(handle + " is filtered out.");
                else if (options.AllowDuplicates || !ids.Contains(id))
                    ids.Add(id);
                if (options.SingleOnly && ids.Count > 0) break;
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);

        // Every entity of the drawing's layouts that the filter matches.
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = new List<ObjectId>();
            var database = Document.Database;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId recordId in blockTable)
                {
                    var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
                    if (!record.IsLayout) continue;
                    foreach (ObjectId id in record)
                    {
                        if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity && (filter == null || filter.Matches(entity)))
                            ids.Add(id);
                    }
                }
                transaction.Commit();
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectImplied()
        {
            var live = _implied.Where(id => !id.IsNull && !id.IsErased).ToArray();
            return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = selectedObjects ?? new ObjectId[0];
        }

        // Reads an answer; *Cancel* (or the end of input) cancels and a keyword of the prompt answers with its name.
        private string Ask(string message, KeywordCollection keywords, out PromptStatus status)
        {
            var prompt = message ?? string.Empty;
            if (keywords != null && keywords.Count > 0 && !prompt.Contains("[")) prompt = prompt.TrimEnd(' ', ':') + " " + keywords.DisplayString + ":";
            var answer = HostInput.Answer(prompt);
            if (answer == null || answer.Trim() == HostInput.CancelAnswer)
            {
                if (Document != null) Document.PromptCancelled = true;
                status = PromptStatus.Cancel;
                return null;
            }
            answer = answer.Trim();
            var keyword = keywords?.Match(answer);
            if (keyword != null)
            {
                status = PromptStatus.Keyword;
                return keyword.GlobalName;
            }
            status = PromptStatus.OK;
            return answer;
        }

        // The id of the live entity with that handle (hex), which look sees while it is open; else ObjectId.Null.
        private ObjectId FindEntity(string handleText, Action<Entity> look)
        {
            if (!long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return ObjectId.Null;
            var database = Document.Database;
            if (!database.TryGetObjectId(new Handle(value), out var id) || id.IsErased) return ObjectId.Null;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                if (!(transaction.GetObject(id, OpenMode.ForRead) is Entity entity)) return ObjectId.Null;
                look(entity);
                transaction.Commit();
                return id;
            }
        }

        // x,y or x,y,z in invariant numbers.
        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var xyz = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i])) return false;
            }
            point = new Point3d(xyz[0], xyz[1], xyz[2]);
            return true;
        }
    }
}
