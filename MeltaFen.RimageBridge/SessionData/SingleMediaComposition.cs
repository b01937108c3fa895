using System;
using System.Collections.Generic;

namespace MeltaFen.RimageBridge.SessionData
{
    /// <summary>Media/patient/study composition for a SinglePatient media: the session's studies
    /// resolved via MediaInstances/Instances for one MediaNumber, plus that media's one patient.</summary>
    public sealed class SingleMediaComposition
    {
        /// <summary>
        /// Plain mutable holder; SinglePatientLabelFieldsBuilder fills it from session.db and the
        /// label is derived from it.
        /// </summary>
        public int JobId { get; set; }
        public DateTime CreatedAt { get; set; }
        public int MediaNumber { get; set; }
        public int DiscCount { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }

        /// <summary>(StudyInstanceUID, StudyDate DICOM yyyyMMdd, AccessionNumber, Modality) rows.</summary>
        public List<(string StudyInstanceUID, string StudyDate, string AccessionNumber, string Modality)> Studies { get; } =
            new List<(string StudyInstanceUID, string StudyDate, string AccessionNumber, string Modality)>();

        /// <summary>
        /// An empty string means no Patients row was matched; null means Build has not assigned
        /// this property.
        /// </summary>
        public string? PatientBirthDate { get; set; }
    }
}
