/*
 * Draws a label template as a scaled canvas with one box per shown element of positive width, and
 * lets the user drag a box to move it or its bottom-right corner to resize it. Setting
 * LabelTemplate calls Rebuild, which picks a pixel-per-millimetre scale, sizes the sheet and
 * recreates every box. Drag handlers write millimetre values straight back into the shared
 * LabelElement objects, clamped to the sheet and rounded to 0.1 mm, then raise Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PrintAgentGui;

/// <summary>Interactive layout designer: move the fields freely, drag a box to resize it.</summary>
public partial class LabelDesigner
{
    public LabelDesigner() => InitializeComponent();

    public static readonly DependencyProperty LabelTemplateProperty =
        DependencyProperty.Register(nameof(LabelTemplate), typeof(LabelTemplate), typeof(LabelDesigner),
            new PropertyMetadata(null, (d, _) => ((LabelDesigner)d).Rebuild()));
    public LabelTemplate? LabelTemplate { get => (LabelTemplate?)GetValue(LabelTemplateProperty); set => SetValue(LabelTemplateProperty, value); }

    public event EventHandler? Changed;
    public event EventHandler<LabelElement?>? SelectionChanged;

    private LabelElement? _selected;
    /// <summary>
    /// Pixels per millimetre; replaced by Rebuild whenever a template is present.
    /// </summary>
    private double _scale = 7; // px per mm

    public void Rebuild()
    {
        Cv.Children.Clear();
        var t = LabelTemplate;
        if (t == null) return;
        // Fits the sheet into roughly 440 by 230 pixels, but never below 3 px/mm; Math.Max(1, …)
        // avoids dividing by zero. Example: 100 × 50 mm gives min(4.4, 4.6) = 4.4.
        _scale = Math.Max(3, Math.Min(440.0 / Math.Max(1, t.widthMm), 230.0 / Math.Max(1, t.heightMm)));
        Sheet.Width = t.widthMm * _scale;
        Sheet.Height = t.heightMm * _scale;
        foreach (var el in t.elements)
        {
            // Hidden or zero-width elements get no box and so cannot be selected or edited here.
            if (!el.show || el.w <= 0) continue;
            AddBox(el);
        }
    }

    private void AddBox(LabelElement el)
    {
        var box = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 0, 120, 60)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 60)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Tag = el,
            Cursor = Cursors.SizeAll,
        };
        var caption = new TextBlock
        {
            Text = el.IsQr ? "QR" : el.Label, FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0, 80, 42)),
            Margin = new Thickness(3, 1, 3, 1), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // invisible drag handle for moving
        var move = new Thumb { Opacity = 0, Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        move.DragDelta += (_, e) =>
        {
            // The left edge stays at least 1 mm inside the sheet and the top edge at least 0.5 mm
            // inside it.
            el.x = Clamp(el.x + e.HorizontalChange / _scale, 0, LabelTemplate!.widthMm - 1);
            el.y = Clamp(el.y + e.VerticalChange / _scale, 0, LabelTemplate!.heightMm - 0.5);
            Canvas.SetLeft(box, el.x * _scale);
            Canvas.SetTop(box, el.y * _scale);
            Changed?.Invoke(this, EventArgs.Empty);
        };
        // Pressing the move handle selects this element; the resize handle does not select.
        move.PreviewMouseLeftButtonDown += (_, _) => Select(el, box);
        // resize grip, bottom right
        var grip = new Rectangle { Width = 9, Height = 9, Fill = new SolidColorBrush(Color.FromRgb(0, 120, 60)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE };
        // Added after the move thumb, so it lies above it in the grid and takes presses on the
        // corner.
        var resize = new Thumb { Width = 12, Height = 12, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE };
        resize.DragDelta += (_, e) =>
        {
            // Width is at least 2 mm and at most the space right of x; if that space is under 2
            // mm, the 2 mm minimum wins.
            el.w = Clamp(el.w + e.HorizontalChange / _scale, 2, LabelTemplate!.widthMm - el.x);
            el.h = Clamp(el.h + e.VerticalChange / _scale, 1.5, LabelTemplate!.heightMm - el.y);
            box.Width = el.w * _scale;
            box.Height = el.h * _scale;
            Changed?.Invoke(this, EventArgs.Empty);
        };
        var grid = new Grid();
        grid.Children.Add(caption);
        grid.Children.Add(move);
        grid.Children.Add(grip);
        grid.Children.Add(resize);
        box.Child = grid;
        Canvas.SetLeft(box, el.x * _scale);
        Canvas.SetTop(box, el.y * _scale);
        box.Width = el.w * _scale;
        box.Height = el.h * _scale;
        Cv.Children.Add(box);
    }

    private void Select(LabelElement el, Border box)
    {
        _selected = el;
        foreach (var child in Cv.Children)
            if (child is Border b) b.BorderThickness = new Thickness(ReferenceEquals(b.Tag, el) ? 2 : 1);
        SelectionChanged?.Invoke(this, el);
    }

    /// <summary>
    /// Rounds the result to one decimal, e.g. 12.36 becomes 12.4; when hi is below lo, lo is
    /// returned.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => Math.Round(Math.Max(lo, Math.Min(hi, v)), 1);
}
