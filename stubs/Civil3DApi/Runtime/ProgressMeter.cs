// Stand-in for Autodesk.AutoCAD.Runtime.ProgressMeter, written for this project: it prints its progress plainly.
using System;
using Civil3DApi.Hosting;

namespace Autodesk.AutoCAD.Runtime
{
    public class ProgressMeter : IDisposable
    {
        private int _limit = 100;
        private int _position;
        private int _lastPercent = -1;
        private string _label;

        public void SetLimit(int max)
        {
            _limit = max;
        }

        public void Start()
        {
            Start(null);
        }

        public void Start(string displayString)
        {
            _label = displayString;
            _position = 0;
            _lastPercent = -1;
            HostInput.WriteLine("[progress] " + (displayString ?? string.Empty));
        }

        public void MeterProgress()
        {
            _position++;
            int percent = _limit > 0 ? Math.Min(100, _position * 100 / _limit) : 100;
            // Prints at each tenth, so a long loop does not flood the output.
            if (percent / 10 != _lastPercent / 10)
            {
                HostInput.WriteLine("[progress] " + _label + " " + percent + "%");
            }
            _lastPercent = percent;
        }

        public void Stop()
        {
            HostInput.WriteLine("[progress] " + _label + " done");
        }

        public void Dispose()
        {
        }
    }
}
