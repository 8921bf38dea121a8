/*
 * Connects the window's form to a settings store and a monitoring service. The constructor loads
 * settings, creates the monitor, subscribes to its status and message events, fills the form and
 * hooks the power, closing and loaded events. Most action buttons first call SaveUiToSettings,
 * which copies every form field back into the shared _settings object, persists it and passes it
 * to the monitor. Monitor events are marshalled through the Dispatcher, so controls are only
 * touched on the UI thread whichever thread raised them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Galmenix.ExternalIpMonitor.App.Models;
using Galmenix.ExternalIpMonitor.App.Services;
using Microsoft.Win32;

namespace Galmenix.ExternalIpMonitor.App;

public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly MonitorService _monitorService;
    /// <summary>
    /// Shown in the password box in place of a stored password. SaveUiToSettings treats exactly
    /// this text as "unchanged", so the real password is never placed in the control.
    /// </summary>
    private const string StoredPasswordMask = "********";
    /// <summary>
    /// One mutable instance, edited in place by SaveUiToSettings and read by every handler. The
    /// same object is handed to the monitor, so edits reach it by reference as well as through
    /// RefreshSettings.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// While false and minimize-to-tray is on, a close request hides the window instead of closing
    /// it.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Tracks whether a password already exists in protected storage, so the mask text can be told
    /// apart from a newly typed password.
    /// </summary>
    private bool _hasStoredPassword;

    public MainWindow()
    {
        InitializeComponent();

        // Both icon attempts swallow any exception, so a missing or unreadable icon leaves the
        // default icon and the window still opens. When both succeed, the BitmapFrame from the
        // second assignment is the one kept.
        try
        {
            Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/app-icon.ico", UriKind.Absolute));
        }
        catch
        {
        }

        try
        {
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app-icon.ico", UriKind.Absolute));
        }
        catch
        {
        }

        _settingsService = new SettingsService();
        _settings = _settingsService.Load();
        try
        {
            // Creating the monitor can throw SingleInstanceException.
            _monitorService = new MonitorService(_settings, _settingsService);
        }
        catch (SingleInstanceException ex)
        {
            MessageBox.Show(this, ex.Message, "Galmenix IP Monitor", MessageBoxButton.OK, MessageBoxImage.Information);
            // Close and Shutdown are queued on the dispatcher, so they run after the constructor
            // has returned. The early return leaves _monitorService unassigned and skips all the
            // subscriptions below, including the Closing handler, so the tray option cannot cancel
            // this close.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
                Application.Current?.Shutdown();
            }));
            return;
        }
        _monitorService.StatusChanged += MonitorService_StatusChanged;
        _monitorService.UiMessage += MonitorService_UiMessage;

        // The form is filled before the first status is applied and before any handler can call
        // SaveUiToSettings, which would otherwise write empty controls back into the settings.
        LoadSettingsIntoUi();
        ApplyStatus(_monitorService.Status);

        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        Closing += MainWindow_Closing;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// async void event handler: StartAsync failures are caught here, because anything that escaped
    /// would surface on the dispatcher.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        AppendMessage("Application loaded.");
        if (_settings.Schedule.AutoStartMonitoringWhenAppLaunches)
        {
            try
            {
                await _monitorService.StartAsync();
                AppendMessage("Monitoring auto-started on app launch.");
            }
            catch (Exception ex)
            {
                AppendMessage("Start failed: " + ex.Message);
                ShowStyledPopup("Start failed", ex.Message, true);
            }
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_settings.Schedule.MinimizeToTrayOnClose && !_allowClose)
        {
            // Cancelling the close and hiding the window keeps the monitor and its subscriptions
            // alive.
            e.Cancel = true;
            Hide();
            AppendMessage("Window hidden. Monitoring remains active.");
        }
    }

    /// <summary>
    /// The two checks are independent. A resume event calls Resume whenever ResumeOnWake is set,
    /// even if PauseOnSleep was off and nothing was paused.
    /// </summary>
    private void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend && _settings.Schedule.PauseOnSleep)
        {
            _monitorService.Pause("Paused by sleep");
            AppendMessage("Monitoring paused because of sleep event.");
        }

        if (e.Mode == PowerModes.Resume && _settings.Schedule.ResumeOnWake)
        {
            _monitorService.Resume("Monitoring");
            AppendMessage("Monitoring resumed after wake event.");
        }
    }

    private void MonitorService_UiMessage(object? sender, string e)
    {
        // Invoke is synchronous, so the raising thread waits until the message is logged and any
        // popup is shown. The popup title is derived from the message text.
        Dispatcher.Invoke(() =>
        {
            AppendMessage(e);
            if (_settings.General.EnablePopupMessages)
            {
                ShowStyledPopup(GetPopupTitle(e), e, false);
            }
        });
    }

    private void MonitorService_StatusChanged(object? sender, MonitorRuntimeStatus e)
    {
        Dispatcher.Invoke(() => ApplyStatus(e));
    }

    /// <summary>
    /// Empty IPs and missing timestamps show as "-". Booleans appear as True/False, and times use a
    /// 24-hour sortable format.
    /// </summary>
    private void ApplyStatus(MonitorRuntimeStatus status)
    {
        StatusText.Text = status.StatusText;
        ActualIpText.Text = string.IsNullOrWhiteSpace(status.CurrentActualIp) ? "-" : status.CurrentActualIp;
        TunnelIpText.Text = string.IsNullOrWhiteSpace(status.CurrentTunnelIp) ? "-" : status.CurrentTunnelIp;
        VpnText.Text = status.VpnActive.ToString();
        LastLoopText.Text = status.LastLoopTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        LastSuccessText.Text = status.LastSuccessfulIpCheck?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        FailureText.Text = status.ConsecutiveFailures.ToString();
        OutageText.Text = status.IsOutageActive.ToString();
        EmailSuccessText.Text = status.LastEmailSuccessTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        EmailFailureText.Text = status.LastEmailFailureTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
    }

    private void LoadSettingsIntoUi()
    {
        BaseFolderTextBox.Text = _settings.General.BaseFolderLocation;
        CheckIntervalTextBox.Text = _settings.General.CheckIntervalSeconds.ToString();
        EnableKeepAliveCheckBox.IsChecked = !_settings.General.DisableAntiIdle;
        EnablePopupMessagesCheckBox.IsChecked = _settings.General.EnablePopupMessages;
        // Maps the stored string to a combo index: "IPv6"→1, "Any"→2, and anything else, including
        // "IPv4" or an unknown value, →0. SaveUiToSettings reads back the item's Content text, so
        // the combo items must stay in this order with these exact strings.
        IpModeComboBox.SelectedIndex = _settings.General.IpMode switch
        {
            "IPv6" => 1,
            "Any" => 2,
            _ => 0
        };

        EnableEmailNotificationsCheckBox.IsChecked = _settings.Email.EnableEmailNotifications;
        SmtpServerTextBox.Text = _settings.Email.SmtpServer;
        SmtpPortTextBox.Text = _settings.Email.SmtpPort.ToString();
        SmtpUserTextBox.Text = _settings.Email.SmtpUser;
        MailFromTextBox.Text = _settings.Email.MailFrom;
        MailToTextBox.Text = _settings.Email.MailTo;
        // An unknown or missing mode selects index 1, which matches the "STARTTLS / TLS" fallback
        // used when saving.
        EmailSecurityComboBox.SelectedIndex = _settings.Email.SecurityMode switch
        {
            "None" => 0,
            "SSL / TLS" => 2,
            _ => 1
        };
        UseHtmlCheckBox.IsChecked = _settings.Email.UseHtmlEmail;

        // Only checks whether a stored password exists; its value is never shown.
        _hasStoredPassword = !string.IsNullOrWhiteSpace(_settingsService.LoadProtectedPassword());
        SmtpPasswordBox.Password = _hasStoredPassword ? StoredPasswordMask : string.Empty;

        // Provider lists are edited as one entry per line and split back with SplitLines on save.
        ActualProvidersTextBox.Text = string.Join(Environment.NewLine, _settings.Providers.ActualExternalProviders);
        TunnelProvidersTextBox.Text = string.Join(Environment.NewLine, _settings.Providers.TunnelExternalProviders);

        EnableScheduleCheckBox.IsChecked = _settings.Schedule.EnableScheduleWindow;
        ActiveFromTextBox.Text = _settings.Schedule.ActiveFrom;
        ActiveToTextBox.Text = _settings.Schedule.ActiveTo;
        StartAtLoginCheckBox.IsChecked = _settings.Schedule.StartAtLogin;
        AutoStartMonitoringCheckBox.IsChecked = _settings.Schedule.AutoStartMonitoringWhenAppLaunches;
        PauseOnSleepCheckBox.IsChecked = _settings.Schedule.PauseOnSleep;
        ResumeOnWakeCheckBox.IsChecked = _settings.Schedule.ResumeOnWake;
    }

    private void SaveUiToSettings()
    {
        _settings.General.BaseFolderLocation = BaseFolderTextBox.Text.Trim();
        // Unparsable text falls back to a default: "abc" gives 240 seconds. Any integer that
        // parses is kept as typed, so "-5" stays -5.
        _settings.General.CheckIntervalSeconds = ParseInt(CheckIntervalTextBox.Text, 240);
        // The checkbox is the inverse of the stored flag: checked means DisableAntiIdle = false.
        _settings.General.DisableAntiIdle = !(EnableKeepAliveCheckBox.IsChecked ?? false);
        // Stores the selected item's visible text. With nothing selected, "IPv4" is used.
        _settings.General.IpMode = (IpModeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "IPv4";
        // One checkbox drives the general flag and all five notification popup flags, so they are
        // always saved equal.
        var popupsEnabled = EnablePopupMessagesCheckBox.IsChecked ?? false;
        _settings.General.EnablePopupMessages = popupsEnabled;
        _settings.Notifications.ShowStartupPopup = popupsEnabled;
        _settings.Notifications.ShowIpChangePopup = popupsEnabled;
        _settings.Notifications.ShowEmailFailurePopup = popupsEnabled;
        _settings.Notifications.ShowOutagePopup = popupsEnabled;
        _settings.Notifications.ShowRecoveryPopup = popupsEnabled;

        _settings.Email.EnableEmailNotifications = EnableEmailNotificationsCheckBox.IsChecked ?? false;
        _settings.Email.SmtpServer = SmtpServerTextBox.Text.Trim();
        _settings.Email.SmtpPort = ParseInt(SmtpPortTextBox.Text, 587);
        _settings.Email.SmtpUser = SmtpUserTextBox.Text.Trim();
        _settings.Email.MailFrom = MailFromTextBox.Text.Trim();
        _settings.Email.MailTo = MailToTextBox.Text.Trim();
        _settings.Email.SecurityMode = (EmailSecurityComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "STARTTLS / TLS";
        _settings.Email.UseHtmlEmail = UseHtmlCheckBox.IsChecked ?? false;

        _settings.Providers.ActualExternalProviders = SplitLines(ActualProvidersTextBox.Text);
        _settings.Providers.TunnelExternalProviders = SplitLines(TunnelProvidersTextBox.Text);

        _settings.Schedule.EnableScheduleWindow = EnableScheduleCheckBox.IsChecked ?? false;
        _settings.Schedule.ActiveFrom = ActiveFromTextBox.Text.Trim();
        _settings.Schedule.ActiveTo = ActiveToTextBox.Text.Trim();
        _settings.Schedule.StartAtLogin = StartAtLoginCheckBox.IsChecked ?? false;
        _settings.Schedule.AutoStartMonitoringWhenAppLaunches = AutoStartMonitoringCheckBox.IsChecked ?? false;
        _settings.Schedule.PauseOnSleep = PauseOnSleepCheckBox.IsChecked ?? false;
        _settings.Schedule.ResumeOnWake = ResumeOnWakeCheckBox.IsChecked ?? false;

        var password = SmtpPasswordBox.Password;
        // Saves only non-blank input that is new. With a stored password and the box still showing
        // "********", nothing is saved. With no stored password, even "********" is saved
        // literally. A blank box keeps the existing stored password rather than clearing it.
        if (!string.IsNullOrWhiteSpace(password) && (!_hasStoredPassword || password != StoredPasswordMask))
        {
            _settingsService.SaveProtectedPassword(password);
            _hasStoredPassword = true;
            SmtpPasswordBox.Password = StoredPasswordMask;
        }

        // Settings are persisted before the monitor is refreshed. If Save throws, the monitor is
        // not refreshed, and the exception propagates to the calling handler.
        _settingsService.Save(_settings);
        _monitorService.RefreshSettings(_settings);
    }

    private static int ParseInt(string value, int fallback)
    {
        // Leading and trailing whitespace is accepted by TryParse, so " 587 " parses to 587.
        return int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Handles both CRLF and LF text, trims every entry and drops blank lines: " a \r\n\r\nb\n"
    /// becomes ["a", "b"].
    /// </summary>
    private static List<string> SplitLines(string value)
    {
        return value
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    private void AppendMessage(string message)
    {
        // Each line is prefixed with the local time, and the view scrolls so the newest entry
        // stays visible.
        MessagesTextBox.AppendText($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        MessagesTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Form values are saved first so the monitor starts with what is on screen. If saving throws,
    /// StartAsync is never called.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveUiToSettings();
            AppendMessage("Start button clicked.");
            await _monitorService.StartAsync();
            AppendMessage("Monitoring start command sent.");
        }
        catch (Exception ex)
        {
            AppendMessage("Start failed: " + ex.Message);
            ShowStyledPopup("Start failed", ex.Message, true);
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await _monitorService.StopAsync();
        AppendMessage("Monitoring stopped.");
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        _monitorService.Pause("Paused manually");
        AppendMessage("Monitoring paused.");
    }

    private void ResumeButton_Click(object sender, RoutedEventArgs e)
    {
        _monitorService.Resume("Monitoring");
        AppendMessage("Monitoring resumed.");
    }

    /// <summary>
    /// Saves first, so the enabled check and the test use the current form values.
    /// </summary>
    private async void TestEmailButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveUiToSettings();
            if (!_settings.Email.EnableEmailNotifications)
            {
                // This notice is not forced, so with popups disabled the click gives no visible
                // response.
                ShowStyledPopup("Email disabled", "Email notifications are currently disabled in Settings > Email. Enable them before sending a test email.");
                return;
            }

            var ok = await _monitorService.TestEmailAsync();
            if (ok)
            {
                AppendMessage("Test email sent.");
                ShowStyledPopup("Test email", "Test email sent successfully.");
            }
            else
            {
                // A false result is only logged, with no popup.
                AppendMessage("Test email failed.");
            }
        }
        catch (Exception ex)
        {
            ShowStyledPopup("Email failed", ex.Message, true);
        }
    }

    private async void ForceSyncButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveUiToSettings();
            // The button stays disabled while the sync runs, so repeated clicks cannot overlap.
            // The finally block re-enables it even when saving or syncing throws.
            ForceSyncButton.IsEnabled = false;
            AppendMessage("Force current IP sync started...");
            await _monitorService.ForceCurrentIpSyncAsync();
            AppendMessage("Force current IP sync completed.");
        }
        catch (Exception ex)
        {
            ShowStyledPopup("Force sync failed", ex.Message, true);
        }
        finally
        {
            ForceSyncButton.IsEnabled = true;
        }
    }

    private void ResetPendingButton_Click(object sender, RoutedEventArgs e)
    {
        _monitorService.ResetPendingChange();
        AppendMessage("Pending change state reset.");
    }

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved and passed to the monitor before it is asked for the folder, which is
        // then opened through the shell.
        SaveUiToSettings();
        Process.Start(new ProcessStartInfo
        {
            FileName = _monitorService.GetLogFolder(),
            UseShellExecute = true
        });
    }

    private void ShowStyledPopup(string title, string message, bool isError = false, bool forceDisplay = false)
    {
        // forceDisplay bypasses the user's popup setting; every other popup respects it.
        if (!forceDisplay && !_settings.General.EnablePopupMessages)
        {
            return;
        }

        // The timeout is clamped to at least one second, so a setting of 0 or −3 becomes 1.
        var timeout = Math.Max(1, _settings.General.PopupTimeoutSeconds);
        // Owner ties the non-modal popup to this window; Show returns at once.
        var popup = new PopupMessageWindow(title, message, timeout, isError)
        {
            Owner = this
        };
        popup.Show();
    }

    private static string GetPopupTitle(string message)
    {
        // Matching ignores case, and the first matching rule wins. For example, "Outage recovered"
        // yields "Connectivity alert" because "outage" is checked before "recovered". Text
        // matching no rule gets the application name.
        var lower = message.ToLowerInvariant();
        if (lower.Contains("public ip change")) return "Public IP change detected";
        if (lower.Contains("outage")) return "Connectivity alert";
        if (lower.Contains("recovered") || lower.Contains("recovery")) return "Recovery notice";
        if (lower.Contains("email failed")) return "Email delivery failed";
        if (lower.Contains("crashed") || lower.Contains("fatal")) return "Monitor error";
        if (lower.Contains("started")) return "Monitor started";
        return "Galmenix IP Monitor";
    }

    private void WebsiteLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opened through the shell so the default browser handles the address. A failure is
            // reported as a popup instead of being thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowStyledPopup("Unable to open website", ex.Message, true);
        }
    }

    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveUiToSettings();
            AppendMessage("Settings saved.");
            // The confirmation is forced so it appears even when popups are disabled. The error
            // popup below is not forced, so a failed save only shows one when popups are enabled.
            ShowStyledPopup("Settings", "Settings saved successfully.", false, true);
        }
        catch (Exception ex)
        {
            ShowStyledPopup("Save failed", ex.Message, true);
        }
    }
}
