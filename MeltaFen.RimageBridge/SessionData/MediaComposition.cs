/*
 * Plain data holder returned inside label results: job values set through properties, plus lists
 * of patient pairs and of study UID/modality pairs that start empty.
 */
using System;
using System.Collections.Generic;

namespace MeltaFen.RimageBridge.SessionData
{
    public sealed class MediaComposition
    {
        public int JobId { get; set; }
        public string GroupMode { get; set; }
        public DateTime CreatedAt { get; set; }
        public int MediaNumber { get; set; }
        public int DiscCount { get; set; }
        public List<(string, string)> Patients { get; } = new List<(string, string)>();
        public List<(string StudyInstanceUID, string Modality)> Studies { get; } = new List<(string StudyInstanceUID, string Modality)>();
    }
}
