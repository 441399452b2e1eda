// Stand-in for FluentAvaloniaUI's FluentAvaloniaTheme: that package is served only for Avalonia 12.
// It hands the work on to Avalonia's own FluentTheme and puts the custom accent colour into the
// accent resources the Fluent controls read.
using System;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace FluentAvalonia.Styling;

public class FluentAvaloniaTheme : FluentTheme
{
    private Color? _customAccentColor;

    public Color? CustomAccentColor
    {
        get => _customAccentColor;
        set
        {
            _customAccentColor = value;
            if (value is not { } accent)
                return;
            Resources["SystemAccentColor"] = accent;
            for (var step = 1; step <= 3; step++)
            {
                Resources[$"SystemAccentColorLight{step}"] = Shade(accent, 0.15 * step);
                Resources[$"SystemAccentColorDark{step}"] = Shade(accent, -0.15 * step);
            }
        }
    }

    // Only Windows has a system font to prefer; elsewhere the app's own font stays.
    public bool UseSystemFontOnWindows { get; set; }

    private static Color Shade(Color color, double amount)
    {
        byte Channel(byte c) => (byte)Math.Clamp(amount > 0 ? c + (255 - c) * amount : c * (1 + amount), 0, 255);
        return Color.FromArgb(color.A, Channel(color.R), Channel(color.G), Channel(color.B));
    }
}
