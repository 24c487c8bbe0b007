using LORDETEC.Civil3D.Common.Dtos;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [DataContract]
    public class GradingData
    {
        /// <summary>
        /// The member names in Name= are the serialized contract, so renaming a C# property is safe
        /// but changing Name breaks existing data.
        /// </summary>
        [DataMember(Name = "lotBlockElements")]
        public GradingBlockLots LotBlockElements { get; set; }
        
        /// <summary>
        /// An object-typed dictionary needs its value types to be known to whichever serializer is
        /// used, or values may not round-trip.
        /// </summary>
        [DataMember(Name = "Metadata")]
        public Dictionary<string, object> Metadata { get; set; }
        
        /// <summary>
        /// Gets or sets the date and time when the grading data was created.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the grading data was last updated.
        /// </summary>
        [DataMember(Name = "updatedDate")]
        public DateTime UpdatedDate { get; set; }

        /// <summary>
        /// Gets or sets the filename of the original DWG file associated with the grading data.
        /// </summary>
        [DataMember(Name = "dwgFileName")]
        public string DwgFileName { get; set; }
        
        /// <summary>
        /// Its name is "persistentFileId" in camel case, but "Metadata" above is capitalized.
        /// Serialized names must keep this exact casing.
        /// </summary>
        [DataMember(Name = "persistentFileId")]
        public string PersistentFileId { get; set; }
        
        /// <summary>
        /// Gets or sets the type of data being represented (e.g., "Grading", "LotLines", etc.).
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the version of the data structure for JavaScript/C# compatibility.
        /// </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }
    }
}
