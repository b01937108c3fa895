using System.Drawing;
using System.Windows;

namespace DcmBurner.App;

/// <summary>The program's icon (Assets/dcmburner.ico), in the size of the system tray.</summary>
internal static class AppIcon
{
    private static Icon? _small;

    public static Icon Small
    {
        get
        {
            if (_small is null)
            {
                using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/dcmburner.ico")).Stream;
                _small = new Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
            }
            return _small;
        }
    }
}
