using System.Windows;
using System.Windows.Controls;

namespace DcmBurner.App;

/// <summary>Asks what the close button does: hide in the system tray or exit.</summary>
internal sealed class CloseChoiceWindow : Window
{
    private readonly CheckBox _remember = new() { Content = "Remember my choice (Settings > Additional)", Margin = new Thickness(0, 12, 0, 0) };

    /// <summary>"tray" or "exit".</summary>
    public string Choice { get; private set; } = "";
    public bool Remember => _remember.IsChecked == true;

    public CloseChoiceWindow()
    {
        Theme.Attach(this);
        Title = "Close DCMburner";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var tray = new Button { Content = "Hide in the system tray", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        var exit = new Button { Content = "Exit DCMburner", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
        tray.Click += (_, _) => Choose("tray");
        exit.Click += (_, _) => Choose("exit");

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            MaxWidth = 460,
            Children =
            {
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "In the system tray DCMburner keeps running and receiving images. Exit stops it: no images are received until it is started again."
                },
                _remember,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0), Children = { tray, exit, cancel } }
            }
        };
    }

    private void Choose(string choice)
    {
        Choice = choice;
        DialogResult = true;
    }
}
