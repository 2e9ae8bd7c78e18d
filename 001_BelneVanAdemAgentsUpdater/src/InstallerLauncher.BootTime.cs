/*
 * The system boot time that InstallerLauncher compares with the timestamp of the pending-reboot
 * flag: now less the time the system has been running.
 */
namespace BelneVan.Adem.Agents.Updater;

public sealed partial class InstallerLauncher
{
    /// <summary>
    /// Local time, like the flag timestamp that DateTime.TryParse reads back.
    /// </summary>
    private DateTime GetSystemBootTime() => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
