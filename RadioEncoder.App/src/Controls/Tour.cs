/*
 * Runs a step-by-step overlay tour: Start scans the root's visual tree for elements tagged with
 * the Tour.Anchor attached property, builds a popup canvas sized to the root, and renders the
 * current step. Each render outlines the anchored element, fills the card with the step's title
 * and body, and redraws the progress dots. Back and Next move the shared index and render again,
 * and Next on the last step ends the tour. Stop detaches the resize handler and closes the popup,
 * and Finish then raises Finished. UpperConverter is a separate one-way binding converter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Controls;

/// <summary>One guided-tour step: anchor a named element, give it a title + body.</summary>
public sealed record TourStep(string AnchorName, string Title, string Body);

/// <summary>
/// Attached property used to label the elements a tour should highlight by name.
/// </summary>
public static class Tour
{
    /// <summary>
    /// Defaults to null, so an element that never sets an anchor is skipped by the tree scan.
    /// </summary>
    public static readonly DependencyProperty AnchorProperty =
        DependencyProperty.RegisterAttached(
            "Anchor", typeof(string), typeof(Tour), new PropertyMetadata(null));

    /// <summary>
    /// The Set/Get pair named after the registered "Anchor" name is what lets XAML write
    /// Tour.Anchor on an element.
    /// </summary>
    public static void SetAnchor(FrameworkElement element, string? value) =>
        element.SetValue(AnchorProperty, value);

    public static string? GetAnchor(FrameworkElement element) =>
        (string?)element.GetValue(AnchorProperty);
}

/// <summary>
/// Guided tour that overlays the window, outlines named elements
/// (anchored via <see cref="Tour"/> anchor) and shows step cards with Skip / Back / Next.
/// Placement uses visual-tree coordinates relative to the root element.
/// Steps with a missing or hidden anchor show no spotlight.
/// </summary>
public sealed class TourController
{
    /// <summary>
    /// Starts as an empty list so IsActive and the index logic never see null before the first
    /// Start.
    /// </summary>
    private IReadOnlyList<TourStep> _steps = Array.Empty<TourStep>();
    /// <summary>
    /// Position in _steps of the step on screen, kept between 0 and Count - 1 by Next and Back.
    /// </summary>
    private int _index;
    /// <summary>
    /// Maps each anchor name to its element and is rebuilt on every Start, so elements tagged after
    /// Start are not found.
    /// </summary>
    private Dictionary<string, FrameworkElement> _anchors = new();

    private Canvas? _canvas;
    private Rectangle? _spotlight;
    private Border? _card;
    private TextBlock? _titleText, _bodyText;
    private Button? _backButton, _nextButton;
    private StackPanel? _dotsPanel;

    private Popup? _popup;
    private FrameworkElement? _root;

    public event Action? Finished;
    /// <summary>
    /// Stop sets _popup to null, so this reads false both before Start and after the tour ends.
    /// </summary>
    public bool IsActive => _popup?.IsOpen ?? false;

    public void Start(FrameworkElement root, IReadOnlyList<TourStep> steps)
    {
        // An empty step list leaves any running tour untouched, because the early return comes
        // before the call to Stop.
        if (steps.Count == 0)
            return;

        // Detaches the resize handler from the previous root and closes its popup before new state
        // replaces it.
        Stop();

        _root = root;
        _steps = steps;
        _index = 0;
        // The scan only sees elements already in the visual tree, so the root should be loaded
        // before Start is called.
        _anchors = FindAnchors(root);

        BuildVisualTree();
        root.SizeChanged += RootSizeChanged;

        // BuildVisualTree has just created the popup, so the null-forgiving operator holds here.
        _popup!.PlacementTarget = root;
        _popup.IsOpen = true;

        RenderStep();
    }

    public void Skip() => Finish();

    private void Next()
    {
        // With 3 steps, index 2 is the last one (2 >= 2), so Next ends the tour instead of moving
        // past it.
        if (_index >= _steps.Count - 1)
        {
            Finish();
            return;
        }

        _index++;
        RenderStep();
    }

    private void Back()
    {
        // Clicking Back on the first step does nothing, and RenderStep collapses the button there
        // anyway.
        if (_index > 0)
        {
            _index--;
            RenderStep();
        }
    }

    private void Finish()
    {
        // Stop runs before the event, so Finished handlers already see IsActive as false.
        Stop();
        Finished?.Invoke();
    }

    public void Stop()
    {
        if (_root != null)
            _root.SizeChanged -= RootSizeChanged;

        if (_popup != null)
            _popup.IsOpen = false;

        // Dropping the popup means a later Start builds a fresh overlay rather than reusing this
        // one.
        _popup = null;
        _root = null;
    }

    private void RootSizeChanged(object? sender, SizeChangedEventArgs e) =>
        RenderStep();

    private Dictionary<string, FrameworkElement> FindAnchors(DependencyObject root)
    {
        var found = new Dictionary<string, FrameworkElement>();
        Walk(root, found);
        return found;
    }

    /// <summary>
    /// Walks depth-first over visual children; if two elements share a name, the one visited later
    /// replaces the earlier one.
    /// </summary>
    private static void Walk(DependencyObject node, Dictionary<string, FrameworkElement> found)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);

        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is FrameworkElement fe)
            {
                var name = Tour.GetAnchor(fe);
                if (!string.IsNullOrEmpty(name))
                    found[name] = fe;
            }

            Walk(child, found);
        }
    }

    // ------------------------------------------------------------------
    // Visual tree.
    // ------------------------------------------------------------------

    private void BuildVisualTree()
    {
        // FindResource throws if a key is missing, so these brush, font and style resources must
        // exist in the application.
        var brandBrush = (Brush)Application.Current.FindResource("BrandBrush");
        var surfaceBrush = (Brush)Application.Current.FindResource("SurfaceBrush");
        var lineBrush = (Brush)Application.Current.FindResource("LineBrush");
        var inkBrush = (Brush)Application.Current.FindResource("InkBrush");
        var ink2Brush = (Brush)Application.Current.FindResource("Ink2Brush");
        var brandFont = (FontFamily)Application.Current.FindResource("BrandFont");

        // A transparent background, unlike a null one, makes the empty parts of the overlay
        // hit-testable so the overlay catches clicks.
        _canvas = new Canvas
        {
            Background = Brushes.Transparent,
            IsHitTestVisible = true,
        };

        // Marks mouse presses on the overlay as handled so they go no further while the tour is
        // shown.
        _canvas.MouseDown += (_, e) => e.Handled = true;

        // The spotlight is only an outline with a transparent fill. Turning off hit testing lets
        // clicks fall through to the canvas handler.
        _spotlight = new Rectangle
        {
            Stroke = brandBrush,
            StrokeThickness = 2.5,
            RadiusX = 16,
            RadiusY = 16,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
        };

        _canvas.Children.Add(_spotlight);

        _titleText = new TextBlock
        {
            FontFamily = brandFont,
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Foreground = inkBrush,
            TextWrapping = TextWrapping.Wrap,
        };

        _bodyText = new TextBlock
        {
            FontFamily = brandFont,
            FontSize = 13,
            Foreground = ink2Brush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };

        _dotsPanel = new StackPanel { Orientation = Orientation.Horizontal, };

        var skipButton = new Button
        {
            Content = Loc.Instance["Tour_Skip"],
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
        };

        skipButton.Click += (_, _) => Skip();

        _backButton = new Button
        {
            Content = Loc.Instance["Tour_Back"],
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
            Padding = new Thickness(14, 8, 14, 8),
        };

        _backButton.Click += (_, _) => Back();

        _nextButton = new Button
        {
            Content = Loc.Instance["Tour_Next"],
            Style = (Style)Application.Current.FindResource("BrandButton"),
            Padding = new Thickness(18, 8, 18, 8),
        };

        _nextButton.Click += (_, _) => Next();

        // In a DockPanel the last child fills the space that is left, so the dots take the row and
        // Skip sits on the right.
        var skipRow = new DockPanel();
        DockPanel.SetDock(skipButton, Dock.Right);
        skipRow.Children.Add(skipButton);
        skipRow.Children.Add(_dotsPanel);

        var actions = new DockPanel { Margin = new Thickness(0, 14, 0, 0), };
        DockPanel.SetDock(_nextButton, Dock.Right);
        actions.Children.Add(_nextButton);
        actions.Children.Add(_backButton);

        var content = new StackPanel { Margin = new Thickness(18, 16, 14, 14), };
        content.Children.Add(skipRow);
        content.Children.Add(_titleText);
        content.Children.Add(_bodyText);
        content.Children.Add(actions);

        _card = new Border
        {
            Background = surfaceBrush,
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Width = 420,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Opacity = 0.35,
                BlurRadius = 24,
                ShadowDepth = 8,
            },
            Child = content,
        };

        _canvas.Children.Add(_card);

        // Relative placement with zero offsets puts the popup's top-left corner on the root's
        // top-left. The canvas is sized to the root, so the overlay covers it exactly.
        _popup = new Popup
        {
            AllowsTransparency = true,
            Placement = PlacementMode.Relative,
            HorizontalOffset = 0,
            VerticalOffset = 0,
            Focusable = false,
            StaysOpen = true,
            Child = _canvas,
        };

        PositionOverlayCanvas();
    }

    private void PositionOverlayCanvas()
    {
        if (_canvas == null || _root == null)
            return;

        // Max guards against a negative size; before layout has run the root's actual size is 0,
        // which gives an empty canvas.
        _canvas.Width = Math.Max(0, _root.ActualWidth);
        _canvas.Height = Math.Max(0, _root.ActualHeight);

        if (_popup != null)
        {
            _popup.HorizontalOffset = 0;
            _popup.VerticalOffset = 0;
        }
    }

    // ------------------------------------------------------------------
    // Render a single step.
    // ------------------------------------------------------------------

    private void RenderStep()
    {
        // Returns without drawing until BuildVisualTree has created the overlay parts.
        if (_canvas == null || _root == null || _spotlight == null ||
            _card == null || _dotsPanel == null)
        {
            return;
        }

        PositionOverlayCanvas();

        var step = _steps[_index];

        _titleText!.Text = step.Title;
        _bodyText!.Text = step.Body;

        _backButton!.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;

        // On the last step Next shows the "Tour_Done" text, which matches the Next handler
        // finishing the tour there.
        _nextButton!.Content = _index == _steps.Count - 1
            ? Loc.Instance["Tour_Done"]
            : Loc.Instance["Tour_Next"];

        var activeBrush = (Brush)Application.Current.FindResource("BrandBrush");
        var inactiveBrush = (Brush)Application.Current.FindResource("LineBrush");

        _dotsPanel.Children.Clear();

        for (int i = 0; i < _steps.Count; i++)
        {
            // The current step's dot is wider; with 3 steps at index 1 the widths are 6, 16 and 6.
            _dotsPanel.Children.Add(new Border
            {
                Width = i == _index ? 16 : 6,
                Height = 6,
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(999),
                Background = i == _index ? activeBrush : inactiveBrush,
            });
        }

        // Resolve the highlighted element's frame in root coordinates, or no spotlight at all.
        Rect? targetRect = null;

        // A hidden anchor fails the IsVisible test, so that step shows no spotlight and its card
        // goes to the bottom.
        if (step.AnchorName != null
            && _anchors.TryGetValue(step.AnchorName, out var target)
            && target.IsVisible)
        {
            // Scrolls the target into view first, then forces layout, so the position read next
            // reflects where it was scrolled to.
            target.BringIntoView();
            _root.UpdateLayout();

            // Maps the target's top-left corner into root coordinates, which match the canvas
            // because the canvas is aligned to the root.
            var origin = target.TransformToAncestor(_root).Transform(new Point(0, 0));
            targetRect = new Rect(origin, new Size(target.ActualWidth, target.ActualHeight));
        }

        if (targetRect is { } r)
        {
            // Adds a 6-pixel margin on each side, so (100,50,200×40) becomes (94,44,212×52).
            var grow = Rect.Inflate(r, 6, 6);

            Canvas.SetLeft(_spotlight, grow.Left);
            Canvas.SetTop(_spotlight, grow.Top);
            _spotlight.Width = grow.Width;
            _spotlight.Height = grow.Height;
            _spotlight.Visibility = Visibility.Visible;
        }
        else
        {
            _spotlight.Visibility = Visibility.Collapsed;
        }

        // Measures with unlimited height to get the card's wrapped height; if that comes out 0, a
        // 160-pixel fallback is used.
        _card.Measure(new Size(_card.Width, double.PositiveInfinity));
        double cardH = _card.DesiredSize.Height > 0 ? _card.DesiredSize.Height : 160;

        // The card goes to the top when the target's vertical centre is below 55% of the canvas
        // height; on an 800-pixel canvas that threshold is 440.
        bool putCardAbove = targetRect is { } tr && tr.Top + tr.Height / 2 > _canvas.Height * 0.55;

        // Centres the card horizontally, but never closer than 16 pixels to the left edge: (1000 -
        // 420) / 2 = 290.
        double left = Math.Max(16, (_canvas.Width - _card.Width) / 2);
        // Otherwise the card sits at the bottom: with an 800-pixel canvas and a 200-pixel card,
        // top is 800 - 200 - 16 = 584.
        double top = putCardAbove
            ? 16
            : Math.Max(16, _canvas.Height - cardH - 16);

        Canvas.SetLeft(_card, left);
        Canvas.SetTop(_card, top);
    }
}

/// <summary>
/// Converter that upper-cases string values using the current UI culture.
/// </summary>
public sealed class UpperConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Uses the current UI culture rather than the culture argument; values that are not
        // strings pass through unchanged.
        if (value is string s)
            return s.ToUpper(System.Globalization.CultureInfo.CurrentUICulture);

        return value;
    }

    /// <summary>
    /// Throws, so the converter only works on one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
