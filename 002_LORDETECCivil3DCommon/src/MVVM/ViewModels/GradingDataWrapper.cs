/*
 * Carries one lot-block grading handoff as a data contract: the lot-block elements, the drawing's
 * names, session and persistent IDs, a content hash, timestamps, a type tag and a version. Each
 * DataMember name is the same as its property name, so any serializer that honours these
 * attributes writes the keys exactly as they are spelled here.
 */
using System;
using System.Runtime.Serialization;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    [DataContract]
    public class GradingDataWrapper
    {
        [DataMember(Name = "lotBlockElements")]
        public GradingBlockLots lotBlockElements { get; set; }

        [DataMember(Name = "dwgFileName")]
        public string dwgFileName { get; set; }

        [DataMember(Name = "drawingFileName")]
        public string drawingFileName { get; set; }

        [DataMember(Name = "drawingSessionId")]
        public string drawingSessionId { get; set; }

        [DataMember(Name = "persistentFileId")]
        public string persistentFileId { get; set; }

        [DataMember(Name = "contentHash")]
        public string contentHash { get; set; }

        /// <summary>
        /// The lot-block view model sets both dates to the time the wrapper is built, not to the
        /// time the data file was saved.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public DateTime createdDate { get; set; }

        [DataMember(Name = "updatedDate")]
        public DateTime updatedDate { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        [DataMember(Name = "version")]
        public string version { get; set; }
    }
}
