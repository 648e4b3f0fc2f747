/*
 * Draws the `Data` geometry in `OnRender`, filled when `Solid` is set and stroked otherwise, both
 * in the inherited `Foreground`. The geometry is scaled uniformly from its `Box` viewbox to the
 * control's actual width. All three properties are `AffectsRender`, so changing any of them
 * redraws the icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EltaTro.GameLauncher;

/// <summary>
/// Draws an icon geometry, stroked or solid, scaled from its <see cref="Box"/> to the
/// control's width.
/// </summary>
public sealed class Icon : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }

    public static readonly DependencyProperty SolidProperty =
        DependencyProperty.Register(nameof(Solid), typeof(bool), typeof(Icon),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public bool Solid { get => (bool)GetValue(SolidProperty); set => SetValue(SolidProperty, value); }

    /// <summary>Side of the square viewbox the Data was authored in.</summary>
    public static readonly DependencyProperty BoxProperty =
        DependencyProperty.Register(nameof(Box), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(18.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double Box { get => (double)GetValue(BoxProperty); set => SetValue(BoxProperty, value); }

    static Icon()
    {
        FocusableProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
        // Making `Foreground` inherit and affect render lets the icon take the parent's text color
        // and redraw whenever that color changes.
        ForegroundProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));
    }

    /// <summary>
    /// The available size is ignored. An unset `Width` or `Height` (NaN) becomes 18, the same as
    /// the default `Box`, so an unsized icon draws at 1:1.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new Size(double.IsNaN(Width) ? 18 : Width, double.IsNaN(Height) ? 18 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        if (Data is null) return;
        // Only the width sets the factor, so a control that is not square still scales by width.
        // For example, `ActualWidth` 24 with `Box` 18 gives k ≈ 1.333.
        double k = ActualWidth / Box;
        // The scale also thickens the stroke: at k 1.333, the 1.5 pen draws 2 units wide.
        dc.PushTransform(new ScaleTransform(k, k));
        if (Solid)
            dc.DrawGeometry(Foreground, null, Data);
        else
            // 1.5 stroke with round caps and joins.
            dc.DrawGeometry(null,
                new Pen(Foreground, 1.5)
                    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                      LineJoin = PenLineJoin.Round },
                Data);
        // `Pop` removes the pushed scale so nothing drawn later inherits it.
        dc.Pop();
    }
}
