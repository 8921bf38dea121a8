/*
 * Sends one email over SMTP for each SendAsync call. The addresses, server and security mode come
 * from the settings, and the password is loaded from protected storage through SettingsService on
 * every send.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Galmenix.ExternalIpMonitor.App.Models;

namespace Galmenix.ExternalIpMonitor.App.Services;

public sealed class MailService
{
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;

    public MailService(AppSettings settings, SettingsService settingsService)
    {
        _settings = settings;
        _settingsService = settingsService;
    }

    public async Task SendAsync(string subject, string plainBody, string? htmlBody = null, CancellationToken cancellationToken = default)
    {
        // A missing or blank password stops the send before any message or client is built.
        var password = _settingsService.LoadProtectedPassword();
        if (string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("SMTP password is not saved in protected storage.");

        using var message = new MailMessage();
        message.From = new MailAddress(_settings.Email.MailFrom);
        foreach (var recipient in ParseRecipients(_settings.Email.MailTo))
            message.To.Add(recipient);

        message.Subject = subject;
        message.BodyEncoding = Encoding.UTF8;
        message.SubjectEncoding = Encoding.UTF8;

        // HTML is sent only when the setting allows it and an HTML body was supplied; otherwise
        // the plain body goes out.
        if (_settings.Email.UseHtmlEmail && !string.IsNullOrWhiteSpace(htmlBody))
        {
            message.IsBodyHtml = true;
            message.Body = htmlBody;
        }
        else
        {
            message.IsBodyHtml = false;
            message.Body = plainBody;
        }

        // SSL is on for every SecurityMode except "None" in any letter case, so an unrecognised
        // value still turns it on.
        var enableSsl = !string.Equals(_settings.Email.SecurityMode, "None", StringComparison.OrdinalIgnoreCase);

        using var client = new SmtpClient(_settings.Email.SmtpServer, _settings.Email.SmtpPort)
        {
            EnableSsl = enableSsl,
            Credentials = new NetworkCredential(_settings.Email.SmtpUser, password)
        };

        cancellationToken.ThrowIfCancellationRequested();
        await client.SendMailAsync(message, cancellationToken);
    }

    private static IEnumerable<string> ParseRecipients(string value)
    {
        // Semicolons and commas both separate entries, which are trimmed with empty ones dropped,
        // so a list such as "one; ,two" yields two recipients.
        return value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
