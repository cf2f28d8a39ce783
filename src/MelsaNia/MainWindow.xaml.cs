/*
 * Main window of a VPN client. It hosts the email and Telegram sign-in flow, the route list, and
 * the settings and device-picker overlays, and it keeps the app running from a system tray icon.
 * The constructor takes or builds the view model and binds it. It then applies English text, sizes
 * the window, and creates a tray menu that reaches the same actions as the window. Model property
 * changes go through Update to RefreshPresentation, so visibility, labels and enabled states
 * follow the model. Closing the window only hides it. The app ends through Quit, which sets a flag
 * so that ClosingWindow lets the close go through.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using MelsaNia.Core;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using WinForms = System.Windows.Forms;

namespace MelsaNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created once in the constructor and disposed in Quit.
    /// </summary>
    private readonly WinForms.NotifyIcon tray;
    /// <summary>
    /// Holds the current widget window. ShowWidget closes the old one before making a new one, so
    /// at most one exists.
    /// </summary>
    private WidgetWindow? widget;
    /// <summary>
    /// Set only by Quit. ClosingWindow reads it to choose between hiding the window and letting it
    /// close.
    /// </summary>
    private bool quitting;

    public MainWindow(ViewModel? model = null)
    {
        Model = model ?? new ViewModel();
        InitializeComponent();
        DataContext = Model;
        // Translate writes to named controls, so it must come after InitializeComponent.
        // RefreshPresentation then overwrites the state-dependent labels with text that matches
        // the model.
        Translate();
        RefreshPresentation();

        // The window is sized from the desktop work area. For a 1366×728 work area: MinWidth =
        // min(880, 1346) = 880, MinHeight = min(650, max(480, 708)) = 650, Width = min(1060, 1326)
        // = 1060, and Height = min(800, 688) = 688.
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(880, work.Width - 20);
        MinHeight = Math.Min(650, Math.Max(480, work.Height - 20));
        Width = Math.Min(1060, work.Width - 40);
        Height = Math.Min(800, work.Height - 40);
        // Uses the running executable's icon, or the generic application icon if none is
        // extracted.
        tray = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "MelsaNia",
            Visible = true
        };
        var menu = new WinForms.ContextMenuStrip();
        // Lang.T takes the Russian text first and the English text second. The menu labels are
        // chosen once here and are not refreshed later.
        menu.Items.Add(Lang.T("Открыть MelsaNia", "Open MelsaNia"), null, (_, _) => Reveal());
        menu.Items.Add(Lang.T("Включить / выключить VPN", "Toggle VPN"), null, async (_, _) => await Model.Toggle());
        menu.Items.Add(Lang.T("Виджет", "Widget"), null, (_, _) => ShowWidget(0));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Lang.T("Выйти", "Quit"), null, async (_, _) => await Quit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Reveal();
        Model.PropertyChanged += Update;
        // The tooltip changes only when ConnectedChanged fires, so until then it shows the plain
        // name set above.
        Model.ConnectedChanged += () => tray.Text = Model.Connected ? "MelsaNia · VPN ON" : "MelsaNia · VPN OFF";
        // Saved state is restored only after the window has loaded.
        Loaded += async (_, _) => await Model.Restore();
        Closing += ClosingWindow;
    }

    public ViewModel Model { get; }

    /// <summary>
    /// Show is needed because closing the window only hid it. A minimized window is restored before
    /// Activate so it actually comes to the front.
    /// </summary>
    public void Reveal()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The flag is set first because Shutdown closes this window, and without the flag
    /// ClosingWindow would cancel that close. The tunnel is stopped before the tray icon is removed
    /// and the app exits.
    /// </summary>
    private async Task Quit()
    {
        quitting = true;
        widget?.Close();
        await Model.Tunnel.Stop();
        tray.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Every close that does not come from Quit, including the title-bar button and HideClick,
    /// becomes a hide, so the app stays in the tray.
    /// </summary>
    private void ClosingWindow(object? sender, CancelEventArgs e)
    {
        if (!quitting)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void HideClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape closes the top overlay: the device picker if it is open, otherwise settings. Marking
    /// the key handled keeps it from reaching other handlers.
    /// </summary>
    private void WindowKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DevicesPanel.Visibility == Visibility.Visible) CloseDevices(sender, e);
        else CloseSettings(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Only the listed properties trigger a refresh and all other names are ignored. The
    /// empty-routes hint therefore updates only when one of these properties changes.
    /// </summary>
    private void Update(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModel.Challenge):
            case nameof(ViewModel.Connected):
            case nameof(ViewModel.Busy):
            case nameof(ViewModel.TelegramWaiting):
            case nameof(ViewModel.Connecting):
            case nameof(ViewModel.Access):
            case nameof(ViewModel.SelectedDevice):
                RefreshPresentation();
                break;
        }
    }

    private void RefreshPresentation()
    {
        // A non-empty Challenge means a code has been sent, so the email input is swapped for the
        // code input and the change-email button.
        var code = Model.Challenge != "";
        EmailBox.Visibility = code ? Visibility.Collapsed : Visibility.Visible;
        CodeBox.Visibility = code ? Visibility.Visible : Visibility.Collapsed;
        ChangeEmailButton.Visibility = code ? Visibility.Visible : Visibility.Collapsed;
        EmailLabel.Text = code ? Lang.T("Код из письма", "Code from your email") : Lang.T("Электронная почта", "Email address");
        EmailButtonLabel.Text = Model.Busy ? Lang.T("Подождите…", "Please wait…") : code ? Lang.T("Войти", "Sign in") : Lang.T("Получить код", "Send code");
        // Input stays disabled while the model is busy. Auto and ping are also disabled while a
        // connection is in progress.
        EmailButton.IsEnabled = TelegramButton.IsEnabled = !Model.Busy;
        AutoButton.IsEnabled = PingButton.IsEnabled = !Model.Busy && !Model.Connecting;
        TelegramHint.Text = Model.TelegramWaiting ? Lang.T("Подтвердите вход в Telegram. Аккаунт откроется автоматически.", "Confirm in Telegram. Your account will open automatically.") : "";
        StatusDot.Fill = new SolidColorBrush(Model.Connected ? Color.FromRgb(73, 235, 166) : Color.FromRgb(119, 114, 141));
        EmptyRoutes.Visibility = Model.Routes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeviceDetail.Text = Model.SelectedDevice == null ? Lang.T("Выберите слот для этого компьютера", "Choose a slot for this computer") : Lang.T("Используется на этом компьютере", "Used on this computer");
        PingLabel.Text = Model.Busy ? Lang.T("Проверяем…", "Checking…") : Lang.T("Проверить TCP", "Check TCP");
        // When signed out, both overlays are collapsed and every area is enabled again, so the
        // next sign-in starts on the main content.
        if (!Model.LoggedIn)
        {
            DevicesPanel.Visibility = SettingsPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.IsEnabled = true;
            MainContent.IsEnabled = true;
            AccountButton.IsEnabled = true;
        }
    }

    private async void ToggleClick(object sender, RoutedEventArgs e) => await Model.Toggle();

    /// <summary>
    /// One button does two steps. With no challenge it submits the email, and focus moves to the
    /// code box only if the model then reports a challenge. Otherwise it verifies the trimmed code
    /// and clears the box, whatever the result.
    /// </summary>
    private async void EmailClick(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        if (Model.Challenge == "")
        {
            await Model.Email(EmailBox.Text);
            if (Model.Challenge != "") CodeBox.Focus();
        }
        else
        {
            await Model.Verify(CodeBox.Text.Trim());
            CodeBox.Clear();
        }
    }

    private void EmailKey(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler. That handler is async void, so it is not awaited here.
        if (e.Key == Key.Enter) EmailClick(sender, e);
    }

    private void ChangeEmail(object sender, RoutedEventArgs e)
    {
        Model.ChangeEmail();
        CodeBox.Clear();
        EmailBox.Focus();
    }

    private async void TelegramClick(object sender, RoutedEventArgs e) => await Model.Telegram();
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Model.Refresh();
    private async void AutoClick(object sender, RoutedEventArgs e) => await Model.Check(true);
    private async void PingClick(object sender, RoutedEventArgs e) => await Model.Check();
    private async void SelectRoute(object sender, RoutedEventArgs e)
    {
        // Each route button carries its RouteRow in Tag. Any other sender is ignored.
        if (sender is System.Windows.Controls.Button { Tag: RouteRow row }) await Model.Select(row.Route);
    }

    private void FavoriteClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: RouteRow row }) Model.Favorite(row.Route);
    }

    /// <summary>
    /// Settings open only when signed in. The main content and account button are disabled so the
    /// panel behaves as a modal.
    /// </summary>
    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        if (!Model.LoggedIn) return;
        SettingsPanel.Visibility = Visibility.Visible;
        MainContent.IsEnabled = false;
        AccountButton.IsEnabled = false;
        DoneButton.Focus();
    }

    private void CloseSettings(object sender, RoutedEventArgs e)
    {
        DevicesPanel.Visibility = SettingsPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.IsEnabled = true;
        MainContent.IsEnabled = true;
        AccountButton.IsEnabled = true;
        AccountButton.Focus();
    }

    /// <summary>
    /// The device picker opens on top of settings and disables settings beneath it. CloseDevices
    /// undoes this and returns focus to the settings Done button.
    /// </summary>
    private void OpenDevices(object sender, RoutedEventArgs e)
    {
        DevicesPanel.Visibility = Visibility.Visible;
        SettingsPanel.IsEnabled = false;
        DevicesBox.Focus();
    }

    private void CloseDevices(object sender, RoutedEventArgs e)
    {
        DevicesPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.IsEnabled = true;
        DoneButton.Focus();
    }

    private void OverlayClick(object sender, MouseButtonEventArgs e) => CloseSettings(sender, e);
    private void DeviceOverlayClick(object sender, MouseButtonEventArgs e) => CloseDevices(sender, e);
    /// <summary>
    /// Clicks inside a dialog are marked handled so they do not reach the overlay handlers, which
    /// would close the dialog.
    /// </summary>
    private void ModalClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// The picker closes only if the model now reports this device as selected with no error.
    /// Otherwise it stays open.
    /// </summary>
    private async void UseDeviceClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: DeviceChoice device })
        {
            await Model.ChooseDevice(device.Id);
            if (Model.SelectedDevice == device.Id && string.IsNullOrEmpty(Model.Error)) CloseDevices(sender, e);
        }
    }

    private void AccountClick(object sender, RoutedEventArgs e) => ViewModel.Open("https://service.example/#view-account");

    private void SupportClick(object sender, RoutedEventArgs e) => ViewModel.Open("https://service.example");
    private void LanguageClick(object sender, RoutedEventArgs e) => MessageBox.Show(Lang.T("MelsaNia использует язык Windows: русский или английский. После изменения языка системы перезапустите приложение.", "MelsaNia follows your Windows display language: English or Russian. Restart the app after changing it."), "MelsaNia");

    private void DiagnosticsClick(object sender, RoutedEventArgs e)
    {
        // Replaces the clipboard text with the model's diagnostics report before telling the user.
        Clipboard.SetText(Model.Diagnostics());
        MessageBox.Show(Lang.T("Диагностика скопирована. Можно отправить её поддержке.", "Diagnostics copied. You can send it to support."), "MelsaNia");
    }

    private async void LogoutClick(object sender, RoutedEventArgs e)
    {
        // Sign-out runs only after a Yes answer, and settings close after it finishes.
        if (MessageBox.Show(Lang.T("Выйти из аккаунта и выключить VPN?", "Sign out and disconnect VPN?"), "MelsaNia", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            await Model.Logout();
            CloseSettings(sender, e);
        }
    }

    private void WidgetClassic(object sender, RoutedEventArgs e) => ShowWidget(0);
    private void WidgetPulse(object sender, RoutedEventArgs e) => ShowWidget(1);
    private void WidgetDashboard(object sender, RoutedEventArgs e) => ShowWidget(2);

    /// <summary>
    /// The style index comes from the three widget handlers and the tray menu (0, 1 or 2). Reveal
    /// is passed in so the widget can bring this window back.
    /// </summary>
    private void ShowWidget(int style)
    {
        widget?.Close();
        widget = new WidgetWindow(Model, style, Reveal);
        widget.Show();
    }

    private void Translate()
    {
        // The markup text is kept as-is when Lang.Ru is set. In every other case this method
        // overwrites the static labels with English.
        if (Lang.Ru) return;
        foreach (var item in new (System.Windows.Controls.TextBlock Block, string Text)[] {
            (Tagline, "YOUR PERSONAL SPACE"),
            (LoginTitle, "Your space.\nWithout limits."),
            (LoginDetail, "One account. All your devices.\nA secure connection, one touch away."),
            (SignInTitle, "Welcome back"),
            (SignInDetail, "Sign in to find your subscription."),
            (EmailLabel, "Email address"),
            (EmailButtonLabel, "Send code"),
            (OrLabel, "or"),
            (TelegramLabel, "Continue with Telegram"),
            (SecureLabel, "SECURE CONNECTION"),
            (RoutesTitle, "Routes"),
            (RoutesCaption, "Choose your direction"),
            (AutoLabel, "Automatic"),
            (PingLabel, "Check TCP"),
            (EmptyRoutesLabel, "Choose a device slot for this computer"),
            (HomeAccountTitle, "Your MelsaNia"),
            (HomeUntilLabel, "VALID UNTIL"),
            (HomeManageLabel, "Manage subscription"),
            (DownLabel, "DOWNLOADED"),
            (UpLabel, "UPLOADED"),
            (SettingsTitle, "Settings"),
            (ProfileLabel, "YOUR PERSONAL SPACE"),
            (PlanLabel, "PLAN"),
            (UntilLabel, "VALID UNTIL"),
            (RenewLabel, "Manage subscription"),
            (DeviceLabel, "DEVICES"),
            (DeviceDetail, "Used on this computer"),
            (RefreshLabel, "Refresh access"),
            (ControlLabel, "QUICK CONTROLS"),
            (WidgetClassicLabel, "Compact"),
            (WidgetClassicDetail, "Your desktop widget"),
            (WidgetPulseLabel, "Pulse"),
            (WidgetPulseDetail, "Dark glass and a soft glow"),
            (WidgetDashboardLabel, "Connection"),
            (WidgetDashboardDetail, "Status and data usage"),
            (LanguageLabel, "Language"),
            (LanguageDetail, "Follows Windows"),
            (DiagnosticLabel, "Diagnostics"),
            (SupportLabel, "Mad support"),
            (DevicePickerTitle, "Your devices"),
            (DevicePickerDetail, "Choose a slot for this computer")}) item.Block.Text = item.Text;
        // These controls are buttons set through Content rather than TextBlocks, so they are
        // handled outside the table.
        ChangeEmailButton.Content = "Use another email";
        ResumeButton.Content = "Refresh access";
        ChooseDeviceHome.Content = "Choose a device";
        DoneButton.Content = "Done";
        LogoutButton.Content = "Sign out";
    }
}
