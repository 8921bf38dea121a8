/*
 * Monitor state passed with status-change events: run and pause flags, status text, current
 * addresses, failure and outage counters, and the last email outcomes. StatusText starts as
 * "Stopped".
 */
namespace Galmenix.ExternalIpMonitor.App.Models;

public sealed class MonitorRuntimeStatus
{
    public bool IsRunning { get; set; }
    public bool IsPaused { get; set; }
    public string StatusText { get; set; } = "Stopped";
    public string? CurrentActualIp { get; set; }
    public string? CurrentTunnelIp { get; set; }
    public bool VpnActive { get; set; }
    public DateTime? LastLoopTime { get; set; }
    public DateTime? LastSuccessfulIpCheck { get; set; }
    public int ConsecutiveFailures { get; set; }
    public bool IsOutageActive { get; set; }
    public DateTime? LastEmailSuccessTime { get; set; }
    public DateTime? LastEmailFailureTime { get; set; }
    public string? LastEmailSubject { get; set; }
}
