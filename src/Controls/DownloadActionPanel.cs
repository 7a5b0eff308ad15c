using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace GalriTo.Controls;

/// <summary>The round action buttons under a download (and a movie's download button).</summary>
internal static class DownloadActionPanel
{
    /// <summary>Round icon button in the theme's circle style; the label is its tooltip.</summary>
    public static UIElement Icon(string glyph, string label, Action onClick, double size)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["CircleIconButtonStyle"],
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Content = new FontIcon { Glyph = glyph, FontSize = size * 0.4 },
        };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }
}
