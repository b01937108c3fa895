using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Engine;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Queue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeltaFen.RimageBridge.Tests
{
    /// <summary>A temporary folder with a queue root and a state folder for the Rimage stand-in,
    /// which the bridge's engine, workflow and program are pointed at.</summary>
    public class Bridge : IDisposable
    {
        public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public readonly string Dir, Root, Server;

        public Bridge()
        {
            Dir = Path.Combine(Path.GetTempPath(), "rimage-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Root = Path.Combine(Dir, "Rimage");
            Server = Path.Combine(Dir, "server");
            Directory.CreateDirectory(Path.Combine(Root, "Labels"));
            File.WriteAllText(Path.Combine(Root, "Labels", "DCM.btw"), "label template");
            Environment.SetEnvironmentVariable("RIMAGE_STANDIN_ROOT", Server);
            Pace(50);
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>Milliseconds a step of the stand-in publisher takes.</summary>
        public static void Pace(int ms) { Environment.SetEnvironmentVariable("RIMAGE_STANDIN_STEP_MS", ms.ToString()); }

        public RimageWorkflowSettings Settings(int timeoutSeconds = 120)
        {
            return new RimageWorkflowSettings
            {
                DataRoot = Root, SdkXmlDirectory = Path.Combine(Bin, "XML"),
                ImageCluster = "Images", ProductionCluster = "Discs", MaxConcurrentJobs = 2,
                ImageOrderTimeoutSeconds = timeoutSeconds, ProductionOrderTimeoutSeconds = timeoutSeconds
            };
        }

        public RimageConnectionManager Connection()
        {
            return new RimageConnectionManager(new RimageConnectionSettings { ClientId = "tests", Host = "localhost", Port = "4664" }, new NoLog());
        }

        public JobEngine Engine()
        {
            return new JobEngine(Connection(), new RimageOrderManager(), new QueuePaths(Root), Settings(), "tests", new NoLog());
        }

        public string Media(string name = "media")
        {
            string folder = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.Combine(folder, "DICOM"));
            File.WriteAllText(Path.Combine(folder, "DICOMDIR"), "dicomdir");
            File.WriteAllBytes(Path.Combine(folder, "DICOM", "IM000001"), new byte[50000]);
            return folder;
        }

        /// <summary>A job file in Queue, in the shape RimageBridgeClient.ToJson writes.</summary>
        public void Queue(string jobId, string mediaFolder, string labelTemplate = "")
        {
            var job = new Dictionary<string, object>
            {
                { "JobId", jobId }, { "MediaFolder", mediaFolder }, { "MediaType", "CDR" }, { "Copies", 1 },
                { "VolumeName", "DCMBURNER" }, { "LabelTemplate", labelTemplate }, { "LabelMode", "SinglePatient" },
                { "LabelFields", new Dictionary<string, string> { { "PatientName", "DOE, JANE" }, { "PatientID", "P001" } } },
                { "Priority", "Normal" }, { "SubmittedAtUtc", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }
            };
            Directory.CreateDirectory(Path.Combine(Root, "Queue"));
            File.WriteAllText(Path.Combine(Root, "Queue", jobId + ".job.json"), JobJsonSerializer.Serialize(job));
        }

        public JobStatus Status(string folder, string jobId)
        {
            string path = Path.Combine(Root, folder, jobId + ".status.json");
            return File.Exists(path) ? JobJsonSerializer.Deserialize<JobStatus>(File.ReadAllText(path)) : null;
        }

        public static void WaitFor(Func<bool> done, int seconds = 90)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>session.db of a job on three media: patient K1 split over 1 and 2, K2 on 1,
        /// K3 on 2 and 3.</summary>
        public string SessionDb()
        {
            string path = Path.Combine(Dir, "session.db");
            using (var db = new SQLiteConnection("Data Source=" + path))
            {
                db.Open();
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = @"
CREATE TABLE SessionInfo (JobId INTEGER, CreatedAt TEXT, GroupMode TEXT);
CREATE TABLE Media (MediaNumber INTEGER);
CREATE TABLE Patients (PatientKey TEXT, PatientID TEXT, PatientName TEXT, PatientDOB TEXT, MediaNumber INTEGER);
CREATE TABLE Studies (StudyInstanceUID TEXT, PatientKey TEXT, PatientID TEXT, PatientName TEXT, StudyDate TEXT, AccessionNumber TEXT, Modality TEXT);
CREATE TABLE Instances (SOPInstanceUID TEXT, StudyInstanceUID TEXT);
CREATE TABLE MediaInstances (SOPInstanceUID TEXT, MediaNumber INTEGER);
INSERT INTO SessionInfo VALUES (49, '2026-03-05 09:30:00', 'Combine');
INSERT INTO Media VALUES (1), (2), (3);
INSERT INTO Patients VALUES ('K1','P001','DOE^JANE','19700101',1), ('K2','P002','ROE^RICHARD^^','19650505',1), ('K3','P003','POE^EDGAR','19800202',2);
INSERT INTO Studies VALUES ('1.1','K1','P001','DOE^JANE','20241103','A1','CT'), ('1.2','K2','P002','ROE^RICHARD^^','20241104','A2','MR'),
  ('1.3','K3','P003','POE^EDGAR','20241105','A3','CT'), ('1.4','K3','P003','POE^EDGAR','20241201','A4','MR');
INSERT INTO Instances VALUES ('1.1.1','1.1'), ('1.1.2','1.1'), ('1.2.1','1.2'), ('1.3.1','1.3'), ('1.4.1','1.4');
INSERT INTO MediaInstances VALUES ('1.1.1',1), ('1.2.1',1), ('1.1.2',2), ('1.3.1',2), ('1.3.1',3), ('1.4.1',3);";
                    cmd.ExecuteNonQuery();
                }
            }
            return path;
        }

        /// <summary>Runs MeltaFen.Rimage.exe under Mono from a copy of the program with its own
        /// App.config settings; returns what it printed.</summary>
        public string Run(out int exitCode, string host, string workingDirectory, params string[] args)
        {
            var output = new StringBuilder();
            using (Process process = Start(output, host, workingDirectory, "mono", "", args))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output.ToString();
            }
        }

        public Process Start(StringBuilder output, string host, string workingDirectory, string runner, string options, params string[] args)
        {
            string app = Path.Combine(Dir, "app");
            if (!Directory.Exists(app))
            {
                Directory.CreateDirectory(Path.Combine(app, "XML"));
                foreach (string file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".so")))
                { File.Copy(file, Path.Combine(app, Path.GetFileName(file))); }
                foreach (string file in Directory.GetFiles(Path.Combine(Bin, "XML")))
                { File.Copy(file, Path.Combine(app, "XML", Path.GetFileName(file))); }
            }
            var keys = new Dictionary<string, string>
            {
                { "RimageClientId", "cli" }, { "RimageHost", host }, { "RimageQueueRoot", Root },
                { "RimageDataRoot", Root }, { "RimageSdkXmlDirectory", Path.Combine(app, "XML") }
            };
            File.WriteAllText(Path.Combine(app, "MeltaFen.Rimage.exe.config"), "<configuration><configSections>" +
                "<section name=\"dllmap\" type=\"System.Configuration.IgnoreSection, System.Configuration\"/></configSections>" +
                "<dllmap dll=\"kernel32.dll\" target=\"libkernel32.so\"/><appSettings>" +
                string.Concat(keys.Select(k => "<add key=\"" + k.Key + "\" value=\"" + SecurityElement.Escape(k.Value) + "\"/>")) +
                "</appSettings></configuration>");
            // Mono splits the arguments like a shell: single quotes keep backslashes.
            var start = new ProcessStartInfo(runner, options + " " + string.Join(" ", new[] { Path.Combine(app, "MeltaFen.Rimage.exe") }.Concat(args).Select(a => "'" + a + "'")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? app
            };
            var process = new Process { StartInfo = start };
            process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }
    }

    public sealed class NoLog : ILogger
    {
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
    }
}
