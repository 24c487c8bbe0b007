// Stand-in for Autodesk.Windows.RibbonItemCollection, written for this project.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonItemCollection : Collection<RibbonItem>
    {
    }
}
