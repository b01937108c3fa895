using System;
using System.Collections.Generic;
using System.IO;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Client.Listeners;
using MeltaFen.RimageBridge.Orders;
using MeltaFen.RimageBridge.Queue;
using Xunit;

namespace MeltaFen.RimageBridge.Tests
{
    /// <summary>The program's commands, run as `mono MeltaFen.Rimage.exe ...`.</summary>
    public class CommandLineTests : Bridge
    {
        [Fact]
        public void DiagnosticConnectsAndFailsWhenNoServerCanBeReached()
        {
            int exit;
            string output = Run(out exit, "localhost", null, "diagnostic");
            Assert.Equal(0, exit);
            Assert.Contains("Broadcast discovery found 1 system(s)", output);
            Run(out exit, "198.51.100.7", null, "diagnostic");
            Assert.Equal(1, exit);
        }

        [Fact]
        public void SessionCommandsReadTheSessionDatabaseAndEnqueueAMedium()
        {
            string db = SessionDb();
            int exit;
            Assert.Contains("TABLE MediaInstances (2 cols)", Run(out exit, "localhost", null, "session-info", "--path=" + db));
            Assert.Equal(0, exit);
            string splits = Run(out exit, "localhost", null, "check-media-splits", "--session=" + db);
            Assert.Contains("SPLIT STUDY: StudyInstanceUID=1.1, Modality=CT, Media=1,2", splits);
            Assert.Contains("Patients with instances spanning >1 medium: 2", splits);

            Media("media_001");
            Run(out exit, "localhost", null, "enqueue-from-session", "--session=" + db, "--jobId=49-1", "--media=1", "--labelTemplate=DCM.btw");
            Assert.Equal(0, exit);
            var job = JobJsonSerializer.Deserialize<JobRequest>(File.ReadAllText(Path.Combine(Root, "Queue", "49-1.job.json")));
            Assert.Equal("49", job.SourceJobId);
            Assert.Equal(3, job.MediaCount);
            Assert.Equal("MultiPatient", job.LabelMode);
            Assert.Equal("DOE, JANE, ROE, RICHARD", job.LabelFields["PatientSummary"]);
            Assert.Equal(Path.Combine(Dir, "media_001"), job.MediaFolder);
            Run(out exit, "localhost", null, "enqueue-from-session", "--session=" + db);
            Assert.Equal(64, exit);
        }

        [Fact]
        public void OneShotCommandsRunAndReportTheWorkflow()
        {
            int exit;
            Run(out exit, "localhost", null, "full-workflow", "--job=w1", "--media=DVDR", "--copies=2");
            Assert.Equal(0, exit);
            string status = Run(out exit, "localhost", null, "status", "--job=w1");
            Assert.Equal(0, exit);
            Assert.Contains("ImageOrderState=COMPLETED", status);
            Assert.Contains("ProductionOrderState=COMPLETED Media=DVDR Copies=2", status);
            Run(out exit, "localhost", null, "status", "--job=w2");
            Assert.Equal(1, exit);
            // A production order needs a completed image order of its job, and an order that
            // fails the DTD is not submitted.
            Run(out exit, "localhost", null, "production-order", "--job=w2");
            Assert.Equal(2, exit);
            Assert.Contains("failed DTD validation", Run(out exit, "localhost", null, "production-order", "--job=w1", "--media=BLURAY"));
            Assert.Equal(2, exit);
        }

        [Fact]
        public void CancelAndRecoverSettleAnOrderLeftOutstanding()
        {
            Pace(60000);
            using (RimageConnectionManager connection = Connection())
            {
                connection.Start();
                var workflow = new RimageOrderWorkflow(new RimageOrderManager(), Settings(1), "tests", new NoLog());
                Assert.Null(workflow.SubmitImageOrder("one3"));
                Assert.True(workflow.CancelJob("one3"));
                Assert.Equal("CancelRequested", workflow.GetRecord("one3").ImageOrderState);
                workflow.RecoverPendingOrders(TimeSpan.FromSeconds(60));
                Assert.Equal("CANCELLED", workflow.GetRecord("one3").ImageOrderState);
                Assert.False(workflow.CancelJob("one3"));
            }
        }

        [Fact]
        public void OrderTheServerCannotCarryOutFailsWithItsErrorAndAlert()
        {
            using (RimageConnectionManager connection = Connection())
            {
                connection.Start();
                var workflow = new RimageOrderWorkflow(new RimageOrderManager(), Settings(), "tests", new NoLog());
                RimageOrderStatus status = workflow.SubmitImageOrder("bad1", Path.Combine(Dir, "missing"), "BAD");
                Assert.Equal("FAILED", status.State);
                Assert.Equal("SOURCE_NOT_FOUND", status.ErrorCode);
                Assert.Equal("FAILED", workflow.GetRecord("bad1").ImageOrderState);
                Assert.Contains("Source folder not found", ServerAlertBoard.CurrentFor(status.OrderId));
            }
        }

        [Fact]
        public void PathsPrintsTheLayoutOfAManifestAndHelpTheUsage()
        {
            // Roots are drive-letter paths; on this machine they name folders in the working directory.
            string cwd = Path.Combine(Dir, "cwd");
            Directory.CreateDirectory(Path.Combine(cwd, "C:\\Data", "Publishers", "Rimage", "Queue"));
            File.WriteAllText(Path.Combine(cwd, "C:\\paths.json"),
                "{\"ContractVersion\":1,\"LayoutVersion\":2,\"InstallRoot\":\"C:\\\\App\",\"DataRoot\":\"C:\\\\Data\"}");
            int exit;
            string output = Run(out exit, "localhost", cwd, "paths", "--paths", "C:\\paths.json");
            Assert.Equal(0, exit);
            var paths = JobJsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(output);
            Assert.Equal(Path.Combine(cwd, "C:\\Data", "Publishers", "Rimage", "Queue"), paths["future"]["Queue"]);
            Assert.Equal(2, paths["required"]["LayoutVersion"]);

            Assert.Contains("Usage: MeltaFen.Rimage.exe <command>", Run(out exit, "localhost", null, "help"));
            Assert.Contains("Usage: MeltaFen.Rimage.exe <command>", Run(out exit, "localhost", null, "--help"));
            Assert.Equal(0, exit);
            Run(out exit, "localhost", null, "burn");
            Assert.Equal(64, exit);
        }
    }
}
