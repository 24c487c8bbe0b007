/*
 * Abstract base for stored grading records, holding file identity and timestamps. The constructor
 * stamps both dates with local DateTime.Now, and UpdateModifiedDate refreshes only UpdatedDate.
 */
using System;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public abstract class GradingData
    {
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public string DwgFileName { get; set; }
        public string PersistentFileId { get; set; }

        public void UpdateModifiedDate()
        {
            UpdatedDate = DateTime.Now;
        }

        public GradingData()
        {
            CreatedDate = DateTime.Now;
            UpdatedDate = DateTime.Now;
        }
    }
}
