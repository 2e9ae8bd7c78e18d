/*
 * Maps named agent settings onto registry values below StaticRootKeyPath in one hive. At
 * construction it picks which of two client areas backs the GlobalProtect and PreLogonState views.
 * The constructor gets the hive's base key once and passes it, with a subkey path, to four private
 * value sets. Each value set reopens its subkey on every read or write, so results reflect the
 * registry at call time and no subkey handle is kept between calls. Reads return null, empty or a
 * default when a subkey or value is missing; writes create the subkey and wrap any failure in an
 * exception naming the value, path and hive.
 */
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Configuration;

/// <summary>
/// Provides access to the agent's registry values below <see cref="StaticRootKeyPath" /> in a given registry hive.
/// </summary>
public sealed class RegistryStore : IDisposable, ISelfServeProperties
{
    #region Access - ISelfServeProperties

    /// <summary>
    /// The constructor chooses this value set: it reads the DEM subkey of whichever client area won
    /// the selection.
    /// </summary>
    public IGlobalProtectProperties GlobalProtect { get; }
    /// <summary>
    /// Dem and DemConfig always sit under RootKeyPath\DEM, whichever client area is selected.
    /// </summary>
    public IDemProperties Dem { get; }
    /// <summary>
    /// Always points into the same client area as GlobalProtect, so both views describe one client.
    /// </summary>
    public IPreLogonStateProperties PreLogonState { get; }
    public IDemConfigProperties DemConfig { get; }

    #endregion

    #region Data - SelfServeConfiguration

    /// <summary>
    /// Instance form of StaticRootKeyPath, because the ISelfServeProperties contract exposes the
    /// path as an instance member.
    /// </summary>
    public string RootKeyPath => StaticRootKeyPath;

    #endregion

    /// <summary>
    /// Relative to the hive's base key; every subkey path in this class is built by appending to
    /// it.
    /// </summary>
    public static string StaticRootKeyPath => @"SOFTWARE\BelneVan";

    /// <summary>
    /// The finalizer passes false, so only isDisposed is set and the value sets are not touched
    /// from the finalizer thread.
    /// </summary>
    ~RegistryStore() => Dispose(false);

    /// <summary>
    /// Set once in the constructor from getPrisma and never refreshed, so an existing store does
    /// not see a client installed or enabled later.
    /// </summary>
    public bool IsPrismaAccessInstalled { get; private set; }
    public bool IsPrismaAccessAgentEnabled { get; private set; }
    /// <summary>
    /// True when the key tested by getGlobalProtect exists, whatever it contains.
    /// </summary>
    public bool IsGlobalProtectInstalled { get; private set; }

    /// <summary>
    /// Create a new RegistryStore data area for the given hive, below RootKeyPath.<br/>
    /// The GlobalProtect and PreLogonState areas are taken from the Prisma Access Agent when it is enabled or GlobalProtect is not installed.
    /// </summary>
    public RegistryStore(RegistryHive hive)
    {
        RegistryKey hiveRootKey = RegistryTools.KeyFromHive(hive);

        // Every value set gets the same hive key object; only the subkey path differs.
        Dem = new DemValueSet(hiveRootKey, RootKeyPath + @"\DEM");
        DemConfig = new DemConfigValueSet(hiveRootKey, RootKeyPath + @"\DEM\Config");

        (IsPrismaAccessInstalled, IsPrismaAccessAgentEnabled) = getPrisma(hiveRootKey);
        // Both detection results must be known before the branch below picks the client area.
        IsGlobalProtectInstalled = getGlobalProtect(hiveRootKey);

        // The agent area is used when the agent is enabled or the other client is absent; only
        // "other client installed, agent not enabled" selects the second branch. For example,
        // agent installed with agent-status "disable" plus the other client installed takes the
        // else branch. With nothing installed the first branch is taken, its keys do not exist,
        // and reads return their empty defaults.
        if (IsPrismaAccessAgentEnabled || !IsGlobalProtectInstalled)
        {
            GlobalProtect = new GlobalProtectValueSet(hiveRootKey, RootKeyPath + @"\Prisma Access Agent\DEM");
            PreLogonState = new PreLogonValueSet(hiveRootKey, RootKeyPath + @"\Prisma Access Agent\PanSetup\PreLogonState");
        }
        else
        {
            GlobalProtect = new GlobalProtectValueSet(hiveRootKey, RootKeyPath + @"\GlobalProtect\DEM");
            PreLogonState = new PreLogonValueSet(hiveRootKey, RootKeyPath + @"\GlobalProtect\PanSetup\PreLogonState");
        }
    }

    /// <summary>
    /// Returns (installed, enabled). Installed means the agent key exists. Enabled means its DEM
    /// value agent-status lowercases to "enable", so "Enable" gives (true, true). A missing value
    /// reads as an empty string and gives (true, false).
    /// </summary>
    private (bool, bool) getPrisma(RegistryKey hiveRootKey)
    {
        using RegistryKey? prismaAgentKey = hiveRootKey.OpenSubKey(RootKeyPath + @"\Prisma Access Agent");
        if (prismaAgentKey == null)
            return (false, false);

        using GlobalProtectValueSet prisma = new(hiveRootKey, RootKeyPath + @"\Prisma Access Agent\DEM");
        return (true, prisma.AgentStatus.ToLower() == "enable");
    }

    /// <summary>
    /// Tests only whether the key exists; the handle opened for the test is closed on return.
    /// </summary>
    private bool getGlobalProtect(RegistryKey hiveRootKey)
    {
        using RegistryKey? globalProtectKey = hiveRootKey.OpenSubKey(RootKeyPath + @"\GlobalProtect");
        if (globalProtectKey == null)
            return false;

        return true;
    }

    // Dispose method for cleaning up resources
    private bool isDisposed = false;

    /// <summary>
    /// Guarded by isDisposed, so a second Dispose call, or the finalizer after Dispose, does
    /// nothing further.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            if (disposing)
            {
                GlobalProtect.Dispose();
                Dem.Dispose();
                PreLogonState.Dispose();
                DemConfig.Dispose();
            }

            isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);

        // Stops the finalizer from running later for an object that has already been released.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Base class for each settings area. It holds a key and a subkey path and provides typed read,
    /// write and delete helpers, each of which opens the subkey itself and closes it before
    /// returning.
    /// </summary>
    private abstract class RegistryValueSet : IDisposable
    {
        ~RegistryValueSet() => Dispose(false);

        private bool isDisposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    RootKey.Dispose();
                }

                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The hive's base key, not the subkey; Path is resolved against it on every call.
        /// </summary>
        private RegistryKey RootKey { get; }
        private string Path { get; }

        protected RegistryValueSet(RegistryKey rootKey, string path)
        {
            RootKey = rootKey;
            Path = path;
        }

        /// <summary>
        /// Opens and immediately closes the subkey, so the answer holds only at the moment of the
        /// call.
        /// </summary>
        public bool Exists
        {
            get
            {
                using RegistryKey? subkey = RootKey.OpenSubKey(Path);
                return subkey != null;
            }
        }

        /// <summary>
        /// Null when either the subkey or the value is missing; how the raw value is turned into a
        /// string is left to GetNullableString.
        /// </summary>
        protected string? ReadValue(string valueName)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);
            return subkey?.GetNullableString(valueName);
        }

        /// <summary>
        /// Returns defaultValue when the subkey is missing, or when the value is missing, empty or
        /// whitespace. For example, a stored "  " with default "x" returns "x".
        /// </summary>
        protected string ReadNonEmptyValueOrDefault(string valueName, string defaultValue)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);
            if (subkey == null)
                return defaultValue;

            var value = subkey?.GetNullableString(valueName);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Null when the subkey or the value is absent.
        /// </summary>
        protected int? ReadDword(string valueName)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);
            return subkey?.GetNullableInt(valueName);
        }

        /// <summary>
        /// Expects the portal-format string that WriteDateTime stores. An empty string, which
        /// WriteDateTime stores for a null time, reads back as null, as does unparseable text, so
        /// null round-trips.
        /// </summary>
        protected DateTime? ReadDateTime(string valueName)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);
            var value = subkey?.GetNullableString(valueName);
            if (String.IsNullOrEmpty(value))
                return null;

            if (!DateTimeEx.TryParseAsPortalFormat(value, out var timestamp))
                return null;

            return timestamp;
        }

        /// <summary>
        /// Accepts a whole number of seconds or a TimeSpan string, in that order. The order
        /// matters: "90" becomes 90 seconds here, whereas TimeSpan.TryParse alone would read it as
        /// 90 days. "00:01:30" fails the integer parse and gives 1m30s, and "abc" gives null.
        /// </summary>
        protected TimeSpan? ReadTimeSpan(string valueName)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);

            var value = subkey?.GetNullableString(valueName);
            if (String.IsNullOrEmpty(value))
                return null;

            if (int.TryParse(value, out var seconds))
                return TimeSpan.FromSeconds(seconds);

            if (TimeSpan.TryParse(value, out var timeSpan))
                return timeSpan;

            return null;
        }

        /// <summary>
        /// Null when the subkey or the value is absent, so callers can pick their own default.
        /// </summary>
        protected bool? ReadBool(string valueName)
        {
            using RegistryKey? subkey = RootKey.OpenSubKey(Path);
            return subkey?.GetNullableBool(valueName);
        }

        /// <summary>
        /// CreateSubKey opens the subkey for writing, creating it if needed. A null time is stored
        /// as an empty string rather than deleting the value, and ReadDateTime maps that back to
        /// null.
        /// </summary>
        protected void WriteDateTime(string valueName, DateTime? dateTime)
        {
            try
            {
                using RegistryKey subkey = RootKey.CreateSubKey(Path)
                    ?? throw new Exception($"Failed to create registry path '{Path}' in hive[{RegistryTools.HiveFromKey(RootKey)}].");

                if (dateTime != null)
                    subkey.SetValue(valueName, dateTime.Value.ToStringPortalFormat(), RegistryValueKind.String);
                else
                    subkey.SetValue(valueName, string.Empty, RegistryValueKind.String); // Variable will remain empty.
            }
            catch (Exception ex)
            {
                // Every failure, including the null-subkey case thrown above, is rethrown wrapped
                // with the value name, path and hive; the original stays as InnerException.
                throw new Exception($"Failed to write date-time {dateTime} as registry value '{valueName}' at {Path} in hive[{RegistryTools.HiveFromKey(RootKey)}].", ex);
            }
        }

        protected void WriteString(string valueName, string value)
        {
            try
            {
                using RegistryKey subkey = RootKey.CreateSubKey(Path)
                    ?? throw new Exception($"Failed to create registry path '{Path}' in hive[{RegistryTools.HiveFromKey(RootKey)}].");

                // Stored as REG_SZ, with the same create-then-wrap pattern as WriteDateTime.
                subkey.SetValue(valueName, value, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to write string value {value} as registry value '{valueName}' at {Path} in hive[{RegistryTools.HiveFromKey(RootKey)}].", ex);
            }
        }

        protected void WriteBool(string valueName, bool value)
        {
            try
            {
                using RegistryKey subkey = RootKey.CreateSubKey(Path)
                    ?? throw new Exception($"Failed to create registry path '{Path}' in hive[{RegistryTools.HiveFromKey(RootKey)}].");

                // Stored as a DWORD: 1 for true, 0 for false.
                subkey.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to write bool value {value} as registry value '{valueName}' at {Path} in hive[{RegistryTools.HiveFromKey(RootKey)}].", ex);
            }
        }

        /// <summary>
        /// Uses CreateSubKey, so deleting from a missing area first creates the empty subkey. A
        /// missing value is ignored unless throwOnNotFound is set. Unlike the writers, failures
        /// here are not wrapped.
        /// </summary>
        protected void DeleteValue(string valueName, bool throwOnNotFound = false)
        {
            using RegistryKey? subkey = RootKey.CreateSubKey(Path);
            if (subkey == null)
                return;

            subkey.DeleteValue(valueName, throwOnNotFound);
        }
    }

    /// <summary>
    /// View of an area's DEM subkey; getPrisma also builds a short-lived one just to read
    /// agent-status.
    /// </summary>
    private sealed class GlobalProtectValueSet : RegistryValueSet, IGlobalProtectProperties, IDisposable
    {
        internal GlobalProtectValueSet(RegistryKey rootKey, string path)
            : base(rootKey, path)
        {
            // Keeps the path in the public Path the interface requires, because the base class
            // holds its copy privately; both hold the same string.
            Path = path;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so a missing value or text such as "Connected"
        /// maps to Unknown.
        /// </summary>
        public IGlobalProtectProperties.TunnelStatusType TunnelStatus => ReadValue("tunnel-status") switch
        {
            "disconnected" => IGlobalProtectProperties.TunnelStatusType.Disconnected,
            "connected" => IGlobalProtectProperties.TunnelStatusType.Connected,
            "connected-non-pa" => IGlobalProtectProperties.TunnelStatusType.ConnectedNonPa,
            "disabled" => IGlobalProtectProperties.TunnelStatusType.Disabled,
            "connected-internal" => IGlobalProtectProperties.TunnelStatusType.ConnectedInternal,
            "internal" => IGlobalProtectProperties.TunnelStatusType.Internal,
            _ => IGlobalProtectProperties.TunnelStatusType.Unknown
        };

        public string UserId => ReadValue("user-id") ?? String.Empty;

        public string AgentStatus => ReadValue("agent-status") ?? string.Empty;

        /// <summary>
        /// A missing value reads as empty; PrismaAccessEnvironmentValueStatus tells missing apart
        /// from blank.
        /// </summary>
        public string PrismaAccessEnvironment => ReadValue("prisma-access-environment") ?? "";

        /// <summary>
        /// A missing subkey or value gives NotPresent, an empty or whitespace value such as " "
        /// gives PresentButEmpty, and anything else gives Specified.
        /// </summary>
        public PrismaAccessEnvironmentValueStatus PrismaAccessEnvironmentValueStatus
        {
            get
            {
                var value = ReadValue("prisma-access-environment");
                if (value == null)
                    return PrismaAccessEnvironmentValueStatus.NotPresent;
                if (string.IsNullOrWhiteSpace(value))
                    return PrismaAccessEnvironmentValueStatus.PresentButEmpty;

                return PrismaAccessEnvironmentValueStatus.Specified;
            }
        }


        public string Path { get; }
    }

    /// <summary>
    /// Each value name is the property name taken via nameof, so renaming a property changes which
    /// registry value it reads and writes.
    /// </summary>
    private sealed class DemConfigValueSet : RegistryValueSet, IDemConfigProperties, IDisposable
    {
        internal DemConfigValueSet(RegistryKey rootKey, string path)
            : base(rootKey, path)
        {
        }

        public string ClientCertificateFilePath => ReadValue(nameof(ClientCertificateFilePath)) ?? "";
        public string EnabledFeatures { get => ReadValue(nameof(EnabledFeatures)) ?? ""; set => WriteString(nameof(EnabledFeatures), value); }
        public string PrismaAccessAgentClientCertificateFilePath => ReadValue(nameof(PrismaAccessAgentClientCertificateFilePath)) ?? "";
        public string Server { get => ReadValue(nameof(Server)) ?? ""; set => WriteString(nameof(Server), value); }        
        public string UpdaterUrl { get => ReadValue(nameof(UpdaterUrl)) ?? ""; set => WriteString(nameof(UpdaterUrl), value); }
        public string FeaturesUrl { get => ReadValue(nameof(FeaturesUrl)) ?? ""; set => WriteString(nameof(FeaturesUrl), value); }
        public string RegisteredAgainstPrismaAccessEnvironment { get => ReadValue(nameof(RegisteredAgainstPrismaAccessEnvironment)) ?? ""; set => WriteString(nameof(RegisteredAgainstPrismaAccessEnvironment), value); }
        /// <summary>
        /// Removes the registration values and ignores any that are already missing; Server,
        /// EnabledFeatures and the endpoint values are kept.
        /// </summary>
        public void ClearRegistrationInfo()
        {
            DeleteValue("AgentUUID");
            DeleteValue("AccountID");
            DeleteValue("RegisteredId");
            DeleteValue("ServerRedirect");
            DeleteValue(nameof(RegisteredAgainstPrismaAccessEnvironment));
        }

        public string BiosSerialNumber => ReadValue(nameof(BiosSerialNumber)) ?? "";
        public string MtlsEndpoint { get => ReadValue(nameof(MtlsEndpoint)) ?? ""; set => WriteString(nameof(MtlsEndpoint), value); }
        public string JwtEndpoint { get => ReadValue(nameof(JwtEndpoint)) ?? ""; set => WriteString(nameof(JwtEndpoint), value); }
        /// <summary>
        /// A missing value reads as false; writes store a DWORD.
        /// </summary>
        public bool PendingRebootForInstall { get => ReadBool(nameof(PendingRebootForInstall)) ?? false; set => WriteBool(nameof(PendingRebootForInstall), value); }
        /// <summary>
        /// Setting null deletes the value instead of writing an empty string, so a later read
        /// returns null again.
        /// </summary>
        public string? RebootRequiredSince { get => ReadValue(nameof(RebootRequiredSince)); set { if (value != null) WriteString(nameof(RebootRequiredSince), value); else DeleteValue(nameof(RebootRequiredSince)); } }
    }

    private sealed class PreLogonValueSet : RegistryValueSet, IPreLogonStateProperties, IDisposable
    {
        internal PreLogonValueSet(RegistryKey rootKey, string path)
            : base(rootKey, path)
        {
        }

        /// <summary>
        /// Null when the subkey or the DWORD is absent.
        /// </summary>
        public int? LogonState => ReadDword("LogonState");
    }

    private sealed class DemValueSet : RegistryValueSet, IDemProperties, IDisposable
    {
        internal DemValueSet(RegistryKey rootKey, string path)
            : base(rootKey, path)
        {
        }

        /// <summary>
        /// Backed by the value last-connected-time; assigning null stores an empty string, which
        /// reads back as null.
        /// </summary>
        public DateTime? LastPollTime
        {
            get => ReadDateTime("last-connected-time");
            set => WriteDateTime("last-connected-time", value);
        }

        /// <summary>
        /// Both periods accept seconds or a TimeSpan string, as ReadTimeSpan does; null means the
        /// period is not set or cannot be parsed.
        /// </summary>
        public TimeSpan? PortalConnectivitySuppressionPeriod => ReadTimeSpan("portal-connectivity-suppression-period");

        public TimeSpan? NotificationExpirationPeriod => ReadTimeSpan("notification-expiration-period");

        /// <summary>
        /// Nullable, so callers can tell an unset flag from false.
        /// </summary>
        public bool? IsSelfServiceEnabled => ReadBool("self-service-enabled");

        public bool? IsEndUserCoachingEnabled => ReadBool("end-user-coaching-enabled");

        /// <summary>
        /// Unlike the two flags above, a missing value reads as false.
        /// </summary>
        public bool IsUserInterfaceApplicationEnabled => ReadBool("user-interface-application-enabled") ?? false;
    }
}
