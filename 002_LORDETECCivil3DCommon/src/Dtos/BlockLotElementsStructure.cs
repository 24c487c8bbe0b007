/*
 * Pairs a list of geometry wrappers with layer information as one value type that can be built
 * from, converted back to, or deconstructed into a tuple of the two parts. IsNull counts the pair
 * as empty when either part is missing or the layer has no name.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace Dtos
{
    public struct BlockLotElementsStructure : INullable
    {
        private List<GeometryWrapperBase> _item1;
        public LayerInfo _item2;
        public bool IsNull
        {
            // True when the list is null or has no items, when the layer is null, or when its Name
            // is null or empty.
            get
            {
                // If there's no geometry and no layer, treat as null  
                return _item1 == null || _item1.Count == 0 || _item2 == null || string.IsNullOrEmpty(_item2.Name);
            }
        }
        public List<GeometryWrapperBase> Item1 { get => _item1; set => _item1 = value; }
        public LayerInfo Item2 { get => _item2; set => _item2 = value; }

        public BlockLotElementsStructure(List<GeometryWrapperBase> item1, LayerInfo item2)
        {
            _item1 = item1;
            _item2 = item2;
        }
        /// <summary>
        /// Because this is a struct, only the variable or field this is called on gets the new
        /// list, not copies made from it earlier.
        /// </summary>
        public void SetGeometry(List<GeometryWrapperBase> item1)
        {
            _item1 = item1;
        }
        /// <summary>
        /// The default comparer for List checks reference identity, so two pairs that hold
        /// different lists with the same items are not equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is BlockLotElementsStructure structure &&
               EqualityComparer<List<GeometryWrapperBase>>.Default.Equals(Item1, structure.Item1) &&
               EqualityComparer<LayerInfo>.Default.Equals(_item2, structure._item2);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = -1030903623;
                // Mixes both parts' hashes so that pairs Equals treats as equal also hash the
                // same; unchecked lets the multiplication wrap on overflow instead of throwing.
                hashCode = hashCode * -1521134295 + EqualityComparer<List<GeometryWrapperBase>>.Default.GetHashCode(Item1);
                hashCode = hashCode * -1521134295 + EqualityComparer<LayerInfo>.Default.GetHashCode(_item2);
                return hashCode;
            }
        }

        public void Deconstruct(out List<GeometryWrapperBase> item1, out LayerInfo item2)
        {
            item1 = _item1;
            item2 = _item2;
        }

        public static implicit operator (List<GeometryWrapperBase> geometry, LayerInfo info)(BlockLotElementsStructure value)
        {
            return (value._item1, value._item2);
        }

        public static implicit operator BlockLotElementsStructure((List<GeometryWrapperBase> geometry, LayerInfo info) value)
        {
            return new BlockLotElementsStructure(value.geometry, value.info);
        }
    }
}
