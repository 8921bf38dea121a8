/*
 * Runs the monitor's email path end to end against a netDumbster SMTP server listening on a
 * loopback port. The constructor turns email on with security mode "None" and a MailTo list that
 * has a blank entry. It also turns off startup mail and primes AnswerBothViews with A and T. Each
 * test triggers one kind of mail: manual test, heartbeat, confirmed change, outage recovery or
 * startup. It then checks the subject, recipients, body format, log lines, popup text and status
 * timestamps. Dispose stops the server before the base cleanup runs.
 */
using System.Collections.Concurrent;
using System.Net;
using netDumbster.smtp;
using Xunit;

namespace Galmenix.ExternalIpMonitor.Tests;

public sealed class EmailTests : MonitorTestBase
{
    private readonly SimpleSmtpServer _smtp;
    /// <summary>
    /// Collects every UiMessage the monitor raises, for the popup-text assertions.
    /// </summary>
    private readonly ConcurrentQueue<string> _uiMessages = new();

    public EmailTests()
    {
        var port = FreePort();
        _smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
        Settings.Email.EnableEmailNotifications = true;
        Settings.Email.SmtpServer = "127.0.0.1";
        Settings.Email.SmtpPort = port;
        Settings.Email.SecurityMode = "None";
        Settings.Email.SmtpUser = "monitor";
        Settings.Email.MailFrom = "monitor@example.test";
        // The blank entry between separators must be skipped, leaving exactly two recipients.
        Settings.Email.MailTo = "ops@example.test; ,admin@example.test";
        // One second instead of the default 10 keeps the failing-retry test short.
        Settings.Email.EmailRetryDelaySeconds = 1;
        Settings.Notifications.SendStartupTestEmail = false;
        // A pass in HeartbeatHour24 would send a heartbeat beside the mail a test waits for.
        Settings.Notifications.SendHeartbeatEmail = false;
        AnswerBothViews(A, T);
    }

    private App.Services.MonitorService CreateMonitorWithPassword()
    {
        // Without a saved password every attempt fails, as the third test shows.
        SettingsService.SaveProtectedPassword("smtp-pass");
        var monitor = CreateMonitor();
        monitor.UiMessage += (_, message) => _uiMessages.Enqueue(message);
        return monitor;
    }

    /// <summary>
    /// Subjects in arrival order, so a test can assert that exactly the expected mails went out.
    /// </summary>
    private string[] Subjects() => _smtp.ReceivedEmail.Select(m => m.Subject).ToArray();

    private SmtpMessage TakeSingleMessage()
    {
        var message = Assert.Single(_smtp.ReceivedEmail);
        // Cleared so that the next send in the same test is again the only message.
        _smtp.ClearReceivedEmail();
        return message;
    }

    private static string Body(SmtpMessage message) => message.MessageParts[0].BodyData;

    [Fact]
    public async Task Test_email_sends_one_html_message_to_every_recipient()
    {
        var monitor = CreateMonitorWithPassword();

        // TestEmailAsync returns true when a send succeeds and false when every attempt fails.
        Assert.True(await monitor.TestEmailAsync());

        var message = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("Galmenix Test Email - IP Monitor", message.Subject);
        Assert.Equal("monitor@example.test", message.FromAddress.Address);
        // The blank MailTo entry produced no address.
        Assert.Equal(new[] { "ops@example.test", "admin@example.test" }, message.ToAddresses.Select(a => a.Address));
        Assert.Contains("Content-Type: text/html", message.Data);
        Assert.Contains("Manual test email sent successfully", Body(message));
        Assert.Contains(A, Body(message));
        Assert.NotNull(monitor.Status.LastEmailSuccessTime);
    }

    [Fact]
    public async Task Test_email_sends_plain_text_when_html_is_off_and_templates_replace_the_built_in_body()
    {
        Settings.Email.UseHtmlEmail = false;
        var monitor = CreateMonitorWithPassword();
        await monitor.TestEmailAsync();
        var plain = TakeSingleMessage();
        Assert.Contains("Content-Type: text/plain", plain.Data);
        // CRLF is normalised so the prefix check does not depend on the body's line endings.
        Assert.StartsWith("Galmenix Test Email - IP Monitor\n\nStatus: Manual test email sent successfully\n", Body(plain).Replace("\r\n", "\n"));

        // A file in Templates replaces the built-in body. Known placeholders are filled and
        // unknown ones are left as written.
        File.WriteAllText(BaseFile("Templates/manualtest.txt"), "{{Title}} from {{Live Actual External}} {{Unknown}}");
        await monitor.TestEmailAsync();
        // In an interpolated string "{{{{" is a literal "{{", so the expected text ends with
        // {{Unknown}} unchanged.
        Assert.Equal($"Galmenix Test Email - IP Monitor from {A} {{{{Unknown}}}}", Body(TakeSingleMessage()).TrimEnd());

        Settings.Email.UseHtmlEmail = true;
        // The HTML switch reaches the monitor through RefreshSettings, and the .html template is
        // used from then on.
        monitor.RefreshSettings(Settings);
        // {{Rows}} expands to table rows, and one cell holds A, as asserted below.
        File.WriteAllText(BaseFile("Templates/manualtest.html"), "<h1>{{Title}}</h1><table>{{Rows}}</table>");
        await monitor.TestEmailAsync();
        var html = TakeSingleMessage();
        Assert.Contains("Content-Type: text/html", html.Data);
        Assert.StartsWith("<h1>Galmenix Test Email - IP Monitor</h1><table><tr>", Body(html));
        Assert.Contains($">{A}</td>", Body(html));
    }

    [Fact]
    public async Task Test_email_throws_when_email_is_off_and_fails_after_the_retries_without_a_password()
    {
        Settings.Email.EnableEmailNotifications = false;
        Settings.Email.EmailRetryCount = 2;
        var monitor = CreateMonitor();
        monitor.UiMessage += (_, message) => _uiMessages.Enqueue(message);
        // With email off, a manual test throws instead of returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(monitor.TestEmailAsync);

        Settings.Email.EnableEmailNotifications = true;
        monitor.RefreshSettings(Settings);
        // Email is on but no password is saved, so both attempts fail and false comes back.
        Assert.False(await monitor.TestEmailAsync());

        var log = ReadBaseFile("ExternalIP_ChangeLog.txt");
        Assert.Contains("Email attempt 1 failed", log);
        Assert.Contains("Email attempt 2 failed", log);
        Assert.Contains("| ERROR | EMAIL | Email failed after 2 attempts. Subject: Galmenix Test Email - IP Monitor | SMTP password is not saved", log);
        Assert.Contains(_uiMessages, m => m.StartsWith("Email failed."));
        Assert.NotNull(monitor.Status.LastEmailFailureTime);
        Assert.Empty(_smtp.ReceivedEmail);
    }

    [Fact]
    public async Task Heartbeat_sends_the_saved_ips()
    {
        // The heartbeat reports these saved values, B and T2, not the A and T that the providers
        // answer.
        WriteBaseFile("ExternalIP_Current.txt", B);
        WriteBaseFile("ExternalTunnelIP_Current.txt", T2);
        var monitor = CreateMonitorWithPassword();

        await monitor.TestHeartbeatAsync();

        var message = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("Galmenix Heartbeat - IP Monitor", message.Subject);
        Assert.Contains($">{B}</td>", Body(message));
        Assert.Contains($">{T2}</td>", Body(message));
    }

    [Fact]
    public async Task A_pass_in_the_heartbeat_hour_sends_one_heartbeat_a_day()
    {
        Settings.Notifications.SendHeartbeatEmail = true;
        Settings.Notifications.HeartbeatHour24 = DateTime.Now.Hour;
        var monitor = CreateMonitorWithPassword();

        await RunPassAsync(monitor);
        // The second pass on the same day finds the marker and sends nothing.
        await RunPassAsync(monitor);

        Assert.Equal(new[] { "Galmenix Heartbeat - IP Monitor" }, Subjects());
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ReadBaseFile("ExternalIP_HeartbeatMarker.txt"));
    }

    [Fact]
    public async Task A_confirmed_change_sends_the_change_email()
    {
        // One sighting confirms a change, so the second pass saves the new values at once.
        Settings.Change.ChangeConfirmationsRequired = 1;
        var monitor = CreateMonitorWithPassword();
        // The first pass only records the initial values and sends no change mail.
        await RunPassAsync(monitor);

        AnswerBothViews(B, T2);
        await RunPassAsync(monitor);

        Assert.Equal(new[] { $"Public IP / VPN Change: Actual {A} -> {B} | Tunnel {T} -> {T2}" }, Subjects());
        Assert.Equal(B, ReadBaseFile("ExternalIP_Current.txt"));
        Assert.Contains(_uiMessages, m => m.StartsWith("Galmenix IP Monitor public IP change detected."));
    }

    [Fact]
    public async Task Recovery_after_an_outage_sends_the_summary_with_the_before_and_after_values()
    {
        // Threshold 1: the first failed pass starts the outage.
        Settings.Change.OutageFailureThreshold = 1;
        Settings.Email.UseHtmlEmail = false;
        WriteBaseFile("ExternalIP_Current.txt", A);
        WriteBaseFile("ExternalTunnelIP_Current.txt", T);
        AnswerBothViews(null, null);
        var monitor = CreateMonitorWithPassword();
        await RunPassAsync(monitor);
        Assert.True(monitor.Status.IsOutageActive);

        AnswerBothViews(B, T2);
        await RunPassAsync(monitor);

        // Recovery with changed values sends only the summary, with no separate change mail.
        var message = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("Galmenix IP Monitor Outage Recovery Summary", message.Subject);
        foreach (var line in new[] { $"Old Actual External IP: {A}", $"New Actual External IP: {B}", $"Old Tunnel External IP: {T}", $"New Tunnel External IP: {T2}", "Actual External Changed: True" })
            Assert.Contains(line, Body(message));
        Assert.Contains(_uiMessages, m => m.StartsWith("Connectivity recovered successfully."));
    }

    [Fact]
    public async Task Start_sends_the_startup_email_before_the_first_check()
    {
        Settings.Notifications.SendStartupTestEmail = true;
        var monitor = CreateMonitorWithPassword();

        await RunPassAsync(monitor);

        Assert.Equal(new[] { "Galmenix Startup Test - IP Monitor" }, Subjects());
        var log = ReadBaseFile("ExternalIP_ChangeLog.txt");
        // The log order shows the startup mail went out before the first check's result was
        // logged.
        Assert.True(log.IndexOf("Subject: Galmenix Startup Test") < log.IndexOf("Actual External IP unchanged"));
    }

    public override void Dispose()
    {
        // Stop the server before the base class cleans up the folders.
        _smtp.Dispose();
        base.Dispose();
    }
}
