/*
 * Reports whether the given id matches, after trimming and ignoring case, any whole line of
 * local-reset-retired.txt under root; no file means false.
 */
using System;
using System.IO;

namespace MeltaFen.Runtime {
public static class LocalResetExclusions
{
    public static bool Contains(string root, string id)
    {
        string path = Path.Combine(root, "local-reset-retired.txt");
        if (!File.Exists(path)) return false;
        foreach (string line in File.ReadAllLines(path))
            if (string.Equals(line.Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
}
