/*
 * Contract for DEM timing and feature-flag settings; nullable members report an unset value as
 * null rather than a default.
 */
namespace BelneVan.Adem.Agents.Configuration;

public interface IDemProperties : IDisposable
{
    DateTime? LastPollTime { get; set; }
    TimeSpan? PortalConnectivitySuppressionPeriod { get; }
    TimeSpan? NotificationExpirationPeriod { get; }
    bool? IsSelfServiceEnabled { get; }
    bool? IsEndUserCoachingEnabled { get; }
    bool IsUserInterfaceApplicationEnabled { get; }
}
