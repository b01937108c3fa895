using System;
using MeltaFen.RimageBridge.SessionData;
using Xunit;

namespace MeltaFen.RimageBridge.Tests
{
    /// <summary>The label fields of one medium, read from a session.db.</summary>
    public class SessionTests : Bridge
    {
        [Fact]
        public void MultiPatientFieldsSummariseThePatientsAndStudiesOfTheMedium()
        {
            MultiPatientLabelResult label = MultiPatientLabelFieldsBuilder.Build(SessionDb(), 2, "City Hospital");
            Assert.Equal("2", label.Fields["PatientCount"]);
            Assert.Equal("DOE, JANE, POE, EDGAR", label.Fields["PatientSummary"]);
            Assert.Equal("CT: 2", label.Fields["StudySummary"]);
            Assert.Equal("3", label.Fields["DiscCount"]);
            Assert.Equal("05/03/2026", label.Fields["CreatedDate"]);
            Assert.Equal("City Hospital", label.Fields["InstitutionName"]);
            // K1 is declared on medium 1 but has an instance on medium 2.
            Assert.Contains(label.Warnings, w => w.StartsWith("Patient 'K1'"));
        }

        [Fact]
        public void SinglePatientFieldsNeedExactlyOnePatientOnTheMedium()
        {
            string db = SessionDb();
            SinglePatientLabelResult label = SinglePatientLabelFieldsBuilder.Build(db, 3);
            Assert.Equal("POE, EDGAR", label.Fields["PatientName"]);
            Assert.Equal("02/02/1980", label.Fields["BirthDate"]);
            Assert.Equal("05/11/2024-01/12/2024", label.Fields["StudyDate"]);
            Assert.Equal("Multiple", label.Fields["AccessionNumber"]);
            Assert.Equal("CT, MR", label.Fields["Modality"]);
            Assert.Throws<InvalidOperationException>(() => SinglePatientLabelFieldsBuilder.Build(db, 1));
            Assert.Throws<InvalidOperationException>(() => SinglePatientLabelFieldsBuilder.Build(db, 4));
        }
    }
}
