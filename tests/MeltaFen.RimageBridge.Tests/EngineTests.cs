using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MeltaFen.RimageBridge.Orders;
using MeltaFen.RimageBridge.Queue;
using Xunit;

namespace MeltaFen.RimageBridge.Tests
{
    /// <summary>The engine (`run` and `service`) over the Rimage stand-in.</summary>
    public class EngineTests : Bridge
    {
        [Fact]
        public void QueuedJobGoesThroughImageAndProductionOrdersToCompleted()
        {
            Queue("s1-1", Media(), "DCM.btw");
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => File.Exists(Path.Combine(Root, "Completed", "s1-1.status.json")));
                Assert.Contains("\"engine\":true", File.ReadAllText(Path.Combine(Root, "Status", "host.json")));
            }
            JobStatus status = Status("Completed", "s1-1");
            Assert.Equal("COMPLETED", status.State);
            Assert.Equal("COMPLETED", status.RimageImageOrderState);
            Assert.Equal("COMPLETED", status.RimageProductionOrderState);
            Assert.True(File.Exists(status.OutputImagePath));
            Assert.True(File.Exists(Path.Combine(Root, "Completed", "s1-1.job.json")));
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, "Processing")));
            // The label was printed from the merge file, which the publisher then deleted.
            Assert.False(File.Exists(status.LabelMergeFilePath));
            Assert.Contains("PatientName=DOE, JANE", File.ReadAllText(Directory.GetFiles(Path.Combine(Server, "Published")).Single()));
            Assert.Contains("\"engine\":false", File.ReadAllText(Path.Combine(Root, "Status", "host.json")));
        }

        [Fact]
        public void CancelFileCancelsTheRunningOrder()
        {
            Pace(5000);
            Queue("c-1", Media());
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => Status("Status", "c-1")?.State == "IMAGING");
                File.WriteAllText(Path.Combine(Root, "Cancel", "c-1.cancel.json"), "{}");
                WaitFor(() => File.Exists(Path.Combine(Root, "Failed", "c-1.status.json")));
            }
            JobStatus status = Status("Failed", "c-1");
            Assert.Equal("CANCELLED", status.State);
            Assert.Equal("CANCELLED", status.RimageImageOrderState);
            Assert.Null(status.RimageProductionOrderId);
        }

        [Fact]
        public void InvalidJobsFailWithTheirErrorCodes()
        {
            Queue("inv-1", Path.Combine(Dir, "nowhere"));
            File.WriteAllText(Path.Combine(Root, "Queue", "inv-2.job.json"), "{ not json");
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => File.Exists(Path.Combine(Root, "Failed", "inv-1.status.json")) &&
                              File.Exists(Path.Combine(Root, "Failed", "inv-2.status.json")));
            }
            Assert.Equal("VALIDATION_ERROR", Status("Failed", "inv-1").ErrorCode);
            Assert.Null(Status("Failed", "inv-1").RimageImageOrderId);
            Assert.Equal("PROTOCOL_ERROR", Status("Failed", "inv-2").ErrorCode);
        }

        [Fact]
        public void DuplicateJobIdIsArchivedAndTheRecordKept()
        {
            Directory.CreateDirectory(Path.Combine(Root, "Status"));
            string record = "{\"JobId\":\"d-1\",\"State\":\"COMPLETED\"}";
            File.WriteAllText(Path.Combine(Root, "Status", "d-1.status.json"), record);
            Queue("d-1", Media());
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => Directory.Exists(Path.Combine(Root, "Failed")) &&
                              Directory.GetFiles(Path.Combine(Root, "Failed"), "d-1.duplicate.*.job.json").Length == 1);
            }
            Assert.Equal(record, File.ReadAllText(Path.Combine(Root, "Status", "d-1.status.json")));
            Assert.False(File.Exists(Path.Combine(Root, "Queue", "d-1.job.json")));
            Assert.False(Directory.Exists(Server));
        }

        [Fact]
        public void JobStoppedInTheMiddleIsRecoveredAtTheNextStart()
        {
            Pace(1000);
            Queue("r-1", Media());
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => Status("Status", "r-1")?.RimageImageOrderState == "IN_PROCESS");
            }
            JobStatus stopped = Status("Status", "r-1");
            Assert.False(JobStates.IsTerminal(stopped.State));
            Assert.True(File.Exists(Path.Combine(Root, "Processing", "r-1.job.json")));

            Pace(50);
            using (var engine = Engine())
            {
                engine.Start();
                WaitFor(() => File.Exists(Path.Combine(Root, "Completed", "r-1.status.json")));
            }
            JobStatus done = Status("Completed", "r-1");
            Assert.Equal("COMPLETED", done.State);
            // The order of the first start was taken up again, not submitted anew.
            Assert.Equal(stopped.RimageImageOrderId, done.RimageImageOrderId);
            Assert.Single(Directory.GetFiles(Path.Combine(Root, "Jobs", "Images"), "*.iso"));
        }

        [Fact]
        public void ImageOrderTakesADtdPathRelativeToTheWorkingDirectory()
        {
            Environment.CurrentDirectory = Bin;
            string xml = ImageOrderBuilder.Build(new ImageOrderRequest
            {
                OrderId = "IMG-1", ClientId = "tests", DtdPath = Path.Combine("XML", "ImageOrder_1.17.dtd"), ImageCluster = "Images",
                SourceDirectory = Media(), OutputImagePath = Path.Combine(Dir, "1.iso"), VolumeLabel = "DCMBURNER"
            });
            Assert.True(DtdValidator.Validate(xml).IsValid);
        }

        [Fact]
        public void RunAndServiceCommandsProcessTheQueue()
        {
            var output = new StringBuilder();
            Queue("run-1", Media());
            // `run` checks the SDK's native files, the C++ runtime and kernel32 before it starts.
            using (Process run = Start(output, "localhost", null, "mono", "", "run"))
            {
                WaitFor(() => File.Exists(Path.Combine(Root, "Completed", "run-1.status.json")));
                run.Kill();
            }
            Assert.Equal("COMPLETED", Status("Completed", "run-1").State);

            Queue("svc-1", Media());
            using (Process service = Start(output, "localhost", null, "mono-service", "--no-daemon -l:" + Path.Combine(Dir, "svc.lock"), "service"))
            {
                WaitFor(() => File.Exists(Path.Combine(Root, "Completed", "svc-1.status.json")));
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(60000));
            }
            Assert.Equal("COMPLETED", Status("Completed", "svc-1").State);
            Assert.Contains("\"engine\":false", File.ReadAllText(Path.Combine(Root, "Status", "host.json")));
        }
    }
}
