/*
 * The whole configuration tree that SettingsService writes to and reads back from settings.json.
 * It is one root object with a section class for each area. Every property starts at its default,
 * so a missing file or a JSON member left out still yields usable values. BaseFolderResolved is
 * computed on read, and JsonIgnore keeps it out of the saved JSON.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace Galmenix.ExternalIpMonitor.App.Models;

public sealed class AppSettings
{
    public GeneralSettings General { get; set; } = new();
    public EmailSettings Email { get; set; } = new();
    public ProviderSettings Providers { get; set; } = new();
    public ScheduleSettings Schedule { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public ChangeSettings Change { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();

    /// <summary>
    /// BaseFolderLocation with environment variables expanded. A blank location falls back to
    /// Galmenix\ExternalIpMonitor under the local application data folder.
    /// </summary>
    [JsonIgnore]
    public string BaseFolderResolved => string.IsNullOrWhiteSpace(General.BaseFolderLocation)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galmenix", "ExternalIpMonitor")
        : Environment.ExpandEnvironmentVariables(General.BaseFolderLocation);
}

public sealed class GeneralSettings
{
    public string BaseFolderLocation { get; set; } = string.Empty;
    /// <summary>
    /// Seconds between passes. Starting the monitor with a value below 15 is refused.
    /// </summary>
    public int CheckIntervalSeconds { get; set; } = 240;
    /// <summary>
    /// Under "IPv4", provider answers of the other address family are left out of the vote.
    /// </summary>
    public string IpMode { get; set; } = "IPv4";
    public bool DisableAntiIdle { get; set; }
    public bool EnablePopupMessages { get; set; } = true;
    public int PopupTimeoutSeconds { get; set; } = 10;
}

public sealed class EmailSettings
{
    public bool EnableEmailNotifications { get; set; }
    public string SmtpServer { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public string SmtpUser { get; set; } = string.Empty;
    public string MailFrom { get; set; } = string.Empty;
    /// <summary>
    /// Recipients are split on ';' and ','. Blank entries are skipped, so "a; ,b" yields two
    /// addresses.
    /// </summary>
    public string MailTo { get; set; } = string.Empty;
    public string SecurityMode { get; set; } = "STARTTLS / TLS";
    public bool UseHtmlEmail { get; set; } = true;
    /// <summary>
    /// Total attempts, not extra retries. With 2, attempts 1 and 2 are logged, then the send fails.
    /// </summary>
    public int EmailRetryCount { get; set; } = 3;
    public int EmailRetryDelaySeconds { get; set; } = 10;
}

public sealed class ProviderSettings
{
    /// <summary>
    /// The live actual view is the answer most of these providers give.
    /// </summary>
    public List<string> ActualExternalProviders { get; set; } = new()
    {
        "https://api.ipify.org",
        "https://icanhazip.com",
        "https://checkip.amazonaws.com"
    };

    /// <summary>
    /// When none of these answers, the tunnel view takes the actual view's address.
    /// </summary>
    public List<string> TunnelExternalProviders { get; set; } = new()
    {
        "https://ifconfig.me/ip",
        "https://ipinfo.io/ip",
        "https://ident.me"
    };
}

public sealed class ScheduleSettings
{
    public bool EnableScheduleWindow { get; set; }
    /// <summary>
    /// Local times as "HH:mm". A pass outside the window asks no provider.
    /// </summary>
    public string ActiveFrom { get; set; } = "08:00";
    public string ActiveTo { get; set; } = "18:00";
    /// <summary>
    /// Applied when the monitor is created or refreshed, by adding or removing the current user's
    /// Run entry.
    /// </summary>
    public bool StartAtLogin { get; set; }
    public bool AutoStartMonitoringWhenAppLaunches { get; set; }
    public bool PauseOnSleep { get; set; } = true;
    public bool ResumeOnWake { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; }
}

public sealed class NotificationSettings
{
    public bool ShowStartupPopup { get; set; } = true;
    public bool ShowIpChangePopup { get; set; } = true;
    public bool ShowEmailFailurePopup { get; set; } = true;
    public bool ShowOutagePopup { get; set; } = true;
    public bool ShowRecoveryPopup { get; set; } = true;
    public bool SendStartupTestEmail { get; set; } = true;
    public bool SendHeartbeatEmail { get; set; } = true;
    /// <summary>
    /// A local hour from 0 to 23. Passes in that hour send at most one heartbeat a day, tracked by
    /// a date marker file.
    /// </summary>
    public int HeartbeatHour24 { get; set; } = 9;
}

public sealed class ChangeSettings
{
    /// <summary>
    /// Sightings of a new address needed before it is saved. With 3, the third sighting saves it.
    /// </summary>
    public int ChangeConfirmationsRequired { get; set; } = 3;
    /// <summary>
    /// A candidate first seen longer ago than this restarts at a count of 1 on its next sighting.
    /// </summary>
    public int ChangeConfirmWindowMinutes { get; set; } = 10;
    /// <summary>
    /// Consecutive failed passes that start an outage. One good lookup ends it.
    /// </summary>
    public int OutageFailureThreshold { get; set; } = 3;
}

public sealed class LoggingSettings
{
    public int MaxLogFileSizeMb { get; set; } = 5;
    public int MaxCsvFileSizeMb { get; set; } = 5;
    public int MaxHistoryFileSizeMb { get; set; } = 5;
    public int LogRetentionDays { get; set; } = 14;
    public bool EnableWindowsEventLog { get; set; }
    public string EventLogSource { get; set; } = "Galmenix IP Monitor";
    public string EventLogName { get; set; } = "Application";
}
