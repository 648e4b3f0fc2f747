/*
 * Lays out `Text` one text element at a time, because WPF has no letter-spacing property. Each
 * element gets its own `FormattedText`, and each advance is the element's width plus `Spacing` em.
 * `MeasureOverride` and `OnRender` enumerate `Letters()` with the same advance formula, so the
 * reported size matches the drawn width.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EltaTro.GameLauncher;

/// <summary>
/// Text with per-character letter-spacing. WPF has no letter-spacing property, so this measures
/// each text element with its own FormattedText and spaces them by our own advances; because it
/// owns the measure/render pair, the control's width matches the spaced copy exactly.
/// </summary>
public sealed class SpacedText : Control
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SpacedText),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    /// <summary>Extra advance per character in em.</summary>
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(SpacedText),
            new FrameworkPropertyMetadata(0.14,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    static SpacedText()
    {
        FocusableProperty.OverrideMetadata(typeof(SpacedText), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(SpacedText), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// This builds a fresh `FormattedText` for each element on every enumeration, using the current
    /// font, brush and DPI scale. A null `Text` counts as empty and yields nothing.
    /// </summary>
    private IEnumerable<FormattedText> Letters()
    {
        var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Enumerating text elements keeps a surrogate pair, or a base character with its combining
        // marks, together as one unit, so spacing is never inserted inside a cluster.
        var e = StringInfo.GetTextElementEnumerator(Text ?? "");
        while (e.MoveNext())
            yield return new FormattedText(e.GetTextElement(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, FontSize, Foreground, dip);
    }

    protected override Size MeasureOverride(Size available)
    {
        double w = 0, h = 0;
        foreach (var t in Letters())
        {
            // The gap is added after the last element too. For example, at `FontSize` 14 and
            // `Spacing` 0.14 the gap is 1.96, so three glyphs 8 wide give 29.88, rounded up to 30.
            w += t.WidthIncludingTrailingWhitespace + Spacing * FontSize;
            h = System.Math.Max(h, t.Height);
        }
        // The height floor reserves a line even for empty text: `FontSize` 14 gives 18.2, rounded
        // up to 19, with a width of 0.
        return new Size(System.Math.Ceiling(w), System.Math.Ceiling(System.Math.Max(h, FontSize * 1.3)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double x = 0;
        foreach (var t in Letters())
        {
            dc.DrawText(t, new Point(x, 0));
            // This must stay identical to the advance in `MeasureOverride`, or the drawn text
            // overruns or falls short of the measured width.
            x += t.WidthIncludingTrailingWhitespace + Spacing * FontSize;
        }
    }
}
