/*
 * Pairs a MediaComposition with label fields and warnings; both collections start empty and cannot
 * be replaced.
 */
using System.Collections.Generic;

namespace MeltaFen.RimageBridge.SessionData
{
    public sealed class MultiPatientLabelResult
    {
        public MediaComposition Composition { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public List<string> Warnings { get; } = new List<string>();
    }
}
