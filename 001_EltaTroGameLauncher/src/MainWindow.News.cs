/*
 * Builds the news views of the main window: a hero carousel, a news hub with category tabs, and an
 * article page. ShowSlide redraws the hero panel for the current _slide, fading a new picture over
 * the old one and adding a caption and clickable progress bars. BuildNews lays out a header, a tab
 * row and a scrolling card grid; its local Fill rebuilds the cards whenever a tab sets _newsCat.
 * Cards and the hero button open an article through Go("art", index), and BuildArticle looks that
 * index up in AllNews again. Indices are positions in AllNews(), so every view relies on the same
 * list order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EltaTro.GameLauncher;

// Hero carousel + News hub + article.
public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the hero for _slide and does nothing while _hero is null. The picture and overlay
    /// are added even with an empty news list; the caption and bars are not.
    /// </summary>
    void ShowSlide()
    {
        if (_hero == null) return;
        var list = AllNews();
        // keep only the previous picture
        foreach (var c in _hero.Children.OfType<UIElement>()
                 .Where(c => !(c is Rectangle r && r.Tag as string == "pic")).ToList())
            _hero.Children.Remove(c);
        // New slide fades in over the old. The old pictures are dropped on
        // Completed, when the new slide has fully covered them.
        var old = _hero.Children.OfType<UIElement>().ToList();

        // The brush is built at 800x512 for the slide number.
        var pic = new Rectangle { Fill = NewsBrush(_slide, 800, 512), Tag = "pic" };
        RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.Fant); // downscale crisply
        KenBurns(pic);
        // Opacity starts at 0 and the animation has no From, so it runs from 0 to 1 over half a
        // second.
        pic.Opacity = 0;
        var fade = new DoubleAnimation(1, TimeSpan.FromSeconds(.5));
        fade.Completed += (_, _) =>
        {
            // The null-conditional skips removal if _hero has been cleared before the fade ends.
            foreach (var c in old) _hero?.Children.Remove(c);
        };
        // Later children draw on top, so the new picture covers the old one and the scrim added
        // next sits above both.
        _hero.Children.Add(pic);

        // separate dark overlay
        var scrim = new Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 1), EndPoint = new Point(0, 0),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(224, 6, 8, 12), 0),
                    new GradientStop(Color.FromArgb(0, 6, 8, 12), .55),
                },
            },
        };
        // The gradient runs from the bottom edge (alpha 224) to fully transparent at 55% of the
        // height, darkening only the lower part where the caption sits.
        _hero.Children.Add(scrim);
        pic.BeginAnimation(OpacityProperty, fade);

        // With no news the hero shows only the picture and the overlay.
        if (list.Count == 0) return;
        // The index is clamped to the list, e.g. _slide 4 with 3 items gives item 2; idx keeps the
        // same value for the click handler.
        var n = list[Math.Min(_slide, list.Count - 1)];
        var idx = Math.Min(_slide, list.Count - 1);
        var copy = new StackPanel
        {
            Width = 560, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(36, 0, 0, 34),
        };
        copy.Children.Add(new SpacedText { Text = L(TagName(n.Tag)) + " · " + n.Date, FontSize = 11, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Left });
        copy.Children.Add(new TextBlock { Text = n.Title, FontSize = 30, FontWeight = FontWeights.Medium, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        // The summary is capped at 42 units high, and overflow is cut with an ellipsis.
        copy.Children.Add(new TextBlock { Text = n.Text, FontSize = 14, Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)), TextWrapping = TextWrapping.Wrap, MaxHeight = 42, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) });
        var rw = new Button { Style = (Style)FindResource("Link"), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var plate = new Border { Height = 36, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), BorderBrush = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), BorderThickness = new Thickness(1) };
        // Hover raises the plate's white alpha from 31 to 56, and leaving restores it.
        plate.MouseEnter += (_, _) => plate.Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255));
        plate.MouseLeave += (_, _) => plate.Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
        plate.Child = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            new TextBlock { Text = L("อ่านรายละเอียด"), FontSize = 13, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
            new Icon { Data = (Geometry)FindResource("i-arrow"), Width = 15, Height = 15, Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
        } };
        rw.Content = plate;
        rw.Click += (_, _) => Go("art", idx);
        copy.Children.Add(rw);
        // text reveal: a short fade-in
        copy.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.5)));
        _hero.Children.Add(copy);

        // At most three progress bars are drawn, and none when there are fewer than two items.
        var show = Math.Min(3, list.Count);
        if (show < 2) return;
        var prog = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 30, 34) };
        for (var p = 0; p < show; p++)
        {
            var k = p;
            // Bars before the current slide are full at 36, the current one grows from 0 to 36
            // over six seconds, and later ones stay empty. For example, with _slide 1, bar 0 is
            // full, bar 1 grows and bar 2 is empty. With _slide 3 or more, all three are full and
            // none animate.
            var fill = new Border { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2), Width = p < _slide ? 36 : 0 };
            if (p == _slide) fill.BeginAnimation(WidthProperty, new DoubleAnimation(0, 36, TimeSpan.FromSeconds(6)));
            // The 13-unit height minus 5 units of padding top and bottom leaves a 3-unit visible
            // track, while the transparent background keeps the whole 13 units clickable.
            var bar = new Border { Width = 36, Height = 13, Padding = new Thickness(0, 5, 0, 5), Margin = new Thickness(8, 0, 0, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = new Border { Background = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), CornerRadius = new CornerRadius(2), Child = fill } };
            // k is a per-iteration copy, so each bar jumps to its own slide; Stop followed by
            // Start restarts _heroTimer after the manual jump.
            bar.MouseLeftButtonUp += (_, _) => { _slide = k; ShowSlide(); _heroTimer?.Stop(); _heroTimer?.Start(); };
            prog.Children.Add(bar);
        }
        _hero.Children.Add(prog);
    }

    /// <summary>
    /// Builds a row of localized radio-button tabs, preselects chosen, and calls pick with a tab's
    /// index when it becomes checked; top sets the row's top margin.
    /// </summary>
    Border TabsLine(string[] names, int chosen, Action<int> pick, double top)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh GUID group name makes each tab row its own exclusive group, so checking a tab
        // never unchecks radio buttons elsewhere in the window.
        var group = Guid.NewGuid().ToString("N");
        for (var i = 0; i < names.Length; i++)
        {
            var k = i;
            // IsChecked is set before the Checked handler is attached, so the initial selection
            // does not call pick.
            var rb = new RadioButton { Style = (Style)FindResource("Tab"), Content = L(names[i]), GroupName = group, IsChecked = i == chosen };
            rb.Checked += (_, _) => pick(k);
            row.Children.Add(rb);
        }
        var line = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, top, 0, 0), Child = row,
        };
        // A resource reference makes the underline follow later changes to "Ln", unlike a one-time
        // FindResource.
        line.SetResourceReference(Border.BorderBrushProperty, "Ln");
        return line;
    }

    UIElement BuildNews()
    {
        // Three rows: the header and tabs size to their content, and the scroll area takes the
        // rest.
        var grid = new Grid { Margin = new Thickness(48, 28, 48, 0) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(Rise(Header("ข่าวสาร", "ประกาศ อัปเดต และกิจกรรมล่าสุดจากทีมงาน"), 0));

        // The negative right margin moves the scroll bar out into the page margin.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 20, -12, 0), Focusable = false };
        // Rebuilds the whole card panel from a fresh AllNews() on each call.
        void Fill()
        {
            var list = AllNews();
            // An out-of-range category falls back to 0, which shows every item.
            if (_newsCat >= Cats.Length) _newsCat = 0;
            // Each item is paired with its position in the full list before filtering, so a card
            // still opens the right article when only one category is shown.
            var shown = list.Select((n, i) => new { n, i })
                .Where(x => _newsCat == 0 || TagName(x.n.Tag) == Cats[_newsCat]).ToList();
            var wrap = new WrapPanel();
            foreach (var x in shown)
                wrap.Children.Add(NewsCard(x.n, x.i));
            // trailing link card
            var more = new Button
            {
                Width = 379 - (379 - 360) / 2, Height = 170,
                Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
                Foreground = new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 24, 20),
            };
            // The link card above is 379 - (379 - 360) / 2 wide, which is 379 - 9 = 370 with
            // integer division.
            more.Content = new StackPanel { Width = 135, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new Icon { Data = (Geometry)FindResource("i-arrow"), Width = 24, Height = 24, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)), RenderTransform = new RotateTransform(-45, 12, 12) },
                new TextBlock { Text = L("ดูทั้งหมด"), FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = L("รวมข่าวทุกหมวดหมู่") + " (" + shown.Count + ")", FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) },
            } };
            more.Click += (_, _) => Go("news", 0);
            wrap.Children.Add(more);
            // Replacing the content discards the previous cards.
            scroll.Content = wrap;
        }
        // Tab row sits below the header so its 1px border doesn't collide with it.
        var tabs = Rise(TabsLine(Cats, _newsCat, c => { _newsCat = c; Fill(); }, 18), .04);
        // Picking a tab sets _newsCat and calls Fill, which rebuilds only the cards; the tab row
        // itself stays in place.
        Grid.SetRow(tabs, 1);
        grid.Children.Add(tabs);
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);
        // Fills the grid once for the category already in _newsCat.
        Fill();
        return grid;
    }

    /// <summary>
    /// index is the item's position in AllNews() and selects both the picture and the article
    /// opened on click.
    /// </summary>
    StackPanel NewsCard(LauncherCore.NewsItem n, int index)
    {
        var pic = new Rectangle
        {
            Fill = NewsBrush(index, 379, 120),
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.Fant); // downscale crisply
        var h = new Border
        {
            Height = 120, ClipToBounds = true, Child = pic,
        };
        // The border clips the picture to rounded corners, so the hover zoom below never spills
        // outside the card image.
        RoundClip(h, 8);
        var card = new StackPanel
        {
            Margin = new Thickness(0, 0, 24, 20), Cursor = Cursors.Hand,
            Background = Brushes.Transparent,   // hit-testable everywhere, so a click never falls through to the card behind
        };
        card.Children.Add(h);
        var cap = Cap(L(TagName(n.Tag)) + " · " + n.Date, 10, "Mu");
        cap.Margin = new Thickness(0, 12, 0, 0);
        card.Children.Add(cap);
        card.Children.Add(new TextBlock { Text = n.Title, FontSize = 16, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
        card.Children.Add(Txt(n.Text, 13, "Mu", false, 4, false));
        card.MouseEnter += (_, _) =>
        {
            // Hover zooms the picture 4.5% from its centre over one second; leaving scales it back
            // over 0.4 seconds.
            pic.BeginAnimation(OpacityProperty, new DoubleAnimation(1 - 1.0 / 256, TimeSpan.FromSeconds(.4)));
            ((ScaleTransform)pic.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.045, TimeSpan.FromSeconds(1)));
            ((ScaleTransform)pic.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.045, TimeSpan.FromSeconds(1)));
        };
        card.MouseLeave += (_, _) =>
        {
            pic.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(.4)));
            ((ScaleTransform)pic.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(.4)));
            ((ScaleTransform)pic.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(.4)));
        };
        // Clicking anywhere on the card opens the article at index.
        card.MouseLeftButtonUp += (_, _) => Go("art", index);
        return card;
    }

    /// <summary>
    /// An index past the end of the list returns the news hub instead of an article.
    /// </summary>
    UIElement BuildArticle(int index)
    {
        var list = AllNews();
        if (index >= list.Count) return BuildNews();
        var item = list[index];
        var grid = new Grid { Margin = new Thickness(48, 24, 48, 0) };
        // The article takes a fixed 780-unit column, 40 units form a gap, and the sidebar gets the
        // remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(780) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var body = new StackPanel { Margin = new Thickness(0, 0, 12, 24) };
        var back = Btn2("กลับ", () => Go("news", 0), "i-back", false);
        back.Height = 30; back.Padding = new Thickness(10, 0, 10, 0);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        var meta = Cap(L(TagName(item.Tag)) + " · " + item.Date, 11, "Mu");
        meta.Margin = new Thickness(0, 18, 0, 0);
        var title = new TextBlock { Text = item.Title, FontSize = 28, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(Rise(back, 0));
        body.Children.Add(Rise(meta, 0));
        body.Children.Add(Rise(title, 0));
        // The banner is a rounded border painted with the item's brush at 768x240.
        var img = new Border
        {
            Height = 240, Margin = new Thickness(0, 16, 0, 0), CornerRadius = new CornerRadius(10),
            Background = NewsBrush(index, 768, 240),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
        body.Children.Add(Rise(img, .05));
        var text = new TextBlock { Text = item.Text, FontSize = 14, LineHeight = 24, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0) };
        body.Children.Add(Rise(text, .1));
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body, Focusable = false };
        grid.Children.Add(scroll);
        var side = new StackPanel();
        side.Children.Add(Cap(L("ข่าวอื่น"), 11, "Mu"));
        // n counts the items added and i walks the list, so the sidebar holds up to five other
        // items and never the current one.
        for (int n = 0, i = 0; i < list.Count && n < 5; i++)
            if (i != index)
            {
                side.Children.Add(NewsLine(list[i], i, 14));
                n++;
            }
        Rise(side, .08);
        // The sidebar goes in the third column, next to the scrolling article body in the first.
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);
        return grid;
    }
}
