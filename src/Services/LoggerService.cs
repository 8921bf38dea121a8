/*
 * Keeps the monitor's files under one base folder: text and CSV change logs, a history log, state,
 * pending-change, status and lock files, and a templates folder. Initialize creates whatever is
 * missing and registers the Windows event source when event logging is on. Write appends each
 * entry to both logs and mirrors it to the event log. It then rotates oversized logs into
 * timestamped .bak files and deletes backups older than the retention period. One lock object
 * orders the log, history and status writes, while the other read and write helpers go straight to
 * the file system.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Galmenix.ExternalIpMonitor.App.Models;

namespace Galmenix.ExternalIpMonitor.App.Services;

public sealed class LoggerService
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Guards the log, history and status files. C# locks are reentrant, so the Write call that
    /// RotateSingle makes while this lock is held does not deadlock.
    /// </summary>
    private readonly object _sync = new();

    public LoggerService(AppSettings settings)
    {
        _settings = settings;
        Directory.CreateDirectory(_settings.BaseFolderResolved);
    }

    /// <summary>
    /// Every path is rebuilt from BaseFolderResolved on each read, so it follows the current
    /// settings value.
    /// </summary>
    public string StateFileActual => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_Current.txt");
    public string StateFileTunnel => Path.Combine(_settings.BaseFolderResolved, "ExternalTunnelIP_Current.txt");
    public string LogFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_ChangeLog.txt");
    public string CsvLogFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_ChangeLog.csv");
    public string HistoryFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_History.txt");
    public string HeartbeatMarkerFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_HeartbeatMarker.txt");
    public string PendingChangeFileActual => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_PendingChange.txt");
    public string PendingChangeFileTunnel => Path.Combine(_settings.BaseFolderResolved, "ExternalTunnelIP_PendingChange.txt");
    public string RuntimeStatusFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_RuntimeStatus.txt");
    public string LockFile => Path.Combine(_settings.BaseFolderResolved, "ExternalIP_Monitor.lock");
    public string TemplatesFolder => Path.Combine(_settings.BaseFolderResolved, "Templates");

    public void Initialize()
    {
        // Existing files keep their contents; only missing ones are created, and only the CSV log
        // gets a header.
        EnsureFile(StateFileActual, null);
        EnsureFile(StateFileTunnel, null);
        EnsureFile(LogFile, null);
        EnsureFile(CsvLogFile, "\"Timestamp\",\"Level\",\"Event\",\"Message\"");
        EnsureFile(HistoryFile, null);
        EnsureFile(HeartbeatMarkerFile, null);
        EnsureFile(PendingChangeFileActual, null);
        EnsureFile(PendingChangeFileTunnel, null);
        EnsureFile(RuntimeStatusFile, null);
        EnsureFile(LockFile, null);
        Directory.CreateDirectory(TemplatesFolder);
        EnsureEventSource();
    }

    /// <summary>
    /// The text log and the CSV log are written under one lock, so their rows stay in the same
    /// order. The event log entry is written after the lock is released; rotation takes the lock
    /// again, so two writers never rotate the same file at once.
    /// </summary>
    public void Write(string level, string evt, string message)
    {
        var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var combined = $"{ts} | {level} | {evt} | {message}";

        lock (_sync)
        {
            File.AppendAllText(LogFile, combined + Environment.NewLine, Encoding.UTF8);
            // Restores the header if the CSV file was deleted or emptied after Initialize, so data
            // rows never begin a file without a header.
            if (!File.Exists(CsvLogFile) || new FileInfo(CsvLogFile).Length == 0)
            {
                File.WriteAllText(CsvLogFile, "\"Timestamp\",\"Level\",\"Event\",\"Message\"" + Environment.NewLine, Encoding.UTF8);
            }
            File.AppendAllText(CsvLogFile, ToCsv(ts, level, evt, message) + Environment.NewLine, Encoding.UTF8);
        }

        // The event log write runs outside the lock, so a slow event log call does not hold up
        // other file writers.
        TryWriteEvent(level, combined);
        lock (_sync)
        {
            RotateIfNeeded();
        }
    }

    public void WriteHistory(string reason, string oldActual, string newActual, string oldTunnel, string newTunnel, bool vpnActive)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | Reason: {reason} | Old Actual: {oldActual} | New Actual: {newActual} | Old Tunnel: {oldTunnel} | New Tunnel: {newTunnel} | VPN Active: {vpnActive}";
        lock (_sync)
        {
            File.AppendAllText(HistoryFile, line + Environment.NewLine, Encoding.UTF8);
        }
    }

    public void WriteRuntimeStatus(IEnumerable<string> lines)
    {
        lock (_sync)
        {
            File.WriteAllLines(RuntimeStatusFile, lines, Encoding.UTF8);
        }
    }

    public string? ReadFirstLine(string path)
    {
        if (!File.Exists(path)) return null;
        // Only the first line counts: a blank first line gives null even if later lines hold text.
        var first = File.ReadLines(path).FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? null : first.Trim();
    }

    public void WriteSingleLine(string path, string value)
    {
        // Writes the value with no trailing newline; a null value leaves an empty file.
        File.WriteAllText(path, value ?? string.Empty, Encoding.UTF8);
    }

    public string ReadAllText(string path)
    {
        if (!File.Exists(path)) return string.Empty;
        return File.ReadAllText(path, Encoding.UTF8);
    }

    public void WriteAllText(string path, string text)
    {
        File.WriteAllText(path, text, Encoding.UTF8);
    }

    public string[] ReadAllLines(string path)
    {
        if (!File.Exists(path)) return Array.Empty<string>();
        return File.ReadAllLines(path, Encoding.UTF8);
    }

    public void WriteAllLines(string path, IEnumerable<string> lines)
    {
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    public void WriteLockInfo(string scriptPath)
    {
        // Overwrites the lock file with key=value lines that name this machine, user, process and
        // script path.
        var lines = new[]
        {
            $"StartTime={DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Computer={Environment.MachineName}",
            $"User={Environment.UserName}",
            $"ProcessId={Environment.ProcessId}",
            $"ScriptPath={scriptPath}"
        };

        File.WriteAllLines(LockFile, lines, Encoding.UTF8);
    }

    private static string ToCsv(params string[] values)
    {
        // Every value is quoted and any inner quotes are doubled, so the text say "hi" becomes
        // "say ""hi""" and commas inside it stay in one field; a null becomes an empty quoted
        // field.
        return string.Join(",", values.Select(v => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\""));
    }

    private void EnsureFile(string path, string? initialContent)
    {
        // Creates the parent folder first, so a folder removed after construction is recreated.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
        {
            if (initialContent is null)
            {
                File.WriteAllText(path, string.Empty, Encoding.UTF8);
            }
            else
            {
                File.WriteAllText(path, initialContent + Environment.NewLine, Encoding.UTF8);
            }
        }
    }

    private void EnsureEventSource()
    {
        if (!_settings.Logging.EnableWindowsEventLog)
            return;

        try
        {
            if (!EventLog.SourceExists(_settings.Logging.EventLogSource))
            {
                EventLog.CreateEventSource(_settings.Logging.EventLogSource, _settings.Logging.EventLogName);
            }
        }
        catch
        {
            // Event source creation requires elevation or prior setup.
        }
    }

    private void TryWriteEvent(string level, string message)
    {
        if (!_settings.Logging.EnableWindowsEventLog)
            return;

        try
        {
            // Level matching ignores case: ERROR and WARN map to their own entry types, and any
            // other level, such as INFO, is logged as Information, all with event ID 1000.
            var type = level.Equals("ERROR", StringComparison.OrdinalIgnoreCase) ? EventLogEntryType.Error :
                       level.Equals("WARN", StringComparison.OrdinalIgnoreCase) ? EventLogEntryType.Warning :
                       EventLogEntryType.Information;

            EventLog.WriteEntry(_settings.Logging.EventLogSource, message, type, 1000);
        }
        catch
        {
            // non-fatal
        }
    }

    private void RotateIfNeeded()
    {
        // Each log has its own size limit, and only the CSV log gets its header back after
        // rotation.
        RotateSingle(LogFile, _settings.Logging.MaxLogFileSizeMb, null);
        RotateSingle(CsvLogFile, _settings.Logging.MaxCsvFileSizeMb, "\"Timestamp\",\"Level\",\"Event\",\"Message\"");
        RotateSingle(HistoryFile, _settings.Logging.MaxHistoryFileSizeMb, null);
        CleanupOldBackups();
    }

    private void RotateSingle(string path, int maxMb, string? header)
    {
        if (!File.Exists(path)) return;
        var fi = new FileInfo(path);
        // The 1024L keeps the product in long arithmetic. For example, 5 MB gives a limit of
        // 5,242,880 bytes. A limit of zero or less turns rotation off.
        if (maxMb <= 0 || fi.Length < maxMb * 1024L * 1024L) return;

        // The backup name adds the time to the second, so two rotations of the same file within
        // one second overwrite the first backup.
        var backup = $"{path}.{DateTime.Now:yyyyMMdd_HHmmss}.bak";
        File.Move(path, backup, overwrite: true);

        if (header is null)
        {
            File.WriteAllText(path, string.Empty, Encoding.UTF8);
        }
        else
        {
            File.WriteAllText(path, header + Environment.NewLine, Encoding.UTF8);
        }

        // This nested Write lands in the freshly emptied file, which is below any positive limit,
        // so its own rotation pass leaves that file alone.
        Write("INFO", "LOGROTATE", $"Rotated file: {path} -> {backup}");
    }

    private void CleanupOldBackups()
    {
        // With a retention of 30 days, any .bak file in the base folder that was last written more
        // than 30 days ago is deleted.
        var cutoff = DateTime.Now.AddDays(-_settings.Logging.LogRetentionDays);
        foreach (var file in Directory.GetFiles(_settings.BaseFolderResolved, "*.bak", SearchOption.TopDirectoryOnly))
        {
            // A failure on one file is ignored, so a single locked backup does not stop the rest
            // of the scan.
            try
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
            catch { }
        }
    }
}
