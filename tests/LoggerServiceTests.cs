/*
 * Tests the logger's text and CSV output, size-based rotation and rotation under concurrent
 * writers. Each test builds a fresh logger from the shared Settings, changes limits before
 * construction, and calls Initialize before writing. Results are checked by reading files back
 * from BaseFolder and listing its .bak files.
 */
using Galmenix.ExternalIpMonitor.App.Services;
using Xunit;

namespace Galmenix.ExternalIpMonitor.Tests;

public sealed class LoggerServiceTests : MonitorTestBase
{
    [Fact]
    public void Csv_fields_are_quoted_with_inner_quotes_doubled()
    {
        var logger = new LoggerService(Settings);
        logger.Initialize();

        logger.Write("WARN", "TEST", "say \"hi\", then go");

        // The CSV puts every field in quotes and doubles any quote inside one. The text log keeps
        // the raw message after pipe separators.
        Assert.EndsWith("\"WARN\",\"TEST\",\"say \"\"hi\"\", then go\"" + Environment.NewLine, File.ReadAllText(logger.CsvLogFile));
        Assert.EndsWith("| WARN | TEST | say \"hi\", then go" + Environment.NewLine, File.ReadAllText(logger.LogFile));
    }

    [Fact]
    public void A_full_log_moves_to_a_bak_and_starts_again_and_old_backups_are_removed()
    {
        Settings.Logging.MaxLogFileSizeMb = 1;
        Settings.Logging.MaxCsvFileSizeMb = 1;
        var logger = new LoggerService(Settings);
        logger.Initialize();
        // Appending exactly 1 MiB puts each file at its 1 MB limit, so the next Write must rotate
        // it first.
        File.AppendAllText(logger.LogFile, new string('x', 1024 * 1024));
        File.AppendAllText(logger.CsvLogFile, new string('x', 1024 * 1024));
        var oldBackup = BaseFile("ExternalIP_History.txt.20000101_000000.bak");
        File.WriteAllText(oldBackup, "old");
        // Dating this backup 15 days back makes it due for removal during rotation. Its name uses
        // the history file prefix, not a changelog one.
        File.SetLastWriteTime(oldBackup, DateTime.Now.AddDays(-15));

        logger.Write("INFO", "TEST", "fills the logs");

        Assert.False(File.Exists(oldBackup));
        var backups = Directory.GetFiles(BaseFolder, "*.bak").Select(Path.GetFileName).ToList();
        Assert.Contains(backups, b => b!.StartsWith("ExternalIP_ChangeLog.txt."));
        Assert.Contains(backups, b => b!.StartsWith("ExternalIP_ChangeLog.csv."));
        Assert.DoesNotContain("xxx", File.ReadAllText(logger.LogFile));
        Assert.Contains("LOGROTATE", File.ReadAllText(logger.LogFile));
        // The new CSV starts again with its header row, and the padding has moved into the .bak
        // file.
        Assert.StartsWith("\"Timestamp\",\"Level\",\"Event\",\"Message\"", File.ReadAllText(logger.CsvLogFile));
        Assert.DoesNotContain("xxx", File.ReadAllText(logger.CsvLogFile));
    }

    [Fact]
    public void Writers_on_several_threads_rotate_a_full_log_once_and_lose_no_line()
    {
        Settings.Logging.MaxLogFileSizeMb = 1;
        var logger = new LoggerService(Settings);
        logger.Initialize();
        File.AppendAllText(logger.LogFile, new string('x', 1024 * 1024));
        // The barrier lets the four writers go together, so they race on the one full log.
        using var start = new Barrier(4);

        var writers = Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() =>
        {
            start.SignalAndWait();
            logger.Write("INFO", "TEST", $"writer {i}");
        }, TaskCreationOptions.LongRunning)).ToArray();
        Task.WaitAll(writers);

        var logs = Directory.GetFiles(BaseFolder, "ExternalIP_ChangeLog.txt*").Select(File.ReadAllText).ToList();
        // Only one file holding the padding proves the log rotated just once. Each writer's line
        // may land in either the backup or the new log.
        Assert.Single(logs, l => l.Contains("xxx"));
        for (var i = 0; i < 4; i++)
            Assert.Contains(logs, l => l.Contains($"writer {i}"));
    }

    [Fact]
    public void A_size_limit_of_zero_never_rotates()
    {
        // A limit of zero turns off size checks, so two writes leave no backup.
        Settings.Logging.MaxLogFileSizeMb = 0;
        Settings.Logging.MaxCsvFileSizeMb = 0;
        Settings.Logging.MaxHistoryFileSizeMb = 0;
        var logger = new LoggerService(Settings);
        logger.Initialize();

        logger.Write("INFO", "TEST", "first");
        logger.Write("INFO", "TEST", "second");

        Assert.Empty(Directory.GetFiles(BaseFolder, "*.bak"));
        Assert.Contains("first", File.ReadAllText(logger.LogFile));
    }
}
