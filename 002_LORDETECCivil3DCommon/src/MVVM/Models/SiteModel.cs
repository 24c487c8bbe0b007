using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents a site model.
    /// </summary>
    public class SiteModel : ViewModelBase
    {
        private string _name;
        private ObjectId _objectId;

        /// <summary>
        /// Gets the detection type of the site object.
        /// </summary>
        public ObjectDetectionType Detection => string.IsNullOrEmpty(Name) ? ObjectDetectionType.None : ObjectDetectionType.Detected;
        
        /// <summary>
        /// Gets or sets the name of the site.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // Raises PropertyChanged only on a real change; Detection, which depends on Name,
                // gets no event of its own.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public ObjectId ObjectId 
        {
            get => _objectId;
            set
            {
                // ObjectId compares by value, so setting the same id again raises no event.
                if (_objectId != value)
                {
                    _objectId = value;
                    OnPropertyChanged(nameof(ObjectId));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteModel"/> class.
        /// </summary>
        public SiteModel() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteModel"/> class with the specified name.
        /// </summary>
        /// <param name="name">The name of the site.</param>
        public SiteModel(string name)
        {
            Name = name;
        }
    }
}
