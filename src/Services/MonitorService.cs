/*
 * Polls two configured lists of public-IP lookup URLs on a background loop, keeps the last
 * confirmed answer of each in small state files, and reports the VPN as active whenever the two
 * answers differ, ignoring case. A live answer that differs from the saved one becomes a confirmed
 * change only after enough matching checks inside a time window, counted in one pending file per
 * view. A confirmed change raises a popup message, sends an email and writes a history entry
 * before the new value is saved. Repeated lookup failures open an outage that sends a recovery
 * summary on the next success. A dated marker limits the heartbeat email to one per day.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using Galmenix.ExternalIpMonitor.App.Models;

namespace Galmenix.ExternalIpMonitor.App.Services;

public sealed class MonitorService
{
    /// <summary>
    /// One shared mutable object that the loop thread, the command methods and the UI handlers all
    /// read; every StatusChanged event passes this same instance.
    /// </summary>
    public MonitorRuntimeStatus Status { get; } = new();
    public event EventHandler<MonitorRuntimeStatus>? StatusChanged;
    /// <summary>
    /// Raised directly on whichever thread produced the message, often the loop's thread-pool
    /// thread, unlike StatusChanged, which RaiseStatus marshals through the WPF dispatcher.
    /// </summary>
    public event EventHandler<string>? UiMessage;

    private readonly SettingsService _settingsService;
    private readonly KeepAliveService _keepAliveService;
    private readonly StartupService _startupService;
    /// <summary>
    /// Used in emails, in the runtime status file and in the lock info; falls back to a fixed file
    /// name when the runtime reports no process path.
    /// </summary>
    private readonly string _appPath;
    /// <summary>
    /// The settings, logger and mail service are replaced together by RefreshSettings. The logger
    /// also supplies every state, pending, marker and template path, so the on-disk state followed
    /// is always the one the current logger reports.
    /// </summary>
    private AppSettings _settings;
    private LoggerService _logger;
    private MailService _mailService;
    /// <summary>
    /// Created by StartAsync and cancelled by StopAsync, which then awaits _loopTask so the loop
    /// has finished before the stopped status is written.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private Mutex? _mutex;
    /// <summary>
    /// One client serves every provider request. The 15-second timeout bounds each request, so a
    /// check where three actual and three tunnel providers all hang takes about 90 seconds before
    /// the loop's own delay begins.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Set only while an outage is open, written into the runtime status file, and cleared again by
    /// RegisterLookupSuccess.
    /// </summary>
    private DateTime? _outageStart;
    private DateTime? _outageEnd;

    /// <summary>
    /// In-memory copies that each save updates; the checks in this class read saved values back
    /// from the state files instead of from these fields.
    /// </summary>
    private string? _savedActual;
    private string? _savedTunnel;

    /// <summary>
    /// Snapshot taken by StartOutage when an outage opens and used as the "before" side of the
    /// recovery summary; RegisterLookupSuccess resets all of them once recovery is handled.
    /// </summary>
    private string? _beforeActual;
    private string? _beforeTunnel;
    private bool _beforeVpnActive;
    private string? _beforeLocalIpv4;
    private string? _beforeLocalIpv6;
    private string? _beforeAdapter;
    private string? _beforeGateway;

    /// <summary>
    /// Order matters here. The logger is initialized before the lock because the mutex name comes
    /// from the logger's actual-IP state file path. The lock is taken before any state is loaded,
    /// so a second instance throws SingleInstanceException before it reads state files. The
    /// start-at-login registration is rewritten only when it differs from the settings.
    /// </summary>
    public MonitorService(AppSettings settings, SettingsService settingsService)
    {
        _settings = settings;
        _settingsService = settingsService;
        _keepAliveService = new KeepAliveService();
        _startupService = new StartupService();
        _logger = new LoggerService(_settings);
        _mailService = new MailService(_settings, _settingsService);
        _logger.Initialize();
        _appPath = Environment.ProcessPath ?? "Galmenix.ExternalIpMonitor.App.exe";
        AcquireSingleInstanceLock();
        LoadPersistentState();

        if (_settings.Schedule.StartAtLogin != _startupService.IsStartAtLoginEnabled())
        {
            _startupService.SetStartAtLogin(_settings.Schedule.StartAtLogin);
        }
    }

    /// <summary>
    /// Swaps in new settings, logger and mail service without touching outage tracking, failure
    /// counters or Status. A running loop reads _settings on every pass, so new intervals, modes
    /// and providers take effect from its next iteration.
    /// </summary>
    public void RefreshSettings(AppSettings settings)
    {
        _settings = settings;
        _logger = new LoggerService(_settings);
        _mailService = new MailService(_settings, _settingsService);
        _logger.Initialize();

        if (_settings.Schedule.StartAtLogin != _startupService.IsStartAtLoginEnabled())
        {
            _startupService.SetStartAtLogin(_settings.Schedule.StartAtLogin);
        }

        RaiseStatus();
    }

    /// <summary>
    /// Returns a completed task at once; the loop runs on the thread pool. A second call while
    /// running does nothing.
    /// </summary>
    public Task StartAsync()
    {
        if (Status.IsRunning)
        {
            return Task.CompletedTask;
        }

        // Throws InvalidOperationException listing every problem. Because this runs before
        // IsRunning is set, a failed start leaves the service stopped, and it can be started again
        // once settings are corrected.
        TestConfig();
        Status.IsRunning = true;
        Status.IsPaused = false;
        Status.StatusText = "Starting";
        RaiseStatus();

        _cts = new CancellationTokenSource();
        // Any exception other than cancellation that escapes the loop ends monitoring. Status
        // becomes FatalError, the error is logged, the runtime file is written and a popup message
        // is raised. IsRunning is cleared, so StartAsync can start a fresh loop.
        _loopTask = Task.Run(async () =>
        {
            // Cancellation from StopAsync arrives as an OperationCanceledException from Task.Delay
            // or a provider request, and counts as a normal stop.
            try
            {
                await RunLoopAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Status.IsRunning = false;
                Status.IsPaused = false;
                Status.StatusText = "FatalError";
                _logger.Write("ERROR", "FATAL", ex.ToString());
                WriteRuntimeStatus(Status.StatusText);
                RaiseStatus();
                UiMessage?.Invoke(this, $"Monitor crashed: {ex.Message}");
            }
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// After a crash IsRunning is already false, so this returns without writing "Stopped".
    /// Cancelling interrupts a pending Task.Delay or provider request. Email sends and their retry
    /// delays take no token, so a stop that arrives during a failing send waits until the retries
    /// run out.
    /// </summary>
    public async Task StopAsync()
    {
        if (!Status.IsRunning)
        {
            return;
        }

        _cts?.Cancel();

        if (_loopTask is not null)
        {
            try
            {
                await _loopTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        Status.IsRunning = false;
        Status.IsPaused = false;
        Status.StatusText = "Stopped";
        WriteRuntimeStatus(Status.StatusText);
        RaiseStatus();
    }

    /// <summary>
    /// Only sets the flag and text. On its next pass inside the schedule window, the loop clears
    /// any pause except one whose text is "Paused by sleep", so that reason must be lifted by
    /// calling Resume.
    /// </summary>
    public void Pause(string reason = "Paused")
    {
        Status.IsPaused = true;
        Status.StatusText = reason;
        RaiseStatus();
    }

    public void Resume(string reason = "Monitoring")
    {
        Status.IsPaused = false;
        Status.StatusText = reason;
        RaiseStatus();
    }

    /// <summary>
    /// Unlike the internal senders, which log and return false when email is disabled, this throws.
    /// It returns true only if some attempt succeeded.
    /// </summary>
    public async Task<bool> TestEmailAsync()
    {
        if (!_settings.Email.EnableEmailNotifications)
        {
            throw new InvalidOperationException("Email notifications are disabled.");
        }

        return await SendManualTestEmailAsync();
    }

    /// <summary>
    /// Sends right away, whatever the hour and the daily marker, and leaves the marker untouched,
    /// so the scheduled heartbeat still goes out that day.
    /// </summary>
    public async Task TestHeartbeatAsync()
    {
        await SendHeartbeatEmailAsync();
    }

    /// <summary>
    /// Accepts the live values at once and skips confirmation counting. It clears both pending
    /// files, writes a "Force sync" history entry and sends no change email. If neither view can be
    /// retrieved it throws before anything is saved. Outage tracking is not touched, and the
    /// earlier status text is restored, or "Monitoring" when it was blank.
    /// </summary>
    public async Task ForceCurrentIpSyncAsync()
    {
        var previousStatus = string.IsNullOrWhiteSpace(Status.StatusText) ? "Monitoring" : Status.StatusText;
        var ipViews = await GetExternalIpViewsAsync(CancellationToken.None);
        if (ipViews is null)
        {
            _logger.Write("ERROR", "COMMAND", "ForceCurrentIpSync failed because no public IP view could be retrieved.");
            throw new InvalidOperationException("Could not retrieve any public IP view.");
        }

        var savedActual = GetLastSavedActualIp();
        var savedTunnel = GetLastSavedTunnelIp();
        SaveCurrentActualIp(ipViews.ActualIp);
        SaveCurrentTunnelIp(ipViews.TunnelIp);
        ClearPendingActualChangeState();
        ClearPendingTunnelChangeState();
        _logger.WriteHistory("Force sync", savedActual, ipViews.ActualIp, savedTunnel, ipViews.TunnelIp, ipViews.VpnActive);
        _logger.Write("INFO", "COMMAND", $"Force synced Actual External IP: {ipViews.ActualIp} | Tunnel External IP: {ipViews.TunnelIp} | VPN Active: {ipViews.VpnActive}");
        Status.CurrentActualIp = ipViews.ActualIp;
        Status.CurrentTunnelIp = ipViews.TunnelIp;
        Status.VpnActive = ipViews.VpnActive;
        Status.StatusText = previousStatus;
        RaiseStatus();
        UiMessage?.Invoke(this, $"Force current IP sync completed successfully.\n\nActual External IP: {ipViews.ActualIp}\nTunnel External IP: {ipViews.TunnelIp}\nVPN Active: {ipViews.VpnActive}");
    }

    /// <summary>
    /// Empties both pending files, so the next differing check starts again at count 1; the saved
    /// IPs stay as they are.
    /// </summary>
    public void ResetPendingChange()
    {
        ClearPendingActualChangeState();
        ClearPendingTunnelChangeState();
        _logger.Write("INFO", "COMMAND", "Pending change state reset.");
    }

    public void RotateLogsNow()
    {
        _logger.Write("INFO", "COMMAND", "Log maintenance requested.");
    }

    public string GetLogFolder() => _settings.BaseFolderResolved;

    /// <summary>
    /// Blocks the calling thread until both provider lists have been queried, which can take up to
    /// the client timeout per provider. The live lines are blank when no view was retrieved, and
    /// the pending lines are blank when no candidate is recorded.
    /// </summary>
    public string GetStatusOnlyText()
    {
        var ipViews = GetExternalIpViewsAsync(CancellationToken.None).GetAwaiter().GetResult();
        var actualPending = GetPendingState(_logger.PendingChangeFileActual);
        var tunnelPending = GetPendingState(_logger.PendingChangeFileTunnel);
        return string.Join(Environment.NewLine,
            $"Saved Actual External IP : {GetLastSavedActualIp()}",
            $"Saved Tunnel External IP : {GetLastSavedTunnelIp()}",
            $"Live Actual External IP  : {ipViews?.ActualIp}",
            $"Live Tunnel External IP  : {ipViews?.TunnelIp}",
            $"VPN Active               : {ipViews?.VpnActive}",
            $"Pending Actual Candidate : {actualPending?.CandidateIp}",
            $"Pending Actual Count     : {actualPending?.Count}",
            $"Pending Tunnel Candidate : {tunnelPending?.CandidateIp}",
            $"Pending Tunnel Count     : {tunnelPending?.Count}",
            $"Heartbeat Marker         : {GetHeartbeatMarker()}",
            $"Runtime Status File      : {_logger.RuntimeStatusFile}",
            $"Check Interval           : {_settings.General.CheckIntervalSeconds}",
            $"IP Mode                  : {_settings.General.IpMode}",
            $"SMTP Server              : {_settings.Email.SmtpServer}");
    }

    /// <summary>
    /// Runs once per start. It settles the saved IPs, which may block on a live lookup, and sends
    /// the optional startup email. Each pass then gates on the schedule window, resumes, nudges
    /// keep-alive, checks IPs, handles the heartbeat, writes the runtime file, raises status and
    /// waits.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        InitializeCurrentIps();
        _logger.Write("INFO", "START", "External IP Monitor starting.");
        Status.StatusText = "Monitoring";
        RaiseStatus();
        var popupMessage = _settings.General.EnablePopupMessages ? "enabled" : "disabled";
        // Raised on every start; EnablePopupMessages only changes the word shown in the text.
        UiMessage?.Invoke(this, "App started successfully. Popup window messages are " + popupMessage + ".");

        if (_settings.Email.EnableEmailNotifications && _settings.Notifications.SendStartupTestEmail)
        {
            await SendStartupTestEmailAsync();
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            Status.LastLoopTime = DateTime.Now;

            // Outside the window no lookup, keep-alive or heartbeat runs; only the pause status
            // and runtime file are refreshed. The wait here has a 5-second floor, so an interval
            // of 2 still waits 5 seconds.
            if (!IsWithinScheduleWindow())
            {
                Pause("Outside schedule window");
                WriteRuntimeStatus(Status.StatusText);
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, _settings.General.CheckIntervalSeconds)), cancellationToken);
                continue;
            }

            // Coming back inside the window clears the schedule pause here, before any lookup
            // runs.
            if (Status.IsPaused && Status.StatusText != "Paused by sleep")
            {
                Resume("Monitoring");
            }

            if (!_settings.General.DisableAntiIdle)
            {
                // Keep-alive errors are swallowed, so a failing nudge never ends the loop.
                try { _keepAliveService.Nudge(); } catch { }
            }

            // The IP check runs before the heartbeat, so the heartbeat's VPN field reflects this
            // pass. The runtime file is written after both with the final status text.
            await ProcessIpCheckAsync(cancellationToken);
            await HandleHeartbeatAsync();
            WriteRuntimeStatus(Status.StatusText);
            RaiseStatus();
            // The normal wait has a 15-second floor: an interval of 10 still waits 15 seconds, and
            // an interval of 60 waits 60.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(15, _settings.General.CheckIntervalSeconds)), cancellationToken);
        }
    }

    /// <summary>
    /// Both bounds are inclusive. When ActiveTo is earlier than ActiveFrom the window wraps past
    /// midnight. With 22:00 to 06:00, 23:00 passes the first test and 05:00 the second, while 12:00
    /// fails both.
    /// </summary>
    private bool IsWithinScheduleWindow()
    {
        if (!_settings.Schedule.EnableScheduleWindow)
        {
            return true;
        }

        // An unparsable bound counts as always inside the window, so a bad time string disables
        // the gate instead of pausing monitoring.
        if (!TimeSpan.TryParse(_settings.Schedule.ActiveFrom, out var from))
        {
            return true;
        }

        if (!TimeSpan.TryParse(_settings.Schedule.ActiveTo, out var to))
        {
            return true;
        }

        var now = DateTime.Now.TimeOfDay;
        return to >= from
            ? now >= from && now <= to
            : now >= from || now <= to;
    }

    private async Task ProcessIpCheckAsync(CancellationToken cancellationToken)
    {
        var savedActual = GetLastSavedActualIp();
        var savedTunnel = GetLastSavedTunnelIp();
        var ipViews = await GetExternalIpViewsAsync(cancellationToken);
        // Both strings are taken once per check: the first goes into the change email, the second,
        // with weekday and UTC offset, into log lines.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var detailedTimestamp = DateTime.Now.ToString("dddd HH:mm:ss zzz");

        // A failed lookup leaves the saved state and the IPs in Status untouched; only the failure
        // counter and outage tracking move.
        if (ipViews is null)
        {
            RegisterLookupFailure();
            _logger.Write("WARN", "IP", $"Could not retrieve any public IP view at {detailedTimestamp}");
            Status.StatusText = "LookupFailed";
            return;
        }

        // Runs before the change logic, so a recovery summary pairs the outage snapshot with these
        // live values. It blocks until that summary email finishes.
        RegisterLookupSuccess(ipViews.ActualIp ?? string.Empty, ipViews.TunnelIp ?? string.Empty, ipViews.VpnActive);
        Status.LastSuccessfulIpCheck = DateTime.Now;

        // A blank saved value, as on a first run or after the file was emptied, adopts the live
        // value, so that view compares equal and opens no pending change. Both live views are
        // non-blank here, because GetExternalIpViewsAsync fills a missing view from the other.
        if (string.IsNullOrWhiteSpace(savedActual))
        {
            SaveCurrentActualIp(ipViews.ActualIp);
            savedActual = ipViews.ActualIp;
            _logger.Write("INFO", "STATE", "Actual External IP stored after empty state: " + savedActual);
        }

        if (string.IsNullOrWhiteSpace(savedTunnel))
        {
            SaveCurrentTunnelIp(ipViews.TunnelIp);
            savedTunnel = ipViews.TunnelIp;
            _logger.Write("INFO", "STATE", "Tunnel External IP stored after empty state: " + savedTunnel);
        }

        bool actualChangedConfirmed;
        // Case-insensitive so IPv6 addresses that differ only in hex letter case are not treated
        // as a change.
        if (!string.Equals(ipViews.ActualIp, savedActual, StringComparison.OrdinalIgnoreCase))
        {
            actualChangedConfirmed = ConfirmOrResetPendingChangeGeneric("Actual External", savedActual, ipViews.ActualIp, _logger.PendingChangeFileActual);
        }
        else
        {
            // A match clears the pending count. If a candidate is seen once and the old address
            // then returns, the next differing check starts again at 1.
            ClearPendingActualChangeState();
            _logger.Write("INFO", "IP", $"Actual External IP unchanged at {detailedTimestamp} : {ipViews.ActualIp}");
            actualChangedConfirmed = false;
        }

        bool tunnelChangedConfirmed;
        if (!string.Equals(ipViews.TunnelIp, savedTunnel, StringComparison.OrdinalIgnoreCase))
        {
            tunnelChangedConfirmed = ConfirmOrResetPendingChangeGeneric("Tunnel External", savedTunnel, ipViews.TunnelIp, _logger.PendingChangeFileTunnel);
        }
        else
        {
            ClearPendingTunnelChangeState();
            _logger.Write("INFO", "IP", $"Tunnel External IP unchanged at {detailedTimestamp} : {ipViews.TunnelIp}");
            tunnelChangedConfirmed = false;
        }

        // The VPN state is derived only from whether the two saved addresses differ. Values that
        // are not yet confirmed keep their saved value, so a pending change cannot flip it.
        var oldVpnActive = !string.Equals(savedActual, savedTunnel, StringComparison.OrdinalIgnoreCase);
        var finalActual = actualChangedConfirmed ? ipViews.ActualIp : savedActual;
        var finalTunnel = tunnelChangedConfirmed ? ipViews.TunnelIp : savedTunnel;
        var finalVpnActive = !string.Equals(finalActual, finalTunnel, StringComparison.OrdinalIgnoreCase);
        var stateChanged = oldVpnActive != finalVpnActive;

        // While a change is still being confirmed, Status keeps showing the saved values, and
        // PendingChange marks that a live view currently differs.
        if (!actualChangedConfirmed && !tunnelChangedConfirmed && !stateChanged)
        {
            Status.CurrentActualIp = savedActual;
            Status.CurrentTunnelIp = savedTunnel;
            Status.VpnActive = oldVpnActive;
            Status.StatusText = !string.Equals(ipViews.ActualIp, savedActual, StringComparison.OrdinalIgnoreCase) ||
                                !string.Equals(ipViews.TunnelIp, savedTunnel, StringComparison.OrdinalIgnoreCase)
                ? "PendingChange"
                : "Monitoring";
            return;
        }

        var reasons = new List<string>();
        if (actualChangedConfirmed)
        {
            reasons.Add("Actual External IP changed");
        }
        if (tunnelChangedConfirmed)
        {
            reasons.Add("Tunnel External IP changed");
        }
        if (oldVpnActive != finalVpnActive)
        {
            reasons.Add(finalVpnActive ? "VPN became active" : "VPN became inactive");
        }

        var reason = reasons.Count == 0 ? "Public IP view state changed" : string.Join("; ", reasons);
        _logger.Write("INFO", "CHANGE", $"Confirmed public IP / VPN state change. Reason: {reason} | Old Actual: {savedActual} | New Actual: {finalActual} | Old Tunnel: {savedTunnel} | New Tunnel: {finalTunnel} | Old VPN: {oldVpnActive} | New VPN: {finalVpnActive}");
        // The popup and email go out with the old values before the state files are overwritten.
        // The saves below happen whatever the email result, so a failed email does not cause the
        // same change to be reported again.
        ShowIpChangePopup(savedActual, finalActual, savedTunnel, finalTunnel, finalVpnActive);
        await SendPublicIpChangeEmailAsync(reason, savedActual, finalActual, savedTunnel, finalTunnel, oldVpnActive, finalVpnActive, timestamp);

        if (actualChangedConfirmed)
        {
            SaveCurrentActualIp(finalActual);
            ClearPendingActualChangeState();
        }
        if (tunnelChangedConfirmed)
        {
            SaveCurrentTunnelIp(finalTunnel);
            ClearPendingTunnelChangeState();
        }
        if (stateChanged && !actualChangedConfirmed && !tunnelChangedConfirmed)
        {
            SaveCurrentActualIp(finalActual);
            SaveCurrentTunnelIp(finalTunnel);
        }

        // The history entry is written after saving, with the same old and new values the email
        // used.
        _logger.WriteHistory(reason, savedActual, finalActual, savedTunnel, finalTunnel, finalVpnActive);
        Status.CurrentActualIp = finalActual;
        Status.CurrentTunnelIp = finalTunnel;
        Status.VpnActive = finalVpnActive;
        Status.StatusText = "Monitoring";
    }

    /// <summary>
    /// Example with HeartbeatHour24 set to 8: every pass between 08:00 and 08:59 is eligible, and
    /// the first successful send writes today's date as the marker, so later passes return early. A
    /// failed or skipped send leaves the marker unset, so the next pass in that hour tries again.
    /// If no pass falls in that hour, no heartbeat is sent that day.
    /// </summary>
    private async Task HandleHeartbeatAsync()
    {
        if (!_settings.Notifications.SendHeartbeatEmail)
        {
            return;
        }

        var now = DateTime.Now;
        if (now.Hour != _settings.Notifications.HeartbeatHour24)
        {
            return;
        }

        var today = now.ToString("yyyy-MM-dd");
        if (GetHeartbeatMarker() == today)
        {
            return;
        }

        var sent = await SendHeartbeatEmailAsync();
        if (sent)
        {
            SetHeartbeatMarker(today);
        }
    }

    /// <summary>
    /// Runs its own fresh lookup, so the live fields are blank when that lookup fails even if the
    /// loop has saved values. The dictionary keys double as placeholder names for custom templates,
    /// so renaming a key breaks any template that uses it.
    /// </summary>
    private async Task<bool> SendStartupTestEmailAsync()
    {
        var net = GetNetworkContext();
        var ipViews = await GetExternalIpViewsAsync(CancellationToken.None);
        var fields = new Dictionary<string, object>
        {
            ["Status"] = "Script started successfully",
            ["Computer"] = Environment.MachineName,
            ["User"] = Environment.UserName,
            ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["To"] = _settings.Email.MailTo,
            ["Server"] = _settings.Email.SmtpServer,
            ["Saved Actual External"] = GetLastSavedActualIp(),
            ["Saved Tunnel External"] = GetLastSavedTunnelIp(),
            ["Live Actual External"] = ipViews?.ActualIp ?? string.Empty,
            ["Live Tunnel External"] = ipViews?.TunnelIp ?? string.Empty,
            ["VPN Active"] = ipViews?.VpnActive ?? false,
            ["CheckInterval"] = $"{_settings.General.CheckIntervalSeconds} seconds",
            ["HeartbeatHour24"] = _settings.Notifications.HeartbeatHour24,
            ["Adapter"] = net.Adapter,
            ["InterfaceAlias"] = net.InterfaceAlias,
            ["LocalIPv4"] = net.LocalIPv4,
            ["LocalIPv6"] = net.LocalIPv6,
            ["Gateway"] = net.Gateway,
            ["ScriptPath"] = _appPath
        };

        var plain = NewPlainTextBody("startup", "Galmenix Startup Test - IP Monitor", fields);
        var html = NewHtmlEmailBody("startup", "Galmenix Startup Test - IP Monitor", "This startup notification confirms the monitor launched, both public IP views were checked, and email delivery is working.", fields);
        return await SendEmailWithRetriesAsync("Galmenix Startup Test - IP Monitor", plain, html);
    }

    /// <summary>
    /// Same layout as the startup message, without the saved values; only TestEmailAsync calls it.
    /// </summary>
    private async Task<bool> SendManualTestEmailAsync()
    {
        var net = GetNetworkContext();
        var ipViews = await GetExternalIpViewsAsync(CancellationToken.None);
        var fields = new Dictionary<string, object>
        {
            ["Status"] = "Manual test email sent successfully",
            ["Purpose"] = "Manual email test from application",
            ["Triggered By"] = Environment.UserName,
            ["Computer"] = Environment.MachineName,
            ["User"] = Environment.UserName,
            ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["To"] = _settings.Email.MailTo,
            ["Server"] = _settings.Email.SmtpServer,
            ["Live Actual External"] = ipViews?.ActualIp ?? string.Empty,
            ["Live Tunnel External"] = ipViews?.TunnelIp ?? string.Empty,
            ["VPN Active"] = ipViews?.VpnActive ?? false,
            ["CheckInterval"] = $"{_settings.General.CheckIntervalSeconds} seconds",
            ["Adapter"] = net.Adapter,
            ["InterfaceAlias"] = net.InterfaceAlias,
            ["LocalIPv4"] = net.LocalIPv4,
            ["LocalIPv6"] = net.LocalIPv6,
            ["Gateway"] = net.Gateway,
            ["ScriptPath"] = net.ScriptPath
        };

        var plain = NewPlainTextBody("manualtest", "Galmenix Test Email - IP Monitor", fields);
        var html = NewHtmlEmailBody("manualtest", "Galmenix Test Email - IP Monitor", "This manual test message confirms that the application can connect to the configured SMTP server and send email successfully.", fields);
        return await SendEmailWithRetriesAsync("Galmenix Test Email - IP Monitor", plain, html);
    }

    /// <summary>
    /// Uses saved values and Status.VpnActive instead of a live lookup, so it reports the last
    /// confirmed state.
    /// </summary>
    private async Task<bool> SendHeartbeatEmailAsync()
    {
        var net = GetNetworkContext();
        var fields = new Dictionary<string, object>
        {
            ["Status"] = "Script is running",
            ["Computer"] = Environment.MachineName,
            ["User"] = Environment.UserName,
            ["Actual External IP"] = GetLastSavedActualIp(),
            ["Tunnel External IP"] = GetLastSavedTunnelIp(),
            ["VPN Active"] = Status.VpnActive,
            ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Interval"] = $"{_settings.General.CheckIntervalSeconds} seconds",
            ["Adapter"] = net.Adapter,
            ["Interface"] = net.InterfaceAlias,
            ["LocalIPv4"] = net.LocalIPv4,
            ["LocalIPv6"] = net.LocalIPv6,
            ["Gateway"] = net.Gateway
        };

        var plain = NewPlainTextBody("heartbeat", "Galmenix Heartbeat - IP Monitor", fields);
        var html = NewHtmlEmailBody("heartbeat", "Galmenix Heartbeat - IP Monitor", "This is the daily heartbeat notification to confirm the monitor is still running and to show the current public IP views.", fields);
        return await SendEmailWithRetriesAsync("Galmenix Heartbeat - IP Monitor", plain, html);
    }

    private async Task<bool> SendPublicIpChangeEmailAsync(string reason, string oldActual, string newActual, string oldTunnel, string newTunnel, bool oldVpnActive, bool newVpnActive, string timestamp)
    {
        var net = GetNetworkContext();
        var fields = new Dictionary<string, object>
        {
            ["Reason"] = reason,
            ["Time"] = timestamp,
            ["Old Actual External IP"] = oldActual,
            ["New Actual External IP"] = newActual,
            ["Old Tunnel External IP"] = oldTunnel,
            ["New Tunnel External IP"] = newTunnel,
            ["Old VPN Active"] = oldVpnActive,
            ["New VPN Active"] = newVpnActive,
            ["Computer"] = Environment.MachineName,
            ["User"] = Environment.UserName,
            ["Adapter"] = net.Adapter,
            ["Interface"] = net.InterfaceAlias,
            ["LocalIPv4"] = net.LocalIPv4,
            ["LocalIPv6"] = net.LocalIPv6,
            ["Gateway"] = net.Gateway
        };

        var plain = NewPlainTextBody("ipchange", "Public IP / VPN State Change Detected", fields);
        var html = NewHtmlEmailBody("ipchange", "Public IP / VPN State Change Detected", "The monitor detected a confirmed change in Actual External IP, External Tunnel IP, or VPN active state.", fields);
        var subject = $"Public IP / VPN Change: Actual {oldActual} -> {newActual} | Tunnel {oldTunnel} -> {newTunnel}";
        return await SendEmailWithRetriesAsync(subject, plain, html);
    }

    /// <summary>
    /// The Changed flags compare case-insensitively, like the rest of the class.
    /// </summary>
    private async Task<bool> SendOutageRecoverySummaryEmailAsync(
        DateTime outageStart,
        DateTime outageEnd,
        string oldActualExternalIp,
        string newActualExternalIp,
        string oldTunnelExternalIp,
        string newTunnelExternalIp,
        bool oldVpnActive,
        bool newVpnActive,
        string oldLocalIPv4,
        string newLocalIPv4,
        string oldLocalIPv6,
        string newLocalIPv6,
        string oldAdapter,
        string newAdapter,
        string oldGateway,
        string newGateway)
    {
        var duration = outageEnd - outageStart;
        var fields = new Dictionary<string, object>
        {
            ["Outage Start"] = outageStart.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Outage End"] = outageEnd.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Total Duration"] = duration.ToString("dd\\.hh\\:mm\\:ss"),
            ["Old Actual External IP"] = oldActualExternalIp,
            ["New Actual External IP"] = newActualExternalIp,
            ["Old Tunnel External IP"] = oldTunnelExternalIp,
            ["New Tunnel External IP"] = newTunnelExternalIp,
            ["Old VPN Active"] = oldVpnActive,
            ["New VPN Active"] = newVpnActive,
            ["Actual External Changed"] = !string.Equals(oldActualExternalIp, newActualExternalIp, StringComparison.OrdinalIgnoreCase),
            ["Tunnel External Changed"] = !string.Equals(oldTunnelExternalIp, newTunnelExternalIp, StringComparison.OrdinalIgnoreCase),
            ["Old Local IPv4"] = oldLocalIPv4,
            ["New Local IPv4"] = newLocalIPv4,
            ["Old Local IPv6"] = oldLocalIPv6,
            ["New Local IPv6"] = newLocalIPv6,
            ["Old Adapter"] = oldAdapter,
            ["New Adapter"] = newAdapter,
            ["Old Gateway"] = oldGateway,
            ["New Gateway"] = newGateway,
            ["Computer"] = Environment.MachineName,
            ["User"] = Environment.UserName
        };

        var plain = NewPlainTextBody("recovery", "Galmenix IP Monitor Outage Recovery Summary", fields);
        var html = NewHtmlEmailBody("recovery", "Galmenix IP Monitor Outage Recovery Summary", "Connectivity has recovered. Below is the outage summary and the before/after network state, including both public IP views.", fields);
        return await SendEmailWithRetriesAsync("Galmenix IP Monitor Outage Recovery Summary", plain, html);
    }

    /// <summary>
    /// Returns false without retrying or raising a popup when email is disabled. Example with
    /// EmailRetryCount 3 and a 10-second delay: attempts run at about 0, 10 and 20 seconds plus
    /// send time. A count of 0 or less still gives one attempt, and the delay has a 1-second floor.
    /// Send failures never escape; Status records each attempt.
    /// </summary>
    private async Task<bool> SendEmailWithRetriesAsync(string subject, string plainBody, string htmlBody)
    {
        if (!_settings.Email.EnableEmailNotifications)
        {
            _logger.Write("INFO", "EMAIL", "Email skipped because email notifications are disabled. Subject: " + subject);
            return false;
        }

        Exception? lastException = null;
        var retryCount = Math.Max(1, _settings.Email.EmailRetryCount);

        for (var attempt = 1; attempt <= retryCount; attempt++)
        {
            try
            {
                await _mailService.SendAsync(subject, plainBody, htmlBody);
                Status.LastEmailSuccessTime = DateTime.Now;
                Status.LastEmailSubject = subject;
                _logger.Write("INFO", "EMAIL", $"Email sent successfully on attempt {attempt}. Subject: {subject}");
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                Status.LastEmailFailureTime = DateTime.Now;
                Status.LastEmailSubject = subject;
                _logger.Write("WARN", "EMAIL", $"Email attempt {attempt} failed. Subject: {subject} | {ex.Message}");

                if (attempt < retryCount)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.Email.EmailRetryDelaySeconds)));
                }
            }
        }

        _logger.Write("ERROR", "EMAIL", $"Email failed after {retryCount} attempts. Subject: {subject} | {lastException?.Message}");
        // Only the final failure raises a popup, and only when the setting allows it.
        if (_settings.Notifications.ShowEmailFailurePopup && lastException is not null)
        {
            UiMessage?.Invoke(this, "Email failed.\n\nSubject: " + subject + "\nError: " + lastException.Message);
        }

        return false;
    }

    private void InitializeCurrentIps()
    {
        var savedActual = GetLastSavedActualIp();
        var savedTunnel = GetLastSavedTunnelIp();

        if (!string.IsNullOrWhiteSpace(savedActual) || !string.IsNullOrWhiteSpace(savedTunnel))
        {
            if (string.IsNullOrWhiteSpace(savedActual) && !string.IsNullOrWhiteSpace(savedTunnel))
            {
                SaveCurrentActualIp(savedTunnel);
                savedActual = savedTunnel;
            }
            if (string.IsNullOrWhiteSpace(savedTunnel) && !string.IsNullOrWhiteSpace(savedActual))
            {
                SaveCurrentTunnelIp(savedActual);
                savedTunnel = savedActual;
            }
            _logger.Write("INFO", "INIT", "Last saved Actual External IP: " + savedActual);
            _logger.Write("INFO", "INIT", "Last saved Tunnel External IP: " + savedTunnel);
            Status.CurrentActualIp = savedActual;
            Status.CurrentTunnelIp = savedTunnel;
            Status.VpnActive = !string.Equals(savedActual, savedTunnel, StringComparison.OrdinalIgnoreCase);
            return;
        }

        // With no saved state, this blocks the loop thread on a live lookup that takes no token,
        // so a stop during it waits for the lookup. On failure nothing is saved, and the first
        // successful check adopts the live values.
        var ipViews = GetExternalIpViewsAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (ipViews is not null)
        {
            SaveCurrentActualIp(ipViews.ActualIp);
            SaveCurrentTunnelIp(ipViews.TunnelIp);
            _logger.WriteHistory("Initial record", string.Empty, ipViews.ActualIp, string.Empty, ipViews.TunnelIp, ipViews.VpnActive);
            _logger.Write("INFO", "INIT", "Initial Actual External IP recorded: " + ipViews.ActualIp);
            _logger.Write("INFO", "INIT", "Initial Tunnel External IP recorded: " + ipViews.TunnelIp);
            Status.CurrentActualIp = ipViews.ActualIp;
            Status.CurrentTunnelIp = ipViews.TunnelIp;
            Status.VpnActive = ipViews.VpnActive;
        }
        else
        {
            _logger.Write("WARN", "INIT", "Could not retrieve initial public IP views.");
        }
    }

    /// <summary>
    /// Example with a threshold of 3: failures 1 and 2 are only logged, the third opens an outage,
    /// and later failures only raise the count, which also appears as OutageFailures in the runtime
    /// file.
    /// </summary>
    private void RegisterLookupFailure()
    {
        Status.ConsecutiveFailures++;
        _logger.Write("WARN", "IP", $"Lookup failure count: {Status.ConsecutiveFailures}");

        if (!Status.IsOutageActive && Status.ConsecutiveFailures >= _settings.Change.OutageFailureThreshold)
        {
            StartOutage();
        }
    }

    /// <summary>
    /// The "before" IPs come from the state files, so they are the last confirmed values, not the
    /// last live answers.
    /// </summary>
    private void StartOutage()
    {
        if (Status.IsOutageActive)
        {
            return;
        }

        var net = GetNetworkContext();

        Status.IsOutageActive = true;
        _outageStart = DateTime.Now;
        _beforeActual = GetLastSavedActualIp();
        _beforeTunnel = GetLastSavedTunnelIp();
        _beforeVpnActive = !string.Equals(_beforeActual, _beforeTunnel, StringComparison.OrdinalIgnoreCase);
        _beforeLocalIpv4 = net.LocalIPv4;
        _beforeLocalIpv6 = net.LocalIPv6;
        _beforeAdapter = net.Adapter;
        _beforeGateway = net.Gateway;

        _logger.Write("WARN", "OUTAGE", $"Outage started at {_outageStart:yyyy-MM-dd HH:mm:ss}");

        if (_settings.Notifications.ShowOutagePopup)
        {
            UiMessage?.Invoke(this, "Connectivity issue detected.\n\nPublic IP lookups have failed repeatedly, so outage tracking has now started. The app will continue monitoring and will send a recovery summary after connectivity returns.");
        }
    }

    /// <summary>
    /// Outside an outage a success just resets the counter. Ending an outage blocks until the
    /// recovery email and all its retries finish. The snapshot and counters are reset whether or
    /// not that email was sent, so each outage gets one summary attempt.
    /// </summary>
    private void RegisterLookupSuccess(string currentActualIp, string currentTunnelIp, bool currentVpnActive)
    {
        if (!Status.IsOutageActive)
        {
            Status.ConsecutiveFailures = 0;
            return;
        }

        var net = GetNetworkContext();
        _outageEnd = DateTime.Now;
        _logger.Write("INFO", "RECOVERY", "Lookup recovered after outage.");

        var sent = SendOutageRecoverySummaryEmailAsync(
            _outageStart ?? DateTime.Now,
            _outageEnd.Value,
            _beforeActual ?? string.Empty,
            currentActualIp,
            _beforeTunnel ?? string.Empty,
            currentTunnelIp,
            _beforeVpnActive,
            currentVpnActive,
            _beforeLocalIpv4 ?? string.Empty,
            net.LocalIPv4,
            _beforeLocalIpv6 ?? string.Empty,
            net.LocalIPv6,
            _beforeAdapter ?? string.Empty,
            net.Adapter,
            _beforeGateway ?? string.Empty,
            net.Gateway).GetAwaiter().GetResult();

        if (sent && _settings.Notifications.ShowRecoveryPopup)
        {
            UiMessage?.Invoke(this, "Connectivity recovered successfully.\n\nA recovery summary email has been sent with the outage duration and before/after network details.");
        }

        Status.IsOutageActive = false;
        Status.ConsecutiveFailures = 0;
        _outageStart = null;
        _outageEnd = null;
        _beforeActual = null;
        _beforeTunnel = null;
        _beforeVpnActive = false;
        _beforeLocalIpv4 = null;
        _beforeLocalIpv6 = null;
        _beforeAdapter = null;
        _beforeGateway = null;
    }

    /// <summary>
    /// A blank candidate returns false without touching the pending file. The caller clears the
    /// file after a confirmed change.
    /// </summary>
    private bool ConfirmOrResetPendingChangeGeneric(string viewName, string savedIpFromFile, string currentIp, string pendingFilePath)
    {
        if (string.IsNullOrWhiteSpace(currentIp))
        {
            return false;
        }

        var pending = GetPendingState(pendingFilePath);
        var now = DateTime.Now;

        // A new candidate, or one different from the recorded candidate, restarts the count. If B
        // is pending and C then appears, the file becomes C at 1/N.
        if (pending is null || !string.Equals(pending.CandidateIp, currentIp, StringComparison.OrdinalIgnoreCase))
        {
            SavePendingState(pendingFilePath, currentIp, 1, now);
            _logger.Write("INFO", "CHANGE", $"{viewName} possible IP change detected. Pending confirmation 1/{_settings.Change.ChangeConfirmationsRequired}. Saved: {savedIpFromFile} | Candidate: {currentIp}");
            // With ChangeConfirmationsRequired at 1 or less, the first sighting already confirms.
            return _settings.Change.ChangeConfirmationsRequired <= 1;
        }

        // The window runs from the first sighting, not the latest one. With a 10-minute window and
        // a first sighting at 12:00, a check at 12:11 is 11 minutes on and restarts at 1 with a
        // new FirstSeen.
        var minutes = (now - pending.FirstSeen).TotalMinutes;
        if (minutes > _settings.Change.ChangeConfirmWindowMinutes)
        {
            SavePendingState(pendingFilePath, currentIp, 1, now);
            _logger.Write("INFO", "CHANGE", $"{viewName} pending change window expired. Restarting confirmation 1/{_settings.Change.ChangeConfirmationsRequired}. Candidate: {currentIp}");
            return _settings.Change.ChangeConfirmationsRequired <= 1;
        }

        var newCount = pending.Count + 1;
        SavePendingState(pendingFilePath, currentIp, newCount, pending.FirstSeen);
        _logger.Write("INFO", "CHANGE", $"{viewName} pending IP change confirmation {newCount}/{_settings.Change.ChangeConfirmationsRequired}. Saved: {savedIpFromFile} | Candidate: {currentIp}");
        // With 3 required, the first sighting writes 1 and returns false, the second returns false
        // at 2, and the third returns true at 3.
        return newCount >= _settings.Change.ChangeConfirmationsRequired;
    }

    /// <summary>
    /// The two lists are queried one after the other. When one list yields nothing, both views
    /// carry the same address and VpnActive is false. Cancellation from either lookup propagates to
    /// the caller.
    /// </summary>
    private async Task<IpViews?> GetExternalIpViewsAsync(CancellationToken cancellationToken)
    {
        var actual = await GetExternalIpFromProvidersAsync(_settings.Providers.ActualExternalProviders, "Actual External", cancellationToken);
        var tunnel = await GetExternalIpFromProvidersAsync(_settings.Providers.TunnelExternalProviders, "Tunnel External", cancellationToken);

        if (string.IsNullOrWhiteSpace(actual) && string.IsNullOrWhiteSpace(tunnel))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(actual) && !string.IsNullOrWhiteSpace(tunnel))
        {
            actual = tunnel;
            _logger.Write("WARN", "IP", "Actual External IP missing. Falling back to Tunnel External IP: " + tunnel);
        }

        if (string.IsNullOrWhiteSpace(tunnel) && !string.IsNullOrWhiteSpace(actual))
        {
            tunnel = actual;
            _logger.Write("WARN", "IP", "Tunnel External IP missing. Falling back to Actual External IP: " + actual);
        }

        return new IpViews
        {
            ActualIp = actual,
            TunnelIp = tunnel,
            VpnActive = !string.Equals(actual, tunnel, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Blank URLs are skipped, and each response body is trimmed and must parse as an address of
    /// the configured family. Non-matching answers and failed requests are logged and the next URL
    /// is tried.
    /// </summary>
    private async Task<string?> GetExternalIpFromProvidersAsync(IEnumerable<string> providers, string viewName, CancellationToken cancellationToken)
    {
        var results = new List<string>();

        foreach (var url in providers.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            try
            {
                var raw = await _httpClient.GetStringAsync(url, cancellationToken);
                var ip = raw.Trim();
                if (!TestIpMode(ip))
                {
                    _logger.Write("WARN", "IP", $"{viewName} provider returned IP not matching mode {_settings.General.IpMode} from {url} : {ip}");
                    continue;
                }

                results.Add(ip);
                _logger.Write("INFO", "IP", $"{viewName} IP retrieved from {url} : {ip}");
            }
            catch (Exception ex)
            {
                // A stop during the request ends the check; it is no lookup failure.
                cancellationToken.ThrowIfCancellationRequested();
                // A client timeout also lands here as a TaskCanceledException, but with the loop
                // token not cancelled it is logged as an ordinary provider failure.
                _logger.Write("WARN", "IP", $"{viewName} lookup failed for {url} : {ex.Message}");
            }
        }

        if (results.Count == 0)
        {
            return null;
        }

        var grouped = results.GroupBy(x => x).OrderByDescending(g => g.Count()).ToList();
        if (grouped.Count > 1)
        {
            var summary = string.Join("; ", grouped.Select(g => $"{g.Key} x{g.Count()}"));
            _logger.Write("WARN", "IP", $"{viewName} providers disagree. Using majority result: {grouped[0].Key} | {summary}");
        }

        return grouped[0].Key;
    }

    /// <summary>
    /// Text that does not parse as an address, such as an HTML error page, is rejected. Only the
    /// exact modes "IPv4" and "IPv6" restrict the family; any other value accepts both.
    /// </summary>
    private bool TestIpMode(string ip)
    {
        if (!IPAddress.TryParse(ip, out var parsed))
        {
            return false;
        }

        return _settings.General.IpMode switch
        {
            "IPv4" => parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork,
            "IPv6" => parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6,
            _ => true,
        };
    }

    /// <summary>
    /// Any failure while reading interfaces returns blank network fields, while the machine, user
    /// and path are still filled. Adapter carries the interface description and InterfaceAlias its
    /// name.
    /// </summary>
    private (string ComputerName, string UserName, string ScriptPath, string LocalIPv4, string LocalIPv6, string Gateway, string Adapter, string InterfaceAlias) GetNetworkContext()
    {
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(n =>
                {
                    var props = n.GetIPProperties();
                    var ipv4 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
                    var ipv6 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => a.Address.ToString()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
                    var gateways = props.GatewayAddresses.Select(g => g.Address?.ToString() ?? string.Empty).Where(g => !string.IsNullOrWhiteSpace(g) && g != "0.0.0.0" && g != "::").ToList();

                    var score = 0;
                    if (gateways.Count > 0) score += 100;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 40;
                    if (n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.FastEthernetT) score += 30;
                    var label = (n.Name + " " + n.Description).ToLowerInvariant();
                    if (label.Contains("wi-fi") || label.Contains("wifi") || label.Contains("wireless")) score += 20;
                    if (label.Contains("ethernet")) score += 15;
                    // The penalty applies once, however many words match. A "vEthernet (WSL)"
                    // adapter of Ethernet type with no gateway scores 30 + 15 − 80 = −35, because
                    // "vethernet" also contains "ethernet". A Wi-Fi adapter with a gateway scores
                    // 100 + 40 + 20 = 160.
                    if (label.Contains("vpn") || label.Contains("tap") || label.Contains("hyper-v") || label.Contains("vethernet") || label.Contains("vmware") || label.Contains("virtualbox") || label.Contains("loopback") || label.Contains("wsl")) score -= 80;

                    return new { Interface = n, IPv4 = ipv4, IPv6 = ipv6, Gateways = gateways, Score = score };
                })
                .Where(x => x.IPv4.Count > 0 || x.IPv6.Count > 0)
                .ToList();

            // Ties go to the interface with more IPv4 addresses; best is null when no up interface
            // has any address.
            var best = interfaces
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.IPv4.Count)
                .FirstOrDefault();
            // Unlike the gateway, which comes from the best interface only, the local address
            // lists cover every up interface, formatted as "Name=addr1, addr2 | Name2=addr".
            var localIPv4 = string.Join(" | ", interfaces.Where(x => x.IPv4.Count > 0).Select(x => x.Interface.Name + "=" + string.Join(", ", x.IPv4)));
            var localIPv6 = string.Join(" | ", interfaces.Where(x => x.IPv6.Count > 0).Select(x => x.Interface.Name + "=" + string.Join(", ", x.IPv6)));
            var gateway = best is null ? string.Empty : string.Join(", ", best.Gateways);

            return (
                Environment.MachineName,
                Environment.UserName,
                _appPath,
                localIPv4,
                localIPv6,
                gateway,
                best?.Interface.Description ?? string.Empty,
                best?.Interface.Name ?? string.Empty
            );
        }
        catch
        {
            return (Environment.MachineName, Environment.UserName, _appPath, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The message is built only when the IpChangePopup setting is on.
    /// </summary>
    private void ShowIpChangePopup(string oldActual, string newActual, string oldTunnel, string newTunnel, bool vpnActive)
    {
        if (!_settings.Notifications.ShowIpChangePopup)
        {
            return;
        }

        var msg = $"Galmenix IP Monitor public IP change detected.\n\nOld Actual External IP: {oldActual}\nNew Actual External IP: {newActual}\n\nOld External Tunnel IP: {oldTunnel}\nNew External Tunnel IP: {newTunnel}\n\nVPN Active: {vpnActive}";
        UiMessage?.Invoke(this, msg);
    }

    /// <summary>
    /// Builds a path such as heartbeat.html or ipchange.txt inside the logger's templates folder.
    /// </summary>
    private string GetTemplateFilePath(string templateName, string extension)
    {
        return Path.Combine(_logger.TemplatesFolder, templateName + "." + extension);
    }

    /// <summary>
    /// Read on every email, so edits to a template take effect without restarting. A missing or
    /// unreadable file falls back to the built-in default.
    /// </summary>
    private string GetTemplateContent(string templateName, string defaultContent, string extension)
    {
        var filePath = GetTemplateFilePath(templateName, extension);
        try
        {
            return File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : defaultContent;
        }
        catch
        {
            return defaultContent;
        }
    }

    /// <summary>
    /// Replaces literal "{{Key}}" markers in dictionary order. Placeholders with no matching key
    /// stay as written, and values are inserted as given, with no HTML encoding at this step.
    /// </summary>
    private static string ApplyTemplateValues(string templateText, IDictionary<string, object> fields)
    {
        var result = templateText;
        foreach (var item in fields)
        {
            result = result.Replace("{{" + item.Key + "}}", Convert.ToString(item.Value) ?? string.Empty);
        }
        return result;
    }

    /// <summary>
    /// Each field becomes a two-cell row with both key and value HTML-encoded, so a value
    /// containing '&lt;' appears as text rather than markup. Booleans render as True or False.
    /// </summary>
    private static string ConvertFieldsToHtmlRows(IDictionary<string, object> fields)
    {
        var sb = new StringBuilder();
        foreach (var item in fields)
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td style='padding:12px 14px;border-bottom:1px solid #e5eaf1;background:#f8fbff;font-weight:600;width:240px;color:#14314C;'>{WebUtility.HtmlEncode(item.Key)}</td>");
            sb.AppendLine($"<td style='padding:12px 14px;border-bottom:1px solid #e5eaf1;color:#1f2937;'>{WebUtility.HtmlEncode(Convert.ToString(item.Value) ?? string.Empty)}</td>");
            sb.AppendLine("</tr>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Title and Intro are inserted unencoded; only the rows go through HtmlEncode. The built-in
    /// layout has its own fixed footer line, so the footer value appears only in a custom template
    /// that contains {{Footer}}.
    /// </summary>
    private string NewHtmlEmailBody(string templateName, string title, string intro, IDictionary<string, object> fields, string footer = "All rights reserved. Developed by Galmenix. https://ipmonitor.example")
    {
        var defaultHtml = @"<html>
<head><meta charset='UTF-8'></head>
<body style='margin:0;padding:0;background:#eef3f8;font-family:Segoe UI,Arial,Helvetica,sans-serif;color:#1f2937;'>
    <div style='max-width:820px;margin:24px auto;padding:0 16px;'>
        <div style='background:linear-gradient(135deg,#ff2fb0 0%,#6a1bff 45%,#1d8fff 100%);border-radius:18px 18px 0 0;padding:22px 26px;color:#ffffff;'>
            <table role='presentation' style='width:100%;border-collapse:collapse;'><tr>
                <td style='width:82px;vertical-align:middle;'><div style='width:68px;height:68px;border-radius:16px;background:#ffffff;padding:6px;box-sizing:border-box;'><img src='https://ipmonitor.example/images/ip_monitor_logo.png' alt='Galmenix IP Monitor' style='width:100%;height:100%;object-fit:contain;display:block;'/></div></td>
                <td style='vertical-align:middle;padding-left:14px;'><div style='font-size:28px;font-weight:700;line-height:1.1;'>Galmenix IP Monitor</div><div style='font-size:13px;opacity:0.95;padding-top:6px;'>Public IP changes, heartbeat alerts, outage recovery, and keep alive monitoring.</div></td>
            </tr></table>
        </div>
        <div style='background:#ffffff;border:1px solid #d8e2ee;border-top:none;border-radius:0 0 18px 18px;box-shadow:0 12px 35px rgba(20,49,76,0.08);'>
            <div style='padding:26px 26px 16px 26px;'>
                <div style='font-size:24px;font-weight:700;color:#14314C;padding-bottom:10px;'>{{Title}}</div>
                <div style='font-size:14px;line-height:1.7;color:#475467;padding-bottom:16px;'>{{Intro}}</div>
                <div style='border:1px solid #d8e2ee;border-radius:12px;overflow:hidden;'>
                    <table role='presentation' style='width:100%;border-collapse:collapse;font-size:14px;'>{{Rows}}</table>
                </div>
            </div>
            <div style='padding:16px 26px;background:#f7f9fc;border-top:1px solid #e5eaf1;font-size:12px;color:#526071;'>All rights reserved. Developed by Galmenix. <a href='https://ipmonitor.example' style='color:#1d4ed8;text-decoration:none;'>https://ipmonitor.example</a></div>
        </div>
    </div>
</body></html>";

        var content = GetTemplateContent(templateName, defaultHtml, "html");
        var replacements = new Dictionary<string, object>
        {
            ["Title"] = title,
            ["Intro"] = intro,
            ["Rows"] = ConvertFieldsToHtmlRows(fields),
            ["Footer"] = footer
        };
        return ApplyTemplateValues(content, replacements);
    }

    /// <summary>
    /// The default body is the title, a blank line, then one "Label: value" line per field.
    /// Replacements hold the title plus, for each field, its value and a label equal to the key, so
    /// a custom .txt template can keep or reword each label.
    /// </summary>
    private string NewPlainTextBody(string templateName, string title, IDictionary<string, object> fields)
    {
        var lines = new List<string>
        {
            "{{Title}}",
            string.Empty
        };

        // Four braces inside the interpolated string yield two literal braces, so the key
        // "Gateway" produces "{{GatewayLabel}}: {{Gateway}}".
        lines.AddRange(fields.Keys.Select(k => $"{{{{{k}Label}}}}: {{{{{k}}}}}"));

        var content = GetTemplateContent(templateName, string.Join("\r\n", lines), "txt");
        var replacements = new Dictionary<string, object>
        {
            ["Title"] = title
        };
        foreach (var item in fields)
        {
            replacements[item.Key] = Convert.ToString(item.Value) ?? string.Empty;
            replacements[item.Key + "Label"] = item.Key;
        }
        return ApplyTemplateValues(content, replacements);
    }

    /// <summary>
    /// Runs in the constructor, so Status shows the saved values before the loop starts. Two blank
    /// or missing files compare equal, which leaves the VPN flag false.
    /// </summary>
    private void LoadPersistentState()
    {
        _savedActual = _logger.ReadFirstLine(_logger.StateFileActual);
        _savedTunnel = _logger.ReadFirstLine(_logger.StateFileTunnel);
        Status.CurrentActualIp = _savedActual;
        Status.CurrentTunnelIp = _savedTunnel;
        Status.VpnActive = !string.Equals(_savedActual, _savedTunnel, StringComparison.OrdinalIgnoreCase);
        var marker = GetHeartbeatMarker();
        if (!string.IsNullOrWhiteSpace(marker))
        {
            _logger.Write("INFO", "HEARTBEAT", "Heartbeat marker loaded: " + marker);
        }
    }

    /// <summary>
    /// Reads the file on every call, so each check sees the latest saved value, including values
    /// written by a force sync.
    /// </summary>
    private string? GetLastSavedActualIp() => _logger.ReadFirstLine(_logger.StateFileActual);

    private string? GetLastSavedTunnelIp() => _logger.ReadFirstLine(_logger.StateFileTunnel);

    /// <summary>
    /// Overwrites the state file with just this value; a later GetLastSavedActualIp returns it.
    /// </summary>
    private void SaveCurrentActualIp(string ip)
    {
        _savedActual = ip;
        _logger.WriteSingleLine(_logger.StateFileActual, ip);
    }

    private void SaveCurrentTunnelIp(string ip)
    {
        _savedTunnel = ip;
        _logger.WriteSingleLine(_logger.StateFileTunnel, ip);
    }

    private PendingChangeState? GetPendingState(string path)
    {
        var lines = _logger.ReadAllLines(path);
        if (lines.Length == 0)
        {
            return null;
        }

        string? candidate = null;
        var count = 0;
        var firstSeen = DateTime.Now;
        foreach (var line in lines)
        {
            var parts = line.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }
            if (parts[0] == "CandidateIP")
            {
                candidate = parts[1];
            }
            if (parts[0] == "Count")
            {
                _ = int.TryParse(parts[1], out count);
            }
            if (parts[0] == "FirstSeen")
            {
                _ = DateTime.TryParse(parts[1], out firstSeen);
            }
        }

        return string.IsNullOrWhiteSpace(candidate)
            ? null
            : new PendingChangeState { CandidateIp = candidate, Count = count, FirstSeen = firstSeen };
    }

    /// <summary>
    /// Overwrites the whole file. FirstSeen is stored to the second, so the window check works with
    /// at most one second of rounding.
    /// </summary>
    private void SavePendingState(string path, string candidateIp, int count, DateTime firstSeen)
    {
        _logger.WriteAllLines(path, new[]
        {
            "CandidateIP=" + candidateIp,
            $"Count={count}",
            $"FirstSeen={firstSeen:yyyy-MM-dd HH:mm:ss}"
        });
    }

    /// <summary>
    /// Empty content makes GetPendingState return null, which is how the next differing check knows
    /// to start at 1.
    /// </summary>
    private void ClearPendingActualChangeState() => _logger.WriteAllText(_logger.PendingChangeFileActual, string.Empty);

    private void ClearPendingTunnelChangeState() => _logger.WriteAllText(_logger.PendingChangeFileTunnel, string.Empty);

    /// <summary>
    /// The marker holds a "yyyy-MM-dd" date and is compared as plain text with today's date.
    /// </summary>
    private string? GetHeartbeatMarker() => _logger.ReadFirstLine(_logger.HeartbeatMarkerFile);

    private void SetHeartbeatMarker(string key)
    {
        _logger.WriteSingleLine(_logger.HeartbeatMarkerFile, key);
        _logger.Write("INFO", "HEARTBEAT", "Heartbeat marker updated for " + key);
    }

    /// <summary>
    /// Writes a key=value snapshot; the LastConfirmed and Current keys both come from the same
    /// Status values. Dates that were never set are written as empty strings.
    /// </summary>
    private void WriteRuntimeStatus(string statusMessage)
    {
        var lines = new List<string>
        {
            $"Timestamp={DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "Status=" + statusMessage,
            "Computer=" + Environment.MachineName,
            "User=" + Environment.UserName,
            $"ProcessId={Environment.ProcessId}",
            "ScriptPath=" + _appPath,
            "LastLoopTime=" + FormatDate(Status.LastLoopTime),
            "LastSuccessfulIpCheck=" + FormatDate(Status.LastSuccessfulIpCheck),
            "LastConfirmedActualIp=" + Status.CurrentActualIp,
            "LastConfirmedTunnelIp=" + Status.CurrentTunnelIp,
            $"LastVpnActive={Status.VpnActive}",
            "CurrentActualIp=" + Status.CurrentActualIp,
            "CurrentTunnelIp=" + Status.CurrentTunnelIp,
            $"CurrentVpnActive={Status.VpnActive}",
            "LastEmailSuccessTime=" + FormatDate(Status.LastEmailSuccessTime),
            "LastEmailFailureTime=" + FormatDate(Status.LastEmailFailureTime),
            "LastEmailSubject=" + Status.LastEmailSubject,
            $"OutageFailures={Status.ConsecutiveFailures}",
            $"IsOutageActive={Status.IsOutageActive}",
            "OutageStartTime=" + FormatDate(_outageStart),
            "OutageEndTime=" + FormatDate(_outageEnd)
        };
        _logger.WriteRuntimeStatus(lines);
    }

    /// <summary>
    /// Collects every problem before throwing, so one message lists them all. The SMTP checks run
    /// only when email notifications are enabled.
    /// </summary>
    private void TestConfig()
    {
        var problems = new List<string>();
        if (_settings.Email.EnableEmailNotifications)
        {
            if (string.IsNullOrWhiteSpace(_settings.Email.SmtpServer)) problems.Add("SmtpServer is empty.");
            if (_settings.Email.SmtpPort is < 1 or > 65535) problems.Add("SmtpPort is invalid.");
            if (string.IsNullOrWhiteSpace(_settings.Email.SmtpUser)) problems.Add("SmtpUser is empty.");
            if (string.IsNullOrWhiteSpace(_settings.Email.MailFrom)) problems.Add("MailFrom is empty.");
            if (string.IsNullOrWhiteSpace(_settings.Email.MailTo)) problems.Add("MailTo has no recipients.");
        }

        // The loop also enforces this 15-second floor on its delay, whatever this check reports.
        if (_settings.General.CheckIntervalSeconds < 15) problems.Add("CheckIntervalSeconds should be 15 or greater.");
        if (_settings.Change.ChangeConfirmationsRequired < 1) problems.Add("ChangeConfirmationsRequired should be 1 or greater.");
        if (_settings.Change.ChangeConfirmWindowMinutes < 1) problems.Add("ChangeConfirmWindowMinutes should be 1 or greater.");
        if (!_settings.Providers.ActualExternalProviders.Any()) problems.Add("ActualExternalProviders is empty.");
        if (!_settings.Providers.TunnelExternalProviders.Any()) problems.Add("TunnelExternalProviders is empty.");

        if (problems.Count > 0)
        {
            throw new InvalidOperationException("Configuration validation failed:\n - " + string.Join("\n - ", problems));
        }
    }

    /// <summary>
    /// The mutex is created already owned and kept in a field. Its name lives in the Global
    /// namespace, so copies running in other Windows sessions collide too, while copies using a
    /// different state file location get a different name and can run side by side.
    /// </summary>
    private void AcquireSingleInstanceLock()
    {
        var keySource = _logger.StateFileActual;
        // Base64 of the path contains no backslashes, which a mutex name after the Global prefix
        // cannot contain; trailing '=' padding is removed.
        var instanceKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(keySource)).Replace("=", string.Empty);
        var mutexName = $"Global\\GalmenixExternalIpMonitor_{instanceKey}";
        _mutex = new Mutex(true, mutexName, out var createdNew);
        if (!createdNew)
        {
            throw new SingleInstanceException("Another instance of Galmenix IP Monitor is already running. Please close the existing window or stop the running app first.");
        }

        _logger.WriteLockInfo(_appPath);
    }

    /// <summary>
    /// Null dates become empty text in the runtime status file.
    /// </summary>
    private static string FormatDate(DateTime? value) => value?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the loop thread waits until UI handlers finish. Without
    /// a current WPF Application no event is raised at all.
    /// </summary>
    private void RaiseStatus()
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() => StatusChanged?.Invoke(this, Status));
    }
}
