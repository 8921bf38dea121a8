using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galmenix.ExternalIpMonitor.App.Models;

namespace Galmenix.ExternalIpMonitor.App.Services;

/// <summary>
/// Keeps settings.json and the protected SMTP password side by side under the roaming application
/// data folder. The password is never written into settings.json.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galmenix", "ExternalIpMonitor");
    private static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");
    private static string PasswordFile => Path.Combine(SettingsFolder, "smtp-password.bin");

    /// <summary>
    /// Returns the defaults when no settings file has been saved yet.
    /// </summary>
    public AppSettings Load()
    {
        if (!File.Exists(SettingsFile))
        {
            return new AppSettings();
        }

        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8), JsonOptions) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, JsonOptions), Encoding.UTF8);
    }

    /// <summary>
    /// Encrypts the password for the current Windows user, so only that user can read it back.
    /// </summary>
    public void SaveProtectedPassword(string password)
    {
        Directory.CreateDirectory(SettingsFolder);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PasswordFile, protectedBytes);
    }

    public string? LoadProtectedPassword()
    {
        if (!File.Exists(PasswordFile))
        {
            return null;
        }

        var plainBytes = ProtectedData.Unprotect(File.ReadAllBytes(PasswordFile), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
