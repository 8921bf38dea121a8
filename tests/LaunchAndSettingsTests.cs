/*
 * Checks what happens when a monitor is built and when settings are saved, refreshed and loaded
 * back. Construction creates the log, history, pending and lock files and the CSV header. It also
 * shows the saved addresses before any lookup and syncs the Run-key entry with StartAtLogin. A
 * second monitor on the same base folder is refused. A settings round trip keeps every value, and
 * the SMTP password appears in no settings file as plain text.
 */
using System.Text;
using Galmenix.ExternalIpMonitor.App.Services;
using Microsoft.Win32;
using Xunit;

namespace Galmenix.ExternalIpMonitor.Tests;

public sealed class LaunchAndSettingsTests : MonitorTestBase
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void Launch_loads_defaults_creates_logs_shows_saved_ips_and_registers_start_at_login()
    {
        var defaults = new SettingsService().Load();
        Assert.Equal(240, defaults.General.CheckIntervalSeconds);
        // With a blank BaseFolderLocation, the path resolves under Root's data folder in these
        // tests.
        Assert.Equal(Path.Combine(Root, "data", "Galmenix", "ExternalIpMonitor"), defaults.BaseFolderResolved);
        Assert.NotEmpty(defaults.Providers.ActualExternalProviders);
        Assert.NotEmpty(defaults.Providers.TunnelExternalProviders);

        WriteBaseFile("ExternalIP_Current.txt", A);
        WriteBaseFile("ExternalTunnelIP_Current.txt", T);
        Settings.Schedule.StartAtLogin = true;

        var monitor = CreateMonitor();

        foreach (var name in new[] { "ExternalIP_ChangeLog.txt", "ExternalIP_History.txt", "ExternalIP_PendingChange.txt", "ExternalIP_Monitor.lock" })
            Assert.True(File.Exists(BaseFile(name)), name);
        // The CSV log starts with its header row before anything is logged.
        Assert.StartsWith("\"Timestamp\",\"Level\",\"Event\",\"Message\"", ReadBaseFile("ExternalIP_ChangeLog.csv"));
        Assert.Equal(A, monitor.Status.CurrentActualIp);
        Assert.Equal(T, monitor.Status.CurrentTunnelIp);
        // The saved A and T differ, so VPN reads active without any lookup.
        Assert.True(monitor.Status.VpnActive);
        Assert.Equal("Stopped", monitor.Status.StatusText);
        // The process path is quoted so that a path with spaces stays one command.
        Assert.Equal($"\"{Environment.ProcessPath}\"", Registry.CurrentUser.OpenSubKey(RunKey, false)?.GetValue("Galmenix IP Monitor"));

        Settings.Schedule.StartAtLogin = false;
        monitor.RefreshSettings(Settings);
        // Turning StartAtLogin off and refreshing removes the Run entry.
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey, false)?.GetValue("Galmenix IP Monitor"));
    }

    [Fact]
    public void Second_instance_on_the_same_base_folder_is_refused()
    {
        CreateMonitor();

        // The first monitor is never disposed, so its claim on the base folder is still in place.
        var ex = Assert.Throws<SingleInstanceException>(() => CreateMonitor());
        Assert.StartsWith("Another instance", ex.Message);
    }

    [Fact]
    public void Saved_settings_load_back_keep_the_password_protected_and_refresh_the_monitor()
    {
        var monitor = CreateMonitor();
        var movedFolder = Path.Combine(Root, "moved");
        Settings.General.BaseFolderLocation = movedFolder;
        Settings.Email.SmtpServer = "smtp.example.test";
        Settings.Schedule.ActiveFrom = "07:30";
        SettingsService.SaveProtectedPassword("s3cret-Pa55");
        SettingsService.Save(Settings);
        monitor.RefreshSettings(Settings);

        // Moving the base folder through RefreshSettings also creates the log in the new folder.
        Assert.Equal(movedFolder, monitor.GetLogFolder());
        Assert.True(File.Exists(Path.Combine(movedFolder, "ExternalIP_ChangeLog.txt")));

        var reloadedService = new SettingsService();
        var reloaded = reloadedService.Load();
        Assert.Equal("smtp.example.test", reloaded.Email.SmtpServer);
        Assert.Equal("07:30", reloaded.Schedule.ActiveFrom);
        Assert.Equal(movedFolder, reloaded.BaseFolderResolved);
        Assert.Equal("s3cret-Pa55", reloadedService.LoadProtectedPassword());

        // settings.json lives under Root's config folder, apart from the base folder.
        var settingsFolder = Path.Combine(Root, "config", "Galmenix", "ExternalIpMonitor");
        var json = File.ReadAllText(Path.Combine(settingsFolder, "settings.json"));
        // The password must appear in plain text neither in settings.json nor in any other file
        // beside it.
        Assert.DoesNotContain("s3cret", json);
        Assert.DoesNotContain("BaseFolderResolved", json);
        foreach (var file in Directory.GetFiles(settingsFolder))
            Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
    }
}
