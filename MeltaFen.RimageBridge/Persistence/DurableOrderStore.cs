using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using MeltaFen.RimageBridge.Queue;

namespace MeltaFen.RimageBridge.Persistence
{
    /// <summary>
    /// The <c>{jobId}.json</c> record persisted for a submitted job.
    /// </summary>
    [DataContract]
    public sealed class DurableJobRecord
    {
        /// <summary>
        /// Every property is a DataMember, so a renamed property reads as null from records written
        /// before the rename.
        /// </summary>
        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string ImageOrderId { get; set; }
        [DataMember]
        public string ImageOrderState { get; set; }
        // The image file the production order burns.
        [DataMember]
        public string OutputImagePath { get; set; }
        [DataMember]
        public string ProductionOrderId { get; set; }
        [DataMember]
        public string ProductionOrderState { get; set; }
        [DataMember]
        public string ProductionMediaType { get; set; }
        [DataMember]
        public int ProductionCopies { get; set; }
        // UTC, "yyyy-MM-dd HH:mm:ss", no trailing Z.
        [DataMember]
        public string SubmittedAtUtc { get; set; }
        [DataMember]
        public string UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Disk persistence of every order record, one JSON file per job in the
    /// store directory; reloads all records at startup.
    /// </summary>
    public sealed class DurableOrderStore
    {
        /// <summary>
        /// Records are stored flat in this folder, and LoadAll treats every *.json file here as a
        /// record.
        /// </summary>
        private readonly string _directory;   // the DurableOrders dir itself
        private readonly object _sync = new object();

        public DurableOrderStore(string directory)
        {
            _directory = directory;
            Directory.CreateDirectory(_directory);
        }

        private string PathFor(string jobId) =>
            Path.Combine(_directory, jobId + ".json");

        /// <summary>
        /// Writes the record to its JSON file, replacing any previous content.
        /// </summary>
        public void Save(DurableJobRecord record)
        {
            // The record is written under a temp name and renamed into place, so a crash mid-write
            // leaves the earlier record whole.
            lock (_sync)
            {
                // The jobId becomes the file name as is; saving the same id twice overwrites the
                // earlier record.
                var path = PathFor(record.JobId);
                var ser = new DataContractJsonSerializer(typeof(DurableJobRecord));
                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, record);
                    AtomicFileIO.WriteAtomic(path, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
        }

        /// <summary>Loads one record; null when absent.</summary>
        public DurableJobRecord Load(string jobId)
        {
            var path = PathFor(jobId);
            if (!File.Exists(path)) return null;
            return LoadFile(path);
        }

        private DurableJobRecord LoadFile(string path)
        {
            lock (_sync)
            {
                var ser = new DataContractJsonSerializer(typeof(DurableJobRecord));
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    return (DurableJobRecord)ser.ReadObject(fs);
            }
        }

        /// <summary>
        /// Startup reload: every record in the store. Unreadable records are
        /// skipped.
        /// </summary>
        public IReadOnlyList<DurableJobRecord> LoadAll()
        {
            var list = new List<DurableJobRecord>();
            // The file list is taken once; a record saved during the loop may be left out.
            foreach (var file in Directory.GetFiles(_directory, "*.json"))
            {
                // A corrupt or partly written file throws here and is dropped without a log entry,
                // so that job is not reloaded.
                try { list.Add(LoadFile(file)); }
                catch (Exception) { /* skipped */ }
            }
            return list;
        }

        /// <summary>UTC stamp in the native api's convention.</summary>
        public static string UtcNowStamp()
        {
            // For example, "2024-03-05 14:07:09"; the value carries no zone marker, so readers
            // must treat it as UTC.
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
