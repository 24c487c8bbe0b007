// Stand-in for Autodesk.AutoCAD.Windows.PaletteSet, written for this project: it holds its palettes and state, and shows nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet : IDisposable
    {
        private readonly List<Palette> _palettes = new List<Palette>();
        private bool _visible;

        public PaletteSet(string name, Guid toolId)
        {
            Name = name;
            ToolId = toolId;
        }

        public string Name { get; set; }
        public Guid ToolId { get; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool KeepFocus { get; set; }
        public Size Size { get; private set; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];

        public event PaletteSetStateEventHandler StateChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public Palette Add(string name, Control control)
        {
            var palette = new Palette(name, control);
            _palettes.Add(palette);
            return palette;
        }

        public void Remove(int index)
        {
            _palettes.RemoveAt(index);
        }

        /// <summary>
        /// AutoCAD makes the palette at this index the active tab; this stub only checks the index
        /// and records nothing.
        /// </summary>
        public void Activate(int index)
        {
            if (index < 0 || index >= _palettes.Count) throw new ArgumentOutOfRangeException(nameof(index));
        }

        public void SetSize(Size size)
        {
            Size = size;
        }

        public void Dispose()
        {
            _palettes.Clear();
        }
    }
}
