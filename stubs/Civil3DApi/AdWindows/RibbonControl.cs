// Stand-in for Autodesk.Windows.RibbonControl, written for this project.
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Autodesk.Windows
{
    public class RibbonControl
    {
        public RibbonControl()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; }

        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }
}
