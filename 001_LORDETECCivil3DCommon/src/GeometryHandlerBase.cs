/*
 * Abstract base for geometry handlers. It holds an optional BlockLotElements, given at
 * construction or set later, and declares Handle, GetGeometry and ExecuteAction for subclasses to
 * implement.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;


namespace LORDETEC.Civil3D.Common
{
    public abstract class GeometryHandlerBase
    {
        protected BlockLotElements _blockLotElements;
        public BlockLotElements BlockLotElements
        {
            get => _blockLotElements;
            set => _blockLotElements = value;
        }

        /// <summary>
        /// Read from the document manager's active document on every access, so a handler follows
        /// whichever document is active at that moment, not the one active when it was created.
        /// </summary>
        protected Document _document
        {
            get => LORDETEC.Civil3D.Common.Managers.DocumentManager.ActiveDocument;
        }

        protected GeometryHandlerBase(BlockLotElements blockLotElements = null)
        {
            _blockLotElements = blockLotElements;
        }

        public abstract void Handle(object obj = null);

        public abstract List<T> GetGeometry<T>();

        public abstract void ExecuteAction();
    }
}
