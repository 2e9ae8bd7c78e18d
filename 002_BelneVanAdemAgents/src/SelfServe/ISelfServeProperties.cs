namespace BelneVan.Adem.Agents.SelfServe
{
    /// <summary>
    /// Self-serve properties shared between services such as the
    /// Endpoint Agent and the Proxy Agent.
    /// </summary>
    public interface ISelfServeProperties
    {
        /// <summary>
        /// GlobalProtect properties.
        /// </summary>
        IGlobalProtectProperties GlobalProtect { get; }

        /// <summary>
        /// Dem properties.
        /// </summary>
        IDemProperties Dem { get; }

        /// <summary>
        /// Pre-logon state properties.
        /// </summary>
        IPreLogonStateProperties PreLogonState { get; }

        /// <summary>
        /// Specifies the Prisma Access agent root registry key path.
        /// Examples:
        ///     HKLM\SOFTWARE\BelneVan\GlobalProtect
        ///     HKLM\SOFTWARE\BelneVan\EgoEndpointAgent
        ///     HKLM\SOFTWARE\BelneVan\Traps
        ///     HKLM\SOFTWARE\BelneVan\EgoProxyManager
        /// </summary>
        string RootKeyPath { get; }

        /// <summary>
        /// Whether the current environment is under Prisma Access.
        /// </summary>
        bool IsUnderPrismaAccess { get; }
    }
}
