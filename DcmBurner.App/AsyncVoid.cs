using System.Windows;

namespace DcmBurner.App;

/// <summary>
/// Work started from an event handler: what it throws is logged and shown in the window,
/// instead of being lost or ending the program.
/// </summary>
internal static class AsyncVoid
{
    public static async Task Run(Func<Task> work, Window owner)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            StartupLog.Write("a task of the window failed", ex);
            MessageBox.Show(owner, ex.Message, "DCMburner", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
