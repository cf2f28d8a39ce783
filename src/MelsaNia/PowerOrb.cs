/*
 * Draws a borderless button entirely in OnRender: faint outer rings, a 60-tick dial, a gradient
 * body with a power symbol, and a ring shown on hover or keyboard focus. Colors switch on
 * Connected, and FadeWhenOff mutes the look when neither Connected nor Connecting is set. Setting
 * Connecting to true starts a ripple. A Stopwatch stamps the ripple's start, and a
 * CompositionTarget.Rendering handler redraws every frame until 3.1 s have passed, then unhooks
 * itself. The ripple and animating fields are the state that StartAnimation, Frame, StopAnimation
 * and OnRender share.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaNia;

public sealed class PowerOrb : Button
{
    public static readonly DependencyProperty ConnectedProperty =
        DependencyProperty.Register(nameof(Connected), typeof(bool), typeof(PowerOrb), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    public static readonly DependencyProperty ConnectingProperty =
        DependencyProperty.Register(nameof(Connecting), typeof(bool), typeof(PowerOrb), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    public static readonly DependencyProperty FadeWhenOffProperty =
        DependencyProperty.Register(nameof(FadeWhenOff), typeof(bool), typeof(PowerOrb), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public bool Connected { get => (bool)GetValue(ConnectedProperty); set => SetValue(ConnectedProperty, value); }
    public bool Connecting { get => (bool)GetValue(ConnectingProperty); set => SetValue(ConnectingProperty, value); }
    public bool FadeWhenOff { get => (bool)GetValue(FadeWhenOffProperty); set => SetValue(FadeWhenOffProperty, value); }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var orb = (PowerOrb)d;
        // Only a change of Connecting to true starts a ripple. Changes to Connected rely on
        // AffectsRender alone.
        if (e.Property == ConnectingProperty && (bool)e.NewValue)
            orb.StartAnimation();
    }
    /// <summary>
    /// ripple holds the current ripple's start time and is null when none is running. animating
    /// records whether Frame is subscribed, so the handler is never added twice.
    /// </summary>
    private Stopwatch? ripple; private bool animating;
    public PowerOrb()
    {
        // The template is an empty Grid, so Button's default chrome draws nothing while click
        // handling still works.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(Grid)) };
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        // Rendering is a static event, so unhooking on Unloaded keeps frames from driving a
        // removed orb.
        Unloaded += (_, _) => StopAnimation();
        // The hover and focus ring depends on state that does not trigger a redraw by itself, so
        // these handlers invalidate it.
        MouseEnter += (_, _) => InvalidateVisual();
        MouseLeave += (_, _) => InvalidateVisual();
        IsKeyboardFocusedChanged += (_, _) => InvalidateVisual();
    }
    private void StartAnimation()
    {
        // When the system turns client-area animations off, no ripple starts at all.
        if (!SystemParameters.ClientAreaAnimation) return;
        // A new start restarts the clock even while a ripple is already running.
        ripple = Stopwatch.StartNew();
        if (!animating)
        {
            CompositionTarget.Rendering += Frame;
            animating = true;
        }
        InvalidateVisual();
    }
    private void StopAnimation()
    {
        if (animating)
        {
            CompositionTarget.Rendering -= Frame;
            animating = false;
        }
    }
    private void Frame(object? s, EventArgs e)
    {
        // The last ring starts at 0.76 s and lasts 1.7 s, ending at 2.46 s, so 3.1 s leaves a
        // margin. When ripple is null, the comparison is false.
        if (ripple?.Elapsed.TotalSeconds > 3.1)
        {
            ripple = null;
            StopAnimation();
        }
        // This also runs after ripple is cleared, so the final frame draws without rings.
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        double r = Math.Min(ActualWidth, ActualHeight) * .28;
        // The transparent fill makes the whole rectangle respond to hit testing, not just the
        // drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        bool off = FadeWhenOff && !Connected && !Connecting;
        foreach (double f in new[] { 1.48, 1.78 })
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(Connected ? 25 : 14), 188, 170, 255)), .8), c, r * f, r * f);
        for (int i = 0; i < 60; i++)
        {
            // The 60 ticks sit 6° apart, measured clockwise from the top. Every fifth tick starts
            // further in, at 1.29r instead of 1.34r.
            double a = i * Math.PI / 30, inner = r * (i % 5 == 0 ? 1.29 : 1.34), outer = r * 1.38;
            Color color = Connected ? Color.FromArgb((byte)(i % 5 == 0 ? 95 : 29), 93, 235, 188) : Color.FromArgb((byte)(i % 5 == 0 ? 48 : 17), 192, 173, 247);
            dc.DrawLine(new Pen(new SolidColorBrush(color), 1), new Point(c.X + Math.Sin(a) * inner, c.Y - Math.Cos(a) * inner), new Point(c.X + Math.Sin(a) * outer, c.Y - Math.Cos(a) * outer));
        }
        if (ripple is not null)
            for (int i = 0; i < 3; i++)
            {
                // There are three rings, staggered by 0.38 s, each lasting 1.7 s. At 1.0 s, p is
                // 0.588, 0.365 and 0.141.
                double p = (ripple.Elapsed.TotalSeconds - i * .38) / 1.7;
                if (p is >= 0 and <= 1)
                {
                    // The radius eases out from r to 2.05r while alpha fades from 115 to 0; at p
                    // 0.5 the radius is 1.7875r.
                    double radius = r * (1 + 1.05 * (1 - Math.Pow(1 - p, 2)));
                    var color = Color.FromArgb((byte)(115 * (1 - p)), 47, 222, 156);
                    dc.DrawEllipse(null, new Pen(new SolidColorBrush(color), 2.5), c, radius, radius);
                }
            }
        // Aura alpha is 115 when connected, 8 when faded off, and 48 otherwise.
        var aura = new RadialGradientBrush(Color.FromArgb((byte)(Connected ? 115 : off ? 8 : 48), 123, 82, 255), Colors.Transparent);
        dc.DrawEllipse(aura, null, c, r * 1.65, r * 1.65);
        var body = new RadialGradientBrush { GradientOrigin = new Point(.22, .1), Center = new Point(.4, .35), RadiusX = .9, RadiusY = .9 };
        body.GradientStops.Add(new GradientStop(off ? Color.FromRgb(193, 185, 213) : Color.FromRgb(185, 149, 255), 0));
        body.GradientStops.Add(new GradientStop(off ? Color.FromRgb(160, 150, 183) : Color.FromRgb(129, 83, 255), .48));
        body.GradientStops.Add(new GradientStop(off ? Color.FromRgb(127, 117, 155) : Color.FromRgb(85, 50, 191), 1));
        dc.DrawEllipse(body, new Pen(new SolidColorBrush(Color.FromArgb(160, 216, 199, 255)), 1.5), c, r, r);
        // A thin inner highlight ring sits 6px inside the body's edge.
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(48, 245, 234, 255)), .9), c, r - 6, r - 6);
        if (IsMouseOver || IsKeyboardFocused)
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(130, 219, 205, 255)), IsKeyboardFocused ? 2 : 1), c, r + 4, r + 4);
        double mark = r * .27;
        // The stroke scales with the orb but never goes below 2.4px.
        var pen = new Pen(new SolidColorBrush(Connected ? Color.FromRgb(91, 255, 172) : Color.FromRgb(30, 22, 49)), Math.Max(2.4, r * .045)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(c.X - mark * .7, c.Y - mark * .7), false, false);
            // The large-arc flag makes the arc sweep around the bottom, leaving an opening at the
            // top where the stem goes.
            g.ArcTo(new Point(c.X + mark * .7, c.Y - mark * .7), new Size(mark, mark), 0, true, SweepDirection.Counterclockwise, true, false);
        }
        dc.DrawGeometry(null, pen, arc);
        // The stem runs from 1.15 mark above the center to just above the center.
        dc.DrawLine(pen, new Point(c.X, c.Y - mark * 1.15), new Point(c.X, c.Y - mark * .05));
    }
}
