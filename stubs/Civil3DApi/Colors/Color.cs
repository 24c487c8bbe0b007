// Stand-in for the host's API (Autodesk.AutoCAD.Colors.Color), written for this project.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
        // RGB of the first ten colour indices; 10..249 follow the host's hue wheel, 250..255 are greys.
        private static readonly int[] BaseAci = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };

        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = r; Green = g; Blue = b;
        }

        // A new colour follows its layer.
        public Color() : this(ColorMethod.ByLayer, 256, 255, 255, 255) { }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            switch (colorMethod)
            {
                case ColorMethod.ByLayer: return new Color(ColorMethod.ByLayer, 256, 255, 255, 255);
                case ColorMethod.ByBlock: return new Color(ColorMethod.ByBlock, 0, 255, 255, 255);
                case ColorMethod.None: return new Color(ColorMethod.None, 257, 0, 0, 0);
            }
            if (colorIndex == 256) return FromColorIndex(ColorMethod.ByLayer, 256);
            if (colorIndex == 0) return FromColorIndex(ColorMethod.ByBlock, 0);
            if (colorIndex < 0 || colorIndex > 257) throw new ArgumentOutOfRangeException(nameof(colorIndex));
            int rgb = AciToRgb(colorIndex);
            return new Color(ColorMethod.ByAci, colorIndex, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, NearestAci(red, green, blue), red, green, blue);

        internal static int AciToRgb(int index)
        {
            if (index < 10) return BaseAci[Math.Max(index, 0)];
            if (index >= 250) { int v = 51 + (index - 250) * 41; v = Math.Min(v, 255); return (v << 16) | (v << 8) | v; }
            double hue = (index / 10 - 1) * 15.0;
            int shade = index % 10;
            double value = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[shade];
            double sat = shade % 2 == 0 ? 1.0 : 0.5;
            double c = value * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; } else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; } else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; } else { r = c; g = 0; b = x; }
            return ((int)Math.Round((r + m) * 255) << 16) | ((int)Math.Round((g + m) * 255) << 8) | (int)Math.Round((b + m) * 255);
        }

        private static short NearestAci(byte red, byte green, byte blue)
        {
            short best = 7; int bestDist = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                int rgb = AciToRgb(i);
                int dr = ((rgb >> 16) & 255) - red, dg = ((rgb >> 8) & 255) - green, db = (rgb & 255) - blue;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex
            && c.Red == Red && c.Green == Green && c.Blue == Blue;

        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (ColorIndex << 16) ^ (Red << 8) ^ Green ^ (Blue << 4);

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.ByColor: return $"{Red},{Green},{Blue}";
                case ColorMethod.None: return "None";
                default: return ColorIndex.ToString();
            }
        }
    }
}
