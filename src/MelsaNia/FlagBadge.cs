/*
 * Draws a small badge whose picture is picked by the Code string. A set of fixed codes paint
 * colored stripes, crosses or a ring of dots into a band 65% of the control's height, clipped to a
 * rounded rectangle. "LTE" draws an outlined device shape over nearly the full height. Any other
 * value is drawn as centered text. The badge redraws whenever Code changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelsaNia;

public sealed class FlagBadge : FrameworkElement
{
    /// <summary>
    /// The default "•" matches no case, so an unset badge draws a bullet as text. AffectsRender
    /// makes every Code change schedule a new OnRender.
    /// </summary>
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(nameof(Code), typeof(string), typeof(FlagBadge), new FrameworkPropertyMetadata("•", FrameworkPropertyMetadataOptions.AffectsRender));
    public string Code { get => (string)GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        // The band is 65% of the height and centered vertically; for ActualHeight 20, h is 13 and
        // y is 3.5.
        double w = ActualWidth, h = ActualHeight * .65, y = (ActualHeight - h) / 2;
        var bounds = new Rect(0, y, w, h);
        // The clip uses 3px rounded corners. Each path must pop it exactly once: the band cases
        // fall through to the final Pop, while "LTE" and the text case pop first because they draw
        // outside the band.
        dc.PushClip(new RectangleGeometry(bounds, 3, 3));
        void Stripe(string color, double x, double yy, double width, double height) => dc.DrawRectangle((Brush)new BrushConverter().ConvertFrom(color)!, null, new Rect(x, yy, width, height));
        // Rows share the band equally and each overlaps the next by 0.2px, which hides seams
        // between anti-aliased edges; with three colors and h 13, rows start at y, y+4.33 and
        // y+8.67.
        void Horizontal(string[] colors) { for (int i = 0; i < colors.Length; i++) Stripe(colors[i], 0, y + h * i / colors.Length, w, h / colors.Length + .2); }
        switch (Code)
        {
            case "DE": Horizontal(["#222222", "#E23443", "#F6C94B"]); break;
            case "PL": Horizontal(["#FFFFFF", "#E14B61"]); break;
            case "AT": Horizontal(["#DD3E48", "#FFFFFF", "#DD3E48"]); break;
            case "NL": Horizontal(["#DE394A", "#FFFFFF", "#32559C"]); break;
            case "RU": Horizontal(["#FFFFFF", "#3866BF", "#DC414C"]); break;
            // These are vertical thirds with the same 0.2px overlap.
            case "FR": for (int i = 0; i < 3; i++) Stripe(new[] { "#2D4F9E", "#FFFFFF", "#EA5058" }[i], w * i / 3.0, y, w / 3.0 + .2, h); break;
            case "FI":
            // Both codes share one geometry and differ only in colors. The vertical bar spans 31%
            // to 47% of the width, so the cross sits left of center.
            case "SE": Stripe(Code == "FI" ? "#FFFFFF" : "#3671AD", 0, y, w, h); Stripe(Code == "FI" ? "#3463A1" : "#FFD450", w * .31, y, w * .16, h); Stripe(Code == "FI" ? "#3463A1" : "#FFD450", 0, y + h * .41, w, h * .22); break;
            case "CH": Stripe("#E54B54", 0, y, w, h); Stripe("#FFFFFF", w * .42, y + h * .15, w * .16, h * .7); Stripe("#FFFFFF", w * .25, y + h * .38, w * .5, h * .24); break;
            // Seven alternating rows start and end on the first color, then a block covers the
            // top-left 45% by 57%.
            case "US": for (int i = 0; i < 7; i++) Stripe(i % 2 == 0 ? "#D64A58" : "#FFFFFF", 0, y + h * i / 7.0, w, h / 7.0 + .3); Stripe("#3D5284", 0, y, w * .45, h * .57); break;
            // Paint order matters: the background, then two 4px white diagonals, a wide white
            // cross, and a narrower colored cross on top.
            case "GB": Stripe("#304E86", 0, y, w, h); dc.DrawLine(new Pen(Brushes.White, 4), new Point(0, y), new Point(w, y + h)); dc.DrawLine(new Pen(Brushes.White, 4), new Point(w, y), new Point(0, y + h)); Stripe("#FFFFFF", w * .39, y, w * .22, h); Stripe("#FFFFFF", 0, y + h * .34, w, h * .32); Stripe("#D64A58", w * .45, y, w * .1, h); Stripe("#D64A58", 0, y + h * .41, w, h * .18); break;
            // Twelve dots sit 30° apart on a circle of radius 0.3h around the band's center.
            case "EU": Stripe("#3455A0", 0, y, w, h); for (int i = 0; i < 12; i++) { double a = i * Math.PI / 6; dc.DrawEllipse(Brushes.Gold, null, new Point(w / 2 + Math.Cos(a) * h * .3, y + h / 2 + Math.Sin(a) * h * .3), .85, .85); } break;
            case "LTE":
                dc.Pop();
                var outline = new Pen(new SolidColorBrush(Color.FromRgb(121, 85, 255)), 1.4);
                // The device is 60% of the width and 93% of the full height, centered both ways.
                double deviceW = w * .6, deviceH = ActualHeight * .93, x = (w - deviceW) / 2, deviceY = (ActualHeight - deviceH) / 2;
                dc.DrawRoundedRectangle(null, outline, new Rect(x, deviceY, deviceW, deviceH), 2, 2);
                dc.DrawLine(outline, new Point(w * .43, deviceY + 3), new Point(w * .57, deviceY + 3));
                dc.DrawLine(outline, new Point(w * .47, deviceY + deviceH - 3), new Point(w * .53, deviceY + deviceH - 3));
                return;
            default:
                dc.Pop();
                // Size is taken from the control's DPI so the text renders at the right scale, in
                // the same color as the "LTE" outline.
                var text = new FormattedText(Code, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 12, new SolidColorBrush(Color.FromRgb(121, 85, 255)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point((w - text.Width) / 2, (ActualHeight - text.Height) / 2)); return;
        }
        dc.Pop();
    }
}
