/*
 * Drives the monitoring loop and its one-off commands against scripted provider answers. The tests
 * check live status, the saved and pending files in the base folder, and the history and log
 * lines. Separate tests cover change confirmation and its time window, majority voting over
 * providers, and outage start and end. Others cover pause and the schedule window, config
 * validation, force sync, pending reset and the status text. Most tests run single passes with
 * RunPassAsync, whose result is the status text; only the first starts and stops the real loop.
 */
using System.Collections.Concurrent;
using System.Windows;
using Xunit;

namespace Galmenix.ExternalIpMonitor.Tests;

public sealed class MonitoringTests : MonitorTestBase
{
    private const string SavedActual = "ExternalIP_Current.txt";
    private const string SavedTunnel = "ExternalTunnelIP_Current.txt";
    private const string PendingActual = "ExternalIP_PendingChange.txt";
    private const string PendingTunnel = "ExternalTunnelIP_PendingChange.txt";
    private const string RuntimeStatus = "ExternalIP_RuntimeStatus.txt";

    [Fact]
    public async Task Start_runs_a_first_pass_at_once_and_stop_ends_the_loop()
    {
        AnswerBothViews(A, T);
        var monitor = CreateMonitor();
        var dashboard = new ConcurrentQueue<string>();
        // Application.Current is static and shared by every test, so the finally block sets it
        // back to null.
        Application.Current = new Application();
        monitor.StatusChanged += (_, status) => dashboard.Enqueue(status.StatusText);
        try
        {
            await monitor.StartAsync();
            // The first pass runs in the background, so the test waits until the runtime status
            // file holds its OutageEndTime line.
            await WaitUntilAsync(() => ReadBaseFile(RuntimeStatus).Contains("OutageEndTime="));

            Assert.True(monitor.Status.IsRunning);
            Assert.Equal("Monitoring", monitor.Status.StatusText);
            Assert.Equal(A, monitor.Status.CurrentActualIp);
            Assert.Equal(T, monitor.Status.CurrentTunnelIp);
            Assert.True(monitor.Status.VpnActive);
            Assert.NotNull(monitor.Status.LastSuccessfulIpCheck);
            Assert.Equal(A, ReadBaseFile(SavedActual));
            Assert.Equal(T, ReadBaseFile(SavedTunnel));
            Assert.Contains("Status=Monitoring", ReadBaseFile(RuntimeStatus));
            // The first sighting is saved at once as the initial record, without confirmation.
            Assert.Contains("Reason: Initial record", ReadBaseFile("ExternalIP_History.txt"));
            Assert.Contains("Monitoring", dashboard);

            await monitor.StopAsync();
            Assert.False(monitor.Status.IsRunning);
            Assert.Equal("Stopped", monitor.Status.StatusText);
            Assert.Contains("Status=Stopped", ReadBaseFile(RuntimeStatus));
            // Stopping raises one last status change, which the dashboard receives.
            Assert.Equal("Stopped", dashboard.Last());
        }
        finally
        {
            Application.Current = null;
        }
    }

    [Fact]
    public async Task Start_on_a_bad_configuration_lists_every_problem_and_stays_stopped()
    {
        // Below the 15-second minimum.
        Settings.General.CheckIntervalSeconds = 10;
        // An empty tunnel list is a problem, while the default actual list stays valid, as checked
        // below.
        Settings.Providers.TunnelExternalProviders = new();
        Settings.Email.EnableEmailNotifications = true;
        var monitor = CreateMonitor();

        // Every problem comes back in one message instead of only the first.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(monitor.StartAsync);

        foreach (var problem in new[] { "SmtpServer is empty.", "SmtpUser is empty.", "MailFrom is empty.", "MailTo has no recipients.", "CheckIntervalSeconds should be 15 or greater.", "TunnelExternalProviders is empty." })
            Assert.Contains(problem, ex.Message);
        Assert.DoesNotContain("ActualExternalProviders", ex.Message);
        Assert.False(monitor.Status.IsRunning);
        Assert.Equal("Stopped", monitor.Status.StatusText);
        // Validation fails before any provider is asked.
        Assert.Equal(0, Providers.Requests);
    }

    [Fact]
    public async Task A_new_address_is_saved_only_after_the_required_sightings()
    {
        AnswerBothViews(A, T);
        var monitor = CreateMonitor();
        await RunPassAsync(monitor);

        Providers.Answer("actual", B);
        // With the default of 3, two sightings leave the change pending and the saved value
        // untouched.
        Assert.Equal("PendingChange", await RunPassAsync(monitor));
        Assert.Equal("PendingChange", await RunPassAsync(monitor));
        Assert.Equal(A, ReadBaseFile(SavedActual));
        Assert.Equal(A, monitor.Status.CurrentActualIp);
        Assert.Contains($"CandidateIP={B}", ReadBaseFile(PendingActual));
        Assert.Contains("Count=2", ReadBaseFile(PendingActual));

        // The third sighting saves B and empties the pending file.
        Assert.Equal("Monitoring", await RunPassAsync(monitor));
        Assert.Equal(B, ReadBaseFile(SavedActual));
        Assert.Equal(B, monitor.Status.CurrentActualIp);
        Assert.Equal(string.Empty, ReadBaseFile(PendingActual));
        // One history line carries both the old and new values of both views.
        Assert.Contains($"Reason: Actual External IP changed | Old Actual: {A} | New Actual: {B} | Old Tunnel: {T} | New Tunnel: {T}", ReadBaseFile("ExternalIP_History.txt"));
    }

    [Fact]
    public async Task The_saved_address_seen_again_cancels_the_candidate_and_an_expired_window_restarts_it()
    {
        AnswerBothViews(A, T);
        var monitor = CreateMonitor();
        await RunPassAsync(monitor);
        Providers.Answer("actual", B);
        await RunPassAsync(monitor);

        Providers.Answer("actual", A);
        // Seeing the saved address again cancels the candidate and empties the pending file.
        Assert.Equal("Monitoring", await RunPassAsync(monitor));
        Assert.Equal(string.Empty, ReadBaseFile(PendingActual));

        // A hand-written candidate first seen 11 minutes back, past the default 10-minute window.
        WriteBaseFile(PendingActual, $"CandidateIP={B}\nCount=2\nFirstSeen={DateTime.Now.AddMinutes(-11):yyyy-MM-dd HH:mm:ss}\n");
        Providers.Answer("actual", B);
        Assert.Equal("PendingChange", await RunPassAsync(monitor));
        // The stale candidate restarts at Count=1 instead of going on to 3.
        Assert.Contains("Count=1", ReadBaseFile(PendingActual));
        Assert.Equal(A, ReadBaseFile(SavedActual));
    }

    [Fact]
    public void Providers_give_the_majority_drop_the_wrong_family_and_fall_back_to_the_other_view()
    {
        // p1 answers A while p2 and p3 answer B, so the actual vote is 2 to 1 for B.
        Providers.Answer("p1", A);
        Providers.Answer("p2", B);
        Providers.Answer("p3", B);
        Providers.Answer("v6", "2001:db8::1");
        Settings.Providers.ActualExternalProviders = new() { Providers.Url("p1"), Providers.Url("p2"), Providers.Url("p3") };
        // v6 is listed twice and would outvote p1 if counted. Being IPv6 it is dropped, leaving
        // p1's A, and "down" gives no answer.
        Settings.Providers.TunnelExternalProviders = new() { Providers.Url("v6"), Providers.Url("v6"), Providers.Url("p1"), Providers.Url("down") };
        var monitor = CreateMonitor();

        // GetStatusOnlyText runs a fresh lookup on each call, so the second call below sees the
        // new provider lists.
        var text = monitor.GetStatusOnlyText();
        Assert.Contains($"Live Actual External IP  : {B}", text);
        Assert.Contains($"Live Tunnel External IP  : {A}", text);
        Assert.Contains("VPN Active               : True", text);

        // A one-to-one split, and here p1's A, listed first, is the result.
        Settings.Providers.ActualExternalProviders = new() { Providers.Url("p1"), Providers.Url("p2") };
        // No tunnel answer, so the tunnel view takes the actual view, and VPN reads off.
        Settings.Providers.TunnelExternalProviders = new() { Providers.Url("down") };
        monitor.RefreshSettings(Settings);

        text = monitor.GetStatusOnlyText();
        Assert.Contains($"Live Actual External IP  : {A}", text);
        Assert.Contains($"Live Tunnel External IP  : {A}", text);
        Assert.Contains("VPN Active               : False", text);
    }

    [Fact]
    public async Task Failed_lookups_start_an_outage_at_the_threshold_and_a_good_lookup_ends_it()
    {
        Settings.Change.OutageFailureThreshold = 2;
        var monitor = CreateMonitor();

        // Nothing answers yet, so the pass fails and counts one failure.
        Assert.Equal("LookupFailed", await RunPassAsync(monitor));
        Assert.Equal(1, monitor.Status.ConsecutiveFailures);
        Assert.False(monitor.Status.IsOutageActive);
        await RunPassAsync(monitor);
        Assert.Equal(2, monitor.Status.ConsecutiveFailures);
        Assert.True(monitor.Status.IsOutageActive);
        Assert.Contains("IsOutageActive=True", ReadBaseFile(RuntimeStatus));

        AnswerBothViews(A, T);
        // One good pass ends the outage and resets the failure count to 0.
        Assert.Equal("Monitoring", await RunPassAsync(monitor));
        Assert.False(monitor.Status.IsOutageActive);
        Assert.Equal(0, monitor.Status.ConsecutiveFailures);
        Assert.Contains("Lookup recovered after outage.", ReadBaseFile("ExternalIP_ChangeLog.txt"));
    }

    [Fact]
    public async Task Pause_and_resume_set_the_status_and_outside_the_schedule_window_no_provider_is_asked()
    {
        WriteBaseFile(SavedActual, A);
        WriteBaseFile(SavedTunnel, T);
        AnswerBothViews(A, T);
        Settings.Schedule.EnableScheduleWindow = true;
        // The window opens two hours from now, so the current time falls outside it.
        Settings.Schedule.ActiveFrom = DateTime.Now.AddHours(2).ToString("HH:mm");
        Settings.Schedule.ActiveTo = DateTime.Now.AddHours(3).ToString("HH:mm");
        var monitor = CreateMonitor();

        monitor.Pause("Paused manually");
        Assert.True(monitor.Status.IsPaused);
        Assert.Equal("Paused manually", monitor.Status.StatusText);
        monitor.Resume("Monitoring");
        Assert.False(monitor.Status.IsPaused);
        Assert.Equal("Monitoring", monitor.Status.StatusText);

        // The pass returns at the window check, before any provider request.
        Assert.Equal("Outside schedule window", await RunPassAsync(monitor));
        Assert.Equal(0, Providers.Requests);
    }

    [Fact]
    public async Task Force_sync_saves_the_live_views_and_clears_pending_or_throws_when_no_provider_answers()
    {
        var monitor = CreateMonitor();
        WriteBaseFile(PendingActual, $"CandidateIP={B}\nCount=1\n");
        WriteBaseFile(PendingTunnel, $"CandidateIP={B}\nCount=1\n");

        // With no answers, force sync throws and leaves both the saved and the pending files as
        // they were.
        await Assert.ThrowsAsync<InvalidOperationException>(monitor.ForceCurrentIpSyncAsync);
        Assert.Equal(string.Empty, ReadBaseFile(SavedActual));
        Assert.Contains("CandidateIP", ReadBaseFile(PendingActual));

        AnswerBothViews(A, T);
        // Force sync saves the live views without confirmation and empties both pending files.
        await monitor.ForceCurrentIpSyncAsync();
        Assert.Equal(A, ReadBaseFile(SavedActual));
        Assert.Equal(T, ReadBaseFile(SavedTunnel));
        Assert.Equal(string.Empty, ReadBaseFile(PendingActual));
        Assert.Equal(string.Empty, ReadBaseFile(PendingTunnel));
        Assert.Equal(A, monitor.Status.CurrentActualIp);
        Assert.Contains("Reason: Force sync", ReadBaseFile("ExternalIP_History.txt"));
    }

    [Fact]
    public void Reset_pending_change_empties_both_pending_files()
    {
        var monitor = CreateMonitor();
        WriteBaseFile(PendingActual, $"CandidateIP={B}\nCount=2\n");
        WriteBaseFile(PendingTunnel, $"CandidateIP={B}\nCount=1\n");

        monitor.ResetPendingChange();

        Assert.Equal(string.Empty, ReadBaseFile(PendingActual));
        Assert.Equal(string.Empty, ReadBaseFile(PendingTunnel));
    }

    [Fact]
    public void Status_text_shows_saved_live_and_pending_values_and_log_maintenance_is_logged()
    {
        WriteBaseFile(SavedActual, A);
        WriteBaseFile(SavedTunnel, T);
        // A pending file without a FirstSeen line still shows its candidate and count.
        WriteBaseFile(PendingActual, $"CandidateIP={B}\nCount=2\n");
        AnswerBothViews(B, T);
        var monitor = CreateMonitor();

        var text = monitor.GetStatusOnlyText();
        Assert.Contains($"Saved Actual External IP : {A}", text);
        Assert.Contains($"Saved Tunnel External IP : {T}", text);
        Assert.Contains($"Live Actual External IP  : {B}", text);
        Assert.Contains($"Pending Actual Candidate : {B}", text);
        Assert.Contains("Pending Actual Count     : 2", text);

        // The request is logged as a COMMAND entry.
        monitor.RotateLogsNow();
        Assert.Contains("| INFO | COMMAND | Log maintenance requested.", ReadBaseFile("ExternalIP_ChangeLog.txt"));
        // BaseFolderLocation was not changed, so the log folder is the base folder.
        Assert.Equal(BaseFolder, monitor.GetLogFolder());
    }
}
