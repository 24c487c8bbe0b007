// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Database), written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An in-memory drawing: every object by its handle. Drawing files are JSON (see stubs/README.md).
    public sealed class Database : RXObject
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;
        private TransactionManager _transactionManager;
        internal bool IsLoading;

        internal long _blockTable, _layerTable, _textStyleTable, _linetypeTable, _viewTable, _ucsTable,
            _viewportTable, _regAppTable, _dimStyleTable, _namedObjects, _clayer, _textstyle, _celtype,
            _continuous, _byLayer, _byBlock, _layerZero, _modelSpace, _paperSpace;

        /// <summary>
        /// The noDocument argument is ignored here; in the host it decides whether the database is
        /// tied to a document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            _transactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
            FingerprintGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
            VersionGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
        }

        public TransactionManager TransactionManager => _transactionManager;

        // The application layer may give a document's database its own (derived) manager.
        internal void UseTransactionManager(TransactionManager manager) => _transactionManager = manager;

        public ObjectId BlockTableId => Id(_blockTable);
        public ObjectId LayerTableId => Id(_layerTable);
        public ObjectId RegAppTableId => Id(_regAppTable);
        public ObjectId NamedObjectsDictionaryId => Id(_namedObjects);
        /// <summary>
        /// Always model space in this stub, unlike the host, where this gives paper space while a
        /// layout is current.
        /// </summary>
        public ObjectId CurrentSpaceId => Id(_modelSpace);
        public ObjectId Clayer { get => Id(_clayer); set => _clayer = value.IsNull ? _layerZero : value.Handle.Value; }
        public ObjectId Celtype { get => Id(_celtype); set => _celtype = value.Handle.Value; }
        public ObjectId XrefBlockId { get; internal set; }

        public string Filename { get; private set; } = string.Empty;
        public string OriginalFileName { get; private set; } = string.Empty;
        public DwgVersion OriginalFileVersion { get; private set; } = DwgVersion.Current;
        public DwgVersion LastSavedAsVersion { get; private set; } = DwgVersion.Current;
        public string FingerprintGuid { get; set; }
        public string VersionGuid { get; set; }
        public Handle Handseed => new Handle(_nextHandle);
        public UnitsValue Insunits { get; set; } = UnitsValue.Undefined;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public bool UndoRecording { get; private set; } = true;
        public Colors.Color Cecolor { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectOpenedForModify;
        public event ObjectEventHandler ObjectUnappended;
        public event DatabaseIOEventHandler BeginSave;
        public event DatabaseIOEventHandler SaveComplete;
        public event EventHandler DatabaseToBeDestroyed;

        internal void RaiseObjectAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
        internal void RaiseObjectOpenedForModify(DBObject obj) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectUnappended(DBObject obj) => ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));

        // A change to a document's database needs the document locked for write.
        internal void AssertLockedForWrite() => ApplicationServices.Core.Application.DocumentManager.AssertLockedForWrite(this);

        private ObjectId Id(long handle) => handle == 0 ? ObjectId.Null : new ObjectId(this, handle);

        internal DBObject Lookup(long handle) => _objects.TryGetValue(handle, out var obj) ? obj : null;
        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        // Makes the object resident: a new handle, its owner, and the top transaction learns it was added there.
        internal long AddObject(DBObject obj, ObjectId owner) => AddObject(obj, owner, 0);

        internal long AddObject(DBObject obj, ObjectId owner, long handle)
        {
            if (obj.IsResident) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            if (handle == 0) handle = _nextHandle++;
            else if (_objects.ContainsKey(handle)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Handle " + handle.ToString("X") + " is in use.");
            else if (handle >= _nextHandle) _nextHandle = handle + 1;
            obj._database = this;
            obj._handle = handle;
            obj._ownerHandle = owner.IsNull ? 0 : owner.Handle.Value;
            _objects[handle] = obj;
            if (!IsLoading) _transactionManager.TopTransaction?.RegisterCreated(obj);
            obj.OnAddedToDatabase();
            return handle;
        }

        internal void RemoveObject(DBObject obj)
        {
            if (_objects.TryGetValue(obj._handle, out var found) && ReferenceEquals(found, obj))
            {
                _objects.Remove(obj._handle);
                RaiseObjectUnappended(obj);
            }
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            if (createIfNotFound) return new ObjectId(this, objHandle.Value);
            throw new Runtime.Exception(ErrorStatus.UnknownHandle);
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = _objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        // Copies entities (from this or another database) into an owner block of this one; a layer the copies
        // use that this database lacks is copied too, an existing one is kept.
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // The cloning and deferTranslation arguments are ignored: an existing layer of the
            // same name is always kept, while the host follows the DuplicateRecordCloning value;
            // and only the layer is brought along, where the host also copies other objects an
            // entity refers to, such as its linetype.
            var owner = id.Resolve() as BlockTableRecord ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType);
            foreach (ObjectId sourceId in identifiers)
            {
                var source = sourceId.Resolve() as Entity ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType);
                var layers = (SymbolTable)Lookup(_layerTable);
                if (!layers.Has(source.Layer) && source.LayerId.Resolve() is LayerTableRecord sourceLayer)
                {
                    var layer = (LayerTableRecord)sourceLayer.Clone();
                    layers.Add(layer);
                }
                var copy = (Entity)source.Clone();
                copy._database = null;
                owner.AppendEntity(copy);
                mapping.Add(new IdPair(sourceId, copy.ObjectId, true, true, true));
            }
        }

        // Xref symbol names are not mangled here, so there is nothing to restore.
        public void RestoreOriginalXrefSymbols() { }
        public void RestoreForwardingXrefSymbols() { }

        /// <summary>
        /// Only sets the flag; nothing here records undo, unlike the host, where this stops undo
        /// recording for the database.
        /// </summary>
        public void DisableUndoRecording(bool disable) => UndoRecording = !disable;

        private void BuildDefaultDrawing()
        {
            bool wasLoading = IsLoading;
            IsLoading = true;
            try
            {
                _blockTable = AddObject(new BlockTable(), ObjectId.Null, 0x1);
                _layerTable = AddObject(new LayerTable(), ObjectId.Null, 0x2);
                _textStyleTable = AddObject(new TextStyleTable(), ObjectId.Null, 0x3);
                _linetypeTable = AddObject(new LinetypeTable(), ObjectId.Null, 0x5);
                _viewTable = AddObject(new ViewTable(), ObjectId.Null, 0x6);
                _ucsTable = AddObject(new UcsTable(), ObjectId.Null, 0x7);
                _viewportTable = AddObject(new ViewportTable(), ObjectId.Null, 0x8);
                _regAppTable = AddObject(new RegAppTable(), ObjectId.Null, 0x9);
                _dimStyleTable = AddObject(new DimStyleTable(), ObjectId.Null, 0xA);
                _namedObjects = AddObject(new DBDictionary(), ObjectId.Null, 0xC);
                _layerZero = AddRecord(_layerTable, new LayerTableRecord { Name = "0" }, 0x10);
                _textstyle = AddRecord(_textStyleTable, new TextStyleTableRecord { Name = "Standard" }, 0x11);
                AddRecord(_regAppTable, new RegAppTableRecord { Name = "ACAD" }, 0x12);
                _byBlock = AddRecord(_linetypeTable, new LinetypeTableRecord { Name = "ByBlock" }, 0x14);
                _byLayer = AddRecord(_linetypeTable, new LinetypeTableRecord { Name = "ByLayer" }, 0x15);
                _continuous = AddRecord(_linetypeTable, new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" }, 0x16);
                AddRecord(_dimStyleTable, new DimStyleTableRecord { Name = "Standard" }, 0x27);
                AddRecord(_viewportTable, new ViewportTableRecord { Name = "*Active" }, 0x29);
                _paperSpace = AddRecord(_blockTable, new BlockTableRecord { Name = BlockTableRecord.PaperSpace }, 0x1B);
                _modelSpace = AddRecord(_blockTable, new BlockTableRecord { Name = BlockTableRecord.ModelSpace }, 0x1F);
                _clayer = _layerZero;
                _celtype = _byLayer;
                if (_nextHandle < 0x30) _nextHandle = 0x30;
            }
            finally { IsLoading = wasLoading; }
        }

        private long AddRecord(long table, SymbolTableRecord record, long handle)
        {
            var t = (SymbolTable)Lookup(table);
            return t.AddRecord(record, handle);
        }

        // Drawing files are JSON whatever their extension.
        public void ReadDwgFile(string fileName, FileShare shareOption, bool allowCPConversion, string password) => ReadDrawing(fileName);
        /// <summary>
        /// In every overload the share mode, code page conversion flag and password are ignored.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDrawing(fileName);
        public void ReadDwgFile(string fileName, int shareOption, bool allowCPConversion, string password) => ReadDrawing(fileName);

        private void ReadDrawing(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "File not found: " + fileName);
            _objects.Clear();
            _nextHandle = 1;
            BuildDefaultDrawing();
            DrawingJson.Read(this, File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
            OriginalFileName = Filename;
        }

        /// <summary>
        /// Does nothing here, as the whole file is read at once; the host loads any objects not yet
        /// read and may close the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// The version is only recorded in LastSavedAsVersion; the file is always the JSON text,
        /// not a DWG of that version as the host writes.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            string full = Path.GetFullPath(fileName);
            File.WriteAllText(full, DrawingJson.Write(this));
            Filename = full;
            LastSavedAsVersion = version;
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs(full));
        }

        // A default object (layer "0", model space...) takes the handle a drawing file gives it.
        internal void Rekey(DBObject obj, long newHandle)
        {
            if (_objects.ContainsKey(newHandle)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Handle " + newHandle.ToString("X") + " is in use.");
            long old = obj._handle;
            _objects.Remove(old);
            obj._handle = newHandle;
            _objects[newHandle] = obj;
            EnsureHandseedAbove(newHandle);
            void Swap(ref long field) { if (field == old) field = newHandle; }
            Swap(ref _clayer); Swap(ref _textstyle); Swap(ref _celtype); Swap(ref _continuous); Swap(ref _byLayer);
            Swap(ref _byBlock); Swap(ref _layerZero); Swap(ref _modelSpace); Swap(ref _paperSpace);
            if (Lookup(obj._ownerHandle) is SymbolTable table)
            {
                int i = table._records.IndexOf(old);
                if (i >= 0) table._records[i] = newHandle;
            }
            foreach (var other in _objects.Values) if (other._ownerHandle == old) other._ownerHandle = newHandle;
        }

        // Handles are kept when the file is read, so the next handle follows the largest one read.
        internal void EnsureHandseedAbove(long handle) { if (handle >= _nextHandle) _nextHandle = handle + 1; }

        protected override void DeleteUnmanagedObject()
        {
            DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);
            foreach (var obj in new List<DBObject>(_objects.Values)) obj.RaiseGoodbye();
            _objects.Clear();
            if (HostApplicationServices.WorkingDatabase == this) HostApplicationServices.WorkingDatabase = null;
        }
    }
}
