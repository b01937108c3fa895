/*
 * Starts the application from the command line in one of two ways. An import run processes one
 * folder and ends with an exit code. Otherwise the runtime starts and keeps running until Ctrl+C,
 * process exit or the web host stopping.
 */
using System.Text;
using DcmBurner.Core.Config;
using DcmBurner.Core.Storage;
using DcmBurner.Dicom.Import;
using DcmBurner.Host;
using DcmBurner.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

// --- Headless mode: DCMburner.Host.exe --data <folder> --import <folder/media> [--delete] ---
return await Run(args);

static async Task<int> Run(string[] args)
{
    // Relative paths then resolve against the executable's folder rather than the folder the
    // process was launched from.
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    Console.OutputEncoding = Encoding.UTF8;

    var paths = new AppPaths(Arg(args, "--data"));
    Console.WriteLine("Data folder: " + paths.Root);

    // A --url argument takes precedence over the listen URL stored in the settings file.
    await using var runtime = new DcmBurnerRuntime(new RuntimeOptions
    {
        Paths = paths,
        WebUrl = Arg(args, "--url") ?? AppSettings.Load(paths.SettingsFile).WebListenUrl,
        Log = Console.WriteLine,
        ConfigureWeb = b => b.Host.UseWindowsService(o => o.ServiceName = "DCMburner"),
    });

    Console.WriteLine($"License: {runtime.License.Status}" +
                      (runtime.License.Serial == null ? "" : $" ({runtime.License.Serial})"));

    var import = Arg(args, "--import");
    if (import != null)
    {
        // Import mode returns before StartAsync; it prints a summary and returns 1 if any file
        // failed, otherwise 0.
        var report = await runtime.Importer.ImportAsync(import, new ImportOptions
        {
            DeleteImported = args.Contains("--delete"),
            SourceAe = "IMPORT",
        }, new Progress<ImportProgress>(p =>
        {
            if (p.Done % 100 == 0 || p.Done == p.Total) Console.WriteLine($"  {p.Done} / {p.Total}");
        }));
        Console.WriteLine($"Imported {report.Imported}, already known {report.Duplicates}, not DICOM {report.NotDicom}, DICOMDIR {report.DicomDirs}, failed {report.Failed}.");
        foreach (var f in report.Failures.Take(20))
            Console.WriteLine("  FAILED " + f.File + ": " + f.Reason);
        return report.Failed == 0 ? 0 : 1;
    }

    // Seeding runs before StartAsync, so the demo studies are already stored when the services
    // come up.
    if (args.Contains("--seed-demo")) await DemoData.SeedAsync(paths, runtime.Ingest);

    await runtime.StartAsync();

    var stop = new TaskCompletionSource();
    // Cancelling the event keeps Ctrl+C from ending the process at once, so the await using block
    // can dispose the runtime; TrySetResult tolerates both handlers firing.
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
    AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
    await Task.WhenAny(stop.Task, runtime.WebStopped);
    return 0;
}

static string? Arg(string[] args, string name)
{
    var i = Array.IndexOf(args, name);
    // Returns the argument after the flag, or null when the flag is absent or last. For example,
    // with --data store --import, --data gives store and --import gives null.
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}
