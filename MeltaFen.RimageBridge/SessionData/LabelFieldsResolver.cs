/*
 * Derives label fields from a job's session.db when the request carries none. Resolve returns null
 * if the request already has fields or names no database. It throws if the named file is missing
 * or the label mode is neither MultiPatient nor SinglePatient; otherwise it calls the matching
 * builder. Each builder result is cross-checked: a declared SourceJobId must equal the session
 * JobId exactly, while a differing MediaCount only adds a warning. Reconciliation warnings are
 * listed ahead of the builder's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MeltaFen.RimageBridge.Queue;

namespace MeltaFen.RimageBridge.SessionData
{
    public sealed class LabelFieldsResolution
    {
        public List<string> Warnings { get; } = new List<string>();
        public Dictionary<string, string> Fields { get; set; }
    }

    public static class LabelFieldsResolver
    {
        public static LabelFieldsResolution Resolve(JobRequest request, string effectiveLabelMode)
        {
            // Fields already present take precedence. A null result means nothing was derived.
            if (request.LabelFields != null && request.LabelFields.Count > 0)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(request.SessionDatabasePath))
            {
                return null;
            }
            if (!File.Exists(request.SessionDatabasePath))
            {
                throw new InvalidOperationException(
                    "SessionDatabasePath does not exist: " + request.SessionDatabasePath);
            }

            var resolution = new LabelFieldsResolution();
            // Mode names match exactly and case-sensitively, so "multipatient" falls to the
            // default and throws.
            switch (effectiveLabelMode)
            {
                case "MultiPatient":
                    {
                        MultiPatientLabelResult label = MultiPatientLabelFieldsBuilder.Build(
                            request.SessionDatabasePath, request.MediaNumber, institutionNameOverride: null);
                        // A mismatch throws before any fields are assigned, so no partial
                        // resolution is returned.
                        ReconcileSourceJobId(request, label.Composition.JobId);
                        ReconcileMediaCount(request, label.Composition.DiscCount, resolution.Warnings);
                        resolution.Fields = label.Fields;
                        resolution.Warnings.AddRange(label.Warnings);
                        return resolution;
                    }
                case "SinglePatient":
                    {
                        SinglePatientLabelResult label = SinglePatientLabelFieldsBuilder.Build(
                            request.SessionDatabasePath, request.MediaNumber);
                        ReconcileSourceJobId(request, label.Composition.JobId);
                        ReconcileMediaCount(request, label.Composition.DiscCount, resolution.Warnings);
                        resolution.Fields = label.Fields;
                        resolution.Warnings.AddRange(label.Warnings);
                        return resolution;
                    }
                default:
                    throw new InvalidOperationException(
                        "Cannot derive LabelFields from session.db for LabelMode '" + effectiveLabelMode + "'.");
            }
        }

        private static void ReconcileSourceJobId(JobRequest request, int sessionJobId)
        {
            if (string.IsNullOrWhiteSpace(request.SourceJobId))
            {
                return;
            }
            // Invariant formatting plus ordinal comparison means session job 49 matches "49" but
            // not "049" or " 49".
            string sessionSourceJobId = sessionJobId.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(request.SourceJobId, sessionSourceJobId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "SourceJobId mismatch: request declares SourceJobId='" + request.SourceJobId + "', "
                    + "session.db is JobId=" + sessionSourceJobId + ".");
            }
        }

        private static void ReconcileMediaCount(JobRequest request, int sessionDiscCount, List<string> warnings)
        {
            // A MediaCount of zero or below counts as undeclared. For example, a request declaring
            // 3 against a session count of 2 adds a warning, and the session's count still drives
            // the fields.
            if (request.MediaCount > 0 && request.MediaCount != sessionDiscCount)
            {
                warnings.Add(string.Format(
                    "MediaCount cross-check: request declares MediaCount={0}, session.db has {1} ",
                    request.MediaCount, sessionDiscCount)
                    + "medium/media - derived fields used session.db's own count.");
            }
        }
    }
}
