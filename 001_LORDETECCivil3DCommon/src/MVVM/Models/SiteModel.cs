/*
 * Bindable model for a site that holds its name and AutoCAD ObjectId, and reports the site as
 * detected when it has a name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    public class SiteModel : ViewModelBase
    {
        private string _name;
        private ObjectId _objectId;

        /// <summary>
        /// Computed on each read: any non-empty Name gives Detected, and a null or empty one gives
        /// None. The Name setter raises no change event for Detection itself.
        /// </summary>
        public ObjectDetectionType Detection => !string.IsNullOrEmpty(Name) ? ObjectDetectionType.Detected : ObjectDetectionType.None;
        
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public ObjectId ObjectId
        {
            get { return _objectId; }
            set
            {
                // ObjectId is compared with its != operator, so assigning an equal id raises
                // nothing.
                if (_objectId != value)
                {
                    _objectId = value;
                    OnPropertyChanged(nameof(ObjectId));
                }
            }
        }
        public SiteModel()
        {
        }
        public SiteModel(string name)
        {
            Name = name;
        }
    }
}
