/*
 * STAND-IN for the Windows security that AgentUpdater.EnsureSecureDownloadDirectory uses
 * (WindowsIdentity, SecurityIdentifier, DirectorySecurity, FileSystemAccessRule and the
 * DirectoryInfo.GetAccessControl/SetAccessControl extensions), compiled only where Windows is
 * missing: there the framework's types throw PlatformNotSupportedException. It maps them onto Unix
 * owner and mode. User 0 (root) is LocalSystem (S-1-5-18) and group 0 is BUILTIN\Administrators
 * (S-1-5-32-544); other users and groups are S-1-22-1-<uid> and S-1-22-2-<gid>. Applying a
 * descriptor changes the owner (and the group of the first group rule), gives the owner and that
 * group the bits their allow rules grant, and gives others nothing when the rules are protected;
 * a directory reads back as protected when others have no access. A change of owner that Unix
 * refuses surfaces as InvalidOperationException and a refused mode change as
 * UnauthorizedAccessException, as Windows reports them.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Mono.Unix;

namespace System.Security.Principal
{
    internal sealed class SecurityIdentifier
    {
        private const string LocalSystem = "S-1-5-18";
        private const string Administrators = "S-1-5-32-544";
        private const string UnixUser = "S-1-22-1-";
        private const string UnixGroup = "S-1-22-2-";

        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
            : this(sidType switch
            {
                WellKnownSidType.LocalSystemSid => LocalSystem,
                WellKnownSidType.BuiltinAdministratorsSid => Administrators,
                _ => throw new ArgumentException($"{sidType} has no Unix counterpart.", nameof(sidType))
            })
        {
        }

        private SecurityIdentifier(string value) => Value = value;

        public string Value { get; }

        internal static SecurityIdentifier FromUser(long uid) => new(uid == 0 ? LocalSystem : UnixUser + uid);

        internal static SecurityIdentifier FromGroup(long gid) => new(gid == 0 ? Administrators : UnixGroup + gid);

        internal long? UserId => Value == LocalSystem ? 0 : Value.StartsWith(UnixUser) ? long.Parse(Value[UnixUser.Length..]) : null;

        internal long? GroupId => Value == Administrators ? 0 : Value.StartsWith(UnixGroup) ? long.Parse(Value[UnixGroup.Length..]) : null;

        public override bool Equals(object obj) => obj is SecurityIdentifier other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;
    }

    internal sealed class WindowsIdentity : IDisposable
    {
        public static WindowsIdentity GetCurrent() => new();

        public SecurityIdentifier User { get; } = SecurityIdentifier.FromUser(Mono.Unix.Native.Syscall.geteuid());

        public void Dispose()
        {
        }
    }
}

namespace System.Security.AccessControl
{
    internal sealed class FileSystemAccessRule
    {
        public FileSystemAccessRule(
            SecurityIdentifier identity,
            FileSystemRights fileSystemRights,
            InheritanceFlags inheritanceFlags,
            PropagationFlags propagationFlags,
            AccessControlType type)
        {
            IdentityReference = identity;
            FileSystemRights = fileSystemRights;
            AccessControlType = type;
        }

        public SecurityIdentifier IdentityReference { get; }
        public FileSystemRights FileSystemRights { get; }
        public AccessControlType AccessControlType { get; }
    }

    internal sealed class DirectorySecurity
    {
        private const UnixFileMode OtherAccess = UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
        private readonly List<FileSystemAccessRule> rules = [];
        private SecurityIdentifier owner;

        public bool AreAccessRulesProtected { get; private set; }

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => AreAccessRulesProtected = isProtected;

        public void AddAccessRule(FileSystemAccessRule rule) => rules.Add(rule);

        public void SetOwner(SecurityIdentifier identity) => owner = identity;

        public object GetOwner(Type targetType) => owner;

        internal static DirectorySecurity Read(DirectoryInfo directory)
        {
            var entry = UnixFileSystemInfo.GetFileSystemEntry(directory.FullName);
            return new DirectorySecurity
            {
                owner = SecurityIdentifier.FromUser(entry.OwnerUserId),
                AreAccessRulesProtected = (directory.UnixFileMode & OtherAccess) == 0
            };
        }

        internal void Apply(DirectoryInfo directory)
        {
            var entry = UnixFileSystemInfo.GetFileSystemEntry(directory.FullName);
            var uid = owner?.UserId ?? entry.OwnerUserId;
            var group = rules.FirstOrDefault(r => r.AccessControlType == AccessControlType.Allow && r.IdentityReference.GroupId is not null);
            var gid = group?.IdentityReference.GroupId ?? entry.OwnerGroupId;
            if (uid != entry.OwnerUserId || gid != entry.OwnerGroupId)
            {
                try
                {
                    entry.SetOwner(uid, gid);
                }
                catch (UnixIOException ex)
                {
                    throw new InvalidOperationException($"'{owner}' is not allowed to be the owner of '{directory.FullName}'.", ex);
                }
            }

            var mode = AreAccessRulesProtected ? 0 : directory.UnixFileMode & OtherAccess;
            foreach (var rule in rules.Where(r => r.AccessControlType == AccessControlType.Allow))
            {
                if (rule.IdentityReference.UserId == uid)
                    mode |= Bits(rule.FileSystemRights, UnixFileMode.UserRead, UnixFileMode.UserWrite, UnixFileMode.UserExecute);
                if (rule.IdentityReference.GroupId == gid)
                    mode |= Bits(rule.FileSystemRights, UnixFileMode.GroupRead, UnixFileMode.GroupWrite, UnixFileMode.GroupExecute);
            }
            directory.UnixFileMode = mode;
        }

        private static UnixFileMode Bits(FileSystemRights rights, UnixFileMode read, UnixFileMode write, UnixFileMode execute) =>
            (rights.HasFlag(FileSystemRights.ReadData) ? read : 0) |
            (rights.HasFlag(FileSystemRights.WriteData) ? write : 0) |
            (rights.HasFlag(FileSystemRights.ExecuteFile) ? execute : 0);
    }
}

/// <summary>
/// In the global namespace, so that extension lookup finds these before the framework's System.IO ones.
/// </summary>
internal static class DirectorySecurityExtensions
{
    public static DirectorySecurity GetAccessControl(this DirectoryInfo directoryInfo) => DirectorySecurity.Read(directoryInfo);

    public static void SetAccessControl(this DirectoryInfo directoryInfo, DirectorySecurity directorySecurity) => directorySecurity.Apply(directoryInfo);
}
