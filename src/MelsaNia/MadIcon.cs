/*
 * Draws small line icons chosen by a string key from a fixed table of path geometries laid out on
 * a 24-unit grid. Changing Kind, Stroke or Filled triggers a new render. OnRender looks up Kind,
 * scales the grid evenly to the smaller of the actual width and height, and centres it. It then
 * strokes the path with round caps and joins, and fills it as well when Filled is set. A key that
 * is not in the table draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelsaNia;

public sealed class MadIcon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(MadIcon), new FrameworkPropertyMetadata("shield", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(MadIcon), new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x79, 0x55, 0xFF)), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(MadIcon), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    /// <summary>
    /// The default size is 20 by 20, and hit testing is off so mouse input passes through the icon
    /// to what lies beneath it.
    /// </summary>
    public MadIcon()
    {
        Width = 20;
        Height = 20;
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Parses the path markup once and freezes the result, so every icon instance can share the
    /// static geometries unchanged across renders.
    /// </summary>
    private static Geometry G(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Each path uses a 24 by 24 box. Separate M commands start new subpaths, so the close cross is
    /// two distinct strokes.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Shapes = new()
    {
        ["shield"] = G("M12 3l7 3v5c0 4.2-2.7 7.9-7 9-4.3-1.1-7-4.8-7-9V6z"),
        ["settings"] = G("M12 3l1.2 2.6 2.7-.4-.4 2.7L18 9.2l-2.1 1.7.6 2.7-2.7-.4L12 15l-1.2-2.6-2.7.4.4-2.7L6 9.2l2.1-1.7-.6-2.7 2.7.4L12 3z M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z"),
        ["close"] = G("M6 6l12 12 M18 6L6 18"),
        ["minimize"] = G("M6 13h12"),
        ["maximize"] = G("M7 7h10v10H7z"),
        ["chevron"] = G("M9 6l6 6-6 6"),
        ["back"] = G("M15 6l-6 6 6 6"),
        ["arrow"] = G("M5 12h14 M13 6l6 6-6 6"),
        ["external"] = G("M14 4h6v6 M20 4l-9 9 M10 5H5v14h14v-5"),
        ["refresh"] = G("M20 12a8 8 0 1 1-2.3-5.6 M20 6v4h-4"),
        ["sparkle"] = G("M12 3l1.5 5 5 1.5-5 1.5L12 16l-1.5-5-5-1.5 5-1.5z M18 16l.8 2.2 1.7.6-1.7.6L18 21l-.8-2.2-1.7-.6 1.7-.6z"),
        ["pulse"] = G("M3 12h4l2-5 4 10 2-5h6"),
        ["monitor"] = G("M4 5h16v11H4z M8 20h8 M12 16v4"),
        ["phone"] = G("M8 3h8v18H8z M11 18h2"),
        ["globe"] = G("M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M3 12h18 M12 3c2.5 2.7 2.5 15.3 0 18 M12 3c-2.5 2.7-2.5 15.3 0 18"),
        ["mail"] = G("M3 6h18v12H3z M3 7l9 6 9-6"),
        ["telegram"] = G("M21 4L4 11l6 2 2 6 3-4 5 3z M10 13l8-7"),
        ["check"] = G("M5 12l5 5 9-10"),
        ["star"] = G("M12 3l2.8 5.8 6.2.9-4.5 4.4 1 6.2L12 18l-5.5 3 1-6.2L3 9.7l6.2-.9z"),
        ["grid"] = G("M4 4h7v7H4zM13 4h7v7h-7zM4 13h7v7H4zM13 13h7v7h-7z"),
        ["logout"] = G("M10 17l5-5-5-5 M15 12H4 M20 4v16"),
        ["down"] = G("M6 9l6 6 6-6"),
        ["up"] = G("M18 15l-6-6-6 6"),
        ["support"] = G("M5 13a7 7 0 0 1 14 0v4a2 2 0 0 1-2 2h-2v-7h4 M5 19H3v-6h4 M12 6v1"),
        ["lock"] = G("M7 11V8a5 5 0 0 1 10 0v3 M5 11h14v10H5z M12 15v2"),
        ["info"] = G("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20z M12 16v-5 M12 8h.01")
    };

    protected override void OnRender(DrawingContext dc)
    {
        if (!Shapes.TryGetValue(Kind, out var geometry)) return;
        // Example: a 20 by 20 icon gives a scale of 20/24, about 0.833. A 40 by 20 icon gets the
        // same scale from its height.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        // The translation is pushed before the scale so the offset stays in device units. In the
        // 40 by 20 case it shifts the glyph right by (40 - 20) / 2 = 10.
        dc.PushTransform(new TranslateTransform((ActualWidth - scale * 24) / 2, (ActualHeight - scale * 24) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // The pen width of 1.65 is in grid units, so it grows with the icon. The fill reuses the
        // stroke brush only when Filled is true.
        dc.DrawGeometry(Filled ? Stroke : null, new Pen(Stroke, 1.65) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geometry);
        // Two pops match the two pushes, so later drawing in this context is not left transformed.
        dc.Pop();
        dc.Pop();
    }
}
