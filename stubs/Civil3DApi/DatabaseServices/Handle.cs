// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Handle), written for this project.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle : IEquatable<Handle>
    {
        private readonly long _value;

        public Handle(long value) { _value = value; }

        public long Value => _value;

        // The host shows a handle as upper-case hexadecimal without leading zeros.
        public override string ToString() => _value.ToString("X", CultureInfo.InvariantCulture);

        internal static Handle Parse(string hex) => new Handle(long.Parse(hex.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

        public bool Equals(Handle other) => _value == other._value;
        public override bool Equals(object obj) => obj is Handle h && h._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a._value == b._value;
        public static bool operator !=(Handle a, Handle b) => a._value != b._value;
        public static implicit operator long(Handle h) => h._value;
    }
}
