/*
 * A new address awaiting confirmation: its sightings so far and first sighting.
 */
namespace Galmenix.ExternalIpMonitor.App.Models;

public sealed class PendingChangeState
{
    public string CandidateIp { get; set; } = string.Empty;
    public int Count { get; set; }
    public DateTime FirstSeen { get; set; }
}
