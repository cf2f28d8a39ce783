/*
 * Builds a small borderless, always-on-top WPF window entirely in code and ties it to a shared
 * ViewModel. A power orb toggles the connection, a status line and dot show the state, and a bound
 * label shows the selected title. The style argument chooses the layout: 0 gives a light compact
 * one, 2 gives a wide dark one with traffic counters, and any other value gives a dark compact
 * one. Status text is refreshed from the model's PropertyChanged event, which is detached on close
 * so the model stops calling into the closed window.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using MelsaNia.Core;

namespace MelsaNia;

/// <summary>
/// Небольшое окно живого контроля. Оно не открывает полную панель:
/// только статус, включение текущего сервера и переход обратно в app.
/// </summary>
public sealed class WidgetWindow : Window
{
    /// <summary>
    /// The reveal callback is invoked when the top strip is double-clicked. The widget never opens
    /// the main panel by itself.
    /// </summary>
    public WidgetWindow(ViewModel model, int style, Action reveal)
    {
        var classicMode = style == 0;
        var wideMode = style == 2;
        // Implicit styles keyed by Window are not applied to derived window types, so the app
        // style is looked up and assigned explicitly. FindResource throws if that resource is
        // absent.
        Style = (Style)FindResource(typeof(Window));
        Title = "MelsaNia · Widget";
        Width = wideMode ? 366 : 240;
        Height = wideMode ? 224 : 270;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // AllowsTransparency only works together with WindowStyle.None, and both must be set
        // before the window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        DataContext = model;
        // Docks the window 24 px inside the bottom-right of the work area, clamped to 0. For
        // example, with a work area right edge of 1920 and a compact width of 240, Left becomes
        // 1656.
        Left = Math.Max(0, SystemParameters.WorkArea.Right - Width - 24);
        Top = Math.Max(0, SystemParameters.WorkArea.Bottom - Height - 24);

        var foreground = Brush(classicMode ? "#282137" : "#F6F1FF");
        var muted = Brush(classicMode ? "#8D819E" : "#B2A1C9");
        var shell = new Border
        {
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(27),
            BorderBrush = Brush(classicMode ? "#F8F4FF" : "#67577F"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(17, 14, 17, 15),
            Background = classicMode
                ? new LinearGradientBrush(Color.FromRgb(250, 247, 255), Color.FromRgb(231, 223, 248), 45)
                : new LinearGradientBrush(Color.FromRgb(65, 47, 91), Color.FromRgb(29, 24, 44), 60)
        };
        Content = shell;
        // Row 0 is a fixed 28 px header, row 1 stretches for the orb or wide body, and row 2 sizes
        // to the status column placed there below.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.Child = root;

        // A transparent background, unlike a null one, makes empty parts of the strip
        // hit-testable, so dragging and double-clicking work anywhere on it.
        var top = new Grid { Background = Brushes.Transparent };
        root.Children.Add(top);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var logo = new Rectangle
        {
            Width = 18,
            Height = 18,
            Fill = foreground,
            OpacityMask = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaNia;component/Assets/mark.png")))
        };
        brand.Children.Add(logo);
        brand.Children.Add(new TextBlock { Text = "MELSANIA", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = foreground, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(brand);

        var close = new Button
        {
            Width = 25,
            Height = 25,
            Padding = new Thickness(5),
            Content = new MadIcon { Kind = "close", Width = 13, Height = 13, Stroke = muted },
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = .6,
            ToolTip = Lang.T("Закрыть виджет", "Close widget")
        };
        close.Click += (_, _) => Close();
        top.Children.Add(close);
        // DragMove is only valid while the left button is down, which is why it runs from this
        // handler. The first press of a double-click still starts a drag, because its ClickCount
        // is 1.
        top.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) reveal(); else DragMove(); };

        var status = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center };
        var dot = new Ellipse { Width = 5, Height = 5, Margin = new Thickness(0, 0, 7, 0) };
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = wideMode ? HorizontalAlignment.Left : HorizontalAlignment.Center };
        statusRow.Children.Add(dot);
        statusRow.Children.Add(status);
        var mainColumn = new StackPanel();
        Grid.SetRow(mainColumn, 2);
        root.Children.Add(mainColumn);
        mainColumn.Children.Add(statusRow);
        var location = new TextBlock
        {
            FontSize = 10,
            TextAlignment = wideMode ? TextAlignment.Left : TextAlignment.Center,
            Foreground = muted,
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        // Binds against the window's DataContext, which is the model set above.
        location.SetBinding(TextBlock.TextProperty, new Binding(nameof(ViewModel.SelectedTitle)));
        mainColumn.Children.Add(location);

        var orb = new PowerOrb
        {
            Width = wideMode ? 148 : 166,
            Height = wideMode ? 148 : 166,
            HorizontalAlignment = HorizontalAlignment.Center,
            FadeWhenOff = true,
            ToolTip = Lang.T("Включить / выключить VPN", "Toggle VPN")
        };
        orb.SetBinding(PowerOrb.ConnectedProperty, new Binding(nameof(ViewModel.Connected)));
        orb.SetBinding(PowerOrb.ConnectingProperty, new Binding(nameof(ViewModel.Connecting)));
        // The orb is disabled whenever the model reports CanConnect as false, so clicks cannot
        // start a toggle then.
        orb.SetBinding(IsEnabledProperty, new Binding(nameof(ViewModel.CanConnect)));
        orb.Click += async (_, _) => await model.Toggle();

        if (wideMode)
        {
            var body = new Grid();
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.Children.Add(orb);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            Grid.SetColumn(stack, 1);
            body.Children.Add(stack);
            // Each tuple holds the caption, the model property path to bind, and the icon kind.
            var rows = new[]
            {
                (Lang.T("СКАЧАНО", "DOWNLOADED"), "Downloaded", "down"),
                (Lang.T("ОТПРАВЛЕНО", "UPLOADED"), "Uploaded", "up")
            };
            foreach (var row in rows)
            {
                var label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 4) };
                label.Children.Add(new MadIcon { Kind = row.Item3, Width = 11, Height = 11, Stroke = muted });
                label.Children.Add(new TextBlock { Text = row.Item1, FontSize = 8, Foreground = muted, Margin = new Thickness(5, 0, 0, 0) });
                stack.Children.Add(label);
                var number = new TextBlock { FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = foreground, Margin = new Thickness(0, 0, 0, 5) };
                // The path comes from the tuple, so the number shows the model's Downloaded or
                // Uploaded value as text.
                number.SetBinding(TextBlock.TextProperty, new Binding(row.Item2));
                stack.Children.Add(number);
            }
        }
        else
        {
            // In compact layouts the orb alone fills the stretching row.
            Grid.SetRow(orb, 1);
            root.Children.Add(orb);
        }

        void Refresh()
        {
            // Connected takes precedence over Connecting, so a model reporting both shows "on".
            status.Text = model.Connected ? Lang.T("VPN включён", "VPN is on") : model.Connecting ? Lang.T("Подключаемся…", "Connecting…") : Lang.T("VPN выключен", "VPN is off");
            // The dot turns green only when connected, and stays muted while connecting.
            dot.Fill = model.Connected ? Brush("#40DFA4") : muted;
        }
        model.PropertyChanged += RefreshOnVisualChange;
        Closed += (_, _) => model.PropertyChanged -= RefreshOnVisualChange;
        void RefreshOnVisualChange(object? sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored because only these two affect the status text and
            // dot.
            if (e.PropertyName == nameof(ViewModel.Connected) || e.PropertyName == nameof(ViewModel.Connecting)) Refresh();
        }
        // Runs once at construction, since no change event has fired yet to fill in the status.
        Refresh();
    }

    /// <summary>
    /// Parses a hex colour string such as "#40DFA4" into a new brush on every call.
    /// </summary>
    private static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFrom(color)!;
}
