// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.IdMapping), written for this project.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Source id to clone id, filled by Database.WblockCloneObjects.
    public sealed class IdMapping : DisposableWrapper, IEnumerable<IdPair>
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key]
        {
            get
            {
                if (!_pairs.TryGetValue(key, out var pair)) throw new Exception(ErrorStatus.KeyNotFound);
                return pair;
            }
        }

        public void Add(IdPair pair) => _pairs[pair.Key] = pair;
        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);

        public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
