/*
 * One lookup's actual and tunnel addresses, plus the VPN flag.
 */
namespace Galmenix.ExternalIpMonitor.App.Models;

public sealed class IpViews
{
    public string ActualIp { get; set; } = string.Empty;
    public string TunnelIp { get; set; } = string.Empty;
    public bool VpnActive { get; set; }
}
