using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DcmBurner.App;

/// <summary>A mark in the status bar that shows while images come in.</summary>
internal sealed class ReceivingIndicator : TextBlock
{
    public ReceivingIndicator()
    {
        Text = "Receiving images";
        Foreground = Brushes.ForestGreen;
        FontWeight = FontWeights.SemiBold;
        Visibility = Visibility.Collapsed;
    }

    public bool Active
    {
        get => Visibility == Visibility.Visible;
        set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }
}
