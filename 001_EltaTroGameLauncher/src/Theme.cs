using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EltaTro.GameLauncher;

/// <summary>
/// Dark and light palettes. <see cref="Init"/> is called once at launch; <see cref="Apply"/>
/// writes the theme's brushes and logo into the application resources.
/// </summary>
public static class Theme
{
    // Resource keys with their dark and light colors.
    private static readonly (string Key, string Dark, string Light)[] Tokens =
    {
        ("Bg",    "#0C0D0F", "#F3F4F6"),
        ("S1",    "#131416", "#FFFFFF"),
        ("S2",    "#1A1B1E", "#F7F8FA"),
        ("Ln",    "#12FFFFFF", "#E3E6EB"),
        ("Ln2",   "#24FFFFFF", "#D2D7DE"),
        ("Tx",    "#ECEEF1", "#141820"),
        ("Mu",    "#8A929E", "#666E7B"),
        ("Mu2",   "#626A76", "#9AA1AD"),
        ("Chip",  "#0FFFFFFF", "#EEF0F3"),
        ("Ok",    "#34C37A", "#1F9D55"),
        ("Warn",  "#F0A43A", "#D97706"),
        ("Gold",  "#E0B64A", "#B7891B"),
    };

    /// <summary>
    /// Throws for a string that is not a valid colour, so every entry in Tokens must parse.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static void Init(string theme) => Apply(theme);

    public static void Apply(string theme)
    {
        // Any value other than "light", null included, selects the dark palette.
        bool light = theme == "light";
        var r = Application.Current.Resources;

        foreach (var (key, dark, lt) in Tokens)
        {
            // Frozen brush per key.
            var b = new SolidColorBrush(C(light ? lt : dark));
            // Frozen brushes cannot change and can be used off the UI thread; Apply replaces them
            // instead of mutating them.
            b.Freeze();
            // Swapping the resource value updates DynamicResource users; StaticResource users keep
            // the earlier brush.
            r[key] = b;
        }

        // Logo variant for the theme.
        var logo = new BitmapImage(new Uri("pack://application:,,,/Assets/"
                                           + (light ? "logo_rcx_graphite.png" : "logo_rcx.png")));
        // Freezing makes the logo read-only, so the shared instance cannot be changed through any
        // of its users.
        logo.Freeze();
        r["LogoImg"] = logo;
        // The logo subtitle is shown with the dark theme only.
        r["LogoSub"] = light ? Visibility.Hidden : Visibility.Visible;
    }
}
