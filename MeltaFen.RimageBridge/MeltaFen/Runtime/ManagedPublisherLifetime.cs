/*
 * Links this process to an owner: the command line carries a named event and the owner's process
 * id, and the code watches both. Extract checks those two flag/value pairs, opens the handles and
 * removes the pairs from args. VerifyManifest compares an optional SHA-256 digest argument with a
 * file's hash and removes that pair too. StopRequested reports whether the event fired or the
 * owner process ended, and Dispose closes both handles.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace MeltaFen.Runtime {
internal sealed class ManagedPublisherLifetime : IDisposable
{
    private readonly EventWaitHandle stop, owner;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    private ManagedPublisherLifetime(string name, int pid)
    {
        stop = EventWaitHandle.OpenExisting(name);
        IntPtr handle = OpenProcess(0x00100000, false, pid);
        // The event is disposed here because a throwing constructor returns no object, so Dispose
        // would never run for it.
        if (handle == IntPtr.Zero) { stop.Dispose(); throw new InvalidOperationException("Owner process unavailable"); }
        owner = new EventWaitHandle(false, EventResetMode.ManualReset);
        // The raw process handle becomes the wait handle. The true flag gives it ownership, so
        // Dispose closes it.
        owner.SafeWaitHandle = new SafeWaitHandle(handle, true);
    }

    internal static ManagedPublisherLifetime Extract(ref string[] args)
    {
        int stopIndex = Array.IndexOf(args, "--managed-stop");
        int pidIndex = Array.IndexOf(args, "--owner-pid");
        if (stopIndex < 0 && pidIndex < 0) return null;
        int pid;
        // Each flag must appear exactly once and be followed by a value. The pid must be a
        // positive integer. Supplying only one of the two flags is rejected.
        if (stopIndex < 0 || pidIndex < 0 || stopIndex + 1 >= args.Length || pidIndex + 1 >= args.Length
            || Array.LastIndexOf(args, "--managed-stop") != stopIndex || Array.LastIndexOf(args, "--owner-pid") != pidIndex
            || !int.TryParse(args[pidIndex + 1], out pid) || pid <= 0)
            throw new ArgumentException("Invalid publisher owner arguments");
        var lifetime = new ManagedPublisherLifetime(args[stopIndex + 1], pid);
        // Both pairs are stripped so later argument parsing never sees them.
        args = args.Where((_, index) => index != stopIndex && index != stopIndex + 1 && index != pidIndex && index != pidIndex + 1).ToArray();
        return lifetime;
    }

    internal static void VerifyManifest(ref string[] args, string file)
    {
        int i = Array.IndexOf(args, "--paths-sha256");
        if (i < 0) return;
        if (i + 1 >= args.Length || Array.LastIndexOf(args, "--paths-sha256") != i) throw new ArgumentException("Invalid manifest digest argument");
        // The hash is turned into hex without dashes and compared ignoring case, so upper- or
        // lowercase digests both match.
        using (var sha = SHA256.Create())
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", ""), args[i+1], StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Child runtime manifest differs from parent");
        args = args.Where((_, index) => index != i && index != i + 1).ToArray();
    }

    internal bool StopRequested(int milliseconds) { return WaitHandle.WaitAny(new WaitHandle[] { stop, owner }, milliseconds) != WaitHandle.WaitTimeout; }
    public void Dispose() { owner.Dispose(); stop.Dispose(); }
}
}
